using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Podium_AutoCAD.Data
{
    /// <summary>
    /// Detailed polyline data object that implements IDrawableData 
    /// and includes additional product properties.
    /// </summary>
    public class DetailedPolyline3dData : IDrawableData, IPodiumXData
    {
        // [IDrawableData]
        public required string Id { get; set; }

        /// <summary>
        /// Unlike the other element data classes, Type, Nature, Name and Color are nullable and not
        /// required, so filters can meet nulls from this class.
        /// </summary>
        public string? Type { get; set; }

        public string? Nature { get; set; }

        public string? Name { get; set; }

        /// <summary>
        /// Null when the source has no coordinates.
        /// </summary>
        public JToken? Coordinates { get; set; }

        public List<JToken> PlacementDataList { get; set; } = new List<JToken>();

        public List<string> ParentIds { get; set; } = new List<string>();

        public required string ProductVariant { get; set; } = string.Empty;

        public string? Color { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DetailedPolyline3dData() { }
    }
}
