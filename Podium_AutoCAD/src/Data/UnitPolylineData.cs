using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Podium_AutoCAD.Data
{
    /// <summary>
    /// Footprint of one unit, kept in both its source and placed coordinates.
    /// </summary>
    public class UnitPolylineData
    {
        // Basic identification
        public string UnitHash { get; set; }
        public string UnitGuid { get; set; }
        public string PolylineHandle { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public string Type { get; set; }
        public string Nature { get; set; }

        // Geometry
        //   - OriginalCoordinates are the raw footprint coords (in OBJ/unit space)
        //   - TransformedCoordinates are what we place in the drawing (after Z-axis rotation, etc.)
        public List<Point2d> OriginalCoordinates { get; set; }
        public List<Point2d> TransformedCoordinates { get; set; }

        // Placement
        public double PlacementX { get; set; }
        public double PlacementY { get; set; }

        // Stats
        public double Area { get; set; }
        /// <summary>
        /// Count minus one assumes the ring repeats its first point at the end, e.g. a square
        /// stored as 5 points gives 4; an empty list gives -1.
        /// </summary>
        public int VertexCount => (OriginalCoordinates == null) ? 0 : OriginalCoordinates.Count - 1;
    }
}
