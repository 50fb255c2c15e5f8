using Podium.Shared.Models;
using Podium.Shared.Services;
using Podium.Shared.Services.Auth;
using Podium.Shared.Utils;
using Podium_AutoCAD.Config;
using Podium_AutoCAD.Utils;
using System.Windows.Input;

namespace Podium_AutoCAD.ViewModels
{
    /// <summary>
    /// ViewModel for the login screen.
    /// </summary>
    /// <remarks>
    /// <para><b>Context:</b> Handles user authentication in Podium_AutoCAD login screen.</para>
    /// <para><b>Created by:</b> MainViewModel constructor.</para>
    /// <para><b>Used in:</b> LoginView (DataContext).</para>
    /// <para><b>Functionality:</b></para>
    /// <para>- Autocompletes Podium URL and email from Config.</para>
    /// <para>- Loads saved credentials from IsolatedStorageFile (encrypted).</para>
    /// <para>- Validates form (URL, username, password non-empty).</para>
    /// <para>- Calls Podium.Shared.Services.Auth.PodiumAuthService.Authenticate() to obtain an AuthDto.</para>
    /// <para>- Saves credentials to CredentialManager if "Remember Me" is checked.</para>
    /// <para>- Notifies MainViewModel with AuthDto, which navigates to ProjectView.</para>
    /// <para>Flow:</para>
    /// <para>1. Constructor: Loads config + saved credentials.</para>
    /// <para>2. LoginExecute: Validates inputs → Authenticate() → SessionManager.SetAuth() → MainViewModel.InitialLogin().</para>
    /// <para>3. Error handling: Displays error messages in ErrorMessage property.</para>
    /// <para>Security:</para>
    /// <para>- Credentials encrypted with Windows DPAPI (CurrentUser scope).</para>
    /// <para>- Stored in IsolatedStorage (user-specific).</para>
    /// </remarks>
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// Reference to MainViewModel for navigation after successful login.
        /// </summary>
        /// <remarks>
        /// Notified when user logs in via MainViewModel.InitialLogin(auth).
        /// MainViewModel then switches view to ProjectView.
        /// </remarks>
        private readonly MainViewModel _mainVm;

        /// <summary>
        /// Application configuration (loaded via AppConfig.LoadConfig()).
        /// </summary>
        /// <remarks>
        /// Provides Podium URL, email and Remember Me setting.
        /// Handed to MainViewModel after login through GetConfig().
        /// </remarks>
        public AppConfig Config { get; set; }

        /// <summary>
        /// Backing field for PodiumUrl property.
        /// </summary>
        private string _podiumUrl;

        /// <summary>
        /// Backing field for Password property.
        /// </summary>
        /// <remarks>
        /// Stored temporarily during login attempt. Not encrypted in memory.
        /// Sent to PodiumAuthService for authentication.
        /// If "Remember Me" is enabled, encrypted and stored in IsolatedStorage.
        /// WARNING: Never log or serialize this property.
        /// </remarks>
        private string _password;

        /// <summary>
        /// Backing field for RememberMe property.
        /// </summary>
        /// <remarks>
        /// If true, credentials are encrypted and stored via CredentialManager.SaveCredentials().
        /// Next login will autocomplete URL, email, and password.
        /// </remarks>
        private bool _rememberMe;

        /// <summary>
        /// Backing field for Username property.
        /// </summary>
        private string _username;

        /// <summary>
        /// Backing field for ErrorMessage property.
        /// </summary>
        /// <remarks>
        /// Displays validation or login errors on the login form.
        /// </remarks>
        private string _errorMessage;

        /// <summary>
        /// Podium server URL (e.g., "http://localhost:5000").
        /// </summary>
        /// <remarks>
        /// Autocompleted from Config.PodiumUrl or from the saved credentials on startup.
        /// </remarks>
        public string PodiumUrl
        {
            get => _podiumUrl;
            set { _podiumUrl = value; OnPropertyChanged(nameof(PodiumUrl)); }
        }

