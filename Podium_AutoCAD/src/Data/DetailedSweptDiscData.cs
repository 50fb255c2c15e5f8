/*
 * Holds one element given by a start point, an end point and a radius, together with its identity
 * fields and its ProductVariant and Color values. Both points are kept as raw JSON tokens. Members
 * marked required must be assigned in the object initializer whenever an instance is created.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Podium_AutoCAD.Data
{
    public class DetailedSweptDiscData : IDrawableData, IPodiumXData
    {
        // [IDrawableData]
        public required string Id { get; set; }
        public required string Type { get; set; } = string.Empty;
        public required string Nature { get; set; }
        public required string Name { get; set; }
        public List<JToken> PlacementDataList { get; set; } = new List<JToken>();
        public List<string> ParentIds { get; set; } = new List<string>();

        public required JToken StartPoint { get; set; }

        public required JToken EndPoint { get; set; }

        public double Radius { get; set; }
        /// <summary>
        /// Required here as well, so the empty-string initializer is always replaced by the
        /// caller's value.
        /// </summary>
        public required string ProductVariant { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;

        public JObject? OriginalJObject { get; set; }

        /// <summary>
        /// Empty constructor for default usage.
        /// </summary>
        public DetailedSweptDiscData() { }
    }
}
