using TalneRo.Core.Cases;
using TalneRo.Core.Connectors.DsCore;
using TalneRo.Core.Connectors.Shining3D;

namespace TalneRo.Core.Connectors.OAuth;

public static class PlatformOAuthDefaults
{
    /// <summary>
    /// The built-in OAuth settings of a platform, or null for a platform without an OAuth
    /// connection. An endpoint the code holds no address for is left blank, so the configuration
    /// is not usable until the licence server's endpoint overrides supply it.
    /// </summary>
    public static OAuthProviderConfiguration? Get(LabPlatform platform) => platform switch
    {
        LabPlatform.DsCore => new(
            LabPlatform.DsCore,
            string.Empty,
            DsCoreOAuthDefaults.TokenEndpoint,
            null,
            DsCoreOAuthDefaults.RedirectUri,
            DsCoreOAuthDefaults.Scope),
        LabPlatform.Shining3D => new(
            LabPlatform.Shining3D,
            Shining3DOAuthDefaults.FrankfurtDentalCloudUrl + "/p/index",
            Shining3DOAuthDefaults.FrankfurtApiBaseUrl + "/u/sdk/oauth2/token",
            null,
            Shining3DOAuthDefaults.DefaultRedirectUri,
            string.Empty,
            TokenRequestFormat: OAuthTokenRequestFormat.Json),
        // Both default to a locally entered client secret (the LOCAL_SECRET auth mode). Medit asks
        // for the scopes the window checks for after the exchange.
        LabPlatform.Medit => new(
            LabPlatform.Medit,
            string.Empty,
            string.Empty,
            null,
            "http://localhost:39117/medit/oauth/callback",
            "USER ORDER CASE FILE",
            OAuthClientAuthenticationMethod.ClientSecretPost),
        LabPlatform.Dexis => new(
            LabPlatform.Dexis,
            string.Empty,
            string.Empty,
            null,
            "http://localhost:39117/dexis/oauth/callback",
            string.Empty,
            OAuthClientAuthenticationMethod.ClientSecretPost),
        _ => null
    };
}
