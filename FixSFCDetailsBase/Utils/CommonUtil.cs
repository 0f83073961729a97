using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

using FixSFCDetailsBase.Manager;

namespace FixSFCDetailsBase.Utils {
    public static class CommonUtil {
        private const int MAX_PATH = 260;
        private const string LONG_PATH_PREFIX = @"\\?\";

        /// <summary>
        /// True when the base64 of the file's SHA-256 equals hash; false when it differs or the
        /// file can't be read.
        /// </summary>
        public static bool CompareBase64Sha256(string path, string hash) {
            try {
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha256 = SHA256.Create()) {
                    return Convert.ToBase64String(sha256.ComputeHash(stream)) == hash;
                }
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// The path with the Windows long-path prefix when it reaches MAX_PATH.
        /// </summary>
        public static string ToLongPath(string path) {
            if (path.Length >= MAX_PATH && !path.StartsWith(LONG_PATH_PREFIX))
                return LONG_PATH_PREFIX + path;
            return path;
        }

        public static void CreateDirs() {
            Directory.CreateDirectory(SettingManager.FixedDetailsDir);
            Directory.CreateDirectory(SettingManager.SrcFileResDir);
            Directory.CreateDirectory(SettingManager.NotFixedResDir);
        }

        /// <summary>
        /// The file version of the main fixing program beside the service; empty when it is not there.
        /// </summary>
        public static string FixMainVersion() {
            string mainExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingManager.FixSvc + ".exe");
            if (!File.Exists(mainExe))
                return string.Empty;
            return FileVersionInfo.GetVersionInfo(mainExe).FileVersion ?? string.Empty;
        }
    }
}
