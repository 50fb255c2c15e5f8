/*
 * Registers the add-in's AutoCAD commands and its load hook. When AutoCAD loads the assembly,
 * Initialize subscribes to Application.Idle, and the first idle event unsubscribes and builds the
 * ribbon. PODIUM_SET_MODEL_ID stores the chosen model ID on the shared DataService singleton and
 * passes the model's JSON to LoadModelData. The four generate commands read
 * DataService.Instance.RawModelData and stop with a message while it is null, as their "Set Model
 * ID first" text says. Each generate command passes a FilterHelpers predicate and a GenerationMode
 * to GeometryCreators.ApiGenerateElementsCore, and most other commands hand off to helper classes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Data;
using Podium_AutoCAD.ViewModels;
using Podium_AutoCAD.Filters;
using Podium_AutoCAD.Config;
using Podium_AutoCAD.Views;
using Podium_AutoCAD.UI;
using Podium_AutoCAD.Utils;
using Podium_AutoCAD.Services.Data;
using RestSharp;

namespace Podium_AutoCAD.Commands
{
    /// <summary>
    /// Predicate over one drawable element; the FilterHelpers methods passed by the generate
    /// commands match this signature, and true keeps the element.
    /// </summary>
    public delegate bool ElementFilter(IDrawableData element);
    /// <summary>
    /// Solid and PolylineOnly are distinct bits (1 and 2), and All is their numeric union (3 ==
    /// Solid | PolylineOnly).
    /// </summary>
    public enum GenerationMode
    {
        Solid = 1,
        PolylineOnly = 2,
        All = 3
    }

    /// <summary>
    /// Central class hosting all "Podium_AutoCAD" commands.
    /// </summary>
    public class Commands : IExtensionApplication
    {
        private const double PositionTolerance = 0.0001;
        /// <summary>
        /// Static backing field, so the value is shared by every document in the session rather
        /// than held per drawing.
        /// </summary>
        private static string _selectedJsonPath = string.Empty;
        private static string _bearerToken = string.Empty;
        /// <summary>
        /// Instance flag set once the ribbon is built; together with the unsubscribe in the handler
        /// it limits ribbon setup to one run.
        /// </summary>
        private bool _ribbonInitialized = false;

        /// <summary>
        /// Anyone can read the path, but the private setter means only this class can change it.
        /// </summary>
        public static string SelectedJsonPath
        {
            get => _selectedJsonPath;
            private set => _selectedJsonPath = value;
        }

        /// <summary>
        /// AutoCAD calls this when the assembly loads; ribbon setup is deferred to the first Idle
        /// event instead of running during load.
        /// </summary>
        public void Initialize()
        {
            Application.Idle += Application_Idle;
        }

        private void Application_Idle(object? sender, EventArgs? e)
        {
            if (!_ribbonInitialized)
            {
                // Unhooks before building, so later idle events do not re-enter; if
                // InitializeRibbon throws, the handler is already gone and setup is not retried.
                Application.Idle -= Application_Idle;
                RibbonIntegration.InitializeRibbon();
                _ribbonInitialized = true;
            }
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Session flag runs the command in the application context rather than a single document's
        /// context.
        /// </summary>
        [CommandMethod(
            "PODIUM_LOGIN",
            CommandFlags.Session
        )]
        public static void LaunchLoginWindow()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                var viewModel = new MainViewModel(ed);
                // ShowModalWindow blocks the command until the window is closed.
                Application.ShowModalWindow(new MainView(viewModel));
            }
            catch (System.Exception ex)
            {
                // Writes the full exception text, stack trace included, to the command line and
                // ends the command.
                ed.WriteMessage($"\nError launching WPF window:\n{ex}");
                return;
            }
        }

        /// <summary>
        /// The ID stored in the drawing's "podium_modelid" custom summary property is offered as
        /// the default; the new ID goes to DataService and is not written back to the drawing here.
        /// </summary>
        [CommandMethod("PODIUM_SET_MODEL_ID")]
        public static void SetModelId()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;


            // Retrieve the existing custom property (null if not set).
            string existingModelId = PropertyHelpers.GetCustomProp(doc.Database.SummaryInfo, "podium_modelid");


            // Prepare for the user's new input
            PromptStringOptions pso = new PromptStringOptions("\nEnter Podium Model ID: ");
            // With spaces disallowed, the space bar ends input the same way Enter does.
            pso.AllowSpaces = false;

            // If there's an existing model ID, set it as the default. Also, set UseDefaultValue = true.
            if (!string.IsNullOrEmpty(existingModelId))
            {
                // With UseDefaultValue set, pressing Enter on empty input returns the existing ID
                // as StringResult with status OK, so the user can keep it by pressing Enter.
                pso.DefaultValue = existingModelId;
                pso.UseDefaultValue = true;
            }

            // Ask for user input
            PromptResult pr = ed.GetString(pso);
            string modelId = pr.StringResult;
            ed.WriteMessage("\nModel ID Selected: " + modelId);


            // Turn off the default so subsequent calls don't blindly default
            pso.AllowSpaces = false;
            pso.UseDefaultValue = false;

            // Only an OK result stores the ID and loads data; cancel or any other status clears
            // the selection instead.
            if (pr.Status == PromptStatus.OK)
            {
                // The ID is trimmed of leading and trailing whitespace before it is stored and
                // echoed.
                DataService.Instance.SelectedModelId = pr.StringResult.Trim();
                ed.WriteMessage("\nPodium Model ID set successfully: " + pr.StringResult.Trim());

                // retrieve json-serializable object for selected model
                JObject? json = PodiumHelpers.GetDataFromModelId();

                // GetDataFromModelId returns a nullable JObject, and it is handed to LoadModelData
                // without a null check.
                DataService.Instance.LoadModelData(json);
                ed.WriteMessage("\nPodium Model Data retrieved successfully");
            }
            else
            {
                ed.WriteMessage("\nModel ID input cancelled.");
                // An empty string marks that no model is selected.
                DataService.Instance.SelectedModelId = string.Empty;
            }

        }

        /// <summary>
        /// Generates every element kind: SolidCreationFilter keeps spatial, structural and services
        /// items plus criteria genericPolygon items, and mode All is used.
        /// </summary>
        [CommandMethod("PODIUM_GENERATE_ALL_ELEMENTS", CommandFlags.Session)]
        public static void GenerateAllElements()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var container = DataService.Instance.RawModelData;
            if (container == null)
            {
                ed.WriteMessage("\nNo Podium data detected. Set Model ID first.");
                return;
            }
            GeometryCreators.ApiGenerateElementsCore(FilterHelpers.SolidCreationFilter, GenerationMode.All, container);
        }

        /// <summary>
        /// Spatial elements only, generated in Solid mode.
        /// </summary>
        [CommandMethod("PODIUM_GENERATE_SPATIAL_ELEMENTS", CommandFlags.Session)]
        public static void GenerateSpatialElements()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var container = DataService.Instance.RawModelData;
            if (container == null)
            {
                ed.WriteMessage("\nNo Podium data detected. Set Model ID first.");
                return;
            }
            GeometryCreators.ApiGenerateElementsCore(FilterHelpers.SpatialCreationFilter, GenerationMode.Solid, container);
        }

        /// <summary>
        /// Structural elements only, generated in Solid mode.
        /// </summary>
        [CommandMethod("PODIUM_GENERATE_STRUCTURAL_ELEMENTS", CommandFlags.Session)]
        public static void GenerateStructuralElements()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var container = DataService.Instance.RawModelData;
            if (container == null)
            {
                ed.WriteMessage("\nNo Podium data detected. Set Model ID first.");
                return;
            }
            GeometryCreators.ApiGenerateElementsCore(FilterHelpers.StructureCreationFilter, GenerationMode.Solid, container);

        }

        /// <summary>
        /// Services elements only, generated in Solid mode.
        /// </summary>
        [CommandMethod("PODIUM_GENERATE_SERVICES_ELEMENTS", CommandFlags.Session)]
        public static void GenerateServicesElements()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var container = DataService.Instance.RawModelData;
            if (container == null)
            {
                ed.WriteMessage("\nNo Podium data detected. Set Model ID first.");
                return;
            }
            GeometryCreators.ApiGenerateElementsCore(FilterHelpers.ServicesCreationFilter, GenerationMode.Solid, container);
        }



        /// <summary>
        /// Prints the handle and the XData values of one picked entity; ent.XData returns the XData
        /// of every registered application together.
        /// </summary>
        [CommandMethod("PODIUM_READ_XDATA")]
        public static void ReadPodiumXDataDirect()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // Prompt user to select an entity
            var peo = new PromptEntityOptions("\nSelect an entity with XData:");
            peo.SetRejectMessage("\nInvalid selection.");
            var per = ed.GetEntity(peo);
            // Any status other than OK, such as Esc, ends the command before a transaction is
            // opened.
            if (per.Status != PromptStatus.OK) return;

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // Get the selected entity
                    var ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                    if (ent == null) return;

                    // Output the Entity ID
                    ed.WriteMessage($"\n--- XData for Entity ID: {ent.ObjectId.Handle} ---");

                    // Read and display all XData attached to the entity
                    using var xdata = ent.XData;
                    // XData is null when nothing is attached to the entity.
                    if (xdata == null)
                    {
                        ed.WriteMessage("\nNo XData found on this entity.");
                    }
                    else
                    {
                        // Iterate through each TypedValue in the ResultBuffer
                        foreach (TypedValue tv in xdata)
                        {
                            // Only each TypedValue's Value is printed, not its type code, so
                            // application names and data items appear as plain lines.
                            ed.WriteMessage($"\n    {tv.Value}");
                        }
                    }

                    ed.WriteMessage("\n--- End XData ---");
                }
                catch (System.Exception ex)
                {
                    // Read errors are reported here instead of propagating, so the commit below
                    // still runs.
                    ed.WriteMessage($"\nError reading XData: {ex.Message}");
                }
                // Ends the transaction; the entity was opened read-only, so nothing is changed.
                tr.Commit();
            }
        }

        /// <summary>
        /// These three commands hand off directly to their helper classes and do no checks of their
        /// own.
        /// </summary>
        [CommandMethod("PODIUM_GET_PROPERTIES")]
        public static void GetPodiumMetrics()
        {
            PullPropertyHelpers.GetElementProperties();
        }

        [CommandMethod("PODIUM_CREATE_PLAN")]
        public static void CreateCut()
        {
            PlanCreation.CreateCutPlan();
        }

        [CommandMethod("PODIUM_ADD_ANNOTATION")]
        public static void PlaceTextAtCenter()
        {
            AddAnnotation.PlaceTextAtCenter();
        }

        /// <summary>
        /// Opens the support page in the default browser.
        /// </summary>
        [CommandMethod("PODIUM_SUPPORT")]
        public static void OpenWebCommand()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            string url = "https://knowledge.example/add-in-for-autocad";

            try
            {
                // UseShellExecute lets the shell pick the handler for the URL; without it,
                // Process.Start would try to run the URL as an executable file.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = url,
                    UseShellExecute = true // This is important for opening the default browser
                });
                ed.WriteMessage($"\nWebsite opened: {url}");
            }
            catch (Win32Exception ex)
            {
                // Raised when the shell cannot find a program to open the URL.
                ed.WriteMessage($"\nError opening website: {ex.Message}");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nAn unexpected error occurred: {ex.Message}");
            }
        }

        /// <summary>
        /// Each colour command delegates to one ColorisationHelpers method.
        /// </summary>
        [CommandMethod("PODIUM_COLOR_TRANSPORT")]
        public static void ColorByTransport() => ColorisationHelpers.ColorByTransportMetric();

        [CommandMethod("PODIUM_COLOR_PREFABRICATION")]
        public static void ColorByPrefabrication() => ColorisationHelpers.ColorByPrefabricationMetric();

        [CommandMethod("PODIUM_COLOR_REPETITION")]
        public static void ColorByRepetition() => ColorisationHelpers.ColorByRepetitionMetric();

        [CommandMethod("PODIUM_COLOR_ASSEMBLY")]
        public static void ColorByAssembly() => ColorisationHelpers.ColorByAssemblyMetric();

        [CommandMethod("PODIUM_COLOR_DEFAULT")]
        public static void ColorByDefault() => ColorisationHelpers.ColorByDefault();

        [CommandMethod("PODIUM_CREATE_UNIT_LAYERS")]
        public static void CreateUnitLayers() => ApartmentUnitHelpers.CreateUnitLayers();

        /// <summary>
        /// The value returned by RunRoomProcessingCommand is discarded with _, so this command
        /// neither waits for nor inspects it.
        /// </summary>
        [CommandMethod("PODIUM_EXPORT_UNIT")]
        public static void ExportUnit() => _ = ApartmentUnitHelpers.RunRoomProcessingCommand();

        #region Dialog
        /// <summary>
        /// Wraps a native window handle as IWin32Window, the owner type that WinForms dialogs
        /// accept.
        /// </summary>
        public class AcadWin32Window : System.Windows.Forms.IWin32Window
        {
            private IntPtr _handle;
            public AcadWin32Window(IntPtr handle) => _handle = handle;
            public IntPtr Handle => _handle;
        }
        #endregion
    }
}
