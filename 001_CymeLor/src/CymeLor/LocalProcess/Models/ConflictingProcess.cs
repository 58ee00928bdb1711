/*
 * JSON model pairing a process string with an action string, as found in an updater action's
 * conflicting_processes list.
 */
using Newtonsoft.Json;

namespace CymeLor.Models
{
    public class ConflictingProcess
    {
        [JsonProperty("process")]
        public string Process { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }
    }
}
