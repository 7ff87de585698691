using System.Security.Cryptography;
using System.Text;

namespace TalneRo.Core.Connectors.DsCore;

public static class DsCoreOAuthDefaults
{
    public const string ApiBaseUrl = "https://api.r2.dscore.com/v1beta";
    public const string TokenEndpoint = "https://api.dscore.com/v1beta/auth/token";
    public const string RedirectUri = "http://localhost:39117/dscore/oauth/callback";
    public const string Scope = "";
}

public sealed record DsCoreOAuthConfiguration
{
    public string ClientId { get; init; } = string.Empty;
    public string RedirectUri { get; init; } = DsCoreOAuthDefaults.RedirectUri;
    public string Scope { get; init; } = DsCoreOAuthDefaults.Scope;
    public string ApiBaseUrl { get; init; } = DsCoreOAuthDefaults.ApiBaseUrl;
    public string TokenEndpoint { get; init; } = DsCoreOAuthDefaults.TokenEndpoint;

    public bool HasValidRedirectUri =>
        Uri.TryCreate(RedirectUri, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Needs a non-blank client id and an absolute http or https redirect URI.
    /// </summary>
    public bool IsReady => !string.IsNullOrWhiteSpace(ClientId) && HasValidRedirectUri;
}

public sealed record DsCoreOAuthTokenSet
{
    public string AccessToken { get; init; } = string.Empty;
    public string? RefreshToken { get; init; }
    public string? IdToken { get; init; }
    public string TokenType { get; init; } = "Bearer";
    public string? Scope { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>
    /// Returns true once now plus the safety window reaches the expiry, so a token is refreshed
    /// early. Example: expiry 10:00, window 5 min, now 09:55 gives true. A default ExpiresAtUtc
    /// always counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset utcNow, TimeSpan safetyWindow) =>
        ExpiresAtUtc <= utcNow.Add(safetyWindow);
}

public sealed record DsCorePkceChallenge(string CodeVerifier, string CodeChallenge)
{
    public static DsCorePkceChallenge Create()
    {
        // 64 random bytes give 88 Base64 characters, or 86 once the padding is trimmed. That
        // length is within the 43–128 characters a PKCE verifier allows.
        var verifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(64));
        // The verifier is base64url text, so its ASCII bytes are exactly what the server hashes
        // when it checks.
        var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return new DsCorePkceChallenge(verifier, Base64UrlEncode(challengeBytes));
    }

    /// <summary>
    /// Turns standard Base64 into unpadded base64url, which is safe in query strings.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
