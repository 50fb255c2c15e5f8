/*
 * Takes the version chosen by StartupCoordinator, checks that its plugin assembly exists, and has
 * AutoCAD load it by sending a NETLOAD command to the active document rather than loading it
 * directly. Before queuing, it hooks assembly resolution on both the AppDomain and the default
 * AssemblyLoadContext, so the plugin's dependencies are found in its own version folder. If an
 * assembly with the plugin's file name is already in the process, nothing is queued.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Podium_AutoCAD.Loader.Services
{
    internal sealed class PluginLoadService
    {
        private const string PluginAssemblyName = "Podium_AutoCAD.dll";
        private readonly LoaderPaths _paths;
        private readonly LoaderLog _log;
        /// <summary>
        /// Kept only for the shutdown log line. Both fields stay null when the load was skipped or
        /// path resolution threw.
        /// </summary>
        private string _pluginDirectory;
        private string _queuedPluginPath;

        public PluginLoadService(LoaderPaths paths, LoaderLog log)
        {
            _paths = paths;
            _log = log;
        }

        public void LoadPluginVersion(string version)
        {
            // Resolution runs first, so a missing version folder throws even when the plugin is
            // already loaded.
            string pluginPath = ResolvePluginPath(version);
            if (IsPluginAlreadyLoaded())
            {
                _log.Info($"Podium_AutoCAD.dll is already loaded in this AutoCAD session. Skipping NETLOAD queue.");
                return;
            }

            _pluginDirectory = Path.GetDirectoryName(pluginPath);
            _queuedPluginPath = pluginPath;
            AttachAssemblyResolution(_pluginDirectory);

            _log.Info($"Active AutoCAD plugin resolved to '{pluginPath}'. Queuing AutoCAD NETLOAD command.");

            QueueNetLoad(pluginPath);
        }

        public void Shutdown()
        {
            _log.Info($"Loader shutdown. QueuedPluginPath={_queuedPluginPath ?? string.Empty}");
        }

        private string ResolvePluginPath(string version)
        {
            string versionedPath = _paths.GetVersionPluginAssembly(version);
            if (!File.Exists(versionedPath))
            {
                throw new FileNotFoundException("Resolved AutoCAD plugin version does not exist.", versionedPath);
            }

            return versionedPath;
        }

        private void QueueNetLoad(string pluginPath)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                // Without a document the command has nowhere to run, so nothing is queued for this
                // session.
                _log.Warn("No active AutoCAD document is available to queue NETLOAD. The plugin will load on the next AutoCAD startup when a document is active.");
                return;
            }

            // Backslashes become forward slashes and quotes are escaped, so the path survives as a
            // Lisp string; e.g. C:\v\1.0\Podium_AutoCAD.dll is sent as
            // "C:/v/1.0/Podium_AutoCAD.dll" inside (command "_.NETLOAD" ...).
            string pathLiteral = pluginPath.Replace('\\', '/').Replace("\"", "\\\"");
            string command = "(command \"_.NETLOAD\" \"" + pathLiteral + "\")\n";

            _log.Info($"Queuing AutoCAD NETLOAD for active plugin: {pluginPath}");
            // The string runs once AutoCAD is ready for input. The arguments are activate true,
            // wrapUpInactiveDoc false and echoCommand false.
            doc.SendStringToExecute(command, true, false, false);
            TryWriteCommandLine("Podium AutoCAD Loader queued the active plugin using NETLOAD.");
        }

        private static void TryWriteCommandLine(string message)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var editor = doc?.Editor;
                editor?.WriteMessage("\n" + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches on file name only, so a loaded copy from any folder or version counts.
        /// Assemblies whose Location throws or is empty, such as dynamic ones, are ignored.
        /// </summary>
        private static bool IsPluginAlreadyLoaded()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Any(a =>
            {
                try
                {
                    string location = a.Location;
                    return !string.IsNullOrWhiteSpace(location) &&
                           string.Equals(Path.GetFileName(location), PluginAssemblyName, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            });
        }

        private void AttachAssemblyResolution(string pluginDirectory)
        {
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            // Also attach modern AssemblyLoadContext resolver hook (.NET/CLR core)
            AssemblyLoadContext.Default.Resolving -= OnResolving;
            AssemblyLoadContext.Default.Resolving += OnResolving;

            // Both handlers capture this call's pluginDirectory and funnel into
            // TryResolveFromPluginFolder.
            Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
            {
                return TryResolveFromPluginFolder(args.Name, pluginDirectory);
            }

            Assembly OnResolving(AssemblyLoadContext context, AssemblyName name)
            {
                return TryResolveFromPluginFolder(name.FullName ?? name.Name ?? string.Empty, pluginDirectory);
            }
        }

        private Assembly TryResolveFromPluginFolder(string requestedAssemblyName, string pluginDirectory)
        {
            string simpleName = new AssemblyName(requestedAssemblyName).Name;
            if (string.IsNullOrWhiteSpace(simpleName))
            {
                return null;
            }

            string candidatePath = Path.Combine(pluginDirectory, simpleName + ".dll");
            if (!File.Exists(candidatePath))
            {
                // Returning null leaves the request to the runtime's normal failure path.
                return null;
            }

            try
            {
                _log.Info($"Resolving dependency '{simpleName}' from '{candidatePath}'.");
                return Assembly.LoadFrom(candidatePath);
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to resolve dependency '{simpleName}' from '{candidatePath}'. {ex.Message}");
                return null;
            }
        }

    }
}
