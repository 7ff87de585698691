using TalneRo.Core.Cases;

namespace TalneRo.Core.Connectors.OAuth;

/// <summary>
/// Selects which client credentials go with a token request.
/// </summary>
public enum OAuthClientAuthenticationMethod
{
    ClientIdOnly,
    ClientSecretPost,
    Basic
}

public enum OAuthTokenRequestFormat
{
    Json,
    FormUrlEncoded
}

/// <summary>
/// Where and how one platform's OAuth flow runs. A blank RefreshTokenEndpoint means refreshes go
/// to TokenEndpoint.
/// </summary>
public sealed record OAuthProviderConfiguration(
    LabPlatform Platform,
    string AuthorizationEndpoint,
    string TokenEndpoint,
    string? RefreshTokenEndpoint,
    string RedirectUri,
    string Scope,
    OAuthClientAuthenticationMethod ClientAuthenticationMethod = OAuthClientAuthenticationMethod.ClientIdOnly,
    OAuthTokenRequestFormat TokenRequestFormat = OAuthTokenRequestFormat.FormUrlEncoded)
{
    /// <summary>
    /// Both the authorization and the token endpoint are absolute http or https URLs.
    /// </summary>
    public bool HasUsableEndpoints => IsHttpUrl(AuthorizationEndpoint) && IsHttpUrl(TokenEndpoint);

    private static bool IsHttpUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}

/// <summary>
/// One platform's endpoints as the licence server provisions them; a blank value keeps the
/// built-in default.
/// </summary>
public sealed class PlatformEndpointOverride
{
    public string? ApiBaseUrl { get; set; }

    public string? AuthorizationEndpoint { get; set; }

    public string? TokenEndpoint { get; set; }

    public string? RefreshTokenEndpoint { get; set; }

    public string? RedirectUri { get; set; }
}

/// <summary>
/// The endpoint override file's content: one optional entry per platform that has one.
/// </summary>
public sealed class PlatformEndpointOverrides
{
    public PlatformEndpointOverride? DsCore { get; set; }

    public PlatformEndpointOverride? Medit { get; set; }

    public PlatformEndpointOverride? Dexis { get; set; }
}
