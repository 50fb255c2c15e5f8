/*
 * Drives the plan-cutting and labelling commands through Acad.Run against the building loaded by
 * Building.Load, then reads back the tagged hatches and model-space MText to check what was drawn.
 * Each test starts on a fresh drawing through the constructor. The first test also calls
 * Acad.NewDrawing between elevations, so hatches from one cut never add to the next cut's count.
 * Hatches keys each tagged hatch by its element id and Labels gathers every MText in model space,
 * so both read one drawing at a time.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using PodiumCommands = Podium_AutoCAD.Commands.Commands;

namespace Podium.Tests.Plugin
{
    /// <summary>
    /// PODIUM_CREATE_PLAN and PODIUM_ADD_ANNOTATION on the server stand-in's building model.
    /// </summary>
    public class PlanTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins on an empty drawing.
        /// </summary>
        public PlanTests() => Acad.NewDrawing();

        [Fact]
        public void PlanCutsTheElementsSpanningTheElevationWhereTheirProfilesAre()
        {
            Building.Load();
            // Ground floor: rooms, the wall and the round column; not the slab above nor the core.
            Assert.Contains("5 Podium element(s) cut at elevation 1.5.", Acad.Run(PodiumCommands.CreateCut, "1.5"));
            // Keyed by element id; ToDictionary throws on a duplicate key, so this also checks
            // that each cut element got exactly one hatch.
            var cut = Hatches();
            // Ordinal ordering makes the comparison independent of the order in which the command
            // appended hatches.
            Assert.Equal(new[] { "cl-c1", "cr-envelope", "rm-bike", "rm-lobby", "wl-south" }, cut.Keys.Order(StringComparer.Ordinal));
            // Both corners sit at z = 1.5, so the hatch is drawn in the plane of the cut.
            Building.AssertExtents(cut["rm-lobby"], new Point3d(1, 1, 1.5), new Point3d(7, 6, 1.5));
            // A 0.5 by 0.5 box centred on (10, 6), the extents of a round profile of radius 0.25.
            Building.AssertExtents(cut["cl-c1"], new Point3d(9.75, 5.75, 1.5), new Point3d(10.25, 6.25, 1.5));
            Assert.Equal(("SOLID", Color.FromRgb(153, 204, 255)), (cut["rm-lobby"].PatternName, cut["rm-lobby"].Color));

            // Level 1, without the prototype unit; Apartment 1.02 is turned a quarter.
            Acad.NewDrawing();
            Assert.Contains("4 Podium element(s) cut at elevation 4.5.", Acad.Run(PodiumCommands.CreateCut, "4.5"));
            cut = Hatches();
            Assert.Equal(new[] { "cr-envelope", "rm-apt101", "rm-apt102", "rm-bed1021" }, cut.Keys.Order(StringComparer.Ordinal));
            // The turned apartment is checked by its extents, 8 along x and 6 along y from (11,
            // 1).
            Building.AssertExtents(cut["rm-apt102"], new Point3d(11, 1, 4.5), new Point3d(19, 7, 4.5));
            // The hatch carries the element's fields as PODIUM_DATA XData, read back by its
            // handle.
            Assert.Contains("\n    PODIUM_DATA\n    elementId: rm-apt102\n    type: apartment\n    nature: spatial\n    name: Apartment 1.02\n    productVariant: PV-APT-1B\n",
                Acad.Run(PodiumCommands.ReadPodiumXDataDirect, cut["rm-apt102"].Handle.ToString()));

            Acad.NewDrawing();
            // An elevation above every element cuts nothing but still reports a count of zero.
            Assert.Contains("0 Podium element(s) cut at elevation 20.", Acad.Run(PodiumCommands.CreateCut, "20"));
            // With no answer supplied the prompt ends cancelled, and the command reports that
            // instead of cutting.
            Assert.Contains("Plan creation cancelled.", Acad.Run(PodiumCommands.CreateCut));
            // Neither the empty cut nor the cancelled run left any tagged entity behind.
            Assert.Empty(Building.Tagged());
        }

        [Fact]
        public void AnnotationLabelsEachPodiumHatchAtItsCentre()
        {
            Building.Load();
            // Cuts level 1 first so there are four tagged hatches to label.
            Acad.Run(PodiumCommands.CreateCut, "4.5");
            ObjectId plain;
            // Adds a hatch without PODIUM_DATA XData, used below to show that untagged hatches get
            // no label.
            using (var tr = Acad.Db.TransactionManager.StartTransaction())
            {
                var hatch = new Hatch();
                plain = Acad.ModelSpace(tr, OpenMode.ForWrite).AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                tr.Commit();
            }

            // Answering all selects every hatch, but the untagged one is skipped, so the count is
            // 4 and not 5.
            Assert.Contains("4 Podium label(s) placed.", Acad.Run(PodiumCommands.PlaceTextAtCenter, "all"));
            var labels = Labels();
            Assert.Equal(new[] { "Apartment 1.01", "Apartment 1.02", "Bedroom 1.02.1", "Planning Envelope" }, labels.Select(l => l.Contents).Order(StringComparer.Ordinal));
            var label = labels.Single(l => l.Contents == "Apartment 1.02");
            // The label sits at the middle of the apartment's extents, x (11 + 19) / 2 = 15 and y
            // (1 + 7) / 2 = 4, at the cut height 4.5, attached middle-centre so the text is
            // centred on that point.
            Assert.Equal((new Point3d(15, 4, 4.5), AttachmentPoint.MiddleCenter), (label.Location, label.Attachment));

            // Selecting only the untagged hatch by its handle places nothing, and the total stays
            // at 4.
            Assert.Contains("0 Podium label(s) placed.", Acad.Run(PodiumCommands.PlaceTextAtCenter, plain.Handle.ToString()));
            Assert.Equal(4, Labels().Count);
        }

        [Fact]
        public void PlanAndAnnotationWithoutAModelSaySo()
        {
            // Without a loaded model both commands stop early with the same message.
            Building.Unload();
            Assert.Contains("No Podium data detected. Set Model ID first.", Acad.Run(PodiumCommands.CreateCut, "1.5"));
            Assert.Contains("No Podium data detected. Set Model ID first.", Acad.Run(PodiumCommands.PlaceTextAtCenter, "all"));
        }

        private static Dictionary<string, Hatch> Hatches() =>
            Building.Tagged().Where(d => d.Entity is Hatch).ToDictionary(d => d.Id, d => (Hatch)d.Entity);

        private static List<MText> Labels()
        {
            // A read-only transaction, disposed without a commit because nothing is changed.
            using var tr = Acad.Db.TransactionManager.StartTransaction();
            return Acad.ModelSpace(tr, OpenMode.ForRead).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<MText>().ToList();
        }
    }
}
