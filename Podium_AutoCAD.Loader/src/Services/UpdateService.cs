/*
 * Finds and installs newer plugin packages. TryGetRemoteManifest builds the manifest URL from
 * settings, fetches and parses the JSON, and rejects manifests whose minimum loader version,
 * AutoCAD release or app id do not fit. TryDownloadAndStage then downloads the package zip to the
 * temp folder, checks its SHA-256 against the manifest and extracts it into the version folder.
 * Both methods log the reason and return null instead of throwing, so the caller keeps its current
 * version.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using Podium_AutoCAD.Loader.Models;
using Newtonsoft.Json;

namespace Podium_AutoCAD.Loader.Services
{
    internal sealed class UpdateService
    {
        private const string PluginAssemblyName = "Podium_AutoCAD.dll";
        private readonly LoaderPaths _paths;
        private readonly LoaderLog _log;

        public UpdateService(LoaderPaths paths, LoaderLog log)
        {
            _paths = paths;
            _log = log;
        }

        public RemoteManifest TryGetRemoteManifest(LoaderSettings settings, string autoCADVersion)
        {
            // Either Enabled false or SkipRemoteCheck true stops here, before any network call.
            if (!settings.Enabled || settings.SkipRemoteCheck)
            {
                _log.Info("Remote update check is disabled. Continuing with local version.");
                return null;
            }

            string manifestUrl = ResolveManifestUrl(settings, autoCADVersion);
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                _log.Info("Manifest URL is empty. Skipping remote update check.");
                return null;
            }

            try
            {
                // The timeout has a floor of 3 seconds, so a setting of 1 becomes 3 while the
                // default 8 stays 8. The call blocks synchronously, so startup waits for the
                // response or the timeout.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(3, settings.RequestTimeoutSeconds)) };
                string json = client.GetStringAsync(manifestUrl).GetAwaiter().GetResult();
                RemoteManifest manifest = JsonConvert.DeserializeObject<RemoteManifest>(json);
                if (manifest == null)
                {
                    _log.Warn($"Manifest response from '{manifestUrl}' could not be parsed.");
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(manifest.MinLoaderVersion))
                {
                    string loaderVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
                    if (VersionUtil.Compare(loaderVersion, manifest.MinLoaderVersion) < 0)
                    {
                        _log.Warn($"Loader version {loaderVersion} does not satisfy manifest minLoaderVersion {manifest.MinLoaderVersion}. Skipping remote update.");
                        return null;
                    }
                }

                // An empty AutoCADVersion or AppId in the manifest matches anything; only a
                // non-empty mismatch rejects it.
                if (!string.IsNullOrWhiteSpace(manifest.AutoCADVersion) &&
                    !string.Equals(manifest.AutoCADVersion, autoCADVersion, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Warn($"Manifest autocadVersion '{manifest.AutoCADVersion}' does not match current AutoCAD version '{autoCADVersion}'. Skipping remote update.");
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(manifest.AppId) &&
                    !string.Equals(manifest.AppId, settings.AppId, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Warn($"Manifest appId '{manifest.AppId}' does not match loader appId '{settings.AppId}'. Skipping remote update.");
                    return null;
                }

                _log.Info($"Fetched remote manifest. LatestVersion={manifest.LatestVersion}, PackageUrl={manifest.PackageUrl}");
                return manifest;
            }
            catch (Exception ex)
            {
                _log.Warn($"Remote update check failed for '{manifestUrl}'. Continuing with local version. {ex.Message}");
                return null;
            }
        }

        public string TryDownloadAndStage(RemoteManifest manifest, LoaderSettings settings)
        {
            // Both fields are needed, one to name the target folder and one to fetch from.
            if (string.IsNullOrWhiteSpace(manifest.LatestVersion) || string.IsNullOrWhiteSpace(manifest.PackageUrl))
            {
                _log.Warn("Manifest did not contain a latestVersion and packageUrl. Skipping update stage.");
                return null;
            }

            string targetFolder = _paths.GetVersionFolder(manifest.LatestVersion);
            string targetPluginPath = Path.Combine(targetFolder, PluginAssemblyName);

            // If the plugin assembly is already in the target folder, the download is skipped and
            // the version is returned as if it had just been staged.
            if (File.Exists(targetPluginPath))
            {
                _log.Info($"Version {manifest.LatestVersion} already exists locally.");
                return manifest.LatestVersion;
            }

            string tempZipPath = _paths.GetTempZipPath(manifest.LatestVersion);
            try
            {
                // The download timeout has a floor of 30 seconds, so the default 60 is kept but 10
                // becomes 30. The whole package is held in memory before it is written to the temp
                // zip.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(30, settings.DownloadTimeoutSeconds)) })
                {
                    byte[] bytes = client.GetByteArrayAsync(manifest.PackageUrl).GetAwaiter().GetResult();
                    File.WriteAllBytes(tempZipPath, bytes);
                }

                // A manifest without sha256 is rejected, so every extracted package has passed the
                // hash check. The comparison ignores case, so the lowercase hex from ComputeSha256
                // matches a manifest hash in either case.
                if (!string.IsNullOrWhiteSpace(manifest.Sha256))
                {
                    string actualHash = ComputeSha256(tempZipPath);
                    if (!actualHash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Downloaded package hash mismatch. Expected=" + manifest.Sha256 + " Actual=" + actualHash);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Manifest did not contain a sha256 for the package.");
                }

                // The folder is cleared first because ExtractToDirectory throws on existing files;
                // this also drops leftovers from an earlier partial extraction.
                if (Directory.Exists(targetFolder))
                {
                    Directory.Delete(targetFolder, true);
                }

                Directory.CreateDirectory(targetFolder);
                ZipFile.ExtractToDirectory(tempZipPath, targetFolder);

                // The plugin must sit at the zip's root. A package that nests it in a subfolder
                // fails here and is rolled back.
                if (!File.Exists(targetPluginPath))
                {
                    throw new FileNotFoundException("Downloaded package did not contain Podium_AutoCAD.dll at the package root.", targetPluginPath);
                }

                _log.Info($"Staged new version {manifest.LatestVersion} into '{targetFolder}'.");
                return manifest.LatestVersion;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to stage downloaded version {manifest.LatestVersion}.", ex);
                // Any failure removes the version folder, so a half-extracted package cannot pass
                // the File.Exists check on a later start.
                try
                {
                    if (Directory.Exists(targetFolder))
                    {
                        Directory.Delete(targetFolder, true);
                    }
                }
                catch
                {
                }

                return null;
            }
            finally
            {
                // The temp zip is removed on both success and failure, and errors from the delete
                // are ignored.
                try
                {
                    if (File.Exists(tempZipPath))
                    {
                        File.Delete(tempZipPath);
                    }
                }
                catch
                {
                }
            }
        }

        private static string ResolveManifestUrl(LoaderSettings settings, string autoCADVersion)
        {
            // A configured URL acts as a template. When it is empty, a per-channel default is
            // built instead, and placeholders are filled either way.
            string raw = settings.ManifestUrl?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = BuildDefaultManifestUrl(settings.Channel, autoCADVersion);
            }

            // Each call replaces only the first match, but matching ignores case, so the two
            // version calls fill up to two version tokens; e.g.
            // "a/{autocadVersion}/b-{AUTOCADVERSION}" becomes "a/2026/b-2026".
            raw = ReplaceOrdinalIgnoreCase(raw, "{channel}", settings.Channel ?? string.Empty);
            raw = ReplaceOrdinalIgnoreCase(raw, "{appId}", settings.AppId ?? string.Empty);
            raw = ReplaceOrdinalIgnoreCase(raw, "{autocadVersion}", autoCADVersion ?? string.Empty);
            raw = ReplaceOrdinalIgnoreCase(raw, "{autoCADVersion}", autoCADVersion ?? string.Empty);
            return raw;
        }

        private static string BuildDefaultManifestUrl(string channel, string autoCADVersion)
        {
            // The channel is trimmed and lowercased, so " QA " picks the qa host. Unknown or empty
            // channels use the dev host, and prod and customer share one host.
            string normalizedChannel = (channel ?? string.Empty).Trim().ToLowerInvariant();
            string baseUrl;

            switch (normalizedChannel)
            {
                case "dev":
                    baseUrl = "https://dev.plugins.example";
                    break;
                case "qa":
                    baseUrl = "https://qa.plugins.example";
                    break;
                case "uat":
                    baseUrl = "https://uat.plugins.example";
                    break;
                case "prod":
                    baseUrl = "https://plugins.example";
                    break;
                case "customer":
                    baseUrl = "https://plugins.example";
                    break;
                default:
                    baseUrl = "https://dev.plugins.example";
                    break;
            }

            return baseUrl + "/autocad/" + autoCADVersion + "/manifest.json";
        }

        private static string ComputeSha256(string path)
        {
            using SHA256 sha = SHA256.Create();
            using FileStream stream = File.OpenRead(path);
            byte[] hash = sha.ComputeHash(stream);
            // Each hash byte becomes two lowercase hex digits, so a SHA-256 digest yields a
            // 64-character string.
            var builder = new System.Text.StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }

        private static string ReplaceOrdinalIgnoreCase(string input, string oldValue, string newValue)
        {
            // Returns the input unchanged when oldValue is absent. The input must be non-null,
            // which ResolveManifestUrl guarantees.
            int index = input.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return input;
            }

            return input.Remove(index, oldValue.Length).Insert(index, newValue);
        }
    }
}
