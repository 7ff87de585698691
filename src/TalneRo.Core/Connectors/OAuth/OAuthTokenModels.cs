using System.Security.Cryptography;
using System.Text;

namespace TalneRo.Core.Connectors.OAuth;

public sealed record OAuthTokenSet
{
    public string AccessToken { get; init; } = string.Empty;
    public string? RefreshToken { get; init; }
    public string? IdToken { get; init; }
    public string TokenType { get; init; } = "Bearer";
    public string? Scope { get; init; }

    /// <summary>
    /// The lifetime the token response reported; null when it reported none.
    /// </summary>
    public int? ExpiresInSeconds { get; init; }
    public DateTimeOffset ReceivedAtUtc { get; init; }

    /// <summary>
    /// ReceivedAtUtc plus ExpiresInSeconds, or null when no lifetime was reported.
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc => ExpiresInSeconds is { } seconds ? ReceivedAtUtc.AddSeconds(seconds) : null;

    /// <summary>
    /// Returns true once now plus the safety window reaches the expiry, so a token is refreshed
    /// early. Example: expiry 10:00, window 5 min, now 09:55 gives true. A token set without a
    /// reported lifetime always counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset utcNow, TimeSpan safetyWindow) =>
        ExpiresAtUtc is not { } expiresAtUtc || expiresAtUtc <= utcNow.Add(safetyWindow);
}

public sealed record OAuthPkceChallenge(string CodeVerifier, string CodeChallenge)
{
    public static OAuthPkceChallenge Create()
    {
        // 64 random bytes give 88 Base64 characters, or 86 once the padding is trimmed. That
        // length is within the 43–128 characters a PKCE verifier allows.
        var verifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(64));
        // The verifier is base64url text, so its ASCII bytes are exactly what the server hashes
        // when it checks.
        var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return new OAuthPkceChallenge(verifier, Base64UrlEncode(challengeBytes));
    }

    /// <summary>
    /// A random base64url value for the OAuth "state" parameter, new on every call.
    /// </summary>
    public static string CreateState() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Turns standard Base64 into unpadded base64url, which is safe in query strings.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
