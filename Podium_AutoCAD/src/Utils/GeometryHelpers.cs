/*
 * Converts JSON point arrays into AutoCAD Point3d values and packs mesh faces into a PolyFaceData
 * vertex list with per-face index arrays. The point readers accept only a JArray, or a JObject for
 * a single point, and otherwise return an empty list or the origin. ConvertFacesToPolyFaceData
 * calls ConvertFacePoints for each face and shares one vertex dictionary across all faces.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Data;

namespace Podium_AutoCAD.Utils
{
    public class GeometryHelpers
    {
        /// <summary>
        /// Reads only JObject entries and sets every point to z = 0, even when the JSON carries a z
        /// value; any token other than a JArray gives an empty list.
        /// </summary>
        public static List<Point3d> ConvertOuterLoopToPoints(JToken outerLoopToken)
        {
            var points = new List<Point3d>();
            if (outerLoopToken is JArray outerLoopArray)
            {
                foreach (var point in outerLoopArray.OfType<JObject>())
                {
                    var x = point.Value<double>("x");
                    var y = point.Value<double>("y");
                    points.Add(new Point3d(x, y, 0));
                }
            }
            return points;
        }

        public static List<Point3d> ConvertPathTo3DPoints(JToken pathToken)
        {
            var points = new List<Point3d>();
            if (pathToken is JArray pathArray)
            {
                foreach (var point in pathArray.OfType<JObject>())
                {
                    var x = point.Value<double>("x");
                    var y = point.Value<double>("y");
                    // A missing or null z becomes 0, so {"x":1,"y":2} yields (1,2,0).
                    var z = point.Value<double?>("z") ?? 0;
                    points.Add(new Point3d(x, y, z));
                }
            }
            return points;
        }

        /// <summary>
        /// A token that is not a JObject returns Point3d.Origin, which a caller sees the same as a
        /// real point at (0,0,0).
        /// </summary>
        public static Point3d ConvertJTokenToPoint3d(JToken pointToken)
        {
            if (pointToken is JObject point)
            {
                var x = point.Value<double>("x");
                var y = point.Value<double>("y");
                var z = point.Value<double?>("z") ?? 0;
                return new Point3d(x, y, z);
            }
            return Point3d.Origin;
        }

        public static List<Point3d> ConvertFacePoints(JToken faceOuterLoop)
        {
            var points = new List<Point3d>();
            if (faceOuterLoop is JArray outerLoopArray)
            {
                foreach (var point in outerLoopArray.OfType<JObject>())
                {
                    var x = point.Value<double>("x");
                    var y = point.Value<double>("y");
                    var z = point.Value<double?>("z") ?? 0;
                    points.Add(new Point3d(x, y, z));
                }
            }
            return points;
        }

        /// <summary>
        /// Each face's index array follows its outer loop order. Faces without an outerLoop key are
        /// skipped, and a face with an empty loop still adds an empty index array.
        /// </summary>
        public static PolyFaceData ConvertFacesToPolyFaceData(JToken facesToken)
        {
            var polyFaceData = new PolyFaceData();
            // Maps each distinct point to its 1-based index, so a corner shared by several faces
            // is stored once in Vertices.
            var vertexMap = new Dictionary<Point3d, int>();
            int vertexIndex = 1; // PolyFace vertices are 1-based

            if (facesToken is JArray faceArray)
            {
                foreach (var face in faceArray.OfType<JObject>())
                {
                    var outerLoop = face["outerLoop"];
                    if (outerLoop is not null)
                    {
                        var vertices = ConvertFacePoints(outerLoop);
                        var indices = new List<int>();

                        foreach (var vertex in vertices)
                        {
                            // Example: faces A,B,C and B,C,D give Vertices A,B,C,D and FaceIndices
                            // [1,2,3] and [2,3,4]. Each index is the vertex's position in Vertices
                            // plus one, because the map entry and the list entry are added
                            // together.
                            if (!vertexMap.ContainsKey(vertex))
                            {
                                vertexMap.Add(vertex, vertexIndex);
                                polyFaceData.Vertices.Add(vertex);
                                vertexIndex++;
                            }
                            indices.Add(vertexMap[vertex]);
                        }

                        polyFaceData.FaceIndices.Add(indices.ToArray());
                    }
                }
            }
            return polyFaceData;
        }
    }
}
