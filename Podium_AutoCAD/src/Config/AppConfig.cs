using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using Podium.Shared.Config;

namespace Podium_AutoCAD.Config
{
    /// <summary>
    /// Settings read from JSON, including the stored sign-in details.
    /// </summary>
    public class AppConfig : IAppConfig
    {
        [JsonProperty("podiumUrl")]
        public string PodiumUrl { get; set; }

        [JsonProperty("userEmail")]
        public string UserEmail { get; set; }

        [JsonProperty("userPassword")]
        public string UserPassword { get; set; }

        [JsonProperty("rememberMe")]
        public bool RememberMe { get; set; }

        /// <summary>
        /// The password is read from JSON but never written back to it.
        /// </summary>
        public bool ShouldSerializeUserPassword() => false;

        /// <summary>
        /// Never returns null: tries the embedded resource, then Config/config.json, then
        /// config.json beside the assembly, and otherwise defaults.
        /// </summary>
        public static AppConfig LoadConfig()
        {
            string configContent = null;
            try
            {
                // Try to load from assembly resources first (for release builds)
                var assembly = Assembly.GetExecutingAssembly();
                // Must match the embedded resource name built from the default namespace and
                // folder; a mismatch gives a null stream and falls to the file paths.
                string resourceName = "Podium_AutoCAD.Config.config.json";

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            configContent = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
                // Ignore resource loading errors
            }

            // If not found in resources, try file system (for development)
            if (string.IsNullOrEmpty(configContent))
            {
                try
                {
                    string configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Config", "config.json");
                    if (File.Exists(configPath))
                    {
                        configContent = File.ReadAllText(configPath);
                    }
                }
                catch
                {
                    // Ignore file loading errors
                }
            }

            // Runs only if neither the resource nor the Config folder gave any text.
            if (string.IsNullOrEmpty(configContent))
            {
                // Try development path as fallback
                try
                {
                    string devConfigPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.json");
                    if (File.Exists(devConfigPath))
                    {
                        configContent = File.ReadAllText(devConfigPath);
                    }
                }
                catch
                {
                    // Ignore
                }
            }

            if (!string.IsNullOrEmpty(configContent))
            {
                try
                {
                    var config = JsonConvert.DeserializeObject<AppConfig>(configContent);
                    // DeserializeObject yields null for input such as "null", which also falls
                    // through to the defaults.
                    if (config != null)
                    {
                        return config; // Config loaded successfully
                    }
                }
                catch
                {
                    // JSON parsing failed, will use defaults below
                }
            }

            // Provide default configuration if loading fails
            return new AppConfig
            {
                PodiumUrl = "https://app-qa.example",
                UserEmail = "",
                UserPassword = "",
                RememberMe = false
            };
        }
        
        /// <summary>
        /// Writes the settings without the password; creates the target folder first, since
        /// WriteAllText fails when the folder does not exist.
        /// </summary>
        public void Save(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(path, json);
        }
    }
}
