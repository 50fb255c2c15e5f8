using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Podium_AutoCAD.Json;
using Podium_AutoCAD.Data;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using static Podium_AutoCAD.Json.ApartmentUnitJson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Podium_AutoCAD.Utils
{
    public class ApartmentUnitHelpers
    {
        /// <summary>
        /// The prefix is added to every layer created below and stripped again when reading a
        /// polyline's layer back into a room type, so both places depend on this exact text.
        /// </summary>
        private const string LayerPrefix = "Podium_";
        // Static dictionary containing values for each unique room name (String-Based Hardcoded Map)
        private static readonly Dictionary<string, (string Code, string Category)> NameToMultiValueMap =
        new Dictionary<string, (string, string)>
        {
            // Key (Room Name)   {C1_Uniclass_Code, C2_Room_Category}
            { "Balcony", ("SL_45_10_06", "H") },
            { "Living Room", ("SL_45_10_49", "F") },
            { "Kitchen", ("SL_45_10_23", "F") },
            { "Bathroom", ("SL_25_80_08", "F") },
            { "Bedroom", ("SL_45_10_09", "F") },
            { "Passage", ("SL_90_10_36", "F") },
            { "Void Area", ("SL_90_60_64", "-") } ,
            { "Study Room", ("SL_45_10_08", "-") } ,

        };
        /// <summary>
        /// Creates or checks one prefixed layer per room type, each with its own ACI colour, inside
        /// a single transaction.
        /// </summary>
        public static void CreateUnitLayers()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The two arrays are parallel: the name at index i gets the colour at index i, so
                // reordering one without the other recolours layers.
                string[] layerNames = new string[] { "UNIT EDGE", "Wall", "Balcony", "Living Room", "Kitchen", "Bathroom", "Bedroom", "Passage", "Void Area", "Study Room" };
                short[] colorIndices = new short[] { 4, 1, 2, 3, 5, 6, 7, 8, 9, 10 };
                // If the lengths differ, the method returns before Commit, so the transaction is
                // disposed and no layers are created.
                if (layerNames.Length != colorIndices.Length)
                {
                    return;
                }

                for (int i = 0; i < layerNames.Length; i++)
                {
                    string currentLayerName = LayerPrefix + layerNames[i];
                    short colorIndex = colorIndices[i];

                    // Call the centralized function
                    PropertyHelpers.CheckOrCreateLayer(tr, db, currentLayerName, Color.FromColorIndex(ColorMethod.ByAci, colorIndex));
                }

                // Without this commit, any layers created in the loop would be rolled back when
                // the transaction is disposed.
                tr.Commit();
            }
        }
        /// <summary>
        /// Asks for a unit name, reads the selected closed polylines into UnitPolylineData, then
        /// fills in areas and placements and writes the JSON. It returns an empty list on cancel,
        /// on a blank name or when nothing is selected, and in those cases nothing is exported.
        /// </summary>
        public static List<UnitPolylineData> RunRoomProcessingCommand()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            PromptStringOptions pso = new PromptStringOptions("\nEnter a Name for the Apartment Unit file: ")
            {
                AllowSpaces = true
            };

            // Prompt the user for the name at the command line
            PromptResult pr = ed.GetString(pso);

            // Check if the user cancelled or provided no input
            if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult))
            {
                ed.WriteMessage("\nOperation cancelled or no name provided.");
                // Return empty list instead of void
                return new List<UnitPolylineData>();
            }

            // The trimmed name becomes the unit element's name and the JSON file name, so it must
            // contain only characters allowed in file names.
            string unitName = pr.StringResult.Trim();

            // --- Polyline Finding and Data Extraction ---

            // 1. Find Polylines using the 'Podium_' prefix
            var roomPolyIds = FindRoomPolylines();
            if (!roomPolyIds.Any())
            {
                // Return empty list if nothing is found
                return new List<UnitPolylineData>();
            }

            // 2. Instantiate the list of data classes to hold processed data.
            List<UnitPolylineData> allUnitData = new List<UnitPolylineData>();
            ed.WriteMessage($"\nFound {roomPolyIds.Count} polylines for processing...");

            // 3. Start Transaction for processing data
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                int processedCount = 0;

                foreach (var polyId in roomPolyIds)
                {
                    Polyline poly = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;

                    // Open polylines are skipped here, and polylines with fewer than 3 vertices
                    // come back with null coordinates and are dropped below, so processedCount can
                    // be lower than the selection count.
                    if (poly != null && poly.Closed)
                    {
                        // Get uniform, sorted, and transformed coordinates
                        var (originalCoords, transformedCoords) = GetSortedAndTransformedPolylineCoords(poly);

                        // The selection filter matches "Podium_" anywhere in the layer name, but
                        // the prefix is only stripped when it starts the name. Any other layer
                        // keeps its full name as the room type.
                        string polyLayerName = poly.Layer;

                        // Strip the project prefix from the layer name to get the type
                        string unitType = polyLayerName.StartsWith(LayerPrefix)
                                          ? polyLayerName.Substring(LayerPrefix.Length)
                                          : polyLayerName;


                        // Generate Unique ID for Shape (UnitHash) 
                        string unitHash = GenerateCoordinateHash(transformedCoords);

                        // Unique Polyline Guid
                        string unitGuid = System.Guid.NewGuid().ToString("D");


                        // Assignment with Fallback Logic
                        string nature = "spatial";
                        string type = "Room";
                        string typeName = "Room";

                        // These comparisons are exact and case-sensitive. A layer whose stripped
                        // name matches none of them is written as Type "Room" with TypeName
                        // "Room".
                        if (unitType == "UNIT EDGE")
                        {
                            // The lowercase "unit" is the value ExportUnitDataToJson looks for
                            // when it picks the parent element, so both places must spell it the
                            // same way.
                            type = "unit";
                            typeName = unitName;
                        }
                        else if (unitType == "Balcony" || unitType == "Void Area")
                        {
                            // Balcony and Void Area become "Zone", which leaves them out of the
                            // room counts and areas in CalculateUnitMetrics.
                            type = "Zone";
                            typeName = unitType;
                        }
                        else if (unitType == "Wall")
                        {
                            type = "wall";
                            typeName = "Intertenancy wall";
                        }

                        // Criteria for inclusion: transformedCoords must not be null (passed geometry validation)
                        if (transformedCoords != null)
                        {
                            UnitPolylineData roomPolyData = new UnitPolylineData
                            {
                                Name = unitType, // Store the Layer Name 
                                UnitHash = unitHash,
                                UnitGuid = unitGuid,
                                Nature = nature,
                                Type = type,
                                TypeName = typeName,
                                PolylineHandle = poly.Handle.ToString(),
                                OriginalCoordinates = originalCoords,
                                TransformedCoordinates = transformedCoords  // coordinates for JSON output, address metrics.
                            };

                            // ADD TO LIST BEFORE JSON EXPORT
                            allUnitData.Add(roomPolyData);
                            processedCount++;
                        }
                    }
                }

                tr.Commit();
                ed.WriteMessage($"\n--- Processing Complete: {processedCount} units successfully processed ---");

                if (allUnitData.Count > 0)
                {
                    ed.WriteMessage($"\nReady to serialize data for {allUnitData.Count} elements.");
                }
            }

            // Areas must be assigned before export, because CalculateUnitMetrics sums them.
            AssignUnitAreas(allUnitData);

            // Placements must also be set before export, because each relationship's origin is
            // read from PlacementX and PlacementY.
            CalculateUnitPlacements(allUnitData);

            // The depth is both the extrusion depth of every element and the unit's height.
            ExportUnitDataToJson(allUnitData, unitName, 2.8);
            return allUnitData;
        }
        /// <summary>
        /// Calculates the area of a polygon defined by a list of coordinates using the Shoelace Formula.
        /// </summary>
        private static double CalculateAreaFromCoords(List<Point2d> coords)
        {
            // Fewer than 3 points cannot enclose an area, so the result is 0.
            if (coords == null || coords.Count < 3) return 0.0;

            // A repeated closing point adds a zero term, because its segment runs from a point to
            // itself. So lists with or without the duplicate give the same area.
            double area = 0.0;
            int n = coords.Count;

            for (int i = 0; i < n; i++)
            {
                Point2d p1 = coords[i];
                // Wrap around to the first point for the last segment calculation
                Point2d p2 = (i == n - 1) ? coords[0] : coords[i + 1];

                // Shoelace term: x_i * y_{i+1} - x_{i+1} * y_i
                area += (p1.X * p2.Y) - (p2.X * p1.Y);
            }

            // Area is half the sum, and typically positive for a Counter-Clockwise (CCW) polygon
            return Math.Abs(area) / 2.0;
        }
        /// <summary>
        /// Computes the area from OriginalCoordinates, which are in drawing units and in drawing
        /// position. The shape is the same as the transformed one, so the area matches.
        /// </summary>
        public static void AssignUnitAreas(List<UnitPolylineData> unitDataList)
        {
            // Calculate the area of each polygon
            foreach (var unit in unitDataList)
            {
                // Calculate the area of the original (reordered) polygon
                double calculatedArea = CalculateAreaFromCoords(unit.OriginalCoordinates);
                unit.Area = calculatedArea;
            }
        }
        /// <summary>
        /// Selects all LWPOLYLINE entities whose Layer Name matches the wildcard filter (*Podium_*).
        /// </summary>
        private static List<ObjectId> FindRoomPolylines()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor; // Modal dependency on Editor

            // Define the layer filter pattern *Podium_*
            string layerFilter = "*Podium_*";

            // Build Selection Filter to include all LWPOLYLINE on the wildcard layers
            SelectionFilter selFilter = new SelectionFilter(new TypedValue[] {
                // 1. Filter by Entity Type: only 'LWPOLYLINE'
                        new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),

                // 2. Filter by Layer Name: Must use the correct DXF code for layer (8) and the wildcard filter
                new TypedValue((int)DxfCode.LayerName, layerFilter)
            });

            // A selection that is cancelled or empty returns an empty list, which makes the caller
            // stop before any transaction or export.
            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect all Polylines on layers matching 'Podium_': "
            };

            // Use modal Editor.GetSelection
            PromptSelectionResult psr = ed.GetSelection(pso, selFilter);

            if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
            {
                ed.WriteMessage("\nNo valid Polylines selected on layers matching 'Podium_'.");
                return new List<ObjectId>();
            }

            // Only LWPOLYLINE entities on matching layers can be in this list, because of the
            // filter above.
            return psr.Value.GetObjectIds().ToList();
        }
        // Helper function to ensure orthogonal points are snapped exactly to 0.0 if they are near zero.
        private static Point2d SnapOrthogonal(Point2d p)
        {
            // Displacement can leave a tiny residue such as -1e-12 instead of zero. Formatted with
            // F6 that prints as "-0.000000" rather than "0.000000", which would change the
            // coordinate hash for the same shape.
            double x = Math.Abs(p.X) < 1e-9 ? 0.0 : p.X;
            double y = Math.Abs(p.Y) < 1e-9 ? 0.0 : p.Y;
            return new Point2d(x, y);
        }
        /// <summary>
        /// Extracts (1) original coordinates, and (2) sorted, normalized coordinates (X, Y)
        /// relative to the non-closing vertex with minimum X and Y.
        /// </summary>
        private static (List<Point2d> OriginalCoords, List<Point2d> TransformedCoords) GetSortedAndTransformedPolylineCoords(Polyline poly)
        {
            // A null tuple means the polyline cannot be used, and the caller drops it.
            if (poly == null || poly.NumberOfVertices < 3 || !poly.Closed)
            {
                return (null, null);
            }

            // --- 1. Extract vertices and validate closure status ---
            List<Point2d> originalPoints = new List<Point2d>();
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                originalPoints.Add(poly.GetPoint2dAt(i));
            }

            // Check if the polyline is marked as closed, but explicitly repeats the first vertex.
            // If repeated, remove the last vertex to ensure the point list only contains unique vertices.
            if (originalPoints.Count > 1 && originalPoints[0].IsEqualTo(originalPoints.Last(), new Tolerance(1e-9, 1e-9)))
            {
                originalPoints.RemoveAt(originalPoints.Count - 1);
            }

            // --- 2. Find the starting index: Minimum X, then Minimum Y ---
            int startIndex = 0;

            // Find the index of the vertex with the absolute minimum X (and Y as tie-breaker)
            for (int i = 1; i < originalPoints.Count; i++)
            {
                Point2d currentPt = originalPoints[i];
                Point2d startPt = originalPoints[startIndex];

                // If current point is left of start point, or same X but is lower Y, update start.
                if (currentPt.X < startPt.X - 1e-9 ||
                   (Math.Abs(currentPt.X - startPt.X) < 1e-9 && currentPt.Y < startPt.Y))
                {
                    startIndex = i;
                }
            }

            // --- 3. Reorder points starting from the minimum vertex ---
            // Create a new list starting at startIndex and wrapping around the existing list
            List<Point2d> reorderedPoints = new List<Point2d>();
            // Rotates the list so it starts at the chosen vertex. For example, [A,B,C,D] with
            // startIndex 2 becomes [C,D,A,B].
            reorderedPoints.AddRange(originalPoints.Skip(startIndex));
            reorderedPoints.AddRange(originalPoints.Take(startIndex));

            // --- 4. Enforce CCW Orientation ---
            if (!IsAntiClockwise(reorderedPoints))
            {
                // Reverse the list to change orientation (CW to CCW)
                reorderedPoints.Reverse();

                // After reversing, the minimum vertex is no longer at index 0,
                // so the starting index must be found again.
                int newStartIndex = reorderedPoints.FindIndex(p => p.IsEqualTo(originalPoints[startIndex], new Tolerance(1e-9, 1e-9)));

                // Re-apply the rotation to ensure closure starts at the minimum vertex (for clean list)
                List<Point2d> tempReordered = new List<Point2d>();
                tempReordered.AddRange(reorderedPoints.Skip(newStartIndex));
                tempReordered.AddRange(reorderedPoints.Take(newStartIndex));

                reorderedPoints = tempReordered;
            }

            // Ensure the final list remains explicitly closed for clean coordinate hash input.
            if (!reorderedPoints[0].IsEqualTo(reorderedPoints.Last(), new Tolerance(1e-9, 1e-9)))
            {
                reorderedPoints.Add(reorderedPoints[0]);
            }

            // --- 5. Create the normalized list (moved down in sequence) ---
            List<Point2d> normalizedPoints = reorderedPoints
                // Initialize a new list for the normalized outputs
                .Select(p => new Point2d(
                    p.X,
                    p.Y
                ))
                .ToList();

            // Every point is shifted by the same vector, so the start vertex (minimum X, then
            // minimum Y) lands on (0,0). For example, (10,5),(18,5),(18,12),(10,12) becomes
            // (0,0),(8,0),(8,7),(0,7),(0,0).
            Point2d pivot = normalizedPoints[0];
            Matrix2d displaceMatrix = Matrix2d.Displacement(new Vector2d(-pivot.X, -pivot.Y));

            // Apply displacement to the normalized list, using TransformBy and ORTHO SNAPPING
            for (int i = 0; i < normalizedPoints.Count; i++)
            {
                Point2d transformedPoint = normalizedPoints[i].TransformBy(displaceMatrix);
                // APPLY ORTHO SNAP HERE
                transformedPoint = SnapOrthogonal(transformedPoint);
                normalizedPoints[i] = transformedPoint;
            }

            // Re-enforce closure (duplicate start vertex at the end).
            // Floating point drift from the transformation may break the closure check.
            if (!normalizedPoints[0].IsEqualTo(normalizedPoints.Last(), new Tolerance(1e-9, 1e-9)))
            {
                normalizedPoints.Add(normalizedPoints[0]);
            }

            // Callers depend on the order of the pair: original (drawing position) first, then
            // normalised.
            return (reorderedPoints, normalizedPoints);
        }
        private static bool IsAxisAligned(Vector2d v)
        {
            // Check horizontal or vertical alignment (epsilon 1e-6)
            return Math.Abs(v.X) < 1e-6 || Math.Abs(v.Y) < 1e-6;
        }
        /// <summary>
        /// True only when every corner joins two non-degenerate, axis-aligned edges at a right
        /// angle. Indices wrap, so the closing corner is checked too.
        /// </summary>
        private static bool IsOrthogonalPolyline(Polyline poly)
        {
            // A closed rectilinear outline needs at least 4 vertices.
            if (poly == null || !poly.Closed || poly.NumberOfVertices < 4)
                return false;

            int count = poly.NumberOfVertices;

            // Last vertex duplicates first in closed polyline
            int effectiveCount = poly.GetPoint2dAt(0).IsEqualTo(
                poly.GetPoint2dAt(count - 1),
                new Tolerance(1e-9, 1e-9)) ? count - 1 : count;

            for (int i = 0; i < effectiveCount; i++)
            {
                Point2d p0 = poly.GetPoint2dAt((i - 1 + effectiveCount) % effectiveCount);
                Point2d p1 = poly.GetPoint2dAt(i);
                Point2d p2 = poly.GetPoint2dAt((i + 1) % effectiveCount);

                Vector2d v1 = p1 - p0;
                Vector2d v2 = p2 - p1;

                // 1. Each segment must be axis-aligned
                if (!IsAxisAligned(v1) || !IsAxisAligned(v2))
                    return false;

                //  Dot product (should be near 0)
                // If both vectors are axis-aligned and dot product near 0, they are perpendicular. 
                if (Math.Abs(v1.DotProduct(v2)) > 1e-6)
                    return false;

                // 3. Non-degenerate segments
                if (v1.Length < 1e-6 || v2.Length < 1e-6)
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Checks if a polygon defined by a list of coordinates is oriented Anti-Clockwise (CCW).
        /// </summary>
        private static bool IsAntiClockwise(List<Point2d> coords)
        {
            // This sum equals minus twice the signed area. For example, the square
            // (0,0),(1,0),(1,1),(0,1) gives 0 + 0 - 2 + 0 = -2, which means anticlockwise.
            double signedArea = 0.0;

            for (int i = 0; i < coords.Count; i++)
            {
                Point2d p1 = coords[i];
                // Wrap to the first point (index 0) for the closing segment calculation
                Point2d p2 = (i == coords.Count - 1) ? coords[0] : coords[i + 1];

                // Formula: Sum of (x_{i+1} - x_i) * (y_{i+1} + y_i) across all edges
                signedArea += (p2.X - p1.X) * (p2.Y + p1.Y);
            }

            // CW polygons yield a positive sum; CCW polygons yield a negative sum.
            return signedArea < 0;
        }
        /// <summary>
        /// Generates the first 8 HEX characters (first four bytes) of the SHA256 hash
        /// for the given list of coordinates.
        /// </summary>
        private static string GenerateCoordinateHash(List<Point2d> coords)
        {
            // The caller already drops null coordinates, so this placeholder hash never reaches
            // the output.
            if (coords == null || coords.Count == 0)
            {
                return "00000000";
            }

            // Join coordinates in a consistent string format for hashing
            // Coordinates are rounded to 6 decimal places for consistent hashing across sessions
            string hashInput = string.Join("|", coords.Select(p => $"{p.X:F6},{p.Y:F6}"));

            using (var sha256 = SHA256.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(hashInput);
                byte[] hashBytes = sha256.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();

                // Take first four bytes (8 hex characters) and convert to string
                for (int i = 0; i < 4; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }
        /// <summary>
        /// Sets each element's placement to the vector from the unit edge's first original vertex
        /// to its own first original vertex. For example, an edge starting at (10,5) and a room
        /// starting at (12,9) give placement (2,4), and the unit edge itself gets (0,0).
        /// </summary>
        private static bool CalculateUnitPlacements(List<UnitPolylineData> unitDataList)
        {
            if (unitDataList == null || unitDataList.Count == 0) return false;

            // Only the first UNIT EDGE is used as the pivot. The lookup is by Name and ignores
            // case.
            var unitEdge = unitDataList.FirstOrDefault(u => u.Name.Equals("UNIT EDGE", StringComparison.OrdinalIgnoreCase));
            if (unitEdge == null)
            {
                AcApp.ShowAlertDialog("UNIT EDGE is missing.");
                return false;
            }

            if (unitEdge.OriginalCoordinates == null || unitEdge.OriginalCoordinates.Count == 0)
                return false;

            // Pivot point (first coordinate of UnitEdge)
            Point2d pivot = unitEdge.OriginalCoordinates[0];

            foreach (var unit in unitDataList)
            {
                // Elements without coordinates are placed at the pivot.
                if (unit.OriginalCoordinates == null || unit.OriginalCoordinates.Count == 0)
                {
                    unit.PlacementX = 0.0;
                    unit.PlacementY = 0.0;
                    continue;
                }

                // Use the original polyline’s first coordinate for placement
                Point2d corner = unit.OriginalCoordinates[0];

                // Compute vector from pivot to corner
                Vector2d displacement = pivot.GetVectorTo(corner);

                // Assign placement
                unit.PlacementX = displacement.X;
                unit.PlacementY = displacement.Y;
            }

            return true;
        }
        /// <summary>
        /// Looks up C1_Uniclass_Code and C2_Room_Category based on the unique Name.
        /// </summary>
        private static (string Code, string Category) GetValuesByName(string roomName)
        {
            // Find the name (trimmed)
            if (NameToMultiValueMap.TryGetValue(roomName.Trim(), out var values))
            {
                return values;
            }

            // Default path if name not found
            return ("Unknown A", "Unknown B");
        }
        /// <summary>
        /// Calculates dynamic metrics for the Apartment Unit based on collected polyline data, 
        /// including area sums and counts for specific room types.
        /// </summary>
        private static DynamicFacetsUnit CalculateUnitMetrics(List<UnitPolylineData> allUnitData)
        {
            // Initialize the facets object with default/static metrics
            DynamicFacetsUnit facetsUnit = new DynamicFacetsUnit
            {
                type = "",
                mirror = false, // Assuming static for now
                location = null, // Assuming static for now
                uniClassCode = "SL_45_10_UNIT",
                metricRefCode = "SL_45_10_UNIT",
                bedroomArea = 0.0,
                bathroomArea = 0.0,
                livingroomArea = 0.0,
                bedroomCount = 0,
                bathroomCount = 0,
                livingroomCount = 0
            };

            // Filter for only 'Room' type elements
            var rooms = allUnitData.Where(u => u.Type.Equals("Room", StringComparison.OrdinalIgnoreCase));

            foreach (var room in rooms)
            {
                string roomName = room.Name.Trim();

                // 1. Calculate Bedroom Metrics
                if (roomName.Equals("Bedroom", StringComparison.OrdinalIgnoreCase))
                {
                    facetsUnit.bedroomCount += 1;
                    facetsUnit.bedroomArea += room.Area;
                }
                // 2. Calculate Bathroom Metrics
                else if (roomName.Equals("Bathroom", StringComparison.OrdinalIgnoreCase))
                {
                    facetsUnit.bathroomCount += 1;
                    facetsUnit.bathroomArea += room.Area;
                }
                // 3. Calculate Living Room Metrics
                else if (roomName.Equals("Living Room", StringComparison.OrdinalIgnoreCase))
                {
                    facetsUnit.livingroomCount += 1;
                    facetsUnit.livingroomArea += room.Area;
                }
            }

            // Set the final type string (e.g., "3R" for 3 Bedrooms)
            facetsUnit.type = $"{facetsUnit.bedroomCount}R";

            return facetsUnit;
        }
        /// <summary>
        /// Exports the list of processed polyline data into a JSON file structure compatible with the target system.
        /// </summary>
        private static void ExportUnitDataToJson(List<UnitPolylineData> unitDataList, string unitName, double unitDepth)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (unitDataList == null || unitDataList.Count == 0)
            {
                ed.WriteMessage("\nError: The list of unit data is empty. Nothing to export.");
                return;
            }

            // --- 1. Find and CACHE the mandatory Unit ID BEFORE the main loop ---
            var unitEdgeData = unitDataList.FirstOrDefault(u => u.Type.Equals("unit", StringComparison.OrdinalIgnoreCase));
            string unitEdgeGuid = null;

            if (unitEdgeData != null)
            {
                unitEdgeGuid = unitEdgeData.UnitGuid; //  Cached ID for relationship assembly (sourceId)
            }
            else
            {
                ed.WriteMessage("\nError: Unit Edge polyline is missing.");
                return;
            }

            // --- Calculate Dynamic Facets Metrics ---
            // This calculation is independent of the geometry list loop and can run safely here.
            DynamicFacetsUnit facetsUnit = CalculateUnitMetrics(unitDataList);
            // --- END Calculate Dynamic Facets Metrics ---

            // --- 2. Structure Data for JSON ---
            List<JsonElementBase> elements = new List<JsonElementBase>();
            List<JsonRelationship> relationships = new List<JsonRelationship>();

            // Iterate through the data and populate the lists
            foreach (var item in unitDataList)
            {
                // Convert transformed Autodesk.AutoCAD.Geometry.Point2d list to JSON Coordinate list
                List<Coordinate> jsonCoords = item.TransformedCoordinates
                    .Select(p => new Coordinate { x = p.X, y = p.Y })
                    .ToList();

                //  Visual 2D Generation
                // Define RGB values (R, G, B)
                List<double> colorCategory = new List<double> { 0.611764705882353, 0.6392156862745098, 0.6862745098039216 };

                // Determine opacity based on Type
                double opacityValue = 0.5;
                // The unit outline is written fully transparent, walls fully opaque, and
                // everything else at half opacity.
                if (item.Type == "unit")
                    opacityValue = 0.0;
                else if (item.Type == "wall")
                    opacityValue = 1.0;

                // PrimaryGeometry construction
                var primaryGeometry = new PrimaryGeometry
                {
                    type = "extrusion2d",
                    unit = "METER",
                    style = new Style
                    {
                        type = "basic",
                        value = new StyleValue { color = colorCategory, opacity = opacityValue }
                    },
                    value = new Value
                    {
                        depth = unitDepth,
                        profile = new Profile
                        {
                            outerLoop = jsonCoords,
                            innerLoops = new List<object>()
                        }
                    }
                };

                var geometry = new Dictionary<string, PrimaryGeometry>
                {
                    { "primary", primaryGeometry }
                };

                // Check if the current item is a Room, Zone or wall (INSIDE the loop)
                if (item.Type == "Room" || item.Type == "Zone" || item.Type == "wall")
                {
                    var uniclassValues = GetValuesByName(item.Name);
                    var uniclassCode = uniclassValues.Code;
                    var typeCategory = uniclassValues.Category;

                    var element = new JsonElementRoom
                    {
                        id = item.UnitGuid, //  Using the polyline GUID
                        hash = item.UnitHash,
                        name = item.Name,
                        type = item.Type,
                        nature = item.Nature,
                        geometry = geometry,
                        dynamicFacets = new DynamicFacetsRoom
                        {
                            name = item.Name,
                            uniclassCode = uniclassCode,
                            componentType = typeCategory,
                            metricRefCode = uniclassCode
                        }
                    };

                    elements.Add(element);

                    // --- Relationship Creation for Room ---
                    JsonRelationship relationship = new JsonRelationship
                    {
                        id = System.Guid.NewGuid().ToString("D"), // Separate GUID for relationship
                        type = "isDecomposedBy",
                        nature = "relationship",
                        sourceId = unitEdgeGuid, //  Referencing the unit GUID (cached from unitEdgeData)
                        targetId = item.UnitGuid, //  Referencing the polyline GUID
                        dynamicFacets = new DynamicFacetsRelationship
                        {
                            placement = new Placement
                            {
                                value = new PlacementValue
                                {
                                    xAxis = GlobalAxes.XAxisVector,
                                    yAxis = GlobalAxes.YAxisVector,
                                    zAxis = GlobalAxes.ZAxisVector,
                                    origin = new ThreeDCoordinate
                                    {
                                        x = item.PlacementX,
                                        y = item.PlacementY,
                                        z = 0.0 // Z-coordinate (always 0)
                                    }
                                }
                            }
                        }
                    };

                    relationships.Add(relationship);
                    // --- End Relationship Creation ---
                }
                else if (item.Type == "unit")
                {
                    //  Dimension properties
                    unitDimensions dimensionsObj = new unitDimensions
                    {
                        width = new widthValue
                        {
                            unit = "METER",
                            value = Math.Round(item.TransformedCoordinates.Max(p => p.X), 4)
                        },
                        height = new heightValue
                        {
                            unit = "METER",
                            value = unitDepth
                        },
                        length = new lengthValue
                        {
                            unit = "METER",
                            value = Math.Round(item.TransformedCoordinates.Max(p => p.Y), 4)
                        }
                    };

                    // Facets Instantiation 
                    DynamicFacetsUnit unitFacets = new DynamicFacetsUnit
                    {
                        // Copy data from the calculator
                        type = facetsUnit.type,
                        mirror = facetsUnit.mirror,
                        location = facetsUnit.location,
                        bedroomArea = facetsUnit.bedroomArea,
                        bathroomArea = facetsUnit.bathroomArea,
                        livingroomArea = facetsUnit.livingroomArea,
                        bedroomCount = facetsUnit.bedroomCount,
                        bathroomCount = facetsUnit.bathroomCount,
                        livingroomCount = facetsUnit.livingroomCount,
                        uniClassCode = facetsUnit.uniClassCode,
                        metricRefCode = facetsUnit.metricRefCode,

                        // Add the pre-filled dimensions object
                        unitDimensions = dimensionsObj
                    };

                    var unitTemplate = new TemplateUnit
                    {
                        id = "",
                        name = unitName, // Use the file name, like "0206"
                        templateVersion = "1.0.0"
                    };

                    // Group Element
                    var unitElement = new JsonElementUnit
                    {
                        id = item.UnitGuid, //  Unit GUID
                        hash = item.UnitHash,
                        name = unitName,
                        type = item.Type,
                        nature = item.Nature,
                        geometry = geometry,
                        template = unitTemplate, // Include the template structure
                        dynamicFacets = unitFacets // Include the calculated Dynamic Facets
                    };
                    elements.Add(unitElement);
                }
                // --- End Unit Type Handling ---
                // --- End Room/Zone Type Logic ---
            }

            // --- 3. Final Assembly and Export ---
            var container = new ElementContainer
            {
                errors = new List<object>(),
                elements = elements,
                relationships = relationships
            };

            try
            {
                // Set formatting to 'Formatting.Indented' for readability (pretty print)
                string jsonString = JsonConvert.SerializeObject(container, Formatting.Indented);

                // Get the current user's Downloads folder path
                string downloadsPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                downloadsPath = Path.Combine(downloadsPath, "Downloads");

                // Ensure the Downloads folder exists
                if (!Directory.Exists(downloadsPath))
                {
                    ed.WriteMessage($"\nError: Downloads folder not found at {downloadsPath}.");
                    return;
                }

                // An existing file with the same name is overwritten. Characters that are not
                // allowed in file names make the write throw, and the catch below reports it.
                string jsonFileName = $"{unitName}.json";

                // Construct the full path: C:\Users\YourUser\Downloads\YourFileName.json
                string fullPath = Path.Combine(downloadsPath, jsonFileName);

                File.WriteAllText(fullPath, jsonString);

                // Confirmation message now shows the full path
                ed.WriteMessage($"\nSUCCESS: Data exported to JSON. File saved to: {fullPath}");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nEXPORT FAILED: An error occurred: {ex.Message}");
            }
        }
        private static class GlobalAxes
        {
            // Assuming X and Y axes for the unit are standard
            public static readonly ThreeDCoordinate XAxisVector = new ThreeDCoordinate { x = 1.0, y = 0.0, z = 0.0 };
            public static readonly ThreeDCoordinate YAxisVector = new ThreeDCoordinate { x = 0.0, y = 1.0, z = 0.0 };
            public static readonly ThreeDCoordinate ZAxisVector = new ThreeDCoordinate { x = 0.0, y = 0.0, z = 1.0 };
        }
    }
}
