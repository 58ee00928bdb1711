/*
 * Shape the endpoints JSON is deserialized into; lowercase underscored names match the JSON keys.
 */
namespace GalneRo.Models
{
    /// <summary>
    /// The DALTETEC server's endpoints document.
    /// </summary>
    public class Endpoints
    {
        public MelneniaEndpoints melnenia { get; set; }

        /// <summary>
        /// Object under the melnenia key, holding the updater URLs.
        /// </summary>
        public class MelneniaEndpoints
        {
            public UpdaterEndpoints updater { get; set; }
        }

        public class UpdaterEndpoints
        {
            public string action_url { get; set; }
            public string log_url { get; set; }
            public string product_list_url { get; set; }
            public string config_url { get; set; }
            public string update_info_url { get; set; }
        }
    }
}
