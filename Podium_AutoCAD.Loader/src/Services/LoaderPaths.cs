/*
 * Computes the per-release folder layout under local application data, where plugin versions,
 * temporary downloads, logs, settings and state live. The constructor creates the directories up
 * front, so later writers can assume they exist. The path methods only combine strings from a
 * version and never touch the disk.
 */
using System;
using System.IO;

namespace Podium_AutoCAD.Loader.Services
{
    internal sealed class LoaderPaths
    {
        private const string PluginAssemblyName = "Podium_AutoCAD.dll";

        public LoaderPaths(string autoCADVersion)
        {
            // A blank release becomes "unknown", which keeps the folder path valid.
            AutoCADVersion = string.IsNullOrWhiteSpace(autoCADVersion) ? "unknown" : autoCADVersion.Trim();
            BaseRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Podium", "AutoCAD", AutoCADVersion);
            VersionsRoot = Path.Combine(BaseRoot, "versions");
            TempRoot = Path.Combine(BaseRoot, "temp");
            LogsRoot = Path.Combine(BaseRoot, "logs");
            SettingsPath = Path.Combine(BaseRoot, "loader.settings.json");
            StatePath = Path.Combine(BaseRoot, "loader.state.json");

            Directory.CreateDirectory(BaseRoot);
            Directory.CreateDirectory(VersionsRoot);
            Directory.CreateDirectory(TempRoot);
            Directory.CreateDirectory(LogsRoot);
        }

        public string AutoCADVersion { get; }

        public string BaseRoot { get; }

        public string VersionsRoot { get; }

        public string TempRoot { get; }

        public string LogsRoot { get; }

        public string SettingsPath { get; }

        public string StatePath { get; }

        public string GetVersionFolder(string version)
        {
            return Path.Combine(VersionsRoot, Sanitize(version));
        }

        public string GetVersionPluginAssembly(string version)
        {
            return Path.Combine(GetVersionFolder(version), PluginAssemblyName);
        }

        public string GetTempZipPath(string version)
        {
            return Path.Combine(TempRoot, $"podium-autocad-{AutoCADVersion}-{Sanitize(version)}.zip");
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '-'. For example, version
        /// "1.2/3" becomes folder "1.2-3", so a version string cannot add extra path levels through
        /// separators.
        /// </summary>
        private static string Sanitize(string value)
        {
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalidChar, '-');
            }

            return value;
        }
    }
}
