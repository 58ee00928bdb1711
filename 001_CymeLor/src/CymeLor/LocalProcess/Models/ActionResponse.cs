/*
 * Maps a JSON reply with keys err, desc and actions onto an integer error code, a description and
 * a list of updater actions.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CymeLor.Models
{
    public class ActionResponse
    {
        [JsonProperty("err")]
        public int Error { get; set; }

        [JsonProperty("desc")]
        public string Description { get; set; }

        [JsonProperty("actions")]
        public IList<UpdaterAction> Actions { get; set; }
    }
}
