/*
 * Finds the tenant ID for a Podium base URL by calling its /api/checker endpoint and reading the
 * X-Tenant-Id response header. It normalizes the URL and runs a DNS lookup first, so
 * name-resolution failures get their own message. It then makes the request through the system
 * default proxy with default credentials. Each failure becomes a plain Exception carrying
 * troubleshooting text.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Linq;
using System.Net;

namespace Podium.Shared.Services.Auth;

/// <summary>
/// Resolves tenant ID from Podium environment URL.
/// </summary>
public static class TenantDiscoveryService
{
	private const string TenantHeaderName = "X-Tenant-Id";

	/// <summary>
	/// Retrieves the tenant ID from the given Podium URL.
	/// </summary>
	public static string GetTenantId(string baseUrl)
	{
		if (string.IsNullOrWhiteSpace(baseUrl))
			throw new ArgumentException("BaseUrl cannot be empty", nameof(baseUrl));

		baseUrl = NormalizeBaseUrl(baseUrl);
		var host = new Uri(baseUrl).Host;

		// Preflight DNS check - gives us a cleaner error in many corp DNS failure cases
		try
		{
			// Only SocketException is caught here. The exception thrown from this block lies
			// outside the later try, so it reaches the caller without the generic hints.
			_ = Dns.GetHostAddresses(host);
		}
		catch (System.Net.Sockets.SocketException dnsEx)
		{
			throw new Exception(
				$"Tenant discovery failed: DNS lookup failed for '{host}'. " +
				$"This is usually a corporate DNS/proxy/firewall issue.\n" +
				$"Details: {dnsEx.Message}");
		}

		try
		{
			var options = new RestClientOptions(baseUrl)
			{
				MaxTimeout = 30000,
				ThrowOnAnyError = false,
				Proxy = WebRequest.DefaultWebProxy
			};

			// DefaultWebProxy can be null, and in that case no proxy credentials are set.
			if (options.Proxy != null)
				options.Proxy.Credentials = CredentialCache.DefaultCredentials;

			using var client = new RestClient(options);

			var request = new RestRequest("/api/checker", Method.Get)
				.AddHeader("Referer", $"{baseUrl}/")
				.AddHeader("x-internal-call", "true");

			// RestSharp reports a request that got no response, such as a refused connection or a
			// timeout, as StatusCode 0.
			var response = client.Execute(request);

			// RestSharp: network/DNS/transport error => StatusCode 0
			if (response.StatusCode == 0)
			{
				throw new Exception(
					$"Tenant discovery failed: network error while calling '{baseUrl}/api/checker'.\n" +
					$"Details: {response.ErrorMessage ?? "Unknown network error"}");
			}

			// A 204 is accepted because only the response header is needed, not a body.
			if (!response.IsSuccessful && response.StatusCode != HttpStatusCode.NoContent)
			{
				throw new Exception(
					$"Tenant discovery failed: HTTP {(int)response.StatusCode} {response.StatusCode}\n" +
					$"{response.ErrorMessage}\n{response.Content}");
			}

			// Header names are compared case-insensitively, and the first match wins.
			var headerValue =
				response.Headers?
					.FirstOrDefault(h =>
						h?.Name != null &&
						string.Equals(h.Name, TenantHeaderName, StringComparison.OrdinalIgnoreCase))?
					.Value?
					.ToString();

			if (string.IsNullOrWhiteSpace(headerValue))
				throw new Exception("Tenant discovery succeeded but 'X-Tenant-Id' header was missing.");

			return headerValue.Trim();
		}
		catch (Exception ex)
		{
			// This also catches the exceptions thrown inside this try, so each one is rewrapped
			// with the hints and its message appended. The caught exception is not attached as
			// InnerException.
			throw new Exception(
				$"Tenant discovery failed for '{baseUrl}'.\n" +
				$"If this works on our network but fails on yours, please check:\n" +
				$"1) Can you open {baseUrl}/api/checker in a browser?\n" +
				$"2) Does your corporate network require a proxy/VPN?\n" +
				$"3) Can you run: nslookup {host}\n\n" +
				$"Technical details: {ex.Message}");
		}
	}

	private static string NormalizeBaseUrl(string url)
	{
		url = url.Trim();

		if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
			!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
		{
			url = "https://" + url;
		}

		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
			throw new ArgumentException($"Invalid URL: {url}");

		// Keep only scheme + host (+ optional port), strip path/query
		var clean = uri.GetLeftPart(UriPartial.Authority);

		return clean.EndsWith("/") ? clean.TrimEnd('/') : clean;
	}
}
