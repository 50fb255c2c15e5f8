/*
 * Checks three helper rules directly, without running a command: the creation and tracking filters
 * on item data, hex-to-colour conversion with its by-layer fallback, and writing a moved element's
 * new placement back into model JSON. The placement test builds a small relationship list in
 * memory and gives JsonHelper an Editor from a document over the current drawing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Data;
using Podium_AutoCAD.Filters;
using Podium_AutoCAD.Json;
using Podium_AutoCAD.Utils;
using Xunit;

namespace Podium.Tests.Plugin
{
    /// <summary>
    /// The filter, colour and placement rules that generation, planning and colouring rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void FiltersDropNamelessItemsAndTrackZonesInAnyCase()
        {
            // An empty product variant makes an item fail both creation filters.
            var nameless = new DetailedPolyline3dData { Id = "r", ProductVariant = "", Type = "room", Nature = "spatial" };
            Assert.False(FilterHelpers.SolidCreationFilter(nameless));
            Assert.False(FilterHelpers.SpatialCreationFilter(nameless));

            // Tracking takes the type "Zone" with a capital Z, an empty product variant and no
            // nature.
            Assert.True(FilterHelpers.TrackingFilter(new DetailedPolyline3dData { Id = "z", ProductVariant = "", Type = "Zone" }));
        }

        [Theory]
        [InlineData("#FF8000", false)]
        [InlineData("#FFFFF", true)]
        [InlineData("GGHHII", true)]
        public void HexColoursAreReadElseByLayer(string hex, bool byLayer)
        {
            // Five digits and non-hex letters both fall back to ByLayer, ACI 256, instead of
            // throwing.
            var expected = byLayer ? Color.FromColorIndex(ColorMethod.ByLayer, 256) : Color.FromRgb(255, 128, 0);
            Assert.Equal(expected, ColorHelper.HexToAcadColor(hex));
        }

        [Fact]
        public void PlacementWriteBackMovesTheParentsPlacementNotAnotherLinkToIt()
        {
            // A placement facet with origin (x, 0) and unit x and y axes.
            JObject Placement(double x) => JObject.Parse($"{{ \"placement\": {{ \"value\": {{ \"origin\": {{ \"x\": {x}, \"y\": 0 }}, \"xAxis\": {{ \"x\": 1, \"y\": 0 }}, \"yAxis\": {{ \"x\": 0, \"y\": 1 }} }} }} }}");
            // Only the two isDecomposedBy links carry placements; the hasMetric and generates
            // links have none.
            var json = new JObject
            {
                ["relationships"] = new JArray
                {
                    new JObject { ["type"] = "hasMetric", ["sourceId"] = "metric", ["targetId"] = "unit" },
                    new JObject { ["type"] = "isDecomposedBy", ["sourceId"] = "storey", ["targetId"] = "unit", ["dynamicFacets"] = Placement(1) },
                    new JObject { ["type"] = "generates", ["sourceId"] = "unit", ["targetId"] = "room" },
                    new JObject { ["type"] = "isDecomposedBy", ["sourceId"] = "unit", ["targetId"] = "room", ["dynamicFacets"] = Placement(2) },
                },
            };
            var ed = new Document(Acad.Db, new StringReader(""), new StringWriter()).Editor;

            // Moving the room by 10 along x returns true, and each placement-bearing link in the
            // chain shifts by 10: the unit's under the storey from 1 to 11 and the room's under
            // the unit from 2 to 12.
            Assert.True(JsonHelper.UpdateElementPlacementInJson(ref json, "room", Matrix3d.Displacement(new Vector3d(10, 0, 0)), Matrix3d.Identity, ed));
            Assert.Equal(11, (double)json.SelectToken("relationships[1].dynamicFacets.placement.value.origin.x"));
            Assert.Equal(12, (double)json.SelectToken("relationships[3].dynamicFacets.placement.value.origin.x"));
        }
    }
}
