using Podium.Shared.Models;

namespace Podium.Shared.Services.Auth
{
    /// <summary>
    /// Defines the contract for authentication services.
    /// </summary>
    public interface IAuthService
    {
        /// <summary>
        /// Executes authentication using the provided credentials.
        /// </summary>
        /// <param name="email">The user email address.</param>
        /// <param name="password">The user password.</param>
        /// <returns>The authentication result containing session information.</returns>
        AuthDto Authenticate(string email, string password);

        /// <summary>
        /// Gets the active tenant identifier.
        /// </summary>
        /// <returns>The active tenant ID.</returns>
        string GetTenantId();

        /// <summary>
        /// Gets the active environment name.
        /// </summary>
        /// <returns>The active environment (dev, qa, or prod).</returns>
        string GetEnvironment();
    }
}
