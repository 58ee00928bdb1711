/*
 * JSON shape of a product release description, mapping snake_case keys such as windows_name and
 * whats_new_page onto properties through Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace GalneRo.Models
{
    public class CurrentVersionInfo
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("windows_name")] public string WindowsName { get; set; }
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("download")] public string Download { get; set; }
        [JsonProperty("product_page")] public string ProductPage { get; set; }
        [JsonProperty("whats_new_page")] public string WhatsNewPage { get; set; }
    }
}
