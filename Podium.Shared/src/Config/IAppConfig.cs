namespace Podium.Shared.Config
{
    /// <summary>
    /// Contract for application configuration, enabling dependency injection
    /// and easier testing.
    /// </summary>
    public interface IAppConfig
    {
        /// <summary>URL of the Podium environment.</summary>
        string PodiumUrl { get; set; }
        /// <summary>Cached email used for authentication.</summary>
        string UserEmail { get; set; }
        /// <summary>Cached password (plain text, in memory only: saving leaves it out).</summary>
        string UserPassword { get; set; }
        /// <summary>Whether the system should remember credentials between sessions.</summary>
        bool RememberMe { get; set; }
    }
}
