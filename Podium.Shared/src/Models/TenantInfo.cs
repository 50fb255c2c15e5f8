/*
 * Turns a user-supplied Podium URL into tenant connection details. It checks the URL, reduces it
 * to scheme and host, and confirms that the host ends with the expected domain suffix. It then
 * picks an environment name and Firebase API key from the host. TenantId is left null here;
 * PodiumAuthService fills it in through tenant discovery.
 */
using Podium.Shared.Utils;
using System;

namespace Podium.Shared.Models;

public class TenantInfo
{
    public string? TenantId { get; set; }
    public string? Environment { get; set; }
    public string? BaseUrl { get; set; }
    public string? FirebaseApiKey { get; set; }

    /// <summary>
    /// Creates <see cref="TenantInfo"/> from a Podium URL.
    /// </summary>
    public static TenantInfo FromUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("URL cannot be empty", nameof(url));

        // The input must already be absolute with a scheme, so a bare host fails here before
        // NormalizeBaseUrl could add https.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            throw new ArgumentException($"Invalid URL format: {url}", nameof(url));

        // Normalize to base URL before validation
        var baseUrl = PodiumUrlUtil.NormalizeBaseUrl(url);
        // Normalizing keeps only scheme and host, so any path, query or port is dropped from
        // BaseUrl.
        var normalizedUri = new Uri(baseUrl);

        // Validate it's a Podium URL
        var host = normalizedUri.Host.ToLowerInvariant();
        if (!host.EndsWith(".tenanthub.example"))
            throw new ArgumentException($"Not a Podium URL: {host}\n" +
                                       $"Expected format: https://[tenant].app[-env].tenanthub.example");

        string environment;
        string apiKey;

        // The checks run in this order on substrings of the lowercased host; a host that matches
        // none of them is rejected below.
        if (host.Contains("app-dev"))
        {
            environment = "dev";
            apiKey = "YOUR_FIREBASE_API_KEY_DEV";
        }
        else if (host.Contains("app-qa"))
        {
            environment = "qa";
            apiKey = "YOUR_FIREBASE_API_KEY_QA";
        }
        else if (host.Contains(".app.tenanthub.example"))
        {
            environment = "prod";
            apiKey = "YOUR_FIREBASE_API_KEY_PROD";
        }
        else
        {
            throw new ArgumentException(
                $"Unknown Podium environment: {host}\n" +
                $"Expected:\n" +
                $"  [tenant].app.tenanthub.example (prod)\n" +
                $"  [tenant].app-qa.tenanthub.example (qa)\n" +
                $"  [tenant].app-dev.tenanthub.example (dev)");
        }

        return new TenantInfo
        {
            TenantId = null, // Filled by auth service
            Environment = environment,
            BaseUrl = baseUrl,
            FirebaseApiKey = apiKey
        };
    }

}
