/*
 * Unit tests for the library's hashing, long-path, Urls.xml, HTTP and result-file helpers. Each
 * test gets a fresh temp folder, and Dispose puts SettingManager's static FixedDetailsDir and
 * UrlsData back, so a test that repoints them doesn't carry that into the next test. Parallel runs
 * are switched off, so tests don't touch these statics at the same time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

using FixSFCDetailsBase.Manager;
using FixSFCDetailsBase.OsInfo;
using FixSFCDetailsBase.Utils;

using Xunit;

// The tests share SettingManager's static folders and address.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FixSFCDetailsSvc.Tests {
    public class LibraryTests : IDisposable {
        private readonly string tempDir = Path.Combine(Path.GetTempPath(), "FixSFCLibraryTests" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured when xunit constructs the class, which it does once per test, so each test
        /// restores the values that were set before it ran.
        /// </summary>
        private readonly string savedFixedDetailsDir = SettingManager.FixedDetailsDir;
        private readonly Urls savedUrls = SettingManager.UrlsData;

        public LibraryTests() {
            Directory.CreateDirectory(tempDir);
        }

        public void Dispose() {
            SettingManager.FixedDetailsDir = savedFixedDetailsDir;
            SettingManager.UrlsData = savedUrls;
            Directory.Delete(tempDir, true);
        }

        /// <summary>
        /// Produces the same base64 SHA-256 form that CompareBase64Sha256 checks against;
        /// ServiceJobTests uses it to build the report's hashes.
        /// </summary>
        internal static string Base64Sha256(byte[] bytes) {
            using (SHA256 sha256 = SHA256.Create())
                return Convert.ToBase64String(sha256.ComputeHash(bytes));
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port, which is released at once, so the
        /// port is free when returned but not reserved.
        /// </summary>
        internal static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void CompareBase64Sha256_MatchesTheIntactFileOnly() {
            string file = Path.Combine(tempDir, "kernel32.dll");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            string hash = Base64Sha256(new byte[] { 1, 2, 3 });

            Assert.True(CommonUtil.CompareBase64Sha256(file, hash));
            // Changing one byte makes the hash differ, and a missing file gives false instead of
            // throwing.
            File.WriteAllBytes(file, new byte[] { 1, 2, 4 });
            Assert.False(CommonUtil.CompareBase64Sha256(file, hash));
            Assert.False(CommonUtil.CompareBase64Sha256(Path.Combine(tempDir, "missing.dll"), hash));
        }

        [Fact]
        public void ToLongPath_PrefixesOnlyPathsFromMaxPathOn() {
            string shortPath = @"C:\Windows\System32\kernel32.dll";
            // The 11 characters of C:\Windows\ plus 249 give exactly 260, the shortest length that
            // gets the prefix; a path that already has the prefix comes back unchanged.
            string longPath = @"C:\Windows\" + new string('a', 260 - 11);

            Assert.Equal(shortPath, CommonUtil.ToLongPath(shortPath));
            Assert.Equal(@"\\?\" + longPath, CommonUtil.ToLongPath(longPath));
            Assert.Equal(@"\\?\" + longPath, CommonUtil.ToLongPath(@"\\?\" + longPath));
        }

        [Fact]
        public void UpdateUrl_ReadsUrlsXmlAndKeepsTheAddressWithoutIt() {
            File.WriteAllText(Path.Combine(tempDir, SettingManager.UrlsXmlName),
                "<Urls><ServerIP>127.0.0.1:8090</ServerIP></Urls>");
            Urls urls = new Urls();

            UpdateManager.UpdateUrl(tempDir, SettingManager.UrlsXmlName, ref urls);
            Assert.Equal("127.0.0.1:8090", urls.ServerIP);

            // A folder that doesn't exist makes UpdateUrl log and return, so the address read
            // before stays.
            UpdateManager.UpdateUrl(Path.Combine(tempDir, "none"), SettingManager.UrlsXmlName, ref urls);
            Assert.Equal("127.0.0.1:8090", urls.ServerIP);
        }

        [Fact]
        public void Post_ToAPortWhereNothingListens_GivesNull() {
            // Nothing listens on the port from FreePort, so the connection fails and Post returns
            // null instead of throwing.
            SettingManager.UrlsData = new Urls { ServerIP = "127.0.0.1:" + FreePort() };

            Assert.Null(NetUtil.PostTestServerNormal(NetUtil.ComposeUrl(NetUtil.TEST_SERVER_NORMAT)));
        }

        [Fact]
        public void ResultFile_HoldsOsInfoThenAFileLineEach() {
            // SrcFileResDir is derived from FixedDetailsDir on every read, so this also moves the
            // result files into the temp folder.
            SettingManager.FixedDetailsDir = tempDir;
            CommonUtil.CreateDirs();

            OSInfoUtil.AddOSInfo2SrcFileRes("guid1");
            OSInfoUtil.AddFileInfo2SrcFileRes("/w/a.dll", "guid1", "h||h", 0);
            OSInfoUtil.AddFileInfo2SrcFileRes("/w/b.dll", "guid1", "g||g", -1);
            // The second OS step rewrites the file, so the a.dll and b.dll lines are lost and only
            // c.dll's line follows the six OS lines.
            OSInfoUtil.AddOSInfo2SrcFileRes("guid1");
            OSInfoUtil.AddFileInfo2SrcFileRes("/w/c.dll", "guid1", "k||k", 0);

            string[] lines = File.ReadAllLines(Path.Combine(SettingManager.SrcFileResDir, "guid1_" + SettingManager.SrcFileResName));
            Assert.Equal(new[] { "OsName", "OsVersion", "OsBit", "MachineName", "MainVersion", "SvcVersion" },
                lines.Take(6).Select(line => line.Split('=')[0]));
            Assert.Contains("MachineName=" + Environment.MachineName, lines);
            Assert.Equal(new[] { "/w/c.dll||k||k||0" }, lines.Skip(6));
        }
    }
}
