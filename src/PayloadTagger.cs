using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackupService
{
    internal class PayloadTagger
    {
        /// <summary>
        /// Returns the JSON payload with the tag added as one more property.
        /// </summary>
        public static string AddTag(string payload, string tag)
        {
            JObject json = JObject.Parse(payload);
            json["tag"] = tag;
            return json.ToString(Formatting.None);
        }
    }
}
