using System.Collections.Generic;

namespace FixSFCDetailsBase {
    /// <summary>
    /// One corrupted system file of a report: where it is, the hash of its intact copy and,
    /// once searched, where an intact copy was found (FixStatus 0) or not (-1).
    /// </summary>
    public struct CorruptedFile {
        public string FileName;
        public string CorruptedFullPath;
        public string SrcFileHash;
        public string SrcFullPath;
        public int FixStatus;
    }

    /// <summary>
    /// One report of corrupted files, as the cloud server names it by its guid.
    /// </summary>
    public struct CorruptedFiles {
        public string CorruptedGuid;
        public List<CorruptedFile> fileInfoList;
    }
}
