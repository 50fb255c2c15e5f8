/*
 * Holds the loader options, keyed by Newtonsoft.Json attribute names, that decide whether, where
 * and how patiently updates are checked. Property initializers supply the values used for any key
 * that a deserialized object lacks.
 */
using Newtonsoft.Json;

namespace Podium_AutoCAD.Loader.Models
{
    internal sealed class LoaderSettings
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;

        [JsonProperty("channel")]
        public string Channel { get; set; } = "dev";

        [JsonProperty("appId")]
        public string AppId { get; set; } = "AutoCAD";

        /// <summary>
        /// When this is empty, UpdateService builds a default URL from Channel and the AutoCAD
        /// year.
        /// </summary>
        [JsonProperty("manifestUrl")]
        public string ManifestUrl { get; set; } = string.Empty;

        [JsonProperty("requestTimeoutSeconds")]
        public int RequestTimeoutSeconds { get; set; } = 8;

        [JsonProperty("downloadTimeoutSeconds")]
        public int DownloadTimeoutSeconds { get; set; } = 60;

        [JsonProperty("preferInstalledCopyAsBootstrap")]
        public bool PreferInstalledCopyAsBootstrap { get; set; } = true;

        /// <summary>
        /// Defaults to false. When it is true, the manifest fetch is skipped even with Enabled set.
        /// </summary>
        [JsonProperty("skipRemoteCheck")]
        public bool SkipRemoteCheck { get; set; }
    }
}
