using Newtonsoft.Json;

namespace Podium_AutoCAD.Dtos
{
    /// <summary>
    /// A scenario of a project; ModelId names the model that loading the scenario pulls.
    /// </summary>
    public class Scenario
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("modelId")]
        public string ModelId { get; set; }
    }
}
