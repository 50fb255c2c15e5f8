/*
 * Holds one element given by an outer loop, an extrusion path and a depth, along with its identity
 * fields and its ProductVariant and Color values. The loop and the path stay as raw JSON tokens.
 * Members marked required must be assigned in the object initializer whenever an instance is
 * created.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Podium_AutoCAD.Data
{
    public class DetailedExtrusion3dAlongPolylineData : IDrawableData, IPodiumXData
    {
        // [IDrawableData]
        public required string Id { get; set; }
        public required string Type { get; set; } = string.Empty;
        public required string Nature { get; set; }
        public required string Name { get; set; }
        public List<JToken> PlacementDataList { get; set; } = new List<JToken>();
        public List<string> ParentIds { get; set; } = new List<string>();

        public required JToken OuterLoop { get; set; }

        /// <summary>
        /// Both the path and the loop are raw JSON and are not parsed here.
        /// </summary>
        public required JToken ExtrusionPath { get; set; }

        public double Depth { get; set; }

        // [IPodiumXData]
        public required string ProductVariant { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;

        // [OriginalJObject]
        public JObject? OriginalJObject { get; set; }

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public DetailedExtrusion3dAlongPolylineData() { }
    }
}
