using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Podium.Tests.Plugin;
using Xunit;

namespace Podium.Tests.Loader
{
    /// <summary>
    /// The loader and the plug-in as AutoCAD starts them: the AutoCAD stand-in loads them from the
    /// folder where they are installed, with the local application data in a temporary folder.
    /// </summary>
    public class LoaderTests
    {
        /// <summary>
        /// The built loader and plug-in folder; RunHost loads DLLs from here and Publish zips its
        /// whole content as the update package.
        /// </summary>
        private static readonly string Installed = Path.Combine(Acad.RepoRoot, "bin", "Podium_AutoCAD");

        /// <summary>
        /// Each call gets its own temporary data folder, so no test sees another's versions, state
        /// or logs; Root is the loader's folder for AutoCAD 2025 inside it.
        /// </summary>
        private static (string Output, string Root) StartAutoCAD(object settings, string commands = "")
        {
            string data = Directory.CreateTempSubdirectory().FullName;
            string root = Path.Combine(data, "Podium", "AutoCAD", "2025");
            // With null settings neither the folder nor loader.settings.json exists, which is the
            // first-start case that FirstStartBootstrapsTheInstalledPluginAndNetloadsIt checks.
            if (settings != null)
            {
                Directory.CreateDirectory(root);
                File.WriteAllText(Path.Combine(root, "loader.settings.json"), JObject.FromObject(settings).ToString());
            }

            return (RunHost("Podium_AutoCAD.Loader.dll", data, commands), root);
        }

