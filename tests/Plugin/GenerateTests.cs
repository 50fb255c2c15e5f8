using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Podium_AutoCAD.Filters;
using Podium_AutoCAD.Services.Data;
using Podium_AutoCAD.Utils;
using Xunit;
using PodiumCommands = Podium_AutoCAD.Commands.Commands;

namespace Podium.Tests.Plugin
{
    /// <summary>
    /// The four generate commands on the server stand-in's building model.
    /// </summary>
    public class GenerateTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts on an empty drawing; the
        /// loaded model lives in the DataService singleton, which is why
        /// GenerateWithoutAModelSaysSo clears it.
        /// </summary>
        public GenerateTests() => Acad.NewDrawing();

        // The building model's elements that each command's filter keeps (sf-frame: its two
        // templates); left out: the ramp storey, the zones, excluded types, the prototype.
        [Theory]
        [InlineData(nameof(PodiumCommands.GenerateAllElements), "ar-amenity cl-c1 cr-envelope eq-ahu pl-escape pp-drain rd-riser rl-hex rm-apt101 rm-apt102 rm-bed1021 rm-bike rm-lobby sf-frame sf-frame sl-l1 wl-south")]
        [InlineData(nameof(PodiumCommands.GenerateSpatialElements), "rm-apt101 rm-apt102 rm-bed1021 rm-bike rm-lobby")]
        [InlineData(nameof(PodiumCommands.GenerateStructuralElements), "cl-c1 co-core-a rl-hex sl-l1 wl-south")]
        [InlineData(nameof(PodiumCommands.GenerateServicesElements), "eq-ahu pp-drain rd-riser sf-frame sf-frame")]
        public void GenerateDrawsWhatItsFilterKeepsAndOnlyOnce(string command, string expectedIds)
        {
            Building.Load();
            // Looks up the command by name as a public method of Commands, so it must be static,
            // take no parameters and return void for the Action delegate to bind.
            var run = typeof(PodiumCommands).GetMethod(command).CreateDelegate<Action>();
            // The ids are listed in ordinal order with repeats, so the comparison below also
            // checks how many entities each element gives, for example two for sf-frame.
            var expected = expectedIds.Split(' ');

            Assert.Contains($"{expected.Length} Podium element(s) drawn, 0 already in the drawing.", Acad.Run(run));
            var drawn = Building.Tagged();
            Assert.Equal(expected, drawn.Select(d => d.Id).OrderBy(id => id, StringComparer.Ordinal));
            // Only the all-elements command draws a Polyline3d.
            Assert.Equal(command == nameof(PodiumCommands.GenerateAllElements), drawn.Any(d => d.Entity is Polyline3d));

            // A second run finds every element already present and adds none, which the unchanged
            // count below confirms.
            Assert.Contains($"0 Podium element(s) drawn, {expected.Length} already in the drawing.", Acad.Run(run));
            Assert.Equal(expected.Length, Building.Tagged().Count);
        }

