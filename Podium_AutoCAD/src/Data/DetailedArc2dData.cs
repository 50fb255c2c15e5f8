/*
 * Holds the data for one element described by a center, a radius and a depth, along with the
 * identity fields and the ProductVariant and Color values needed by IPodiumXData. Members marked
 * required must be assigned in the object initializer, so calling the empty constructor alone
 * fails to compile.
 */
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Podium_AutoCAD.Data
{
    public class DetailedArc2dData : IDrawableData, IPodiumXData
    {
        // [IDrawableData]
        public required string Id { get; set; }
        public required string Type { get; set; } = string.Empty;
        public required string Nature { get; set; }
        public required string Name { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can append placement tokens without a null check.
        /// </summary>
        public List<JToken> PlacementDataList { get; set; } = new List<JToken>();
        public List<string> ParentIds { get; set; } = new List<string>();

        /// <summary>
        /// The center is kept as a raw JSON token and is not parsed into a point here.
        /// </summary>
        public required JToken Center { get; set; }

        public double Radius { get; set; }

        public double Depth { get; set; }

        // [IPodiumXData]
        public required string ProductVariant { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;

        // [OriginalJObject]
        public JObject? OriginalJObject { get; set; }

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public DetailedArc2dData() { }
    }
}
