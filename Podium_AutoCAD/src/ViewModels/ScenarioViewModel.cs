/*
 * Lists the scenarios of one project and loads the chosen scenario's model into the shared
 * DataService singleton. InitScenario must run first: it fills Scenarios and sets SelectedProject,
 * and LoadModel later reads both. LoadModel fetches the scenario's site model and looks for a
 * building model id among the loaded identifiers. It uses that id, or the scenario's own model id
 * if there is none, and records it in the drawing's custom properties. It then starts a background
 * tracking event and asks MainViewModel to close the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Podium.Shared.Config;
using Podium.Shared.Models;
using Podium_AutoCAD.Dtos;
using Podium_AutoCAD.Services;
using Podium_AutoCAD.Services.Data;
using Podium_AutoCAD.Services.Events;
using Podium_AutoCAD.Utils;

namespace Podium_AutoCAD.ViewModels
{
    public class ScenarioViewModel : BaseViewModel
    {
        private readonly ScenarioService _scenarioService;
        private readonly ModelService _modelService;
        private readonly ScenarioEventService _scenarioEventService;
        private readonly MainViewModel _mainVm;
        private bool _isScenarioSelected;
        private Scenario _selectedScenario;

        public ObservableCollection<Scenario> Scenarios { get; set; }
        public Project SelectedProject { get; set; }

        public bool IsScenarioSelected
        {
            get => _isScenarioSelected;
            set
            {
                _isScenarioSelected = value;
                OnPropertyChanged(nameof(IsScenarioSelected));
            }
        }

        public Scenario SelectedScenario
        {
            get => _selectedScenario;
            set
            {
                _selectedScenario = value;
                OnPropertyChanged(nameof(SelectedScenario));
                // Derived from the new value, so assigning null clears the flag and raises its own
                // change notification.
                IsScenarioSelected = value != null;
            }
        }

        public ICommand NavSettingsViewCommand { get; }
        public ICommand NavProjectViewCommand { get; }
        public ICommand LoadModelCommand { get; }
        public ICommand LoadFamilyModelCommand { get; }
        public ICommand NavLogViewCommand { get; }

        /// <summary>
        /// Each instance creates its own service objects; the constructor wires
        /// NavProjectViewCommand and LoadModelCommand to the private handlers below.
        /// </summary>
        public ScenarioViewModel(MainViewModel vm)
        {
            _mainVm = vm;
            _scenarioService = new ScenarioService();
            _modelService = new ModelService();
            _scenarioEventService = new ScenarioEventService();

            NavProjectViewCommand = new RelayCommand(ReturnProject);
            LoadModelCommand = new RelayCommand(LoadModel);
        }

        /// <summary>
        /// Scenarios gets a new collection instead of being cleared, so the explicit notification
        /// is what lets bindings see the new instance; project must be non-null because project.Id
        /// is dereferenced.
        /// </summary>
        public void InitScenario(AuthDto auth, IAppConfig appConfig, Project project)
        {
            SelectedProject = project;

            Scenarios = new ObservableCollection<Scenario>(_scenarioService.GetAllScenarios(project.Id.ToString()));
            OnPropertyChanged(nameof(Scenarios));
        }

        private void ReturnProject(object parameter)
        {
            _mainVm.SwitchView(ViewType.Project);
        }

        private void LoadModel(object parameter)
        {
            // Read before the try so the catch can report through it; if there is no active
            // document, this line throws outside the handler.
            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                editor.WriteMessage("\nSending request to API... ");

                // Each guard below writes a message and returns without closing the window or
                // touching DataService.
                if (SelectedScenario == null)
                {
                    editor.WriteMessage("\n[P4D-30028] No scenario selected. Scenario load tracking skipped.");
                    return;
                }

                if (SelectedScenario.ModelId == null)
                {
                    editor.WriteMessage("\n[P4D-30028] Selected scenario does not contain a model id. Scenario load tracking skipped.");
                    return;
                }

                var modelData = _modelService.GetModel(SelectedScenario.ModelId);

                if (modelData == null)
                {
                    editor.WriteMessage("\n[P4D-30028] Site model data was not returned from API.");
                    return;
                }

                // The building lookup runs after this call, so it sees whatever identifiers the
                // site load left in DataService.
                DataService.Instance.LoadModelData(modelData);
                editor.WriteMessage("\nPodium Site Model Data retrieved successfully");
                // Takes the first identifier whose Type matches "building" in any casing, then the
                // ModelId of its first ProxyInfo entry; any null link gives null. For example,
                // identifiers [Site, BUILDING with ProxyInfo [b1, b2]] give "b1".
                string buildingModelId = DataService.Instance.AllIdentifiers?
                    .FirstOrDefault(e => e.Type?.Equals("building", StringComparison.OrdinalIgnoreCase) == true)?.Proxy?.ProxyInfo?.FirstOrDefault()?.ModelId;

                string loadedModelId;
                string loadedModelType;

                // Building branch: SelectedModelId is set to the building id even when the
                // building fetch below returns null, which is only logged.
                if (!string.IsNullOrEmpty(buildingModelId))
                {
                    loadedModelId = buildingModelId;
                    loadedModelType = "building";

                    DataService.Instance.SelectedModelId = buildingModelId;
                    editor.WriteMessage("\nPodium Model ID set successfully: " + buildingModelId);

                    var buildingData = _modelService.GetModel(buildingModelId);

                    if (buildingData != null)
                    {
                        // The building data is loaded into DataService after the site data, as a
                        // second LoadModelData call.
                        DataService.Instance.LoadModelData(buildingData);
                        editor.WriteMessage("\nPodium Building Model Data retrieved successfully");
                    }
                    else
                    {
                        editor.WriteMessage("\n[P4D-30028] Building model data was not returned from API.");
                    }
                }
                else
                {
                    // Without a building id, the scenario's model id is both the selected and the
                    // recorded id, typed "scenario".
                    loadedModelId = SelectedScenario.ModelId;
                    loadedModelType = "scenario";

                    DataService.Instance.SelectedModelId = loadedModelId;
                    editor.WriteMessage("\nPodium Model ID set successfully: " + loadedModelId);
                }

                editor.WriteMessage(
                    $"\n[P4D-30028] Scenario load detected. " +
                    $"ProjectId={SelectedProject?.Id}, " +
                    $"ScenarioId={SelectedScenario?.Id}, " +
                    $"ModelId={loadedModelId}, " +
                    $"Source=autocad");

                // Reads the email from the session's stored auth, so a session without auth fails
                // here and is rethrown by the catch below.
                UpdateDrawingSummaryInfo(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument,
                    Podium.Shared.Services.SessionManager.Instance.GetAuth().Email,
                    loadedModelId);

                TrackScenarioLoaded(loadedModelId, loadedModelType);

                // Runs last, so any exception in an earlier step leaves the window open.
                _mainVm.CloseWindow();
            }
            catch (Exception ex)
            {
                // A failure while writing the message is swallowed, so the bare throw rethrows the
                // original exception with its stack trace.
                try
                {
                    editor.WriteMessage("\n[P4D-30028] LoadModel failed: " + ex.Message);
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Records the loaded model id (podium_modelid, which PODIUM_SET_MODEL_ID offers as its
        /// default) and the user (podium_username) in the drawing's custom properties, replacing
        /// earlier values.
        /// </summary>
        private void UpdateDrawingSummaryInfo(Autodesk.AutoCAD.ApplicationServices.Document doc, string username, string loadedModelId)
        {
            // AutoCAD requires a document lock to change the database from outside a command
            // context such as this window.
            using (doc.LockDocument())
            {
                // The builder starts from the current summary info, so other fields and properties
                // are kept; indexer assignment overwrites existing keys.
                var builder = new Autodesk.AutoCAD.DatabaseServices.DatabaseSummaryInfoBuilder(doc.Database.SummaryInfo);
                builder.CustomPropertyTable["podium_modelid"] = loadedModelId;
                builder.CustomPropertyTable["podium_username"] = username;
                doc.Database.SummaryInfo = builder.ToDatabaseSummaryInfo();
            }
        }

        private void TrackScenarioLoaded(string loadedModelId, string loadedModelType)
        {
            try
            {
                var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

                // Values are copied to locals on the calling thread so the background task does
                // not read the selected project or scenario after the window closes.
                string projectId = SelectedProject?.Id.ToString();
                string scenarioId = SelectedScenario?.Id.ToString();
                string projectName = SelectedProject?.Name;
                string scenarioName = SelectedScenario?.Name;

                editor.WriteMessage(
                    $"\n[P4D-30028] Posting scenario loaded event. " +
                    $"ProjectId={projectId}, " +
                    $"ScenarioId={scenarioId}, " +
                    $"ModelId={loadedModelId}, " +
                    $"Source=autocad");

                // Fire-and-forget: the task is discarded, so LoadModel does not wait and can close
                // the window right away; outcomes surface only as editor messages.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _scenarioEventService.TrackScenarioLoadedAsync(
                            projectId,
                            scenarioId,
                            loadedModelId,
                            projectName,
                            scenarioName,
                            loadedModelType);

                        TryWriteMessage("\n[P4D-30028] Scenario loaded event task completed.");
                    }
                    catch (Exception innerEx)
                    {
                        TryWriteMessage("\n[P4D-30028] Scenario loaded event failed: " + innerEx.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                TryWriteMessage("\n[P4D-30028] Scenario event tracking could not be started: " + ex.Message);
            }
        }

        /// <summary>
        /// Safe to call from the background task: it writes nothing when there is no active
        /// document and swallows any exception from the editor.
        /// </summary>
        private static void TryWriteMessage(string message)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument?.Editor.WriteMessage(message);
            }
            catch
            {
            }
        }

        // Classes to help deserialize the JSON
        public class ProxyContainer
        {
            /// <summary>
            /// The JSON key "proxyInfo" maps onto ProxyInfo; each entry carries a modelId, like the
            /// proxy chain read in LoadModel.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("proxyInfo")]
            public List<ProxyInfoItem> ProxyInfo { get; set; }
        }

        public class ProxyInfoItem
        {
            [Newtonsoft.Json.JsonProperty("modelId")]
            public string ModelId { get; set; }
        }
    }
}
