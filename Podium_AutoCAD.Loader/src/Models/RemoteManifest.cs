using Newtonsoft.Json;

namespace Podium_AutoCAD.Loader.Models
{
    internal sealed class RemoteManifest
    {
        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonProperty("packageUrl")]
        public string PackageUrl { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("minLoaderVersion")]
        public string MinLoaderVersion { get; set; }

        [JsonProperty("autocadVersion")]
        public string AutoCADVersion { get; set; }

        [JsonProperty("appId")]
        public string AppId { get; set; }
    }
}
