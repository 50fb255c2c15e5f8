/*
 * Exercises the plug-in commands and the view models behind the login window, feeding answers
 * through Acad.Run and checking DataService.Instance, the drawing's custom summary properties,
 * entity XData and colours, and files written to disk. Expected values are read from the same JSON
 * the server serves: Model loads a model file by id, BuildingId follows the site model's building
 * proxy to its model id, and ElementIds lists a model's element ids in file order. AddEntity and
 * DrawRoom build the drawing contents the commands work on. DataService.Instance and
 * SessionManager.Instance are shared singletons, so each test sets up the sign-in and model state
 * it needs.
 */
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using Podium.Shared.Services;
using Podium_AutoCAD.Dtos;
using Podium_AutoCAD.Services.Data;
using Podium_AutoCAD.Utils;
using Podium_AutoCAD.ViewModels;
using Xunit;
using PodiumCommands = Podium_AutoCAD.Commands.Commands;

namespace Podium.Tests.Plugin
{
    /// <summary>
    /// The plug-in's commands and the login window's flow, run on the AutoCAD stand-in against the
    /// server stand-in.
    /// </summary>
    public class PluginJobsTests
    {
        /// <summary>
        /// Model id of the site model, whose building element points through its proxy to the
        /// separate building model.
        /// </summary>
        private const string SiteId = "c3000000-0000-4000-8000-000000000001";

        /// <summary>
        /// xUnit builds a new instance per test, so every test gets a fresh drawing.
        /// </summary>
        public PluginJobsTests() => Acad.NewDrawing();

        [Fact]
        public void SetModelIdLoadsTypedOrStoredModelAndCancelClearsIt()
        {
            Acad.SignIn();
            // Typing an id loads that model, and the loaded identifiers must list every element of
            // the model file in file order.
            Acad.Run(PodiumCommands.SetModelId, BuildingId);
            Assert.Equal(BuildingId, DataService.Instance.SelectedModelId);
            Assert.Equal(ElementIds(BuildingId), DataService.Instance.AllIdentifiers.Select(e => e.ElementId));

            // An empty answer takes the id stored in the drawing.
            SetSummaryProperty("podium_modelid", SiteId);
            // SetSummaryProperty has just written the site id into the drawing's custom
            // properties, which is where an empty answer makes SetModelId look.
            Assert.Contains("Podium Model ID set successfully: " + SiteId, Acad.Run(PodiumCommands.SetModelId, ""));
            Assert.Equal(ElementIds(SiteId), DataService.Instance.AllIdentifiers.Select(e => e.ElementId));

            // With no answer the prompt is cancelled and the selected id is reset to empty instead
            // of staying on the site.
            Assert.Contains("Model ID input cancelled.", Acad.Run(PodiumCommands.SetModelId));
            Assert.Equal("", DataService.Instance.SelectedModelId);
        }

        [Fact]
        public void ProjectsListNewestFirstOrShowTheError()
        {
            var projects = new ProjectViewModel(NewMainViewModel());
            Acad.SignIn();
            // Waits until loading finishes; the expected list is newest first.
            LoadProjects(projects);
            Assert.Equal(new[] { "Mill Lane Student Housing", "Harbour View Residences", "Orchard Court" }, projects.Projects.Select(p => p.Name));
            Assert.Null(projects.ErrorMessage);

            // Clearing the session makes the next load fail. The error gets a fixed prefix, and
            // the list is emptied instead of keeping the first load's projects.
            SessionManager.Instance.ClearAuth();
            LoadProjects(projects);
            Assert.Equal("Error loading projects:\nNot authenticated. Please login first.", projects.ErrorMessage);
            Assert.Empty(projects.Projects);
        }

