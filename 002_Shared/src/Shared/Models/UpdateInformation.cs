/*
 * JSON shape holding only the version string of the available release.
 */
using Newtonsoft.Json;

namespace GalneRo.Models
{
    public class UpdateInformation
    {
        [JsonProperty("version")] public string Version { get; set; }
    }
}
