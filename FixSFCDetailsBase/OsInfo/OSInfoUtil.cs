/*
 * Builds the machine description sent to the cloud server and writes it into a per-guid result
 * file under SrcFileResDir. AddOSInfo2SrcFileRes has to come first for a guid: it overwrites the
 * file with six Name=value lines, and AddFileInfo2SrcFileRes then appends one line per file.
 * Calling the OS step again therefore discards the file lines written before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using FixSFCDetailsBase.Manager;
using FixSFCDetailsBase.Utils;

namespace FixSFCDetailsBase.OsInfo {
    public static class OSInfoUtil {
        public static OSInfo OSInfoForPost() {
            return new OSInfo {
                OsName = Environment.OSVersion.Platform.ToString(),
                OsVersion = Environment.OSVersion.Version.ToString(),
                OsBit = Environment.Is64BitOperatingSystem ? 64 : 32,
                MachineName = Environment.MachineName,
                MainVersion = CommonUtil.FixMainVersion(),
                SvcVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty,
            };
        }

        /// <summary>
        /// (Re)creates the guid's result file holding this machine's OS information, a Name=value line each.
        /// </summary>
        public static void AddOSInfo2SrcFileRes(string corruptedGuid) {
            File.WriteAllLines(SrcFileResPath(corruptedGuid),
                OSInfoForPost().ToFields().Select(field => field.Key + "=" + field.Value));
        }

        /// <summary>
        /// Appends "path||hashes||fixStatus" to the guid's result file.
        /// </summary>
        public static void AddFileInfo2SrcFileRes(string path, string corruptedGuid, string hashes, int fixStatus) {
            File.AppendAllText(SrcFileResPath(corruptedGuid), path + "||" + hashes + "||" + fixStatus + Environment.NewLine);
        }

        private static string SrcFileResPath(string corruptedGuid) {
            // For guid1 this gives SrcFileResDir\guid1_SrcFileRes.txt; the folder has to exist
            // already, as CreateDirs makes it, or the file write throws.
            return Path.Combine(SettingManager.SrcFileResDir, corruptedGuid + "_" + SettingManager.SrcFileResName);
        }
    }
}
