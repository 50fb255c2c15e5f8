using Newtonsoft.Json;

namespace Podium_AutoCAD.Loader.Models
{
    internal sealed class LoaderState
    {
        [JsonProperty("activeVersion")]
        public string ActiveVersion { get; set; }

        [JsonProperty("previousVersion")]
        public string PreviousVersion { get; set; }

        [JsonProperty("lastAttemptedVersion")]
        public string LastAttemptedVersion { get; set; }
    }
}
