// Stand-in for the cloud server that FixSFCDetailsSvc talks to (NetUtil's six requests), which
// can't be had here. Reports are kept in memory; uploaded files are saved under the data folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

using FixSFCDetailsBase.Response;
using FixSFCDetailsBase.Utils;

using Newtonsoft.Json;

namespace FixServer {
    public class CloudServer : IDisposable {
        private class Report {
            public string Guid;
            public long Millis;
            public List<string> Lines;
            public bool Fixed;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string dataDir;
        private readonly Dictionary<string, Report> reports = new Dictionary<string, Report>();
        private readonly HashSet<string> machines = new HashSet<string>();
        private long lastReportMillis;

        public CloudServer(int port, string dataDir) {
            this.dataDir = dataDir;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start() {
            Directory.CreateDirectory(dataDir);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() {
            listener.Close();
        }

        private void Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = listener.GetContext();
                }
                catch (Exception) {
                    return;     // stopped
                }
                try {
                    FixMessage answer = Answer(context.Request);
                    if (answer == null) {
                        context.Response.StatusCode = 404;
                    }
                    else {
                        byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(json, 0, json.Length);
                    }
                }
                catch (Exception ex) {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                finally {
                    context.Response.Close();
                }
            }
        }

        private FixMessage Answer(HttpListenerRequest request) {
            Console.WriteLine("POST " + request.Url.AbsolutePath);
            switch (request.Url.AbsolutePath) {
                case NetUtil.TEST_SERVER_NORMAT:
                    return Message(1000, "server normal");
                case NetUtil.STORE_OS_INFO:
                    return machines.Add(Body(request).ReadAsFormDataAsync().Result["MachineName"])
                        ? Message(1006, "os info stored") : Message(1009, "os info updated");
                case NetUtil.UPLOAD_NOT_FIXED_RES:
                    return UploadNotFixedRes(Body(request).ReadAsMultipartAsync().Result.Contents);
                case NetUtil.TAKE_NOT_FIXED_GUID_LIST:
                    return TakeGuidList(Body(request).ReadAsFormDataAsync().Result);
                case NetUtil.TAKE_NOT_FIXED_RES:
                    return TakeReport(Body(request).ReadAsFormDataAsync().Result["corruptedGuid"]);
                case NetUtil.UPLOAD_SRC_FILE:
                    return UploadSrcFiles(Body(request).ReadAsMultipartAsync().Result.Contents);
                default:
                    return null;
            }
        }

        private static HttpContent Body(HttpListenerRequest request) {
            HttpContent body = new StreamContent(request.InputStream);
            body.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            return body;
        }

        private static FixMessage Message(int code, string msg, object extra = null) {
            return new FixMessage { Code = code, Msg = msg, Extra = extra == null ? null : JsonConvert.SerializeObject(extra) };
        }

        private static string FieldName(HttpContent part) {
            return part.Headers.ContentDisposition.Name?.Trim('"');
        }

        private static string FileName(HttpContent part) {
            return part.Headers.ContentDisposition.FileName?.Trim('"');
        }

        /// <summary>Each file's "name||path||hash" lines become one report.</summary>
        private FixMessage UploadNotFixedRes(IEnumerable<HttpContent> parts) {
            foreach (HttpContent part in parts.Where(p => FileName(p) != null)) {
                List<string> lines = part.ReadAsStringAsync().Result.Split('\n')
                    .Select(line => line.Trim('\r')).Where(line => line.Length > 0).ToList();
                if (!lines.Any())
                    continue;
                lastReportMillis = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastReportMillis + 1);
                Report report = new Report { Guid = Guid.NewGuid().ToString(), Millis = lastReportMillis, Lines = lines };
                reports.Add(report.Guid, report);
            }
            return Message(1014, "not-fixed report uploaded");
        }

        /// <summary>The reports not fixed yet and newer than lastMillis, oldest first.</summary>
        private FixMessage TakeGuidList(NameValueCollection form) {
            long lastMillis = long.Parse(form["lastMillis"]);
            List<Report> newer = reports.Values.Where(r => !r.Fixed && r.Millis > lastMillis)
                .OrderBy(r => r.Millis).Take(int.Parse(form["size"])).ToList();
            if (!newer.Any())
                return Message(1001, "no report");
            return Message(1000, "reports", new CorruptedGuids {
                LastMillis = newer.Last().Millis,
                CorruptedGuidList = newer.Select(r => r.Guid).ToList()
            });
        }

        private FixMessage TakeReport(string corruptedGuid) {
            Report report;
            if (!reports.TryGetValue(corruptedGuid, out report))
                return Message(1004, "unknown guid");
            return Message(report.Fixed ? 1003 : 1002, "report", new CorruptedFileOri {
                CorruptedGuid = report.Guid,
                FileEncode64Str = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("|||", report.Lines)))
            });
        }

        /// <summary>Saves the files under the guid's folder by their bare names; the report is fixed.</summary>
        private FixMessage UploadSrcFiles(IEnumerable<HttpContent> parts) {
            string corruptedGuid = parts.First(p => FieldName(p) == "corruptedGuid").ReadAsStringAsync().Result;
            string guidDir = Path.Combine(dataDir, corruptedGuid);
            Directory.CreateDirectory(guidDir);
            foreach (HttpContent part in parts.Where(p => FileName(p) != null)) {
                string name = FileName(part);
                name = name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                File.WriteAllBytes(Path.Combine(guidDir, name), part.ReadAsByteArrayAsync().Result);
            }
            Report report;
            if (reports.TryGetValue(corruptedGuid, out report))
                report.Fixed = true;
            return Message(1008, "sources uploaded");
        }
    }
}
