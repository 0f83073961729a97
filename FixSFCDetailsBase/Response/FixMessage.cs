using System.Collections.Generic;

namespace FixSFCDetailsBase.Response {
    /// <summary>
    /// The cloud server's JSON answer to every request; Extra carries a JSON of its own.
    /// </summary>
    public class FixMessage {
        public int Code { get; set; }
        public string Msg { get; set; }
        public string Extra { get; set; }
    }

    /// <summary>
    /// Extra of the guid list: the reports newer than the LastMillis asked for.
    /// </summary>
    public class CorruptedGuids {
        public long LastMillis { get; set; }
        public List<string> CorruptedGuidList { get; set; }
    }

    /// <summary>
    /// Extra of a report's file list: the base64 of its "name||path||hash" items joined by "|||".
    /// </summary>
    public class CorruptedFileOri {
        public string CorruptedGuid { get; set; }
        public string FileEncode64Str { get; set; }
    }
}
