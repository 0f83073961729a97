using System;
using System.IO;

namespace FixSFCDetailsBase.Manager {
    /// <summary>
    /// The cloud server's address, as Urls.xml holds it.
    /// </summary>
    public class Urls {
        public string ServerIP;
    }

    /// <summary>
    /// Folders, file names and names shared with the sibling services.
    /// </summary>
    public static class SettingManager {
        /// <summary>The service's working folder; tests point it elsewhere.</summary>
        public static string FixedDetailsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FixedDetails");
        public static string SrcFileResDir => Path.Combine(FixedDetailsDir, "SrcFileRes");
        public static string NotFixedResDir => Path.Combine(FixedDetailsDir, "NotFixedRes");

        public const string UrlsXmlName = "Urls.xml";
        public static Urls UrlsData = new Urls();

        /// <summary>The flag file, in FixedDetailsDir, whose first byte 11 asks for the not-fixed report's upload.</summary>
        public const string UploadNotFixedResFlagFile = "UploadNotFixedRes.flag";
        public const string UploadNotFixedResMutex = "FixSFCDetailsUploadNotFixedResMutex";
        public const string UploadNotFixedResFlagFileMutex = "FixSFCDetailsUploadNotFixedResFlagFileMutex";

        /// <summary>The result file's name after "{guid}_"; it holds exactly one dot.</summary>
        public const string SrcFileResName = "SrcFileRes.txt";
        /// <summary>How many rotated result files stay.</summary>
        public const int NotFixedResFileCount = 5;
        /// <summary>The sibling service's not-fixed report in NotFixedResDir.</summary>
        public const string NotFixedResFileNameTmp = "NotFixedRes.txt";
        /// <summary>The sibling service, the main fixing program.</summary>
        public const string FixSvc = "FixSvc";

        public static string CorruptedGuid = string.Empty;
    }
}
