using System;
using System.IO;
using System.Xml.Serialization;

using NLog;

namespace FixSFCDetailsBase.Manager {
    public static class UpdateManager {
        static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reads dir\xmlName, &lt;Urls&gt;&lt;ServerIP&gt;host:port&lt;/ServerIP&gt;&lt;/Urls&gt;, into urls; a
        /// missing or unreadable file is logged and leaves urls as they were.
        /// </summary>
        public static void UpdateUrl(string dir, string xmlName, ref Urls urls) {
            string xmlPath = Path.Combine(dir, xmlName);
            try {
                using (FileStream stream = File.OpenRead(xmlPath)) {
                    urls = (Urls)new XmlSerializer(typeof(Urls)).Deserialize(stream);
                }
                log.Info("ServerIP=" + urls.ServerIP + " from " + xmlPath);
            }
            catch (Exception ex) {
                log.Error(ex, "Func UpdateUrl, can't read " + xmlPath);
            }
        }
    }
}
