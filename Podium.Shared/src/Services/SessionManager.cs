using Podium.Shared.Models;
using System;

namespace Podium.Shared.Services;

/// <summary>
/// Singleton session manager for storing authentication state
/// </summary>
public sealed class SessionManager
{
    /// <summary>
    /// Lazy creates a single instance per process on first access.
    /// </summary>
    private static readonly Lazy<SessionManager> _instance =
        new Lazy<SessionManager>(() => new SessionManager());

    private AuthDto? _currentAuth;

    public static SessionManager Instance => _instance.Value;

    private SessionManager() { }

    /// <summary>
    /// Sets the current authentication session.
    /// </summary>
    /// <param name="auth">Authentication result from auth service</param>
    public void SetAuth(AuthDto auth)
    {
        // Replaces any previous session without checking it.
        _currentAuth = auth ?? throw new ArgumentNullException(nameof(auth));
    }

    /// <summary>
    /// Gets the current authentication session.
    /// </summary>
    /// <returns>Current authentication result</returns>
    public AuthDto GetAuth()
    {
        // Every getter goes through here, so each one throws InvalidOperationException when no
        // session is set.
        if (_currentAuth == null)
        {
            throw new InvalidOperationException(
                "Not authenticated. Please login first.");
        }

        // Expiry is checked on every call, so a session can expire between two calls. An expired
        // session stays stored until SetAuth or ClearAuth.
        if (_currentAuth.IsExpired)
        {
            throw new InvalidOperationException(
                "Authentication token has expired. Please login again.");
        }

        return _currentAuth;
    }

    /// <summary>
    /// Gets the ID token from current session.
    /// </summary>
    public string GetIdToken()
    {
        var auth = GetAuth();
        return auth.IdToken;
    }

    /// <summary>
    /// Gets the tenant ID from current session.
    /// </summary>
    public string GetTenantId()
    {
        var auth = GetAuth();
        // TenantInfo is not serialized; it is only present when the session came from the auth
        // service.
        return auth.TenantInfo.TenantId;
    }

    /// <summary>
    /// Gets the base URL from current session.
    /// </summary>
    public string GetBaseUrl()
    {
        var auth = GetAuth();
        return auth.TenantInfo.BaseUrl;
    }

    /// <summary>
    /// Gets the environment from current session
    /// </summary>
    public string GetEnvironment()
    {
        var auth = GetAuth();
        return auth.TenantInfo.Environment;
    }

    /// <summary>
    /// Check if user is authenticated
    /// </summary>
    public bool IsAuthenticated =>
        _currentAuth != null && !_currentAuth.IsExpired;

    /// <summary>
    /// Clear current session
    /// </summary>
    public void ClearAuth()
    {
        _currentAuth = null;
    }
}
