/*
 * Turns JSON elements of a scene document into typed geometry records: 3D polylines, extrusions,
 * extrusions along a path, faceted breps, arcs and swept discs. Each mapper reads the element's
 * identity fields and asks JsonDataExtractor.GetPlacementData for parent ids and placements, using
 * the relationships lookup keyed by target id and a fixed last argument of 10. It then copies the
 * raw shape tokens under geometry.primary into the record. The two template mappers take shape
 * tokens from a separate template definition but take identity, colour and placements from the
 * element. A null result means the element was rejected, and callers must skip it.
 */
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Data;
using Podium_AutoCAD.Json;
using Podium_AutoCAD.Utils;

namespace Podium_AutoCAD.Mappers
{
    /// <summary>
    /// Has only static methods and no fields, so the mappers share no state and can be called in
    /// any order.
    /// </summary>
    internal class GeometryMapper
    {
        /// <summary>
        /// Unlike the other mappers, this one has no try/catch, so exceptions reach the caller. It
        /// also does not require a placement, so an element with an empty placement list still
        /// maps. Text fields default to an empty string rather than "-".
        /// </summary>
        public static DetailedPolyline3dData? MapDetailedPolyline3dData(JObject data, JObject element, ILookup<string, JObject> relationshipsByTargetId)
        {
            // A missing or empty id rejects the element before any relationship lookup is done.
            string id = element.SelectToken("id")?.Value<string>();
            if (string.IsNullOrEmpty(id))
                return null;

            // Placement data is fetched before the coordinate check, so the lookup runs even for
            // elements later rejected for lacking coordinates.
            var (parentIds, placementDataList) = JsonDataExtractor.GetPlacementData(data, id, relationshipsByTargetId, 10);

            var coordinates = JsonDataExtractor.GetPolylineCoords(element);
            // A null from GetPolylineCoords rejects the element. Any non-null result, even an
            // empty one, is accepted.
            if (coordinates == null)
                return null;

            // An object or array colour goes through ColorHelper, while a plain scalar colour is
            // read as a string unchanged. A missing colour becomes an empty string.
            var item = new DetailedPolyline3dData
            {
                Id = id,
                Type = element.SelectToken("type")?.Value<string>() ?? string.Empty,
                Nature = element.SelectToken("nature")?.Value<string>() ?? string.Empty,
                Name = element.SelectToken("name")?.Value<string>() ?? string.Empty,
                ProductVariant = element.SelectToken("dynamicFacets.productVariantID")?.Value<string>() ?? string.Empty,
                Coordinates = coordinates,
                Color = element.SelectToken("geometry.primary.style.value.color") switch { JContainer color => ColorHelper.JTokenToHexString(color), var color => color?.Value<string>() ?? string.Empty },
                ParentIds = parentIds,
                PlacementDataList = placementDataList,
            };

            return item;
        }

        /// <summary>
        /// Maps a straight extrusion and keeps its profile, depth, colour and opacity.
        /// distributionZone elements and elements without placements are rejected. A missing depth
        /// is kept as 0 and does not reject the element, unlike the path and faceted mappers.
        /// </summary>
        public static DetailedExtrusionData? MapDetailedExtrusion(JObject data, JObject element, ILookup<string, JObject> relationshipsByTargetId)
        {
            try
            {
                // The id is not checked for null here, unlike the polyline mapper. Any exception
                // raised from here down is swallowed by the catch at the end and turns into null.
                var type = element.Value<string>("type");
                string id = element.Value<string>("id");
                string natureValue = element.Value<string>("nature") ?? "-";

                // This check runs before the placement lookup, so distributionZone elements cost
                // no relationship search.
                if (type == "distributionZone")
                    return null;

                var (parentIds, placementList) = JsonDataExtractor.GetPlacementData(data, id, relationshipsByTargetId, 10);

                // An element with no placement found is dropped even when its geometry is
                // complete.
                if (placementList.Count == 0)
                    return null;

                // A missing depth becomes 0. A depth that cannot convert to double throws, and the
                // catch turns that into null.
                double depthValue = element.SelectToken("geometry.primary.value.depth")?.Value<double>() ?? 0;
                string nameValue = element.Value<string>("name") ?? "-";

                string? productVariantValue = element.SelectToken("dynamicFacets.productVariantID")?.Value<string>();
                // A missing product variant becomes an empty string, while missing nature and name
                // become "-".
                productVariantValue = productVariantValue == null ? "" : productVariantValue;


                // The profile stays as a raw JSON token. The initializer replaces a missing one
                // with an empty JObject, so consumers never get null.
                var outerLoop = element.SelectToken("geometry.primary.value.profile.outerLoop");

                // The raw colour token is passed to ColorHelper even when it is absent.
                string? colorValue = ColorHelper.JTokenToHexString(element.SelectToken("geometry.primary.style.value.color"));

                // Declared nullable, but the ?? 0 means a missing opacity always arrives as 0,
                // never as null.
                double? opacityValue = element.SelectToken("geometry.primary.style.value.opacity")?.Value<double>() ?? 0;

                // OriginalJObject keeps a reference to the source element so fields not copied
                // here stay reachable.
                return new DetailedExtrusionData
                {
                    Id = id,
                    Type = type,
                    Nature = natureValue,
                    Name = nameValue,
                    OuterLoop = outerLoop ?? new JObject(),
                    Color = colorValue,
                    Opacity = opacityValue,
                    Depth = depthValue,
                    ProductVariant = productVariantValue,
                    ParentIds = parentIds,
                    PlacementDataList = placementList,
                    OriginalJObject = element
                };
            }
            catch
            {
                // Every exception ends up here, so a malformed element looks the same as a
                // rejected one: null, with no message.
                return null;
            }
        }

