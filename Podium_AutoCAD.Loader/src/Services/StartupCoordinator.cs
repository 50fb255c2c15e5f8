/*
 * Runs the loader's startup sequence in order. It detects the AutoCAD release and builds services
 * for it, reads settings and saved state, and seeds a bootstrap version from the install folder.
 * It then checks the remote manifest, stages a newer package if one exists, saves the chosen
 * version and queues it for loading. Start catches every failure and reports it to the log and
 * command line, so AutoCAD carries on without the plugin.
 */
using System;
using System.IO;
using System.Reflection;
using Podium_AutoCAD.Loader.Models;

namespace Podium_AutoCAD.Loader.Services
{
    internal sealed class StartupCoordinator
    {
        private LoaderPaths _paths;
        private LoaderConfigStore _store;
        private LoaderLog _log;
        private PluginBootstrapService _bootstrapService;
        private UpdateService _updateService;
        private PluginLoadService _pluginLoadService;
        /// <summary>
        /// Records which release the current services were built for. EnsureServices rebuilds all
        /// of them when this changes.
        /// </summary>
        private string _initializedAutoCADVersion;

        public void Start()
        {
            try
            {
                string autoCADVersion = AutoCADVersionResolver.ResolveProductYear();
                EnsureServices(autoCADVersion);

                _log.Info("Podium AutoCAD loader started. AutoCADVersion=" + autoCADVersion);

                LoaderSettings settings = _store.LoadSettings();
                LoaderState state = _store.LoadState();

                string loaderDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string installedBootstrapVersion = settings.PreferInstalledCopyAsBootstrap
                    ? _bootstrapService.EnsureBootstrapVersion(loaderDirectory)
                    : null;

                string activeVersion = string.IsNullOrWhiteSpace(state.ActiveVersion) ? installedBootstrapVersion ?? string.Empty : state.ActiveVersion;

                var manifest = _updateService.TryGetRemoteManifest(settings, autoCADVersion);
                // Compare ranks an empty or unparseable value lowest, so with no active version
                // any parseable LatestVersion counts as newer.
                if (manifest != null && VersionUtil.Compare(manifest.LatestVersion, activeVersion) > 0)
                {
                    _log.Info($"A newer AutoCAD plugin version is available. Current={activeVersion} Latest={manifest.LatestVersion}");

                    string updatedVersion = _updateService.TryDownloadAndStage(manifest, settings);
                    if (!string.IsNullOrWhiteSpace(updatedVersion))
                    {
                        // State is saved immediately after a successful stage, with the replaced
                        // version recorded as PreviousVersion.
                        state.PreviousVersion = activeVersion;
                        state.ActiveVersion = updatedVersion;
                        state.LastAttemptedVersion = updatedVersion;
                        activeVersion = updatedVersion;
                        _store.SaveState(state);
                    }
                }

                if (string.IsNullOrWhiteSpace(activeVersion))
                {
                    throw new InvalidOperationException("The AutoCAD loader could not find any plugin version to start. Install the base plugin once so the loader can bootstrap it, or configure a valid update manifest.");
                }

                // These fields are written again even without an update, so LastAttemptedVersion
                // matches what is about to be loaded.
                state.ActiveVersion = activeVersion;
                state.LastAttemptedVersion = activeVersion;
                _store.SaveState(state);

                _pluginLoadService.LoadPluginVersion(activeVersion);
                _log.Info($"Podium AutoCAD plugin version '{activeVersion}' queued through NETLOAD.");
            }
            catch (Exception ex)
            {
                // _log is null if EnsureServices failed before creating it, e.g. when the folders
                // could not be created; nothing is reported from here in that case.
                _log?.Error("AutoCAD loader startup failed.", ex);
                _log?.WriteToCommandLine("Podium AutoCAD Loader failed: " + ex.Message);
            }
        }

        public void Shutdown()
        {
            try
            {
                _pluginLoadService?.Shutdown();
                _log?.Info("Podium AutoCAD loader shutdown completed.");
            }
            catch (Exception ex)
            {
                _log?.Error("AutoCAD loader shutdown failed.", ex);
            }
        }

        private void EnsureServices(string autoCADVersion)
        {
            // Existing services are reused when the release year matches, so repeated Start calls
            // do not rebuild them.
            if (_paths != null && string.Equals(_initializedAutoCADVersion, autoCADVersion, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _paths = new LoaderPaths(autoCADVersion);
            _store = new LoaderConfigStore(_paths);
            _log = new LoaderLog(_paths);
            _bootstrapService = new PluginBootstrapService(_paths, _log);
            _updateService = new UpdateService(_paths, _log);
            _pluginLoadService = new PluginLoadService(_paths, _log);
            _initializedAutoCADVersion = autoCADVersion;
        }
    }
}