        /// <summary>
        /// Scenario 0 is a site whose building proxy leads to the building model, so the building
        /// is what loads; scenario 1 loads its own model id.
        /// </summary>
        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void LoadModelLoadsRecordsAndClosesTheWindow(int scenario, bool siteHasBuilding)
        {
            // First project in the served list, whose scenarios are compared with what the view
            // model shows.
            var project = JArray.Parse(File.ReadAllText(Path.Combine(Acad.ServerData, "projects.json")))[0];
            Acad.SignIn();
            var main = NewMainViewModel();
            var closed = false;
            main.OnRequestClose += (s, e) => closed = true;
            var scenarios = new ScenarioViewModel(main);
            // The document writes command-line output to a synchronized writer because the
            // scenario-loaded event writes to it from a background task.
            var output = new StringWriter();
            var syncedOutput = TextWriter.Synchronized(output);
            Application.DocumentManager.MdiActiveDocument = new Document(Acad.Db, new StringReader(""), syncedOutput);

            // The project's id and name are all InitScenario is given; the two view arguments are
            // null.
            scenarios.InitScenario(null, null, new Project { Id = (string)project["id"], Name = (string)project["name"] });
            Assert.Equal(project["scenarios"].Select(s => (string)s["name"]), scenarios.Scenarios.Select(s => s.Name));
            scenarios.SelectedScenario = scenarios.Scenarios[scenario];
            scenarios.LoadModelCommand.Execute(null);

            // For the site scenario the expected model is the building, not the scenario's own
            // model id.
            var modelId = siteHasBuilding ? BuildingId : scenarios.SelectedScenario.ModelId;
            Assert.Equal(modelId, DataService.Instance.SelectedModelId);
            Assert.Equal(ElementIds(modelId), DataService.Instance.AllIdentifiers.Select(e => e.ElementId));
            // Loading also stores the model id and the signed-in email in the drawing's custom
            // properties, where an empty SetModelId answer reads the id back.
            Assert.Equal(modelId, PropertyHelpers.GetCustomProp(Acad.Db.SummaryInfo, "podium_modelid"));
            Assert.Equal(SessionManager.Instance.GetAuth().Email, PropertyHelpers.GetCustomProp(Acad.Db.SummaryInfo, "podium_username"));
            Assert.True(closed);
            // The event is posted in the background; the server's 204 ends it.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // TextWriter.Synchronized locks on the returned writer, so taking the same lock
                // keeps this read from overlapping a background append; the wait gives up after 10
                // seconds.
                lock (syncedOutput) return output.ToString().Contains("Scenario loaded event task completed.");
            }, 10000));
        }

        [Fact]
        public void ReadXDataPrintsTheEntityXDataOrSaysThereIsNone()
        {
            // One line tagged with an element id and one with no XData at all.
            var tagged = AddEntity(new Line(Point3d.Origin, new Point3d(1, 0, 0)), "wall-1");
            var plain = AddEntity(new Line(Point3d.Origin, new Point3d(0, 1, 0)), null);

            var output = Acad.Run(PodiumCommands.ReadPodiumXDataDirect, tagged.Handle.ToString());
            // The printout indents each XData line by four spaces: first the registered app name,
            // then each string, then the end marker.
            Assert.Contains("\n    PODIUM_DATA\n    elementId: wall-1\n--- End XData ---", output);
            Assert.Contains("No XData found on this entity.", Acad.Run(PodiumCommands.ReadPodiumXDataDirect, plain.Handle.ToString()));
        }

        [Fact]
        public void FlattenJsonKeysNestedValuesByTheirPath()
        {
            var flat = PullPropertyHelpers.FlattenJson(JObject.Parse(
                "{ \"a\": { \"b\": { \"c\": 1 } }, \"rooms\": [ { \"name\": \"Kitchen\" }, \"x\", 2 ], \"none\": null, \"empty\": [] }"));

            // Nested keys are joined with dots and array items are indexed in brackets. Json.NET
            // reads integers as long, so 1 and 2 come back as 1L and 2L. A null stays as a null
            // entry, and the empty array adds no key at all.
            Assert.Equal(new Dictionary<string, object>
            {
                ["a.b.c"] = 1L,
                ["rooms[0].name"] = "Kitchen",
                ["rooms[1]"] = "x",
                ["rooms[2]"] = 2L,
                ["none"] = null
            }, flat);
        }

        [Fact]
        public void SupportReportsThatNoBrowserCouldStart()
        {
            // No browser can start in this environment, so the command reports the failure instead
            // of throwing.
            Assert.Contains("\nError opening website: ", Acad.Run(PodiumCommands.OpenWebCommand));
        }

        /// <summary>
        /// Each colour command paired with the IcColorMap key it reads; ColorByDefault has no key
        /// and so always takes the style colour.
        /// </summary>
        [Theory]
        [InlineData(nameof(PodiumCommands.ColorByTransport), "transportColor")]
        [InlineData(nameof(PodiumCommands.ColorByPrefabrication), "prefabricationColor")]
        [InlineData(nameof(PodiumCommands.ColorByRepetition), "repetitionColor")]
        [InlineData(nameof(PodiumCommands.ColorByAssembly), "assemblyColor")]
        [InlineData(nameof(PodiumCommands.ColorByDefault), null)]
        public void ColourCommandsTakeTheMetricColourElseTheStyleColour(string command, string? metric)
        {
            // Looks the static command up by name, so one test body covers all five commands.
            var run = typeof(PodiumCommands).GetMethod(command).CreateDelegate<Action>();
            // A model with an empty element list counts as not loaded.
            DataService.Instance.LoadModelData(new JObject { ["elements"] = new JArray() });
            Assert.Contains("Model data not loaded. Please load the model first.", Acad.Run(run));

            var model = Model(BuildingId);
            DataService.Instance.LoadModelData(model);
            // Only elements with a style colour can fall back to it; one is picked with a
            // colour-map metric and one without.
            var elements = model["elements"].Where(e => e.SelectToken("geometry.primary.style.value.color") != null).ToList();
            var withMetric = elements.First(e => e.SelectToken("metrics.IcColorMap") != null);
            var withoutMetric = elements.First(e => e.SelectToken("metrics.IcColorMap") == null);
            // The solid and the mesh are tagged with those element ids. The untagged solid must
            // keep its ACI 3 colour.
            var solid = AddEntity(new Solid3d(), (string)withMetric["id"]);
            var mesh = AddEntity(new PolyFaceMesh(), (string)withoutMetric["id"]);
            var untagged = AddEntity(new Solid3d { ColorIndex = 3 }, null);
            // An entity on a locked layer leaves the command running.
            using (var layers = Acad.Db.TransactionManager.StartTransaction())
            {
                var layer = new LayerTableRecord { Name = "Locked", IsLocked = true };
                ((LayerTable)layers.GetObject(Acad.Db.LayerTableId, OpenMode.ForWrite)).Add(layer);
                layers.AddNewlyCreatedDBObject(layer, true);
                layers.Commit();
            }
            // Nothing is asserted about this line; it only has to be present when the command
            // runs.
            AddEntity(new Line(Point3d.Origin, new Point3d(1, 1, 0)) { Layer = "Locked" }, null);

            Acad.Run(run);

            using var tr = Acad.Db.TransactionManager.StartTransaction();
            // Local function reading colours through the transaction opened above.
            Color ColorOf(ObjectId id) => ((Entity)tr.GetObject(id, OpenMode.ForRead)).Color;
            Assert.Equal(ExpectedColor(withMetric, metric), ColorOf(solid));
            Assert.Equal(ExpectedColor(withoutMetric, metric), ColorOf(mesh));
            Assert.Equal(Color.FromColorIndex(ColorMethod.ByAci, 3), ColorOf(untagged));
        }

        [Fact]
        public void UnitLayersThenExportWritesTheUnitOrAlertsWithoutItsEdge()
        {
            // Creates a Podium_ layer for the unit edge and for each room type; two layer colours
            // are checked as samples.
            Acad.Run(PodiumCommands.CreateUnitLayers);
            using (var tr = Acad.Db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(Acad.Db.LayerTableId, OpenMode.ForRead);
                Assert.Equal(4, ((LayerTableRecord)tr.GetObject(layers["Podium_UNIT EDGE"], OpenMode.ForRead)).Color.ColorIndex);
                Assert.Equal(10, ((LayerTableRecord)tr.GetObject(layers["Podium_Study Room"], OpenMode.ForRead)).Color.ColorIndex);
            }
            // The edge is 10 by 8. The bedroom is 4 by 4 = 16, the bathroom 3 by 3 = 9 and the
            // living room 10 by 4 = 40, which are the areas checked below.
            DrawRoom("UNIT EDGE", 0, 0, 10, 0, 10, 8, 0, 8);
            DrawRoom("Bedroom", 4, 4, 0, 4, 0, 0, 4, 0);
            DrawRoom("Bathroom", 4, 0, 7, 0, 7, 3, 4, 3);
            DrawRoom("Living Room", 0, 4, 10, 4, 10, 8, 0, 8);

            // The file goes to Downloads under a temporary HOME, and the old HOME is restored in
            // finally.
            var home = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(home, "Downloads"));
            var previousHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                // Answers: the unit name, which also becomes the file name, then all to select
                // every entity.
                Acad.Run(PodiumCommands.ExportUnit, "Unit 0206", "all");
                var json = JObject.Parse(File.ReadAllText(Path.Combine(home, "Downloads", "Unit 0206.json")));
                var unit = json["elements"].Single(e => (string)e["type"] == "unit");
                Assert.Equal("Unit 0206", (string)unit["name"]);
                var facets = unit["dynamicFacets"];
                // One bedroom, one bathroom and one living room, with the areas worked out where
                // the rooms are drawn.
                Assert.Equal(("1R", 16.0, 9.0, 40.0, 1, 1, 1), ((string)facets["type"], (double)facets["bedroomArea"], (double)facets["bathroomArea"],
                    (double)facets["livingroomArea"], (int)facets["bedroomCount"], (int)facets["bathroomCount"], (int)facets["livingroomCount"]));
                Assert.Equal(new[] { "Bedroom", "Bathroom", "Living Room" }.OrderBy(n => n), json["elements"].Where(e => (string)e["type"] == "Room").Select(e => (string)e["name"]).OrderBy(n => n));
                // Every relationship starts at the unit.
                Assert.All(json["relationships"], r => Assert.Equal((string)unit["id"], (string)r["sourceId"]));
                // The origins match each room's minimum x and y: bedroom (0,0) though its first
                // vertex is (4,4), bathroom (4,0) and living room (0,4). They are sorted as
                // strings before comparing.
                Assert.Equal(new[] { "0,0", "0,4", "4,0" }, json["relationships"]
                    .Select(r => $"{(double)r.SelectToken("dynamicFacets.placement.value.origin.x")},{(double)r.SelectToken("dynamicFacets.placement.value.origin.y")}").OrderBy(o => o));

                Acad.NewDrawing();
                DrawRoom("Bedroom", 0, 0, 4, 0, 4, 4, 0, 4);
                // Without a UNIT EDGE room the export alerts and writes no file.
                Assert.Contains("UNIT EDGE is missing.", Acad.Run(PodiumCommands.ExportUnit, "No Edge", "all"));
                Assert.False(File.Exists(Path.Combine(home, "Downloads", "No Edge.json")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", previousHome);
            }
        }

        private static JObject Model(string id) =>
            JObject.Parse(File.ReadAllText(Path.Combine(Acad.ServerData, "models", id + ".json")));

        /// <summary>
        /// Id of the building model, taken from the proxy info of the site model's building
        /// element.
        /// </summary>
        private static string BuildingId =>
            (string)Model(SiteId)["elements"].First(e => (string)e["type"] == "building").SelectToken("proxy.proxyInfo[0].modelId");

        private static IEnumerable<string> ElementIds(string modelId) => Model(modelId)["elements"].Select(e => (string)e["id"]);

        /// <summary>MainViewModel's constructor builds WPF views, which can't run here.</summary>
        private static MainViewModel NewMainViewModel() =>
            (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));

        private static void LoadProjects(ProjectViewModel projects)
        {
            // Init loads in the background, and ErrorMessage reads "Loading projects..." until it
            // finishes. The wait ends when that changes and fails after 10 seconds.
            projects.Init(null, null);
            Assert.True(SpinWait.SpinUntil(() => projects.ErrorMessage != "Loading projects...", 10000));
        }

        private static Color ExpectedColor(JToken element, string metric)
        {
            // A string hex under the command's metric key wins; otherwise the style colour's 0 to
            // 1 channels are scaled to bytes.
            if (metric != null && element.SelectToken("metrics.IcColorMap." + metric) is JValue { Type: JTokenType.String } hex)
            {
                // "#FF8000" becomes the bytes 255, 128, 0 once the # is stripped.
                var rgb = Convert.FromHexString(((string)hex).TrimStart('#'));
                return Color.FromRgb(rgb[0], rgb[1], rgb[2]);
            }
            // Math.Round rounds halves to even, so 0.5 × 255 = 127.5 gives 128.
            var channels = element.SelectToken("geometry.primary.style.value.color").Select(c => (byte)Math.Round((double)c * 255)).ToArray();
            return Color.FromRgb(channels[0], channels[1], channels[2]);
        }

        private static void SetSummaryProperty(string key, string value)
        {
            // SummaryInfo is replaced as a whole: copy it into a builder, change the one property,
            // and write it back.
            var builder = new DatabaseSummaryInfoBuilder(Acad.Db.SummaryInfo);
            builder.CustomPropertyTable[key] = value;
            Acad.Db.SummaryInfo = builder.ToDatabaseSummaryInfo();
        }

        /// <summary>Adds an entity to model space, tagged with an element id when one is given.</summary>
        private static ObjectId AddEntity(Entity entity, string elementId)
        {
            using var tr = Acad.Db.TransactionManager.StartTransaction();
            // The app name is registered before any XData uses it, because AutoCAD rejects XData
            // whose app is not in the RegApp table.
            var apps = (RegAppTable)tr.GetObject(Acad.Db.RegAppTableId, OpenMode.ForWrite);
            if (!apps.Has("PODIUM_DATA"))
            {
                var app = new RegAppTableRecord { Name = "PODIUM_DATA" };
                apps.Add(app);
                tr.AddNewlyCreatedDBObject(app, true);
            }
            var id = Acad.ModelSpace(tr, OpenMode.ForWrite).AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            if (elementId != null)
            {
                // XData is set after the entity is in the database, inside the same transaction.
                entity.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, "PODIUM_DATA"),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, "elementId: " + elementId));
            }
            tr.Commit();
            return id;
        }

        /// <summary>Draws a closed polyline on the room's Podium_ layer, as the host's PLINE does.</summary>
        private static void DrawRoom(string room, params double[] xy)
        {
            using var tr = Acad.Db.TransactionManager.StartTransaction();
            // Creates the room's layer with ACI 7 if it is missing, so the Layer assignment below
            // can resolve.
            PropertyHelpers.CheckOrCreateLayer(tr, Acad.Db, "Podium_" + room, Color.FromColorIndex(ColorMethod.ByAci, 7));
            var polyline = new Polyline { Layer = "Podium_" + room };
            // xy holds x,y pairs; a trailing odd value is ignored.
            for (int i = 0; i < xy.Length / 2; i++)
            {
                polyline.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            }
            polyline.Closed = true;
            Acad.ModelSpace(tr, OpenMode.ForWrite).AppendEntity(polyline);
            tr.AddNewlyCreatedDBObject(polyline, true);
            tr.Commit();
        }
    }
}
