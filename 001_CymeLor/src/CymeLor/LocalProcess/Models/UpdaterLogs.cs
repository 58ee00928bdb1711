/*
 * JSON log entry tied to a subscription id and update version id, with the computer name, a
 * summary text and a log_base64 string.
 */
using Newtonsoft.Json;

namespace CymeLor.Models
{
    public class UpdaterLog
    {
        [JsonProperty("subscription_id")]
        public string SubscriptionId { get; set; }

        [JsonProperty("update_version_id")]
        public string UpdateVersionId { get; set; }

        [JsonProperty("computer_name")]
        public string ComputerName { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("log_base64")]
        public string LogBase64 { get; set; }
    }
}
