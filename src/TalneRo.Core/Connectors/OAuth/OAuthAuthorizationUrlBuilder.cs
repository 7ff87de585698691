namespace TalneRo.Core.Connectors.OAuth;

public static class OAuthAuthorizationUrlBuilder
{
    /// <summary>
    /// Builds the browser link of an authorization-code request with an S256 PKCE challenge. The
    /// scope is sent only when the configuration has one; an endpoint that already carries a
    /// query gets the parameters appended with "&amp;".
    /// </summary>
    public static string Build(OAuthProviderConfiguration configuration, string clientId, string codeChallenge, string state)
    {
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("client_id", clientId),
            new("redirect_uri", configuration.RedirectUri),
            new("state", state),
            new("code_challenge", codeChallenge),
            new("code_challenge_method", "S256")
        };
        if (!string.IsNullOrWhiteSpace(configuration.Scope))
        {
            parameters.Add(new("scope", configuration.Scope));
        }

        var query = string.Join("&", parameters.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        return configuration.AuthorizationEndpoint + (configuration.AuthorizationEndpoint.Contains('?') ? "&" : "?") + query;
    }
}
