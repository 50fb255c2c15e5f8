using System.IO;
using Newtonsoft.Json;

namespace Podium.Shared.Config
{
    /// <summary>
    /// Simple configuration model, loaded from and saved to JSON.
    /// </summary>
    public class AppConfig : IAppConfig
    {
        [JsonProperty("podiumUrl")]
        public string PodiumUrl { get; set; } = string.Empty;

        [JsonProperty("userEmail")]
        public string UserEmail { get; set; } = string.Empty;

        [JsonProperty("userPassword")]
        public string UserPassword { get; set; } = string.Empty;

        [JsonProperty("rememberMe")]
        public bool RememberMe { get; set; } = false;

        /// <summary>
        /// The password is read from JSON but never written back to it.
        /// </summary>
        public bool ShouldSerializeUserPassword() => false;

        /// <summary>
        /// Deserializes a configuration object from its JSON representation.
        /// </summary>
        /// <param name="json">The JSON string to parse.</param>
        /// <returns>An <see cref="AppConfig"/> instance.</returns>
        public static AppConfig LoadFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return CreateDefault();

            var config = JsonConvert.DeserializeObject<AppConfig>(json);
            return config ?? CreateDefault();
        }

        /// <summary>
        /// Loads configuration from a file on disk.
        /// </summary>
        /// <param name="configPath">Full path to the config file.</param>
        /// <returns>An <see cref="AppConfig"/> instance.</returns>
        public static AppConfig LoadFromFile(string configPath)
        {
            if (!File.Exists(configPath))
                return CreateDefault();

            var json = File.ReadAllText(configPath);
            return LoadFromJson(json);
        }

        /// <summary>
        /// Serializes this configuration, without the password, to a file using JSON format,
        /// ensuring the destination directory exists.
        /// </summary>
        /// <param name="configPath">Full path where the configuration file should be written.</param>
        public void SaveToFile(string configPath)
        {
            var directory = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(configPath, json);
        }

        private static AppConfig CreateDefault()
        {
            return new AppConfig
            {
                PodiumUrl = "https://demo.app-qa.tenanthub.example",
                UserEmail = "",
                UserPassword = "",
                RememberMe = false
            };
        }
    }
}
