/*
 * Builds transformation matrices from JSON placement frames and stores or reads a block
 * reference's original transform in its PODIUM_DATA extended data. SaveOriginalMatrix writes the
 * application name, an element id and 16 matrix values in that order, and GetOriginalPlacementData
 * reads that layout back. HasPlacementChanged compares a block's current transform with the stored
 * matrix.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Podium_AutoCAD.Utils
{
    public class PlacementHelpers
    {
        /// <summary>
        /// Current times the inverse of original is the identity, within AutoCAD's default
        /// tolerance, when the two matrices match. Any move, rotation or scale since the original
        /// therefore counts as a change.
        /// </summary>
        public static bool HasPlacementChanged(Matrix3d currentMatrix, Matrix3d originalMatrix)
        {
            var blockTransform = currentMatrix * originalMatrix.Inverse();
            return !blockTransform.IsEqualTo(Matrix3d.Identity);
        }

        /// <summary>
        /// Placements are multiplied left to right, so [P1, P2] gives P1 * P2. A point is placed by
        /// P2 first and then by P1, which puts each later placement inside the frame of the ones
        /// before it. An empty list yields the identity.
        /// </summary>
        public static Matrix3d CalculateCompositeMatrix(List<JToken> placementList)
        {
            var composite = Matrix3d.Identity;

            foreach (var placement in placementList)
            {
                // An entry that is not an object, or that lacks an origin or any of the three
                // axes, is skipped rather than ending the chain.
                if (placement is not JObject placementObj)
                    continue;

                if (placementObj.SelectToken("origin") is not JObject originObj)
                    continue;

                var origin = new Point3d(
                    originObj.Value<double>("x"),
                    originObj.Value<double>("y"),
                    originObj.Value<double>("z")
                );

                if (placementObj.SelectToken("xAxis") is not JObject xAxisObj ||
                    placementObj.SelectToken("yAxis") is not JObject yAxisObj ||
                    placementObj.SelectToken("zAxis") is not JObject zAxisObj)
                    continue;

                // Normalizing drops the length of each axis vector, so the frame carries rotation
                // and translation but no scale.
                var xAxis = new Vector3d(
                    xAxisObj.Value<double>("x"),
                    xAxisObj.Value<double>("y"),
                    xAxisObj.Value<double>("z")
                ).GetNormal();

                var yAxis = new Vector3d(
                    yAxisObj.Value<double>("x"),
                    yAxisObj.Value<double>("y"),
                    yAxisObj.Value<double>("z")
                ).GetNormal();

                var zAxis = new Vector3d(
                    zAxisObj.Value<double>("x"),
                    zAxisObj.Value<double>("y"),
                    zAxisObj.Value<double>("z")
                ).GetNormal();

                // Maps the world frame onto the placement frame, so world (1,0,0) lands at origin
                // + xAxis.
                var transformMatrix = Matrix3d.AlignCoordinateSystem(
                    Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                    origin, xAxis, yAxis, zAxis
                );

                composite = composite * transformMatrix;
            }

            return composite;
        }

        /// <summary>
        /// blockRef must be open for write, and PODIUM_DATA must be registered in the drawing's
        /// RegApp table, for AutoCAD to accept the new extended data.
        /// </summary>
        public static void SaveOriginalMatrix(BlockReference blockRef, Transaction tr, Matrix3d originalMatrix, string elementId)
        {
            double[] matrixData = originalMatrix.ToArray();
            using (var rb = new ResultBuffer())
            {
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "PODIUM_DATA"));
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, elementId));

                foreach (double value in matrixData)
                {
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataReal, value));
                }

                blockRef.XData = rb;
            }
        }
        public static OriginalPlacementData GetOriginalPlacementData(BlockReference blockRef, Transaction tr)
        {
            var result = OriginalPlacementData.Invalid;
            using (var rb = blockRef.GetXDataForApplication("PODIUM_DATA"))
            {
                if (rb == null)
                {
                    return result;
                }
                var data = rb.AsArray();

                var matrixValues = new List<double>();

                // Index 0 holds the application name, so reading starts at 1. The id counts only
                // when it sits at index 1, matching the order SaveOriginalMatrix writes.
                for (int i = 1; i < data.Length; i++)
                {
                    var value = data[i];

                    if (i == 1 && value.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    {
                        result.Id = value.Value.ToString() ?? string.Empty;
                    }
                    else if (value.TypeCode == (int)DxfCode.ExtendedDataReal)
                    {
                        // Reals after the sixteenth are ignored, so the matrix is built from the
                        // first 16 only.
                        if (matrixValues.Count >= 16)
                        {
                            break;
                        }
                        matrixValues.Add((double)value.Value);
                    }
                }


                // With fewer than 16 reals, or with a missing or empty id, the result stays the
                // Invalid value with its identity matrix.
                if (matrixValues.Count == 16 && !string.IsNullOrEmpty(result.Id))
                {
                    result.OriginalMatrix = new Matrix3d(matrixValues.ToArray());
                    result.IsValid = true;
                }
            }
            return result;
        }
    }

    public struct OriginalPlacementData { 
        public string Id { get; set; }
        public bool IsValid { get; set; }
        public Matrix3d OriginalMatrix { get; set; }

        /// <summary>
        /// Each read builds a new value with IsValid false, an identity matrix and a null Id.
        /// </summary>
        public static OriginalPlacementData Invalid => new OriginalPlacementData
        {
            IsValid = false,
            OriginalMatrix = Matrix3d.Identity
        };
    }
}
