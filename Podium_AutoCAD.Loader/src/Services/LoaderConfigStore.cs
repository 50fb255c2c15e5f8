/*
 * Reads and writes loader settings and state as indented JSON at the two paths held by
 * LoaderPaths. A missing settings file is replaced by defaults that are also written to disk,
 * while a missing state file yields a new object without writing.
 */
using Podium_AutoCAD.Loader.Models;
using Newtonsoft.Json;

namespace Podium_AutoCAD.Loader.Services;

internal sealed class LoaderConfigStore {
    private readonly LoaderPaths _paths;

    public LoaderConfigStore(LoaderPaths paths) {
        _paths = paths;
    }

    public LoaderSettings LoadSettings() {
        if (!File.Exists(_paths.SettingsPath)) {
            var defaults = new LoaderSettings();
            // Writing the defaults means later loads read them from disk.
            SaveSettings(defaults);

            return defaults;
        }

        var json = File.ReadAllText(_paths.SettingsPath);

        // JSON that deserializes to null, such as the literal null, falls back to new defaults.
        return JsonConvert.DeserializeObject<LoaderSettings>(json)
               ?? new LoaderSettings();
    }

    public void SaveSettings(LoaderSettings settings) {
        var json = JsonConvert.SerializeObject(
            settings,
            Formatting.Indented);

        // Overwrites any existing file in full.
        File.WriteAllText(_paths.SettingsPath, json);
    }

    public LoaderState LoadState() {
        if (!File.Exists(_paths.StatePath)) {
            return new LoaderState();
        }

        var json = File.ReadAllText(_paths.StatePath);

        return JsonConvert.DeserializeObject<LoaderState>(json)
               ?? new LoaderState();
    }

    public void SaveState(LoaderState state) {
        var json = JsonConvert.SerializeObject(
            state,
            Formatting.Indented);

        File.WriteAllText(_paths.StatePath, json);
    }
}
