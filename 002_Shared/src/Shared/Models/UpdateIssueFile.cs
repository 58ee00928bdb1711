/*
 * JSON shape of an updater problem report read from disk, giving the application, a description,
 * the attempt times and whether retries continue.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalneRo.Models
{
    public class UpdateIssueFile
    {
        [JsonProperty("application")] public string Application { get; set; }
        [JsonProperty("problem_description")] public string ProblemDescription { get; set; }
        [JsonProperty("datetime_attempted")] public DateTime DateTimeAttempted { get; set; }
        [JsonProperty("next_attempt_time")] public DateTime NextAttemptTime { get; set; }
        [JsonProperty("still_attempting")] public bool StillAttempting { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so it is non-null when the JSON omits the key; each key
        /// maps to a list of string-to-string maps.
        /// </summary>
        [JsonProperty("conflicting_processes")] public IDictionary<string, IList<IDictionary<string, string>>>  ConflictingProcesses = new Dictionary<string, IList<IDictionary<string, string>>>();

    }
}
