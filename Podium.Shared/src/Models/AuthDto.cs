using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Podium.Shared.Utils;
using System;

namespace Podium.Shared.Models;

public class AuthDto
{
    [JsonProperty("idToken")]
    public string? IdToken { get; set; }

    [JsonProperty("refreshToken")]
    public string? RefreshToken { get; set; }

    [JsonProperty("expiresIn")]
    public int ExpiresIn { get; set; }

    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("localId")]
    public string? LocalId { get; set; }

    [JsonProperty("registered")]
    public bool Registered { get; set; }

    [JsonIgnore]
    public TenantInfo? TenantInfo { get; set; }

    /// <summary>
    /// Defaults to construction time, so a deserialized instance measures its lifetime from when it
    /// was built; the auth service sets it explicitly.
    /// </summary>
    [JsonIgnore]
    public DateTime IssuedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// A negative ExpiresIn is clamped to 0, so the token is expired at once. Example: issued
    /// 10:00:00 with ExpiresIn 3600 expires at 11:00:00.
    /// </summary>
    [JsonIgnore]
    public DateTime ExpiresAtUtc =>
        IssuedAtUtc.AddSeconds(Math.Max(0, ExpiresIn));

    [JsonIgnore]
    public bool IsExpired => DateTime.UtcNow >= ExpiresAtUtc;

    /// <summary>
    /// Gets the GID (Preferred Username) from the IdToken.
    /// Falls back to user_id, sub, then LocalId if GID is not resolved.
    /// </summary>
    /// <returns>The Global ID (GID) if found, or LocalId as fallback.</returns>
    public string GetUserId()
    {
        // Any failure (null IdToken, a token without three parts, bad base64 or JSON) falls back
        // to LocalId, which may itself be null.
        try
        {
            var json = JObject.Parse(JwtUtil.DecodeJwtPayload(IdToken!));

            // Priority order: preferred_username -> user_id -> sub -> LocalId
            var gid = json["preferred_username"]?.ToString();
            if (!string.IsNullOrEmpty(gid))
                return gid;

            var userId = json["user_id"]?.ToString();
            if (!string.IsNullOrEmpty(userId))
                return userId;

            var sub = json["sub"]?.ToString();
            if (!string.IsNullOrEmpty(sub))
                return sub;

            return LocalId!;
        }
        catch
        {
            return LocalId!;
        }
    }
}
