using System;
using System.Text;

namespace FixSFCDetailsBase.Utils {
    public static class EncodeUtil {
        /// <summary>
        /// The UTF-8 text of a base64 string.
        /// </summary>
        public static string fromBase64(string base64) {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
