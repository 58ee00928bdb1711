/*
 * JSON payload naming a product, its version and licence key, filled in at construction with this
 * machine's name and the updater's own version.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;

namespace CymeLor.Models
{
    public class ProductDetails
    {
        public ProductDetails(string product, string version, string licenseKey)
        {
            Product = product;
            Version = version;
            LicenseKey = licenseKey;
            // UpdateShareServer compares the config's server name against this same value,
            // ignoring case.
            ComputerName = Environment.MachineName;
            // This is the version of the entry executable, not of the library holding this class.
            UpdaterVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty("computer_name")]
        public string ComputerName { get; set; }

        [JsonProperty("updater_version")]
        public string UpdaterVersion { get; set; }
    }
}
