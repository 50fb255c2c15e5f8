/*
 * Signs a user in through the Firebase Identity Toolkit password endpoint for one Podium tenant.
 * The constructor resolves tenant details from the configured URL and then calls
 * TenantDiscoveryService over the network, so construction itself can throw and needs
 * connectivity. Authenticate posts the credentials with the discovered tenant ID. It returns an
 * AuthDto holding the tokens and the same TenantInfo instance held here. Request failures surface
 * as AuthenticationException.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using Podium.Shared.Models;
using Podium.Shared.Utils;
using Podium.Shared.Config;
using System;

namespace Podium.Shared.Services.Auth;

/// <summary>
/// Authentication service using Firebase Identity Toolkit
/// </summary>
public class PodiumAuthService : IAuthService
{
    private readonly IAppConfig _config;
    /// <summary>
    /// Set once in the constructor; FromUrl either returns an instance or throws, so this is
    /// non-null afterwards.
    /// </summary>
    private TenantInfo? _tenantInfo;

    public PodiumAuthService(IAppConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _tenantInfo = TenantInfo.FromUrl(_config.PodiumUrl);
        _tenantInfo.TenantId = TenantDiscoveryService.GetTenantId(_tenantInfo.BaseUrl);
    }

    /// <summary>
    /// Authenticates the user with Podium (Firebase).
    /// </summary>
    /// <param name="email">User email address.</param>
    /// <param name="password">User password.</param>
    /// <returns>The authentication result containing Firebase credentials and tenant information.</returns>
    public AuthDto Authenticate(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email))
            throw new ArgumentException("Email cannot be empty", nameof(email));

        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Password cannot be empty", nameof(password));

        // TenantId is a settable property on a TenantInfo that is also handed out through AuthDto,
        // so it is checked again here before being sent.
        if (string.IsNullOrWhiteSpace(_tenantInfo?.TenantId))
        {
            throw new AuthenticationException(
                $"TenantId is missing. Tenant discovery failed.");
        }

        try
        {
            // The endpoint comes from the PODIUM_IDENTITY_TOOLKIT_URL environment variable when it
            // is set, otherwise from the default verifyPassword URL. The tenant's API key is
            // appended as the key query parameter.
            using var client = new RestClient(new RestClientOptions(
                (Environment.GetEnvironmentVariable("PODIUM_IDENTITY_TOOLKIT_URL") ?? "https://www.googleapis.com/identitytoolkit/v3/relyingparty/verifyPassword") +
                $"?key={_tenantInfo.FirebaseApiKey}")
            {
                // With ThrowOnAnyError off, HTTP errors and transport failures come back as an
                // unsuccessful response instead of an exception, and the IsSuccessful check below
                // handles them.
                MaxTimeout = 30000,
                ThrowOnAnyError = false,
            });

            var request = new RestRequest("", Method.Post)
                .AddHeader("Content-Type", "application/x-www-form-urlencoded")
                .AddParameter("email", email, ParameterType.GetOrPost)
                .AddParameter("password", password, ParameterType.GetOrPost)
                .AddParameter("tenantId", _tenantInfo.TenantId, ParameterType.GetOrPost)
                .AddParameter("returnSecureToken", "true", ParameterType.GetOrPost);

            var response = client.Execute(request);

            if (!response.IsSuccessful)
            {
                var errorMsg = ParseFirebaseError(response.Content);
                throw new AuthenticationException(
                    $"Authentication failed ({response.StatusCode}):\n{errorMsg}");
            }

            var json = JObject.Parse(response.Content!);

            // ExpiresIn falls back to 3600 when the field is absent; for 3600, ExpiresAtUtc is one
            // hour after IssuedAtUtc. A non-numeric value makes int.Parse throw, and the general
            // catch wraps that.
            return new AuthDto
            {
                IdToken = json["idToken"]?.ToString(),
                RefreshToken = json["refreshToken"]?.ToString(),
                ExpiresIn = int.Parse(json["expiresIn"]?.ToString() ?? "3600"),
                Email = email,
                LocalId = json["localId"]?.ToString(),
                Registered = true,
                TenantInfo = _tenantInfo,
                IssuedAtUtc = DateTime.UtcNow
            };
        }
        catch (AuthenticationException)
        {
            // Rethrown unchanged so that messages built above are not wrapped a second time by the
            // general catch.
            throw;
        }
        catch (Exception ex)
        {
            throw new AuthenticationException($"Authentication error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets the resolved tenant ID.
    /// </summary>
    public string GetTenantId()
    {
        return _tenantInfo!.TenantId!;
    }

    /// <summary>
    /// Gets the resolved environment name (dev, qa, prod).
    /// </summary>
    public string GetEnvironment()
    {
        return _tenantInfo!.Environment!;
    }

    /// <summary>
    /// Maps the error.message code of a Firebase error body to a user-facing sentence. Unknown
    /// codes are returned verbatim, and a body without that field gives a generic message. A body
    /// that is not JSON is returned as received.
    /// </summary>
    private string ParseFirebaseError(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return "Unknown error";

        try
        {
            var json = JObject.Parse(content);
            var errorMsg = json["error"]?["message"]?.ToString();

            return errorMsg switch
            {
                "EMAIL_NOT_FOUND" => "Account not found. Please check your email.",
                "INVALID_PASSWORD" => "Incorrect password.",
                "USER_DISABLED" => "This account has been disabled.",
                "TOO_MANY_ATTEMPTS_TRY_LATER" => "Too many failed attempts. Please try again later.",
                "INVALID_LOGIN_CREDENTIALS" => "Invalid email or password.",
                _ => errorMsg ?? "Authentication failed"
            };
        }
        catch
        {
            return content;
        }
    }
}
