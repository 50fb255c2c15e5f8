// JsonDataExtractor.cs
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Data;
using Podium_AutoCAD.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using Exception = System.Exception;

namespace Podium_AutoCAD.Json
{
    /// <summary>
    /// Walks the root JSON and hands each supported element geometry to GeometryMapper, lazily, one
    /// drawable at a time.
    /// </summary>
    public class JsonDataExtractor
    {
        // This is a generator function that yields IDrawableData items one at a time.
        public static IEnumerable<IDrawableData> GetMappedData(JObject data, string requiredNature = null)
        {
            // These are read on the first MoveNext, not when the method is called, because the
            // body is an iterator.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            if (data == null)
            {
                // The progress meter is never created on a null root, so there is nothing to stop.
                yield break;
            }

            ILookup<string, JObject> relationshipsByTargetId = null;

            if (data.TryGetValue("relationships", out var relationshipsToken) && relationshipsToken is JArray relationshipsArray)
            {
                // Grouped by targetId so each child can find the relationships pointing at it; a
                // relationship without targetId lands under the null key, and missing ids give an
                // empty group rather than an error.
                relationshipsByTargetId = relationshipsArray.OfType<JObject>().ToLookup(r => r.Value<string>("targetId"));
            }

            // --- Initialize the progress meter ---
            using var elementProcessingProgress = new ProgressMeter();


            // Without an elements array the meter is created but never started, and the loop is
            // skipped.
            if (data.TryGetValue("elements", out var elementsToken) && elementsToken is JArray elements)
            {
                // Set the total number of steps for the progress bar
                elementProcessingProgress.SetLimit(elements.Count);
                // Start the progress bar with a descriptive message
                elementProcessingProgress.Start("Processing Podium Elements...");


                // The limit counts every array entry, but non-object entries are skipped here, so
                // the bar may not reach its limit.
                foreach (JObject element in elements.OfType<JObject>())
                {
                    // Update the progress bar for each element processed
                    elementProcessingProgress.MeterProgress();

                    string elementId = element.SelectToken("id")?.Value<string>();
                    string type = element.SelectToken("type")?.Value<string>();
                    string nature = element.SelectToken("nature")?.Value<string>();

                    // Elements lacking type or nature are dropped before the nature filter, so the
                    // filter can call Equals on nature without a null check.
                    if (type == null || nature == null)
                    {
                        continue;
                    }
                    // A null or empty requiredNature means no filter; otherwise the match ignores
                    // case.
                    if (!string.IsNullOrEmpty(requiredNature) && !nature.Equals(requiredNature, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string primaryType = element.SelectToken("geometry.primary.type")?.Value<string>();
                    if (string.IsNullOrEmpty(primaryType))
                    {
                        continue;
                    }

                    // Primary types are matched case-insensitively; unknown types yield nothing.
                    if (primaryType.Equals("polyline3d", StringComparison.OrdinalIgnoreCase))
                    {
                        // Use the extracted Mapper
                        var mappedPolyline = GeometryMapper.MapDetailedPolyline3dData(data, element, relationshipsByTargetId);
                        if (mappedPolyline != null) yield return mappedPolyline;
                    }
                    else if (primaryType.Equals("extrusion2d", StringComparison.OrdinalIgnoreCase))
                    {
                        // Use the extracted Mapper
                        var mappedExtrusion = GeometryMapper.MapDetailedExtrusion(data, element, relationshipsByTargetId);
                        if (mappedExtrusion != null) yield return mappedExtrusion;
                    }
                    else if (primaryType.Equals("extrusion3dAlongPolyline", StringComparison.OrdinalIgnoreCase))
                    {
                        // Use the extracted Mapper
                        var mappedExtrusion = GeometryMapper.MapDetailedExtrusion3dAlongPolyline(data, element, relationshipsByTargetId);
                        if (mappedExtrusion != null) yield return mappedExtrusion;
                    }
                    else if (primaryType.Equals("facetedBrep", StringComparison.OrdinalIgnoreCase))
                    {
                        // Use the extracted Mapper
                        var mappedExtrusion = GeometryMapper.MapDetailedExtrusionFacetedBrep(data, element, relationshipsByTargetId);
                        if (mappedExtrusion != null) yield return mappedExtrusion;
                    }
                    else if (primaryType.Equals("extrusion", StringComparison.OrdinalIgnoreCase))
                    {
                        string secondaryType = element.SelectToken("geometry.linearSectionProfile.type")?.Value<string>();

                        if (!string.IsNullOrEmpty(secondaryType))
                        {
                            // Only arc2d profiles are handled for plain extrusions, and this check
                            // is case-sensitive, unlike the primary type checks.
                            if (secondaryType == "arc2d")
                            {
                                // Use the extracted Mapper
                                var mappedArc2d = GeometryMapper.MapDetailedArc2dData(data, element, relationshipsByTargetId);
                                if (mappedArc2d != null) yield return mappedArc2d;
                            }
                        }
                    }
                    else if (primaryType.Equals("sweptDisk", StringComparison.OrdinalIgnoreCase))
                    {
                        var sweptDiskData = GeometryMapper.MapDetailedSweptDiscData(data, element, relationshipsByTargetId);
                        if (sweptDiskData != null) yield return sweptDiskData;
                    }
                    else if (primaryType.Equals("geometryCollection", StringComparison.OrdinalIgnoreCase))
                    {
                        if (element.SelectToken("geometry.primary.value.templates") is JObject templates)
                        {
                            // Each template of a collection becomes its own drawable; the template
                            // key keeps ids distinct when one element has several templates.
                            foreach (var templateProperty in templates)
                            {
                                if (templateProperty.Value is JObject template)
                                {
                                    string templateType = template.Value<string>("type");
                                    // Capture the original keyId from the JSON
                                    string keyId = templateProperty.Key;
                                    // Use the original keyId to create a truly unique ID string
                                    string templateElementId = $"{elementId}-{keyId}";

                                    switch (templateType)
                                    {
                                        case "sweptDisk":
                                            // Pass the keyId to the mapper
                                            var sweptDiskTemplateData = GeometryMapper.MapTemplateSweptDiscData(data, element, template, keyId, relationshipsByTargetId);
                                            if (sweptDiskTemplateData != null) yield return sweptDiskTemplateData;
                                            break;

                                        case "extrusion3dAlongPolyline":
                                            // Capture the return value and pass the keyId
                                            var extrusion3dTemplateData = GeometryMapper.MapTemplateExtrusion3dAlongPolyline(data, element, template, keyId, relationshipsByTargetId);
                                            if (extrusion3dTemplateData != null) yield return extrusion3dTemplateData;
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Runs only when the caller enumerates to the end; a caller that stops early, or a
            // mapper that throws, skips it, but the meter is still disposed.
            elementProcessingProgress.Stop();
        }

        /// <summary>
        /// Climbs isDecomposedBy links from startId toward the root for at most depth steps,
        /// returning the ancestor ids in the order they are met and the placements from root to
        /// leaf.
        /// </summary>
        public static (List<string> Path, List<JToken> Placements) GetPlacementData(JObject data, string startId, ILookup<string, JObject> relationshipsByTargetId, int depth = 10)
        {
            var positionPath = new List<string>();
            var placementChain = new List<JToken>();
            bool prototypeStop = false;

            string currentId = startId;
            var elements = data.SelectToken("elements") as JArray ?? new JArray();

            // This loop starts at the element ID and moves UP the hierarchy.
            for (int i = 0; i < depth; i++)
            {
                // With no relationship index the chain is empty.
                if (relationshipsByTargetId == null) break;

                // Find the relationship where the CHILD is the target of the relationship.
                var parentRel = relationshipsByTargetId[currentId]
                               .Where(r => r != null && r.Value<string>("type") != null && r.Value<string>("type") == "isDecomposedBy")
                               .FirstOrDefault(r => r.SelectToken("dynamicFacets.placement.value") != null);

                if (parentRel == null)
                {
                    parentRel = relationshipsByTargetId[currentId]
                        .Where(r => r != null && r.Value<string>("type") != null && r.Value<string>("type") == "isDecomposedBy")
                        .FirstOrDefault();
                }

                if (parentRel == null) break; // No parent found, end of chain.

                var parentRelSource = parentRel.Value<string>("sourceId");

                var parentElementObj = elements.OfType<JObject>().FirstOrDefault(el => el.Value<string>("id") == parentRelSource);

            
                // A parent with a "prototype" key ends the climb; it is still recorded in the
                // path.
                if (parentRelSource != null && parentElementObj != null && parentElementObj.ContainsKey("prototype"))
                {
                    prototypeStop = true;
                    positionPath.Add(parentRelSource);
                    break; // Stop if a prototype is reached.
                }
                // A link with no sourceId keeps currentId unchanged, so the next step finds the
                // same link again until depth runs out.
                if (parentRelSource != null)
                {
                    positionPath.Add(parentRelSource);
                    currentId = parentRelSource; // The parent is now the current element for the next iteration
                }

                // Capture the placement from the relationship that linked the child and parent.
                var placementToken = parentRel.SelectToken("dynamicFacets.placement.value");
                // Links without a placement add to the path but not the chain, so the two lists
                // can differ in length.
                if (placementToken != null)
                {
                    placementChain.Add(placementToken);
                }
            }

            // --- ORDERING ---
            // The loop collects placements from the leaf UP to the root.
            // The placement chain is reversed to get it in root-to-leaf order for processing.
            placementChain.Reverse();
            // Placements gathered below a prototype are discarded, so a prototype-bounded
            // chain returns an empty placement list.
            if (prototypeStop)
            {
                placementChain.Clear();
            }

            return (positionPath, placementChain);
        }

        /// <summary>
        /// Returns the primary geometry value only when it is an array of coordinates; any other
        /// shape gives null.
        /// </summary>
        public static JArray GetPolylineCoords(JObject polyElement)
        {
            if (polyElement == null) return null;
            var coordsToken = polyElement.SelectToken("geometry.primary.value");
            if (coordsToken != null && coordsToken.Type == JTokenType.Array)
            {
                return (JArray)coordsToken;
            }
            return null;
        }
    }
}