        /// <summary>
        /// User password for authentication.
        /// </summary>
        /// <remarks>
        /// Bound to the PasswordBox through PasswordBoxHelper.
        /// Never stored plaintext in Config (Config.UserPassword is cleared on login).
        /// Encrypted in IsolatedStorage with CredentialManager if RememberMe=true.
        /// </remarks>
        public string Password
        {
            get => _password;
            set { _password = value; OnPropertyChanged(nameof(Password)); }
        }

        /// <summary>
        /// If true, save encrypted credentials to disk for future logins.
        /// </summary>
        /// <remarks>
        /// If true: credentials encrypted with CredentialManager and stored in IsolatedStorage on login.
        /// If false: clears any previously saved credentials on login.
        /// </remarks>
        public bool RememberMe
        {
            get => _rememberMe;
            set { _rememberMe = value; OnPropertyChanged(nameof(RememberMe)); }
        }

        /// <summary>
        /// User username/email for authentication.
        /// </summary>
        public string Username
        {
            get => _username;
            set { _username = value; OnPropertyChanged(nameof(Username)); }
        }

        /// <summary>
        /// Authentication or network error message (null if no error).
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            // HasError is computed, so its change is raised here. Writing _errorMessage directly
            // would leave the UI's error display stale.
            set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); OnPropertyChanged(nameof(HasError)); }
        }

        /// <summary>
        /// True if ErrorMessage is not null or empty. Used for conditional error display in UI.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// Command to open external resources (e.g., download links) in default browser.
        /// </summary>
        public ICommand OpenUrlCommand { get; set; }

        /// <summary>
        /// Command to execute login authentication.
        /// </summary>
        public ICommand LoginCommand { get; set; }

        /// <summary>
        /// Initializes a new instance of the LoginViewModel class.
        /// </summary>
        /// <param name="vm">Parent MainViewModel used for navigation after login.</param>
        /// <remarks>
        /// Initialization process:
        /// 1. Stores reference to MainViewModel for navigation after login.
        /// 2. Loads application configuration from disk.
        /// 3. Initializes form fields (PodiumUrl, Username, RememberMe) with config values.
        /// 4. Attempts to load previously saved credentials from encrypted storage.
        /// 5. If credentials exist: autocompletes Username, PodiumUrl and Password, enables "Remember Me".
        /// 6. Clears password field if no saved credentials available.
        /// 7. Sets up command handlers (OpenUrlCommand, LoginCommand) with RelayCommand.
        ///
        /// Commands are unconditional (no CanExecute predicate) — always enabled.
        /// </remarks>
        public LoginViewModel(MainViewModel vm)
        {
            _mainVm = vm;
            Config = AppConfig.LoadConfig();

            // The config URL is the default. A non-empty saved tenant below replaces it.
            PodiumUrl = Config.PodiumUrl;

            // Try to load saved credentials
            var (savedUsername, savedPassword, savedTenant) = CredentialManager.LoadCredentials();

            // Config values are defaults. A complete saved username and password pair below
            // overrides them.
            Username = Config.UserEmail;
            RememberMe = Config.RememberMe;

            // Both saved username and password must be non-empty. Otherwise config values stay, a
            // saved tenant is ignored, and the password starts blank.
            if (!string.IsNullOrEmpty(savedUsername) && !string.IsNullOrEmpty(savedPassword))
            {
                Username = savedUsername;
                // An empty tenant, which is stored when SaveCredentials got null or "", keeps the
                // config URL.
                PodiumUrl = string.IsNullOrEmpty(savedTenant) ? PodiumUrl : savedTenant;
                Password = savedPassword;
                // Remember Me is forced on whenever saved credentials were found, whatever
                // Config.RememberMe says, so the next successful login saves them again.
                RememberMe = true;
            }
            else
            {
                // The password is prefilled only from saved credentials, never from Config.
                Password = "";
            }

            OpenUrlCommand = new RelayCommand(OpenUrlExecute);
            LoginCommand = new RelayCommand(LoginExecute);
        }

        /// <summary>
        /// Executes the login authentication command. Validates credentials and authenticates with Podium server.
        /// </summary>
        /// <param name="parameter">Unused command parameter.</param>
        /// <remarks>
        /// Authentication process:
        /// 1. Validates that PodiumUrl, Username, and Password are all non-empty and non-whitespace.
        /// 2. On validation failure: sets ErrorMessage and returns without network call.
        /// 3. Normalizes the Podium URL and stores it with the username and RememberMe in Config.
        /// 4. Invokes PodiumAuthService.Authenticate(username, password).
        /// 5. On authentication failure: sets "Invalid credentials" error and returns.
        /// 6. On success: calls SessionManager.SetAuth(auth) to store the AuthDto in global session state.
        /// 7. If RememberMe is true: encrypts and stores username, password, and URL via CredentialManager.
        /// 8. If RememberMe is false: deletes any previously stored encrypted credentials.
        /// 9. Calls MainViewModel.InitialLogin(auth) to transition from LoginView to ProjectView.
        ///
        /// Error handling:
        /// - Catches any exceptions and stores the error message in ErrorMessage property.
        /// </remarks>
        public void LoginExecute(object parameter)
        {
            // One local copy is validated, sent and saved. Unlike Username it is never trimmed, so
            // leading or trailing spaces stay part of the password.
            var password = Password;

            // Whitespace-only counts as missing. This check runs before any Config change or
            // network call.
            if (string.IsNullOrWhiteSpace(PodiumUrl) || string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(password))
            {
                ErrorMessage = "URL, Username and Password are required";
                return;
            }

            try
            {
                // 1. Config
                Config.PodiumUrl = PodiumUrlUtil.NormalizeBaseUrl(PodiumUrl);
                // Config is updated before authenticating, so these values remain in Config even
                // when the login then fails.
                Config.UserEmail = Username.Trim();
                // Blanked so the password is not carried in Config; only CredentialManager holds
                // it.
                Config.UserPassword = ""; // Ensure no plaintext
                Config.RememberMe = RememberMe;

                // 2. Authenticate using Shared Service
                var service = new PodiumAuthService(Config);
                // The trimmed username and untrimmed password are sent. The call is synchronous,
                // so the command blocks until the server answers.
                var auth = service.Authenticate(Username.Trim(), password);

                // Null means the server rejected the login. Session, stored credentials and the
                // current view stay untouched.
                if (auth == null)
                {
                    ErrorMessage = "Invalid credentials";
                    return;
                }

                // 3. Session
                SessionManager.Instance.SetAuth(auth);

                // 4. Remember Me
                if (RememberMe)
                {
                    // Config.PodiumUrl is the normalized URL, so the normalized form is what
                    // prefills PodiumUrl next time.
                    CredentialManager.SaveCredentials(Username.Trim(), password, Config.PodiumUrl);
                }
                else
                {
                    // Unchecking Remember Me removes credentials saved by an earlier login, but
                    // only after a successful authentication.
                    CredentialManager.DeleteCredentials();
                }

                // 5. Transition
                _mainVm.InitialLogin(auth);
                
                // LoginVm is reused when the login view is shown again, so a stale error would
                // reappear. This runs after InitialLogin, so an exception there still shows in the
                // catch.
                ErrorMessage = null;
            }
            catch (Exception ex)
            {
                // Failures from normalization, the service, credential storage or navigation all
                // land here. SetAuth may already have run when a later step throws.
                ErrorMessage = $"Login failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Opens an external URL (typically a download link) in the default web browser.
        /// </summary>
        /// <param name="parameter">String containing the URL to open. If null or empty, method returns without action.</param>
        /// <remarks>
        /// Used by the command attached to OpenUrlCommand property.
        /// Uses System.Diagnostics.Process.Start with UseShellExecute = true to invoke the OS default browser.
        /// Catches exceptions and updates ErrorMessage property if URL opening fails.
        /// </remarks>
        private void OpenUrlExecute(object parameter)
        {
            // A non-string or empty parameter is ignored without any message.
            if (parameter is string url && !string.IsNullOrEmpty(url))
            {
                try
                {
                    // On .NET 8 UseShellExecute defaults to false, and it must be true for a URL
                    // to open in the default browser.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // This reuses the login error line, so HasError shows it on the same form.
                    ErrorMessage = $"Error opening URL: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// Returns the AppConfig instance used by this ViewModel.
        /// Provides access after successful authentication to remaining view models.
        /// </summary>
        /// <returns>Current AppConfig instance.</returns>
        public AppConfig GetConfig()
        {
            return Config;
        }
    }
}
