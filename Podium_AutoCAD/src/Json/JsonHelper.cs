/*
 * Applies an AutoCAD move or rotation to the placement frames stored in the JSON relationships for
 * one element. UpdateElementPlacementInJson finds two isDecomposedBy relationships: the element's
 * own, and the one placing the parent that generates it. It hands each to ApplyPlacementDeltas,
 * which moves the origin with the full transform and turns the x and y axes with the rotation-only
 * matrix through ApplyVectorTransformation. The JObject is edited in place, and each step logs to
 * the editor and reports success as a bool.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Exception = System.Exception;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Podium_AutoCAD.Json
{
    public static class JsonHelper
    {
        /// <summary>
        /// The json object is changed in place and the ref is never reassigned. Returns false if
        /// either relationship is missing or any of its facets could not be updated, yet still
        /// updates whichever one was found. Only the first match of each kind is used.
        /// </summary>
        public static bool UpdateElementPlacementInJson(
            ref JObject json,
            string elementId,
            Matrix3d deltaTransform,
            Matrix3d rotationOnly,
            Editor ed)
        {
            var relationships = json["relationships"] as JArray;
            if (relationships == null) return false;

            bool allUpdatesSuccessful = true;

            // --- Step 1: Find both placement relationship objects ---

            // This is the direct placement record (Rel 1).
            var relIsDecomposedBy = relationships.OfType<JObject>().FirstOrDefault(r =>
                string.Equals(r["targetId"]?.ToString(), elementId, StringComparison.Ordinal) &&
                string.Equals(r["type"]?.ToString(), "isDecomposedBy", StringComparison.Ordinal));

            if (relIsDecomposedBy == null)
            {
                ed.WriteMessage($"\n    -> Placement Lookup Failed: 'isDecomposedBy' relationship not found for element ID {elementId}.");
                allUpdatesSuccessful = false; // This is likely an error, so we'll mark it as a failure.
            }

            // 1. Find the 'generates' relationship where our elementId is the targetId.
            var relGenerates = relationships
                .OfType<JObject>()
                .FirstOrDefault(r => (string)r["targetId"] == elementId && (string)r["type"] == "generates");

            // 2. Use the sourceId from that relationship to find the parent placement relationship.
            JObject relParentIsDecomposedBy = null;
            // The second relationship is reached in two hops. The generates link whose target is
            // this element gives the parent's id, and the isDecomposedBy link whose target is that
            // parent holds the parent's placement.
            if (relGenerates != null)
            {
                string parentSourceId = (string)relGenerates["sourceId"];
                if (parentSourceId != null)
                {
                    relParentIsDecomposedBy = relationships
                        .OfType<JObject>()
                        .FirstOrDefault(r => (string)r["targetId"] == parentSourceId && (string)r["type"] == "isDecomposedBy");
                }
            }

            if (relParentIsDecomposedBy == null)
            {
                ed.WriteMessage($"\n    -> Placement Lookup Failed: The two-step 'generates' placement relationship was not found for element ID {elementId}.");
                allUpdatesSuccessful = false; // This is likely an error.
            }

            // --- Step 2: Apply the same transformation logic to BOTH objects ---
            if (relIsDecomposedBy != null)
            {
                ed.WriteMessage($"\n    --- Applying updates to 'isDecomposedBy' placement (Rel 1) ---");
                if (!ApplyPlacementDeltas(relIsDecomposedBy, deltaTransform, rotationOnly, ed))
                {
                    ed.WriteMessage("    -> ERROR: Failed to update Rel 1 placement facets.");
                    allUpdatesSuccessful = false;
                }
            }

            // Rel 2 is itself an isDecomposedBy relationship; the 'generates' in the message
            // refers to how it was found.
            if (relParentIsDecomposedBy != null)
            {
                ed.WriteMessage($"\n    --- Applying updates to 'generates' placement (Rel 2) ---");
                if (!ApplyPlacementDeltas(relParentIsDecomposedBy, deltaTransform, rotationOnly, ed))
                {
                    ed.WriteMessage("    -> ERROR: Failed to update Rel 2 placement facets.");
                    allUpdatesSuccessful = false;
                }
            }

            return allUpdatesSuccessful;
        }

        /// <summary>
        /// A helper to apply all placement deltas (origin, xAxis, yAxis) to a single relationship object.
        /// </summary>
        private static bool ApplyPlacementDeltas(JObject relationshipObj, Matrix3d deltaTransform, Matrix3d rotationOnly, Editor ed)
        {
            // Collects failures instead of returning early, so a missing origin still lets both
            // axes be updated.
            bool anyFailure = false;


            // --- 1. Update the Origin ---
            if (relationshipObj.SelectToken("dynamicFacets.placement.value.origin") is JObject originObj && originObj["x"] != null && originObj["y"] != null)
            {
                // Only x and y are read and written. Z is set to 0 for the transform, and any z in
                // the JSON stays as it was. For example, an origin of (10, 0) under a translation
                // of (5, 2) becomes (15, 2).
                double oldX = originObj.Value<double>("x");
                double oldY = originObj.Value<double>("y");
                var oldPoint = new Point3d(oldX, oldY, 0);
                Point3d newPoint = oldPoint.TransformBy(deltaTransform);
                originObj["x"] = newPoint.X;
                originObj["y"] = newPoint.Y;
            }
            else { anyFailure = true; }

            // --- 2. Update the X-Axis ---
            if (!ApplyVectorTransformation(relationshipObj, "xAxis", rotationOnly, ed)) { anyFailure = true; }

            // --- 3. Update the Y-Axis (using the same reliable logic) ---
            if (!ApplyVectorTransformation(relationshipObj, "yAxis", rotationOnly, ed)) { anyFailure = true; }

            return !anyFailure;
        }

        /// <summary>
        /// AutoCAD vectors ignore the translation part of a matrix, which is why a separate
        /// rotation-only matrix is passed. For example, an x-axis of (1, 0) turned 90 degrees
        /// anticlockwise becomes roughly (0, 1).
        /// </summary>
        private static bool ApplyVectorTransformation(JObject relationshipObj, string vectorName, Matrix3d rotationOnly, Editor ed)
        {
            if (relationshipObj == null)
            {
                ed.WriteMessage("\nERROR: relationshipObj is null. Cannot apply vector transformation.");
                return false;
            }
            if (relationshipObj.SelectToken($"dynamicFacets.placement.value.{vectorName}") is JObject vectorObj && vectorObj["x"] != null && vectorObj["y"] != null)
            {
                double oldX = vectorObj.Value<double>("x");
                double oldY = vectorObj.Value<double>("y");
                var oldVector = new Vector3d(oldX, oldY, 0);
                var rotatedVector = oldVector.TransformBy(rotationOnly);
                vectorObj["x"] = rotatedVector.X;
                vectorObj["y"] = rotatedVector.Y;
                return true;
            }

            // Reached when the vector object or its x or y key is missing. The caller counts this
            // as a failure for the whole relationship.
            ed.WriteMessage($"\n    -> WARNING: Could not find or update JSON vector: {vectorName}");
            return false;
        }
    }
}
