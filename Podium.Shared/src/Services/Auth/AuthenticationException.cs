using System;

namespace Podium.Shared.Services.Auth;

/// <summary>
/// Exception thrown for authentication errors with detailed message
/// </summary>
public class AuthenticationException : Exception
{
    /// <summary>
    /// Carries a user-facing message; the second overload keeps the underlying cause.
    /// </summary>
    public AuthenticationException(string message) : base(message)
    {
    }

    public AuthenticationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