        /// <summary>Runs the AutoCAD stand-in with an installed DLL and the commands typed at its prompt.</summary>
        private static string RunHost(string dll, string data, string commands)
        {
            string host = Path.Combine(Acad.RepoRoot, "stubs", "AcadHost", "bin", "Debug", "net8.0-windows", "AcadHost.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{host}\" \"{Path.Combine(Installed, dll)}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // On Linux, .NET resolves the local application data folder from XDG_DATA_HOME, so the
            // started process keeps its files under the temporary folder.
            start.Environment["XDG_DATA_HOME"] = data;
            using var process = Process.Start(start);
            // Closing standard input after the commands gives the host end of input; the output is
            // then read to its end before WaitForExit, so a full output pipe cannot stall the
            // child while the test waits.
            process.StandardInput.Write(commands);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Joins every file in the logs folder, in whatever order GetFiles returns them, so callers
        /// may only check that a line is contained; it throws if no logs folder was created.
        /// </summary>
        private static string Log(string root) => string.Concat(Directory.GetFiles(Path.Combine(root, "logs")).Select(File.ReadAllText));

        /// <summary>
        /// Throws if the loader wrote no loader.state.json.
        /// </summary>
        private static JObject State(string root) => JObject.Parse(File.ReadAllText(Path.Combine(root, "loader.state.json")));

        /// <summary>Publishes the installed plug-in as a package with its manifest on the server stand-in.</summary>
        private static string Publish(string latestVersion, string sha256 = null, string autocadVersion = "2025", string appId = "AutoCAD", string minLoaderVersion = "1.0")
        {
            string name = Guid.NewGuid().ToString("N");
            string folder = Directory.CreateDirectory(Path.Combine(Acad.RepoRoot, "stubs", "PodiumServer", "updates", "2025", name)).FullName;
            string package = Path.Combine(folder, "package.zip");
            ZipFile.CreateFromDirectory(Installed, package);
            // A null sha256 gives the package's real hash as lowercase hex; any other value, an
            // empty string included, is written as given so that a test can make the check fail.
            var manifest = new JObject
            {
                ["latestVersion"] = latestVersion,
                ["packageUrl"] = $"http://127.0.0.1/autocad/2025/{name}/package.zip",
                ["sha256"] = sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant(),
                ["minLoaderVersion"] = minLoaderVersion,
                ["autocadVersion"] = autocadVersion,
                ["appId"] = appId,
            };
            File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest.ToString());
            // The doubled braces leave a literal {autocadVersion} in the returned URL for the
            // loader to fill in; the folder sits under 2025, so only that value reaches the
            // manifest.
            return $"http://127.0.0.1/autocad/{{autocadVersion}}/{name}/manifest.json";
        }

        /// <summary>
        /// Loads the plug-in DLL directly, without the loader, and types every command in turn; the
        /// empty strings answer prompts.
        /// </summary>
        [Fact]
        public void PluginStartsAndEveryCommandAnswersToItsName()
        {
            // Each command's prompts are answered on the lines after it; the login window and the
            // properties report are WPF and Windows Forms, which can't load here.
            string output = RunHost("Podium_AutoCAD.dll", Directory.CreateTempSubdirectory().FullName, string.Join("\n",
                "PODIUM_LOGIN", "PODIUM_SET_MODEL_ID", "", "PODIUM_GENERATE_ALL_ELEMENTS", "PODIUM_GENERATE_SPATIAL_ELEMENTS",
                "PODIUM_GENERATE_STRUCTURAL_ELEMENTS", "PODIUM_GENERATE_SERVICES_ELEMENTS", "PODIUM_READ_XDATA", "last",
                "PODIUM_GET_PROPERTIES", "PODIUM_CREATE_PLAN", "PODIUM_ADD_ANNOTATION", "PODIUM_SUPPORT", "PODIUM_COLOR_TRANSPORT",
                "PODIUM_COLOR_PREFABRICATION", "PODIUM_COLOR_REPETITION", "PODIUM_COLOR_ASSEMBLY", "PODIUM_COLOR_DEFAULT",
                "PODIUM_CREATE_UNIT_LAYERS", "PODIUM_EXPORT_UNIT", "", ""));

            // The string Split returns one more piece than there are matches, so Length - 1 below
            // counts how many commands printed that message.
            Assert.DoesNotContain("Unknown command", output);
            Assert.Contains("Could not load file or assembly 'PresentationFramework", output);
            Assert.Contains("Not authenticated. Please login first.", output);
            Assert.Equal(6, output.Split("No Podium data detected. Set Model ID first.").Length - 1);
            Assert.Contains("Select an entity with XData:", output);
            Assert.Contains("Could not load file or assembly 'System.Windows.Forms", output);
            Assert.Contains("https://knowledge.example/add-in-for-autocad", output);
            Assert.Equal(5, output.Split("Model data not loaded. Please load the model first.").Length - 1);
            Assert.Contains("Operation cancelled or no name provided.", output);
        }

        [Fact]
        public void FirstStartBootstrapsTheInstalledPluginAndNetloadsIt()
        {
            // No settings file, so the loader has to work from the installed copy alone;
            // PODIUM_SUPPORT is typed to show the plug-in is really loaded.
            var (output, root) = StartAutoCAD(null, "PODIUM_SUPPORT\n");

            Assert.True(File.Exists(Path.Combine(root, "versions", "1.0.0.0", "Podium_AutoCAD.dll")));
            Assert.False(File.Exists(Path.Combine(root, "versions", "1.0.0.0", "Podium_AutoCAD.Loader.dll")));
            // The loader writes a settings file of its own, with the dev channel.
            Assert.Equal("dev", (string)JObject.Parse(File.ReadAllText(Path.Combine(root, "loader.settings.json")))["channel"]);
            Assert.Equal("1.0.0.0", (string)State(root)["activeVersion"]);
            Assert.Contains("Podium AutoCAD Loader queued the active plugin using NETLOAD.", output);
            // The plug-in, loaded through NETLOAD, answers to its commands.
            Assert.Contains("https://knowledge.example/add-in-for-autocad", output);
            // The default dev manifest URL cannot be reached here; the failure is only logged and
            // the start goes on with the bootstrapped version.
            Assert.Contains("Remote update check failed for 'https://dev.plugins.example/autocad/2025/manifest.json'", Log(root));
            Assert.Contains("Podium AutoCAD loader shutdown completed.", Log(root));
        }

        [Fact]
        public void UpdateStagesANewerVersionAndNetloadsIt()
        {
            var (_, root) = StartAutoCAD(new { manifestUrl = Publish("1.0.1") });

            var state = State(root);
            // The version that was running before the update is kept as previousVersion.
            Assert.Equal(("1.0.1", "1.0.0.0"), ((string)state["activeVersion"], (string)state["previousVersion"]));
            Assert.True(File.Exists(Path.Combine(root, "versions", "1.0.1", "Podium_AutoCAD.dll")));
            Assert.Contains("Staged new version 1.0.1", Log(root));
            Assert.Contains("Podium AutoCAD plugin version '1.0.1' queued through NETLOAD.", Log(root));
        }

        /// <summary>
        /// Each row spoils one manifest field; a null sha256 means the correct hash, "mismatch" a
        /// wrong one and an empty string none at all.
        /// </summary>
        [Theory]
        [InlineData("mismatch", "2025", "AutoCAD", "1.0", "Downloaded package hash mismatch")]
        [InlineData("", "2025", "AutoCAD", "1.0", "Manifest did not contain a sha256 for the package.")]
        [InlineData(null, "2024", "AutoCAD", "1.0", "Manifest autocadVersion '2024' does not match current AutoCAD version '2025'")]
        [InlineData(null, "2025", "Revit", "1.0", "Manifest appId 'Revit' does not match loader appId 'AutoCAD'")]
        [InlineData(null, "2025", "AutoCAD", "9.0", "does not satisfy manifest minLoaderVersion 9.0")]
        public void RejectedUpdatesKeepTheCurrentVersion(string? sha256, string autocadVersion, string appId, string minLoaderVersion, string reason)
        {
            var (_, root) = StartAutoCAD(new { manifestUrl = Publish("1.0.1", sha256, autocadVersion, appId, minLoaderVersion) });

            Assert.Equal("1.0.0.0", (string)State(root)["activeVersion"]);
            Assert.False(File.Exists(Path.Combine(root, "versions", "1.0.1", "Podium_AutoCAD.dll")));
            Assert.Contains(reason, Log(root));
        }

        /// <summary>
        /// Either skipRemoteCheck or enabled = false turns the remote check off, even though a
        /// valid newer manifest is published.
        /// </summary>
        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void DisabledChecksMakeNoRequest(bool skipRemoteCheck, bool enabled)
        {
            var (_, root) = StartAutoCAD(new { skipRemoteCheck, enabled, manifestUrl = Publish("1.0.1") });

            Assert.Contains("Remote update check is disabled.", Log(root));
            Assert.DoesNotContain("Fetched remote manifest", Log(root));
            Assert.Equal("1.0.0.0", (string)State(root)["activeVersion"]);
        }

        [Fact]
        public void NoVersionToStartIsReported()
        {
            // With bootstrapping from the installed copy turned off and no remote check, the fresh
            // data folder has no version at all, and the failure reaches the console.
            var (output, _) = StartAutoCAD(new { preferInstalledCopyAsBootstrap = false, skipRemoteCheck = true });

            Assert.Contains("Podium AutoCAD Loader failed: The AutoCAD loader could not find any plugin version to start.", output);
        }
    }
}
