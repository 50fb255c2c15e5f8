/*
 * Holds one element given by an outer loop and a depth, with an optional opacity, plus its
 * identity fields and its ProductVariant and Color values. The loop stays raw JSON. Members marked
 * required must be assigned in the object initializer, so their initial values never survive
 * creation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Podium_AutoCAD.Data
{
    public class DetailedExtrusionData : IDrawableData, IPodiumXData
    {
        // [IDrawableData]
        public required string Id { get; set; }
        public required string Type { get; set; } = string.Empty;
        public required string Nature { get; set; }
        public required string Name { get; set; } = string.Empty;
        public List<JToken> PlacementDataList { get; set; } = new List<JToken>();
        public List<string> ParentIds { get; set; } = new List<string>();

        public required JToken OuterLoop { get; set; }

        public double Depth { get; set; }

        /// <summary>
        /// Null means no opacity was supplied; it differs from an explicit zero.
        /// </summary>
        public double? Opacity { get; set; }

        // [IPodiumXData]
        public required string ProductVariant { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;

        // [OriginalJObject]
        public JObject? OriginalJObject { get; set; }

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public DetailedExtrusionData() { }
    }
}