        [Fact]
        public void ElementsSitWhereTheirPlacementsPutThemWithColourAndXData()
        {
            Building.Load();
            Acad.Run(PodiumCommands.GenerateAllElements);
            // DistinctBy keeps the first entity per id; without it ToDictionary would throw on
            // sf-frame's two entities.
            var drawn = Building.Tagged().DistinctBy(d => d.Id).ToDictionary(d => d.Id, d => d.Entity);

            // Apartment 1.02 is turned a quarter on Level 1; its bedroom is placed inside it.
            Building.AssertExtents(drawn["rm-apt102"], new Point3d(11, 1, 3), new Point3d(19, 7, 6));
            // Extents are axis-aligned min and max corners, compared within 1e-9 by AssertExtents.
            Building.AssertExtents(drawn["rm-bed1021"], new Point3d(14, 2, 3), new Point3d(18, 5, 6));
            Building.AssertExtents(drawn["cl-c1"], new Point3d(9.75, 5.75, 0), new Point3d(10.25, 6.25, 3));
            Building.AssertExtents(drawn["rd-riser"], new Point3d(11.75, 9.75, 0), new Point3d(12.25, 10.25, 6));
            Building.AssertExtents(drawn["pp-drain"], new Point3d(2, 10.9, 2.4), new Point3d(12, 11.1, 2.6));
            Building.AssertExtents(drawn["rl-hex"], new Point3d(8, 4, 6), new Point3d(12, 8, 7));
            Building.AssertExtents(drawn["pl-escape"], new Point3d(1, 8, 3), new Point3d(10, 11, 3));
            // The hexagons' faces are split into four triangles each: 2 x 4 + 6 side faces.
            var mesh = (PolyFaceMesh)drawn["rl-hex"];
            // Twelve vertices are the two hexagons' six corners each.
            Assert.Equal((12, 14), ((int)mesh.NumVertices, (int)mesh.NumFaces));
            Assert.Equal(Color.FromRgb(255, 153, 102), drawn["rm-apt102"].Color);
            Assert.Equal(Color.FromRgb(0, 204, 102), drawn["pl-escape"].Color);

            // The command's prompt is answered with the entity's handle, as typed text.
            var xdata = Acad.Run(PodiumCommands.ReadPodiumXDataDirect, drawn["rm-apt102"].Handle.ToString());
            Assert.Contains("\n    PODIUM_DATA\n    elementId: rm-apt102\n    type: apartment\n    nature: spatial\n    name: Apartment 1.02\n    productVariant: PV-APT-1B\n", xdata);

            // Transport colouring repaints the entities already drawn: the lobby turns red and the
            // hexagonal element blue.
            Acad.Run(ColorisationHelpers.ColorByTransportMetric);
            Assert.Equal(Color.FromRgb(255, 0, 0), drawn["rm-lobby"].Color);
            Assert.Equal(Color.FromRgb(0, 0, 255), drawn["rl-hex"].Color);
        }

        [Fact]
        public void GenerateWithoutAModelSaysSo()
        {
            // Clearing the singleton leaves no model, so the command draws nothing.
            Building.Unload();
            Assert.Contains("No Podium data detected. Set Model ID first.", Acad.Run(PodiumCommands.GenerateAllElements));
            Assert.Empty(Building.Tagged());
        }
    }

    /// <summary>
    /// The server stand-in's building model, loaded as PODIUM_SET_MODEL_ID loads it, and what the
    /// drawing holds of it.
    /// </summary>
    internal static class Building
    {
        /// <summary>
        /// The model id that Load types at the set-model-id prompt.
        /// </summary>
        public const string Id = "d4000000-0000-4000-8000-000000000001";

        /// <summary>
        /// Signs in as the first user of users.json before setting the model id, then answers the
        /// command's prompt with Id.
        /// </summary>
        public static void Load()
        {
            Acad.SignIn();
            Acad.Run(PodiumCommands.SetModelId, Id);
        }

        /// <summary>DataService is a singleton: a new instance holds no model.</summary>
        public static void Unload() =>
            typeof(DataService).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        /// <summary>The model-space entities that carry a Podium element id, with that id.</summary>
        public static List<(string Id, Entity Entity)> Tagged()
        {
            // Reads every model-space entity inside one read transaction; entities without
            // PODIUM_DATA XData, or whose XData yields no id, are dropped.
            using var tr = Acad.Db.TransactionManager.StartTransaction();
            return Acad.ModelSpace(tr, OpenMode.ForRead).Cast<ObjectId>()
                .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
                .Select(e => (Id: e.GetXDataForApplication("PODIUM_DATA") is ResultBuffer rb ? AcadFilterHelpers.ExtractElementIdFromXData(rb) : null, Entity: e))
                .Where(d => d.Id != null)
                .ToList();
        }

        public static void AssertExtents(Entity entity, Point3d min, Point3d max)
        {
            var extents = entity.GeometricExtents;
            // A tolerance of 1e-9 for both points and vectors allows only rounding error, so
            // placements must match the expected coordinates exactly.
            var tolerance = new Tolerance(1e-9, 1e-9);
            Assert.True(extents.MinPoint.IsEqualTo(min, tolerance) && extents.MaxPoint.IsEqualTo(max, tolerance),
                $"extents {extents.MinPoint} {extents.MaxPoint}, expected {min} {max}");
        }
    }
}
