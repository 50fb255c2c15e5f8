using Podium.Shared.Config;
using Podium.Shared.Models;
using Podium_AutoCAD.Dtos;
using Podium_AutoCAD.ViewModels;
using Podium_AutoCAD.Views;
using System.Windows.Controls;

namespace Podium_AutoCAD.ViewModels
{
    /// <summary>
    /// ViewModel for the main window of the Podium AutoCAD plugin.
    /// </summary>
    /// <remarks>
    /// <para><b>Context:</b> Orchestration ViewModel. Creates child VMs and maintains shared state.</para>
    /// <para><b>Used in:</b> MainView (DataContext).</para>
    /// <para><b>Responsibilities:</b></para>
    /// <para>- Create instances of LoginViewModel, ProjectViewModel, ScenarioViewModel.</para>
    /// <para>- Manage global state: AuthDto, AppConfig.</para>
    /// <para>- Switch between views (SwitchView).</para>
    /// <para>- Publish closing events (OnRequestClose).</para>
    /// <para><b>Cycle:</b></para>
    /// <para>Login → Project Selection → Scenario Management → Close</para>
    /// </remarks>
    public class MainViewModel : BaseViewModel, IViewSwitcher
    {
        /// <summary>
        /// Current ViewModel for Scenario management.
        /// </summary>
        public ScenarioViewModel ScenarioVm { get; set; }

        /// <summary>
        /// Current ViewModel for Project selection.
        /// </summary>
        public ProjectViewModel ProjectVm { get; set; }

        /// <summary>
        /// Current ViewModel for Login.
        /// </summary>
        public LoginViewModel LoginVm { get; set; }

        private UserControl _currentView;

        /// <summary>
        /// Current view embedded in MainView.xaml (Login, ProjectView, ScenarioView).
        /// </summary>
        public UserControl CurrentView
        {
            get => _currentView;
            set
            {
                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
        }

        private Type PreviousView { get; set; }

        /// <summary>
        /// Switch the CurrentView for a specific view
        /// </summary>
        /// <param name="viewType"></param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public void SwitchView(ViewType viewType)
        {
            // This records the outgoing view's type before replacement. It is null on the first
            // call from the constructor.
            PreviousView = CurrentView?.GetType();

            switch (viewType)
            {
                case ViewType.Login:
                    // A new view is built on every switch, but the view models are reused. Entered
                    // fields and loaded data therefore survive navigation back.
                    CurrentView = new LoginView
                    {
                        DataContext = LoginVm,
                    };
                    break;
                case ViewType.Project:
                    CurrentView = new ProjectView
                    {
                        DataContext = ProjectVm
                    };
                    break;
                case ViewType.Scenario:
                    CurrentView = new ScenarioView
                    {
                        DataContext = ScenarioVm
                    };
                    break;
                default:
                    // Only Login, Project and Scenario are handled. Any other value throws after
                    // PreviousView is updated but before CurrentView changes.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Authentication data returned by the login.
        /// </summary>
        /// <remarks>
        /// Set in InitialLogin() after LoginViewModel.LoginExecute() succeeds.
        /// Passed to ProjectViewModel and ScenarioViewModel.
        /// </remarks>
        public AuthDto Auth { get; set; }

        /// <summary>
        /// This is set only by InitialLogin, so AppConfig is null until the first successful login.
        /// </summary>
        private IAppConfig _config;

        /// <summary>
        /// Server configuration obtained from LoginViewModel after login.
        /// </summary>
        /// <remarks>
        /// Passed to ProjectViewModel and ScenarioViewModel.
        /// </remarks>
        public IAppConfig AppConfig { get => _config; }

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        /// <param name="ed">AutoCAD Editor (currently unused).</param>
        /// <remarks>
        /// Construction:
        /// 1. Creates all child ViewModels.
        /// 2. Shows Login view by default.
        /// 3. Once login is performed, Login VM notifies this VM.
        /// </remarks>
        public MainViewModel(Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            // All three child view models must exist before SwitchView below, which takes LoginVm
            // as the DataContext. LoginViewModel loads config and saved credentials here, so the
            // form is prefilled before it shows.
            LoginVm = new LoginViewModel(this);
            ProjectVm = new ProjectViewModel(this);
            ScenarioVm = new ScenarioViewModel(this);

            // Show login view first
            SwitchView(ViewType.Login);
        }

        /// <summary>
        /// Called by LoginViewModel after login.
        /// Saves login data and initializes the project view model.
        /// </summary>
        /// <param name="auth">Auth data returned by the login.</param>
        public void InitialLogin(AuthDto auth)
        {
            // The view switches before Auth and config are stored and before loading starts.
            // ProjectView first binds to whatever ProjectVm currently holds.
            SwitchView(ViewType.Project);

            this.Auth = auth;
            // Config reaches this view model only at this point, after LoginExecute has written
            // the URL, email and Remember Me into it.
            _config = LoginVm.GetConfig();

            // Init returns without waiting, so this method finishes while projects are still
            // loading.
            ProjectVm.Init(Auth, AppConfig);
        }

        /// <summary>
        /// Navigates from Project view to Scenario view when the user opens a project.
        /// </summary>
        /// <param name="project">The project selected in ProjectViewModel.</param>
        /// <remarks>
        /// Called by ProjectViewModel.OpenProject().
        /// This method:
        /// 1. Switches the UI to ScenarioView
        /// 2. Initializes ScenarioVm with Auth, config, and selected project
        /// </remarks>
        public void NavProjectToScenario(Project project)
        {
            SwitchView(ViewType.Scenario);
            // ScenarioView is already shown when InitScenario runs, so the view first binds to
            // ScenarioVm's previous state.
            ScenarioVm.InitScenario(Auth, AppConfig, project);
        }

        /// <summary>
        /// Event published when ViewModel requests window closing.
        /// </summary>
        /// <remarks>
        /// MainView subscribes to it and closes itself.
        /// </remarks>
        public event EventHandler OnRequestClose;

        /// <summary>
        /// Requests the main window to close by raising OnRequestClose.
        /// </summary>
        public void CloseWindow()
        {
            // This is a no-op when no window has subscribed.
            OnRequestClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
