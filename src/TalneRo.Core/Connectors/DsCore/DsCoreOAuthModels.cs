/*
 * Holds the DS Core OAuth settings: fixed defaults, and a configuration record whose properties
 * start from those defaults and can each be replaced at initialization. IsReady tells whether the
 * record can be used.
 */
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
    /// <summary>
    /// Empty by default, so IsReady stays false until a client id is set.
    /// </summary>
    public string ClientId { get; init; } = string.Empty;
    public string RedirectUri { get; init; } = DsCoreOAuthDefaults.RedirectUri;
    public string Scope { get; init; } = DsCoreOAuthDefaults.Scope;
    public string ApiBaseUrl { get; init; } = DsCoreOAuthDefaults.ApiBaseUrl;
    public string TokenEndpoint { get; init; } = DsCoreOAuthDefaults.TokenEndpoint;

    /// <summary>
    /// Only an absolute URI with an http or https scheme passes; a relative path or another scheme
    /// gives false.
    /// </summary>
    public bool HasValidRedirectUri =>
        Uri.TryCreate(RedirectUri, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Needs a non-blank client id and an absolute http or https redirect URI.
    /// </summary>
    public bool IsReady => !string.IsNullOrWhiteSpace(ClientId) && HasValidRedirectUri;
}
