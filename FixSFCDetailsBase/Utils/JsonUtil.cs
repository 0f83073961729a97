/*
 * Turns a JSON string into a T with Newtonsoft.Json's default settings.
 */
using Newtonsoft.Json;

namespace FixSFCDetailsBase.Utils {
    public static class JsonUtil {
        public static T JsonDeserialize<T>(string json) {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
