/*
 * Runs the whole service against a local CloudServer: a not-fixed report naming two files is
 * placed in NotFixedResDir with the upload flag set, and the test waits until the server's folder
 * for that report holds the result file and both intact copies. a.dll is intact at the path the
 * report gives, while B.dll is damaged there and its intact copy exists only under the temp
 * windir's system32. The expected result lines therefore show where each copy was found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using FixSFCDetailsBase.Manager;
using FixServer;

using Xunit;

namespace FixSFCDetailsSvc.Tests {
    public class ServiceJobTests {
        [Fact]
        public void NotFixedReport_EndsWithItsIntactCopiesOnTheServer() {
            // No dot in these paths: RenameSrcFiledRes splits on '.'.
            string root = Path.Combine(Path.GetTempPath(), "FixSFCJob" + Guid.NewGuid().ToString("N"));
            string fixedDir = Path.Combine(root, "FixedDetails");
            string winDir = Path.Combine(root, "windows");
            string filesDir = Path.Combine(root, "files");
            string dataDir = Path.Combine(root, "server");
            Directory.CreateDirectory(Path.Combine(winDir, "system32"));
            Directory.CreateDirectory(filesDir);
            string savedFixedDetailsDir = SettingManager.FixedDetailsDir;
            int port = LibraryTests.FreePort();

            byte[] intactA = { 1, 2, 3 }, intactB = { 4, 5, 6 };
            string pathA = Path.Combine(filesDir, "a.dll"), pathB = Path.Combine(filesDir, "B.dll");
            // The report names B.dll in its own case; the cache keeps names in lower case.
            string copyB = Path.Combine(winDir, "system32", "b.dll");
            File.WriteAllBytes(pathA, intactA);
            File.WriteAllBytes(pathB, new byte[] { 9, 9 });
            File.WriteAllBytes(copyB, intactB);
            string hashA = LibraryTests.Base64Sha256(intactA), hashB = LibraryTests.Base64Sha256(intactB);

            SettingManager.FixedDetailsDir = fixedDir;
            Directory.CreateDirectory(SettingManager.NotFixedResDir);
            // The same free port goes into Urls.xml and to CloudServer, so the service reaches
            // this server.
            File.WriteAllText(Path.Combine(fixedDir, SettingManager.UrlsXmlName), "<Urls><ServerIP>127.0.0.1:" + port + "</ServerIP></Urls>");
            // A first byte of 11 is the value SettingManager documents as asking for the not-fixed
            // report's upload.
            File.WriteAllBytes(Path.Combine(fixedDir, SettingManager.UploadNotFixedResFlagFile), new byte[] { 11 });
            File.WriteAllLines(Path.Combine(SettingManager.NotFixedResDir, SettingManager.NotFixedResFileNameTmp),
                new[] { "a.dll||" + pathA + "||" + hashA, "B.dll||" + pathB + "||" + hashB });
            // windir is set for the whole test process, so the service, running in this process,
            // sees the temp windows folder.
            Environment.SetEnvironmentVariable("windir", winDir);

            FixSFCDetailsService service = null;
            using (CloudServer server = new CloudServer(port, dataDir)) {
                try {
                    server.Start();
                    FixSFCDetailsService.RunningAsService = false;
                    service = new FixSFCDetailsService();
                    service.StartService(new string[0]);

                    string guidDir = null;
                    Stopwatch watch = Stopwatch.StartNew();
                    // Polls every half second for up to two minutes; three files in the folder
                    // means the result file and both copies have arrived.
                    while (watch.Elapsed < TimeSpan.FromMinutes(2)) {
                        guidDir = Directory.GetDirectories(dataDir).FirstOrDefault();
                        if (guidDir != null && Directory.GetFiles(guidDir).Length == 3)
                            break;
                        Thread.Sleep(500);
                    }

                    Assert.NotNull(guidDir);
                    Assert.Equal(intactA, File.ReadAllBytes(Path.Combine(guidDir, "a.dll")));
                    Assert.Equal(intactB, File.ReadAllBytes(Path.Combine(guidDir, "b.dll")));
                    // The server keeps the result file under its bare name, {guid}_SrcFileRes.txt,
                    // inside the folder named after the guid.
                    string resultFile = Path.Combine(guidDir, Path.GetFileName(guidDir) + "_" + SettingManager.SrcFileResName);
                    // Only lines ending in ||0 are compared, which leaves out the Name=value OS
                    // lines; each copy that was found appears as path||hash||hash||0, and B's line
                    // points at the system32 copy.
                    Assert.Equal(new[] { pathA + "||" + hashA + "||" + hashA + "||0", copyB + "||" + hashB + "||" + hashB + "||0" },
                        File.ReadAllLines(resultFile).Where(line => line.EndsWith("||0")));
                }
                finally {
                    // Stops the service before FixedDetailsDir is restored and the folders it may
                    // still use are deleted.
                    service?.StopService();
                    SettingManager.FixedDetailsDir = savedFixedDetailsDir;
                    Directory.Delete(root, true);
                }
            }
        }
    }
}
