/*
 * JSON model of one action from a server reply: its type, URL with MD5, command, new version,
 * subscription and update version ids, and conflicting processes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CymeLor.Models
{
    public class UpdaterAction
    {
        private string _md5;

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("md5")]
        public string Md5
        {
            // The MD5 is lowercased on read, so callers see lowercase whatever case was received;
            // a null value stays null through the ?. operator.
            get { return _md5?.ToLower();}
            set { _md5 = value;}
        }

        [JsonProperty("command")]
        public string Command { get; set; }
        
        [JsonProperty("new_version")]
        public string NewVersion { get; set; }

        [JsonProperty("subscription_id")]
        public string SubscriptionId { get; set; }

        [JsonProperty("update_version_id")]
        public string UpdateVersionId { get; set; }

        [JsonProperty("conflicting_processes")]
        public IEnumerable<ConflictingProcess> ConflictingProcesses { get; set; }
    }
}
