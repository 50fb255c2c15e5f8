using System;

namespace Podium.Shared.Utils;

/// <summary>
/// Utility class for normalizing Podium environment base URLs.
/// </summary>
public static class PodiumUrlUtil
{
	/// <summary>
	/// Normalizes a precise URL into a standard base URL (e.g., https://[tenant].app-[env].tenanthub.example).
	/// </summary>
	public static string NormalizeBaseUrl(string url)
	{
		if (string.IsNullOrWhiteSpace(url))
			throw new ArgumentException("URL cannot be empty", nameof(url));

		// Ensure it has a protocol
		if (!url.Contains("://"))
			url = "https://" + url.Trim();

		if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
			throw new ArgumentException($"Invalid URL format: {url}", nameof(url));

		// Formatting as Scheme + Host
		return $"{uri.Scheme}://{uri.Host}".TrimEnd('/');
	}
}
