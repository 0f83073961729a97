/*
 * Runs the built service executable in console mode under Mono with a virtual display, waits for
 * its quit prompt, presses q and checks that it exits with code 0 and logs its stop. The log is
 * read only past the length it had before the run, so lines from earlier runs in the same day's
 * file can't satisfy the check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace FixSFCDetailsSvc.Tests {
    public class ConsoleRunTests {
        [Fact]
        public void DebugRun_QuitsOnQAndLogsTheStop() {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;  // the assemblies themselves are shadow copies
            string logFile = Path.Combine(exeDir, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            long logLength = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            // A fresh empty folder is set as windir for the child process only and is deleted in
            // finally.
            string winDir = Path.Combine(Path.GetTempPath(), "FixSFCConsole" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(winDir);

            ProcessStartInfo startInfo = new ProcessStartInfo("xvfb-run",
                "-a mono \"" + Path.Combine(exeDir, "FixSFCDetailsSvc.exe") + "\" /debug") {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            startInfo.EnvironmentVariables["windir"] = winDir;
            using (Process process = Process.Start(startInfo)) {
                try {
                    // Reading stdout on another task lets the wait give up after a minute instead
                    // of blocking on ReadLine; false means the output ended without the prompt.
                    Task<bool> prompted = Task.Run(() => {
                        string line;
                        while ((line = process.StandardOutput.ReadLine()) != null)
                            if (line.Contains("Press Q to quit"))
                                return true;
                        return false;
                    });
                    Assert.True(prompted.Wait(TimeSpan.FromMinutes(1)) && prompted.Result);
                    // An Exit before the message loop runs is lost under Mono.
                    Thread.Sleep(2000);
                    // A single q without Enter, flushed so that the child receives it at once.
                    process.StandardInput.Write("q");
                    process.StandardInput.Flush();

                    Assert.True(process.WaitForExit(60 * 1000));
                    Assert.Equal(0, process.ExitCode);
                }
                finally {
                    // A child still running after a failed assertion is killed so it doesn't
                    // outlive the test.
                    if (!process.HasExited)
                        process.Kill();
                    Directory.Delete(winDir, true);
                }
            }
            // FileShare.ReadWrite lets the log open while the logger may still hold it for
            // writing.
            using (FileStream log = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                log.Seek(logLength, SeekOrigin.Begin);
                Assert.Contains("FixSFCDetailsService stopped.", new StreamReader(log).ReadToEnd());
            }
        }
    }
}
