using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

using FixSFCDetailsBase.Manager;
using FixSFCDetailsBase.OsInfo;
using FixSFCDetailsBase.Response;

using NLog;

namespace FixSFCDetailsBase.Utils {
    /// <summary>
    /// The client of the cloud server: each Post method returns its JSON answer, or null when
    /// the server can't be reached or answers an error status.
    /// </summary>
    public static class NetUtil {
        static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by every request, so its settings, such as the default timeout, apply to all of
        /// them.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public const string TEST_SERVER_NORMAT = "/sfc/testServerNormal";
        public const string STORE_OS_INFO = "/sfc/storeOsInfo";
        public const string UPLOAD_NOT_FIXED_RES = "/sfc/uploadNotFixedRes";
        public const string TAKE_NOT_FIXED_GUID_LIST = "/sfc/takeNotFixedGuidList";
        public const string TAKE_NOT_FIXED_RES = "/sfc/takeNotFixedRes";
        public const string UPLOAD_SRC_FILE = "/sfc/uploadSrcFile";

        public static string ComposeUrl(string path) {
            return "http://" + SettingManager.UrlsData.ServerIP + path;
        }

        public static FixMessage PostTestServerNormal(string url) {
            return Post(url, () => new FormUrlEncodedContent(new KeyValuePair<string, string>[0]));
        }

        public static FixMessage PostRequestStoreOsInfo(string url, OSInfo osInfo) {
            return Post(url, () => new FormUrlEncodedContent(osInfo.ToFields()));
        }

        public static FixMessage PostRequestNotFixedGuidList(string url, OSInfo osInfo, long lastMillis, int size) {
            // ToFields builds a new list on each call, so adding the paging fields leaves osInfo
            // and other requests untouched.
            List<KeyValuePair<string, string>> fields = osInfo.ToFields();
            fields.Add(new KeyValuePair<string, string>("lastMillis", lastMillis.ToString()));
            fields.Add(new KeyValuePair<string, string>("size", size.ToString()));
            return Post(url, () => new FormUrlEncodedContent(fields));
        }

        public static FixMessage PostRequestNotFixedRes(string url, OSInfo osInfo, string corruptedGuid) {
            List<KeyValuePair<string, string>> fields = osInfo.ToFields();
            fields.Add(new KeyValuePair<string, string>("corruptedGuid", corruptedGuid));
            return Post(url, () => new FormUrlEncodedContent(fields));
        }

        /// <summary>
        /// Uploads one file, with the name of the service it comes from.
        /// </summary>
        public static FixMessage PostUploadFile(string url, string filePath, string source) {
            return Post(url, () => Multipart(new[] { new KeyValuePair<string, string>("source", source) }, new[] { filePath }));
        }

        /// <summary>
        /// Uploads a report's result file and the intact copies found for it.
        /// </summary>
        public static FixMessage PostUploadMultiFile(string url, string corruptedGuid, OSInfo osInfo, List<string> files) {
            List<KeyValuePair<string, string>> fields = osInfo.ToFields();
            fields.Add(new KeyValuePair<string, string>("corruptedGuid", corruptedGuid));
            // The files are read only when Post calls the factory, so a file that is missing by
            // then makes File.ReadAllBytes throw inside Post's try, and the upload returns null.
            return Post(url, () => Multipart(fields, files));
        }

        private static MultipartFormDataContent Multipart(IEnumerable<KeyValuePair<string, string>> fields, IEnumerable<string> files) {
            MultipartFormDataContent content = new MultipartFormDataContent();
            // A null value, such as an unset OS field, is sent as an empty string, because
            // StringContent does not accept null.
            foreach (KeyValuePair<string, string> field in fields)
                content.Add(new StringContent(field.Value ?? string.Empty), field.Key);
            foreach (string file in files)
                content.Add(new ByteArrayContent(File.ReadAllBytes(file)), "file", Path.GetFileName(file));
            return content;
        }

        /// <summary>
        /// Takes a factory rather than ready content so that building the body, including reading
        /// upload files, happens inside the try and its failures also end in null.
        /// </summary>
        private static FixMessage Post(string url, Func<HttpContent> makeContent) {
            try {
                using (HttpContent content = makeContent())
                using (HttpResponseMessage response = client.PostAsync(url, content).Result) {
                    // A non-2xx status gives null just as an unreachable server does, so the
                    // return value alone can't tell them apart; the status code goes only to the
                    // log.
                    if (!response.IsSuccessStatusCode) {
                        log.Error("POST " + url + " answered " + (int)response.StatusCode);
                        return null;
                    }
                    // A body that is not valid JSON throws here and is caught, so it also gives
                    // null.
                    return JsonUtil.JsonDeserialize<FixMessage>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception ex) {
                log.Error(ex, "POST " + url + " failed, " + ex.Message);
                return null;
            }
        }
    }
}
