/*
 * Seeds the local versions store from the plugin copy installed beside the loader, so there is
 * something to run before any download succeeds. The installed plugin's file version names the
 * target folder. If that folder already holds the plugin assembly nothing is copied; otherwise the
 * install directory is mirrored into it, minus the loader's own files.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Podium_AutoCAD.Loader.Services
{
    internal sealed class PluginBootstrapService
    {
        private const string PluginAssemblyName = "Podium_AutoCAD.dll";
        private readonly LoaderPaths _paths;
        private readonly LoaderLog _log;

        public PluginBootstrapService(LoaderPaths paths, LoaderLog log)
        {
            _paths = paths;
            _log = log;
        }

        public string EnsureBootstrapVersion(string loaderInstallDirectory)
        {
            string installedPluginPath = Path.Combine(loaderInstallDirectory, PluginAssemblyName);
            // A null return tells StartupCoordinator there is no bootstrap copy, so it must rely
            // on saved state or a download.
            if (!File.Exists(installedPluginPath))
            {
                _log.Warn($"Bootstrap plugin was not found at '{installedPluginPath}'.");
                return null;
            }

            string bootstrapVersion = ResolveInstalledPluginVersion(installedPluginPath);
            string targetFolder = _paths.GetVersionFolder(bootstrapVersion);
            string targetPluginPath = Path.Combine(targetFolder, PluginAssemblyName);

            // The presence of the plugin assembly is the same test UpdateService uses to treat a
            // version as already staged.
            if (File.Exists(targetPluginPath))
            {
                _log.Info($"Bootstrap version already exists locally: {bootstrapVersion}");
                return bootstrapVersion;
            }

            _log.Info($"Bootstrapping installed AutoCAD plugin version '{bootstrapVersion}' from '{loaderInstallDirectory}'.");
            CopyDirectory(loaderInstallDirectory, targetFolder, true);
            return bootstrapVersion;
        }

        private static string ResolveInstalledPluginVersion(string pluginPath)
        {
            try
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(pluginPath);
                if (!string.IsNullOrWhiteSpace(versionInfo.FileVersion))
                {
                    return versionInfo.FileVersion;
                }
            }
            catch
            {
            }

            // Used when the file has no FileVersion or cannot be read. VersionUtil cannot parse
            // "bootstrap", so any parseable manifest version compares as newer.
            return "bootstrap";
        }

        private static void CopyDirectory(string sourceDir, string targetDir, bool skipLoaderArtifacts)
        {
            Directory.CreateDirectory(targetDir);

            // Directories are created first, including empty ones, so the copy keeps the whole
            // tree shape.
            foreach (string directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string relative = GetRelativePath(sourceDir, directory);
                Directory.CreateDirectory(Path.Combine(targetDir, relative));
            }

            foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string relative = GetRelativePath(sourceDir, file);
                if (skipLoaderArtifacts)
                {
                    string fileName = Path.GetFileName(file);
                    // Skips anything named after the loader assembly, the package manifest and
                    // Lisp files, so loader artifacts are not duplicated into the version folder.
                    if (fileName.StartsWith("Podium_AutoCAD.Loader", StringComparison.OrdinalIgnoreCase) ||
                        fileName.Equals("PackageContents.xml", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".lsp", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                string destination = Path.Combine(targetDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination, true);
            }
        }

        private static string GetRelativePath(string basePath, string fullPath)
        {
            // The trailing separator matters. With base C:\x\in and file C:\x\in\sub\p.dll the
            // result is sub\p.dll; without the separator, MakeRelativeUri treats "in" as a file
            // and returns in/sub/p.dll.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            var baseUri = new Uri(basePath);
            var fullUri = new Uri(fullPath);
            // Unescaping undoes the percent-encoding that Uri applies, so names containing spaces
            // come back intact.
            string relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
