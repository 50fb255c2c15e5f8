using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Podium_AutoCAD.Data
{
    /// <summary>
    /// Holds a collection of unique vertices (Point3d) 
    /// and a list of face indices for building a 3D Polyface Mesh.
    /// </summary>
    public class PolyFaceData
    {
        /// <summary>
        /// Unique vertices in 3D.
        /// </summary>
        public Point3dCollection Vertices { get; set; } = new Point3dCollection();

        /// <summary>
        /// Index triplets: each tri-face is an array of 3 indices 
        /// referencing the 'Vertices' collection.
        /// AutoCAD PolyFaceMesh requires 4 ints per face: [i0, i1, i2, 0].
        /// </summary>
        public List<int[]> FaceIndices { get; set; } = new List<int[]>();
    }
}
