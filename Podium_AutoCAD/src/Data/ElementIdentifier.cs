/*
 * Maps an element's JSON to typed properties; each JsonProperty attribute binds a camelCase key
 * such as "id" to its property. Facets, dynamic facets, metrics and geometry stay as JObject.
 * Every member is nullable, so a missing key leaves the property null instead of failing
 * deserialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Podium_AutoCAD.Data
{  
    public class ElementIdentifier
    {
        [JsonProperty("id")]
        public string? ElementId { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("facets")]
        public JObject? Facets { get; set; }

        [JsonProperty("dynamicFacets")]
        public JObject? DynamicFacets { get; set; }

        [JsonProperty("metrics")]
        public JObject? Metrics { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("nature")]
        public string? Nature { get; set; }

        [JsonProperty("geometry")]
        public JObject? Geometry { get; set; }

        // Add the proxy property
        [JsonProperty("proxy")]
        public ProxyContainer? Proxy { get; set; }
    }

    /// <summary>
    /// Matches the nested "proxy" object, whose "proxyInfo" array may be absent and then stays
    /// null.
    /// </summary>
    public class ProxyContainer
    {
        [JsonProperty("proxyInfo")]
        public List<ProxyInfoItem>? ProxyInfo { get; set; }
    }

    /// <summary>
    /// One entry of that array; only its "modelId" key is read.
    /// </summary>
    public class ProxyInfoItem
    {
        [JsonProperty("modelId")]
        public string? ModelId { get; set; }
    }
}
