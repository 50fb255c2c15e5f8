using Podium.Shared.Config;
using Podium.Shared.Models;
using Podium_AutoCAD.Dtos;
using Podium_AutoCAD.Services;
using Podium_AutoCAD.Utils;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Podium_AutoCAD.ViewModels
{
    /// <summary>
    /// ViewModel for the project management view.
    /// </summary>
    /// <remarks>
    /// <para><b>Context:</b> Show and manage available Podium projects. Second view after login.</para>
    /// <para><b>Created by:</b> MainViewModel constructor.</para>
    /// <para><b>Used in:</b> ProjectView (DataContext).</para>
    /// <para><b>Functionality:</b></para>
    /// <para>- Loads projects from Podium server asynchronously via ProjectService.</para>
    /// <para>- Displays list of projects ordered by last update.</para>
    /// <para>- Allows selecting a project to open scenarios.</para>
    /// <para>Flow:</para>
    /// <para>1. Init(): LoadProjectsAsync() is started.</para>
    /// <para>2. UI: Shows "Loading projects..." while LoadProjectsAsync() runs.</para>
    /// <para>3. User clicks: OpenProject() calls MainViewModel.NavProjectToScenario().</para>
    /// <para>4. MainViewModel: Switch to ScenarioView and load scenarios from selected project.</para>
    /// </remarks>
    public class ProjectViewModel : BaseViewModel
    {
        /// <summary>
        /// Service for obtaining projects from the Podium server.
        /// </summary>
        private readonly ProjectService _projService;

        /// <summary>
        /// Reference to MainViewModel for navigation after selecting project.
        /// </summary>
        private readonly MainViewModel _mainVm;
        #region Projects
        private ObservableCollection<Project> _projects;

        /// <summary>
        /// Backing field of SelectedProject property.
        /// </summary>
        private Project _selectedProject;

        /// <summary>
        /// Backing field for ErrorMessage property.
        /// </summary>
        /// <remarks>
        /// Displays loading status and errors on the project list screen.
        /// Indicates: "Loading projects..." during fetch, error details if fetch fails, or null when successful.
        /// </remarks>
        private string _errorMessage;
        /// <summary>
        /// The setter swaps in a whole new collection and raises the change, so bindings move to
        /// it. This code never adds items to an existing collection.
        /// </summary>
        public ObservableCollection<Project> Projects { get => _projects; set { _projects = value; OnPropertyChanged(nameof(Projects)); } }
        public Project SelectedProject { get => _selectedProject; set { _selectedProject = value; OnPropertyChanged(nameof(SelectedProject)); } }

        /// <summary>
        /// Error/status message (null if no error).
        /// Shows "Loading projects..." or detailed error if fetch fails.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }
        #endregion

        /// <summary>
        /// Command to open a project and browse its scenarios.
        /// </summary>
        /// <remarks>
        /// Executed: RelayCommand(OpenProject).
        /// </remarks>
        public ICommand OpenProjectCommand { get; }

        /// <summary>
        /// Initializes a new instance of the ProjectViewModel class.
        /// </summary>
        /// <param name="vm">Parent MainViewModel used for navigation.</param>
        /// <remarks>
        /// Initialization process:
        /// 1. Creates ProjectService for server API communication.
        /// 2. Sets up OpenProjectCommand to invoke when user selects a project.
        /// Projects are loaded later by Init().
        /// </remarks>
        public ProjectViewModel(MainViewModel vm)
        {
            _mainVm = vm;
            _projService = new ProjectService();

            // The command is always enabled; OpenProject checks the selection when it runs.
            OpenProjectCommand = new RelayCommand(OpenProject);
        }

        /// <summary>
        /// Initializes the ProjectViewModel after login and triggers project loading from server.
        /// </summary>
        /// <param name="auth">Authentication data of the current user.</param>
        /// <param name="appConfig">Application configuration.</param>
        /// <remarks>
        /// Fires LoadProjectsAsync() without awaiting it, so the UI stays responsive while projects load.
        /// Triggered from: MainViewModel.InitialLogin() after successful login.
        /// </remarks>
        public void Init(AuthDto auth, IAppConfig appConfig)
        {
            // The task is discarded, so Init returns at once. Nothing awaits it, which is why
            // LoadProjectsAsync catches every exception itself.
            LoadProjectsAsync();
        }

        /// <summary>
        /// Asynchronously loads the user's projects from the Podium server.
        /// </summary>
        /// <returns>Task representing the asynchronous project loading operation.</returns>
        /// <remarks>
        /// Execution flow:
        /// 1. Sets status message "Loading projects..." and an empty list before the server call
        /// 2. Calls ProjectService.GetUserProjectsAsync() to fetch projects
        /// 3. Orders fetched projects by Updated (most recent first)
        /// 4. Stores them in the Projects ObservableCollection for UI binding
        /// 5. Sets a message when no projects are found, clears it otherwise
        /// 6. On failure: shows the exception details and an empty list
        ///
        /// Called by: Init(auth, appConfig).
        /// </remarks>
        private async Task LoadProjectsAsync()
        {
            try
            {
                // Show initial empty state before server request
                ErrorMessage = "Loading projects...";
                // Clearing first means a later login never shows the previous list while the new
                // request runs.
                Projects = new ObservableCollection<Project>();

                // Fetch projects from Podium server
                var list = await _projService.GetUserProjectsAsync();

                // Order by Updated descending
                var ordered = list.OrderByDescending(x => x.Updated);
                // After the await, the method continues on the caller's synchronization context.
                // Started from the UI thread, that lets Projects be replaced directly.
                // OrderByDescending is stable: projects updated at t1 < t2 < t3 come out t3, t2,
                // t1, and equal Updated values keep server order. An empty list becomes an
                // explanatory message; otherwise the status is cleared.
                Projects = new ObservableCollection<Project>(ordered);

                // Clear error message on successful load
                ErrorMessage = list.Count == 0 ? "No projects found (check filters / permissions)" : null;
            }
            catch (Exception ex)
            {
                // Loading status, errors and the no-projects note all share this one property.
                ErrorMessage = $"Error loading projects:\n{ex.Message}";
                // An empty collection rather than null keeps the list binding on a valid source.
                Projects = new ObservableCollection<Project>();
            }
        }


        /// <summary>
        /// Opens the selected project and transitions to Scenario view for scenario management.
        /// </summary>
        /// <param name="parameter">Unused command parameter.</param>
        /// <remarks>
        /// Triggered by OpenProjectCommand.
        /// Executes navigation to ScenarioView via MainViewModel.NavProjectToScenario(SelectedProject).
        ///
        /// No-op if SelectedProject is null (e.g., no row selected).
        /// </remarks>
        private void OpenProject(object parameter)
        {
            // Without a selected row this does nothing and shows no message.
            if (SelectedProject != null)
                _mainVm.NavProjectToScenario(SelectedProject);
        }
    }
}
