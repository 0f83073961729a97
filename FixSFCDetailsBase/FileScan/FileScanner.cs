/*
 * Lists the files under one folder tree lazily, popping folders from an explicit stack rather than
 * recursing, so the walk is depth-first and a caller that stops enumerating early leaves the rest
 * of the tree unread.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FixSFCDetailsBase.FileScan {
    public class FileScanner {
        private readonly string dir;

        public FileScanner(string dir) {
            this.dir = dir;
        }

        /// <summary>
        /// Every file below dir, recursively; a sub-folder that can't be read is skipped.
        /// </summary>
        public IEnumerable<string> ScanFiles() {
            Stack<string> dirs = new Stack<string>();
            dirs.Push(dir);
            while (dirs.Count > 0) {
                string curDir = dirs.Pop();
                string[] files, subDirs;
                try {
                    files = Directory.GetFiles(curDir);
                    subDirs = Directory.GetDirectories(curDir);
                }
                catch (Exception ex) when (curDir != dir && (ex is UnauthorizedAccessException || ex is IOException)) {
                    continue;
                }
                foreach (string file in files)
                    yield return file;
                foreach (string subDir in subDirs)
                    dirs.Push(subDir);
            }
        }
    }
}
