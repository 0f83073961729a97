using System.Collections.Generic;

namespace FixSFCDetailsBase.OsInfo {
    /// <summary>
    /// What the cloud server learns of this machine.
    /// </summary>
    public class OSInfo {
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public int OsBit { get; set; }
        public string MachineName { get; set; }
        public string MainVersion { get; set; }
        public string SvcVersion { get; set; }

        /// <summary>The fields by name, as they are posted and written into a result file.</summary>
        internal List<KeyValuePair<string, string>> ToFields() {
            return new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>(nameof(OsName), OsName),
                new KeyValuePair<string, string>(nameof(OsVersion), OsVersion),
                new KeyValuePair<string, string>(nameof(OsBit), OsBit.ToString()),
                new KeyValuePair<string, string>(nameof(MachineName), MachineName),
                new KeyValuePair<string, string>(nameof(MainVersion), MainVersion),
                new KeyValuePair<string, string>(nameof(SvcVersion), SvcVersion),
            };
        }
    }
}
