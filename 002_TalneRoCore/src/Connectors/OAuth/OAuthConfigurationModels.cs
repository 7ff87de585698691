using TalneRo.Core.Connectors.Provisioning;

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
