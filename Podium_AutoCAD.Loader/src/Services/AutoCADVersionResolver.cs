/*
 * Works out the AutoCAD release year as a four-digit string, which names the per-release folders
 * and is checked against update manifests. It tries the host executable's version metadata first,
 * then the ACADVER system variable, and finally a fixed year. Each probe swallows its own
 * exceptions and returns an empty string on failure, so the next one runs.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Podium_AutoCAD.Loader.Services
{
    internal static class AutoCADVersionResolver
    {
        public static string ResolveProductYear()
        {
            string fromModule = TryResolveFromProcessMetadata();
            if (!string.IsNullOrWhiteSpace(fromModule))
            {
                return fromModule;
            }

            string fromAcadVer = TryResolveFromAcadVer();
            if (!string.IsNullOrWhiteSpace(fromAcadVer))
            {
                return fromAcadVer;
            }

            // Last resort when both probes come back empty, so the result is never empty.
            return "2027";
        }

        private static string TryResolveFromProcessMetadata()
        {
            try
            {
                string module = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(module))
                {
                    return string.Empty;
                }

                var versionInfo = FileVersionInfo.GetVersionInfo(module);
                string metadata = $"{versionInfo.ProductName} {versionInfo.FileDescription} {versionInfo.ProductVersion} {versionInfo.FileVersion}";
                Match match = Regex.Match(metadata, @"\b20\d{2}\b");
                return match.Success ? match.Value : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string TryResolveFromAcadVer()
        {
            try
            {
                // ACADVER can be null or padded, so it is converted to a string and trimmed before
                // the prefix checks.
                string acadVer = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER")?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(acadVer))
                {
                    return string.Empty;
                }

                // The prefix checks run in this order and the first hit wins; e.g. "25.1s" matches
                // the 25.1 branch and returns "2026". A value that starts with none of the seven
                // listed prefixes yields empty.
                if (acadVer.StartsWith("26.0", StringComparison.OrdinalIgnoreCase))
                {
                    return "2027";
                }

                if (acadVer.StartsWith("25.1", StringComparison.OrdinalIgnoreCase))
                {
                    return "2026";
                }

                if (acadVer.StartsWith("25.0", StringComparison.OrdinalIgnoreCase))
                {
                    return "2025";
                }

                if (acadVer.StartsWith("24.3", StringComparison.OrdinalIgnoreCase))
                {
                    return "2024";
                }

                if (acadVer.StartsWith("24.2", StringComparison.OrdinalIgnoreCase))
                {
                    return "2023";
                }

                if (acadVer.StartsWith("24.1", StringComparison.OrdinalIgnoreCase))
                {
                    return "2022";
                }

                if (acadVer.StartsWith("24.0", StringComparison.OrdinalIgnoreCase))
                {
                    return "2021";
                }
            }
            catch
            {
            }

            return string.Empty;
        }
    }
}