        /// <summary>
        /// Maps a profile swept along an extrusion path, both read from the element itself. It
        /// requires at least one placement and a non-zero depth.
        /// </summary>
        public static DetailedExtrusion3dAlongPolylineData? MapDetailedExtrusion3dAlongPolyline(JObject data, JObject element, ILookup<string, JObject> relationshipsByTargetId)
        {
            try
            {
                var type = element.Value<string>("type");
                string id = element.Value<string>("id");
                string natureValue = element.Value<string>("nature") ?? "-";

                var (parentIds, placementList) = JsonDataExtractor.GetPlacementData(data, id, relationshipsByTargetId, 10);

                if (placementList.Count == 0)
                    return null;

                double depthValue = element.SelectToken("geometry.primary.value.depth")?.Value<double>() ?? 0;
                // A missing depth and an explicit 0 both become 0 here, and both reject the
                // element. The comparison is exact, so a tiny non-zero depth such as 1e-9 passes.
                if (depthValue == 0)
                    return null;
                string nameValue = element.Value<string>("name") ?? "-";

                string? productVariantValue = element.SelectToken("dynamicFacets.productVariantID")?.Value<string>();
                productVariantValue = productVariantValue == null ? "" : productVariantValue;

                var outerLoop = element.SelectToken("geometry.primary.value.profile.outerLoop");
                // The path is kept as a raw token, with an empty JObject substituted when it is
                // absent.
                var extrusionPath = element.SelectToken("geometry.primary.value.extrusionPath");

                string? colorValue = ColorHelper.JTokenToHexString(element.SelectToken("geometry.primary.style.value.color"));

                return new DetailedExtrusion3dAlongPolylineData
                {
                    Id = id,
                    Type = type,
                    Nature = natureValue,
                    Name = nameValue,
                    OuterLoop = outerLoop ?? new JObject(),
                    ExtrusionPath = extrusionPath ?? new JObject(),
                    Color = colorValue,
                    Depth = depthValue,
                    ProductVariant = productVariantValue,
                    ParentIds = parentIds,
                    PlacementDataList = placementList,
                    OriginalJObject = element
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same record type as MapDetailedExtrusion3dAlongPolyline, but the profile and path come
        /// from templateDefinition. Depth, colour and placements still come from the element.
        /// Unlike the non-template mapper, a zero depth does not reject the element.
        /// </summary>
        public static DetailedExtrusion3dAlongPolylineData? MapTemplateExtrusion3dAlongPolyline(
            JObject data,
            JObject element,
            JObject templateDefinition,
            string templateId,
            ILookup<string, JObject> relationshipsByTargetId
        )
        {
            try
            {
                var type = element.Value<string>("type");
                string id = element.Value<string>("id");
                string natureValue = element.Value<string>("nature") ?? "-";

                var (parentIds, placementList) = JsonDataExtractor.GetPlacementData(data, id, relationshipsByTargetId, 10);

                if (placementList.Count == 0)
                    return null;

                double depthValue = element.SelectToken("geometry.primary.value.depth")?.Value<double>() ?? 0;

                string nameValue = element.Value<string>("name") ?? "-";

                string? productVariantValue = element.SelectToken("dynamicFacets.productVariantID")?.Value<string>();
                productVariantValue = productVariantValue == null ? "" : productVariantValue;


                // These paths start at "value" because the template definition itself plays the
                // role of geometry.primary.
                var outerLoop = templateDefinition.SelectToken("value.profile.outerLoop");
                var extrusionPath = templateDefinition.SelectToken("value.extrusionPath");

                string? colorValue = ColorHelper.JTokenToHexString(element.SelectToken("geometry.primary.style.value.color"));

                // The name gets a dash and the template id appended. For example, name "Pipe" with
                // template "T1" gives "Pipe-T1", and a missing name gives "--T1".
                return new DetailedExtrusion3dAlongPolylineData
                {
                    Id = id,
                    Type = type,
                    Nature = natureValue,
                    Name = nameValue + "-" + templateId,
                    OuterLoop = outerLoop ?? new JObject(),
                    ExtrusionPath = extrusionPath ?? new JObject(),
                    Color = colorValue,
                    Depth = depthValue,
                    ProductVariant = productVariantValue,
                    ParentIds = parentIds,
                    PlacementDataList = placementList,
                    OriginalJObject = element
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a faceted boundary representation. It requires at least one placement and a
        /// non-zero depth, and copies the faces token as is.
        /// </summary>
        public static DetailedExtrusionFacetedBrepData? MapDetailedExtrusionFacetedBrep(JObject data, JObject element, ILookup<string, JObject> relationshipsByTargetId)
        {
            try
            {
                var type = element.Value<string>("type");
                string id = element.Value<string>("id");
                string natureValue = element.Value<string>("nature") ?? "-";

                var (parentIds, placementList) = JsonDataExtractor.GetPlacementData(data, id, relationshipsByTargetId, 10);

                if (placementList.Count == 0)
                    return null;

                double depthValue = element.SelectToken("geometry.primary.value.depth")?.Value<double>() ?? 0;

                if (depthValue == 0)
                    return null;

                string nameValue = element.Value<string>("name") ?? "-";

                string? productVariantValue = element.SelectToken("dynamicFacets.productVariantID")?.Value<string>();
                productVariantValue = productVariantValue == null ? "" : productVariantValue;


                var outerLoop = element.SelectToken("geometry.primary.value.profile.outerLoop");
                // Missing faces become an empty JObject rather than rejecting the element.
                var faces = element.SelectToken("geometry.primary.value.faces");

                string? colorValue = ColorHelper.JTokenToHexString(element.SelectToken("geometry.primary.style.value.color"));

                return new DetailedExtrusionFacetedBrepData
                {
                    Id = id,
                    Type = type,
                    Nature = natureValue,
                    Name = nameValue,
                    Faces = faces ?? new JObject(),
                    Color = colorValue,
                    Depth = depthValue,
                    ProductVariant = productVariantValue,
                    ParentIds = parentIds,
                    PlacementDataList = placementList,
                    OriginalJObject = element
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a circular arc profile from the first entry of the outer loop. It requires at least
        /// one placement and a non-zero depth. A missing radius becomes 0 and is still accepted.
        /// </summary>
        public static DetailedArc2dData? MapDetailedArc2dData(JObject data, JObject element, ILookup<string, JObject> relationshipsByTargetId)
        {
            try
            {
                var type = element.Value<string>("type");
                string id = element.Value<string>("id");
                string natureValue = element.Value<string>("nature") ?? "-";

                var (parentIds, placementList) = JsonDataExtractor.GetPlacementData(data, id, relationshipsByTargetId, 10);

                if (placementList.Count == 0)
                    return null;

                double depthValue = element.SelectToken("geometry.primary.value.depth")?.Value<double>() ?? 0;

                if (depthValue == 0)
                    return null;

                string nameValue = element.Value<string>("name") ?? "-";

                string? productVariantValue = element.SelectToken("dynamicFacets.productVariantID")?.Value<string>();
                productVariantValue = productVariantValue == null ? "" : productVariantValue;

                // Only entry 0 of the outer loop is read, and any further entries are ignored. If
                // the loop is missing or empty, SelectToken returns null and the centre becomes an
                // empty JObject.
                var center = element.SelectToken("geometry.primary.value.profile.outerLoop.value[0].value.centerPoint");

                // The radius comes from the same first loop entry as the centre.
                double radiusValue = element.SelectToken("geometry.primary.value.profile.outerLoop.value[0].value.radius")?.Value<double>() ?? 0;

                string? colorValue = ColorHelper.JTokenToHexString(element.SelectToken("geometry.primary.style.value.color"));

                return new DetailedArc2dData
                {
                    Id = id,
                    Type = type,
                    Nature = natureValue,
                    Name = nameValue,
                    Center = center ?? new JObject(),
                    Radius = radiusValue,
                    Color = colorValue,
                    Depth = depthValue,
                    ProductVariant = productVariantValue,
                    ParentIds = parentIds,
                    PlacementDataList = placementList,
                    OriginalJObject = element
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a disc swept along a directrix, using its first two points and a radius. There is
        /// no depth check, and a zero or missing radius is accepted.
        /// </summary>
        public static DetailedSweptDiscData? MapDetailedSweptDiscData(JObject data, JObject element, ILookup<string, JObject> relationshipsByTargetId)
        {
            try
            {
                var type = element.Value<string>("type");
                string id = element.Value<string>("id");
                string natureValue = element.Value<string>("nature") ?? "-";

                var (parentIds, placementList) = JsonDataExtractor.GetPlacementData(data, id, relationshipsByTargetId, 10);
                if (placementList.Count == 0)
                    return null;

                string nameValue = element.Value<string>("name") ?? "-";

                string? productVariantValue = element.SelectToken("dynamicFacets.productVariantID")?.Value<string>();
                productVariantValue = productVariantValue == null ? "" : productVariantValue;

                // Indexes 0 and 1 become start and end, and later directrix points are ignored.
                // With fewer than two points, each missing end becomes an empty JObject.
                var startPoint = element.SelectToken("geometry.primary.value.directrix.value[0]");
                var endPoint = element.SelectToken("geometry.primary.value.directrix.value[1]");

                // A missing radius becomes 0. A non-numeric radius throws, and the catch turns
                // that into null.
                double radiusValue = element.SelectToken("geometry.primary.value.radius")?.Value<double>() ?? 0;

                string? colorValue = ColorHelper.JTokenToHexString(element.SelectToken("geometry.primary.style.value.color"));

                return new DetailedSweptDiscData
                {
                    Id = id,
                    Type = type,
                    Nature = natureValue,
                    Name = nameValue,
                    StartPoint = startPoint ?? new JObject(),
                    EndPoint = endPoint ?? new JObject(),
                    Radius = radiusValue,
                    Color = colorValue,
                    ProductVariant = productVariantValue,
                    ParentIds = parentIds,
                    PlacementDataList = placementList,
                    OriginalJObject = element
                };
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Template form of MapDetailedSweptDiscData. Directrix and radius come from
        /// templateDefinition, while colour, name and placements come from the element.
        /// </summary>
        public static DetailedSweptDiscData? MapTemplateSweptDiscData(
            JObject data,
            JObject element,
            JObject templateDefinition,
            string templateId,
            ILookup<string, JObject> relationshipsByTargetId
        )
        {
            try
            {
                var type = element.Value<string>("type");
                string id = element.Value<string>("id");
                string natureValue = element.Value<string>("nature") ?? "-";

                var (parentIds, placementList) = JsonDataExtractor.GetPlacementData(data, id, relationshipsByTargetId, 10);
                if (placementList.Count == 0)
                    return null;

                string nameValue = element.Value<string>("name") ?? "-";

                string? productVariantValue = element.SelectToken("dynamicFacets.productVariantID")?.Value<string>();
                productVariantValue = productVariantValue == null ? "" : productVariantValue;

                var startPoint = templateDefinition.SelectToken("value.directrix.value[0]");
                var endPoint = templateDefinition.SelectToken("value.directrix.value[1]");

                // The radius is read only from the template. A radius on the element itself is
                // ignored here.
                double radiusValue = templateDefinition.SelectToken("value.radius")?.Value<double>() ?? 0;

                string? colorValue = ColorHelper.JTokenToHexString(element.SelectToken("geometry.primary.style.value.color"));

                // The name is suffixed with "-" and the template id, as in
                // MapTemplateExtrusion3dAlongPolyline.
                return new DetailedSweptDiscData
                {
                    Id = id,
                    Type = type,
                    Nature = natureValue,
                    Name = nameValue + "-" + templateId,
                    StartPoint = startPoint ?? new JObject(),
                    EndPoint = endPoint ?? new JObject(),
                    Radius = radiusValue,
                    Color = colorValue,
                    ProductVariant = productVariantValue,
                    ParentIds = parentIds,
                    PlacementDataList = placementList,
                    OriginalJObject = element
                };
            }
            catch
            {
                // Conversion or lookup failures in the template path also end up as a silent null.
                return null;
            }
        }



    }
}
