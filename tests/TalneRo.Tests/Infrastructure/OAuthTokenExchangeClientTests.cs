/*
 * Checks the OAuth authorization-code flow with PKCE against a local token-endpoint stub. The test
 * builds the authorize URL, has the stub issue a code tied to that URL's challenge, exchanges the
 * code with the verifier, and then refreshes the tokens. Configuration starts from the DsCore
 * defaults and points both endpoints at the stub. The theory repeats the flow for three pairs of
 * token request format and client authentication method.
 */
using System.Net;
using System.Web;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors.OAuth;
using TalneRo.Infrastructure.OAuth;
using TalneRo.Stubs;

namespace TalneRo.Tests.Infrastructure;

public sealed class OAuthTokenExchangeClientTests
{
    /// <summary>
    /// The with expression copies the DsCore defaults and changes only the two endpoints, and the
    /// null-forgiving operator relies on Get returning a configuration for DsCore.
    /// </summary>
    private static OAuthProviderConfiguration Configuration(OAuthTokenEndpointStub stub) =>
        PlatformOAuthDefaults.Get(LabPlatform.DsCore)! with { AuthorizationEndpoint = stub.BaseUrl + "/authorize", TokenEndpoint = stub.TokenEndpoint };

    [Theory]
    [InlineData(OAuthTokenRequestFormat.FormUrlEncoded, OAuthClientAuthenticationMethod.ClientIdOnly)]
    [InlineData(OAuthTokenRequestFormat.Json, OAuthClientAuthenticationMethod.ClientSecretPost)]
    [InlineData(OAuthTokenRequestFormat.FormUrlEncoded, OAuthClientAuthenticationMethod.Basic)]
    public async Task The_code_granted_for_the_urls_challenge_is_exchanged_and_the_tokens_refreshed(
        OAuthTokenRequestFormat format,
        OAuthClientAuthenticationMethod method)
    {
        // ClientIdOnly gives the stub no secret, while the other methods make it expect "secret-1"
        // sent in the way the method names.
        await using var stub = new OAuthTokenEndpointStub("client-1", method == OAuthClientAuthenticationMethod.ClientIdOnly ? null : "secret-1");
        await stub.StartAsync();
        var configuration = Configuration(stub) with { TokenRequestFormat = format, ClientAuthenticationMethod = method };
        var pkce = OAuthPkceChallenge.Create();

        // The built URL's query is parsed and compared per parameter, so parameter order and
        // encoding do not affect the check.
        var query = HttpUtility.ParseQueryString(new Uri(OAuthAuthorizationUrlBuilder.Build(configuration, "client-1", pkce.CodeChallenge, "state-1")).Query);
        Assert.Equal(("code", "client-1", configuration.RedirectUri, "state-1", "S256"), (query["response_type"], query["client_id"], query["redirect_uri"], query["state"], query["code_challenge_method"]));
        // The code is tied to the challenge read from the URL, so the exchange succeeds only with
        // the verifier from the same pkce pair.
        var code = stub.IssueCode(query["code_challenge"]!);

        using var httpClient = new HttpClient();
        var client = new OAuthTokenExchangeClient(httpClient);
        var tokens = await client.ExchangeAuthorizationCodeAsync(configuration, "client-1", "secret-1", code, pkce.CodeVerifier);

        Assert.NotEmpty(tokens.AccessToken);
        // Expiry is ReceivedAtUtc plus the token lifetime: 3600 seconds puts it exactly one hour
        // after receipt.
        Assert.Equal(tokens.ReceivedAtUtc.AddSeconds(3600), tokens.ExpiresAtUtc);

        // A refresh must return both a new access token and a new refresh token, as the two
        // NotEqual checks require.
        var refreshed = await client.RefreshAccessTokenAsync(configuration, "client-1", "secret-1", tokens.RefreshToken!);

        Assert.NotEmpty(refreshed.AccessToken);
        Assert.NotEqual(tokens.AccessToken, refreshed.AccessToken);
        Assert.NotEqual(tokens.RefreshToken, refreshed.RefreshToken);
    }

    [Fact]
    public async Task A_refused_code_raises_OAuthTokenRequestException_with_the_status_endpoint_and_body()
    {
        await using var stub = new OAuthTokenEndpointStub("client-1");
        await stub.StartAsync();
        using var httpClient = new HttpClient();

        // The stub never issued "unknown-code", so the exchange is refused with an empty secret
        // and a fresh, unrelated verifier.
        var exception = await Assert.ThrowsAsync<OAuthTokenRequestException>(() => new OAuthTokenExchangeClient(httpClient)
            .ExchangeAuthorizationCodeAsync(Configuration(stub), "client-1", string.Empty, "unknown-code", OAuthPkceChallenge.Create().CodeVerifier));

        // The exception carries the HTTP status, the endpoint URI and the raw response body, so a
        // caller can report why the exchange failed.
        Assert.Equal(HttpStatusCode.BadRequest, exception.StatusCode);
        Assert.Equal(new Uri(stub.TokenEndpoint), exception.Endpoint);
        Assert.Contains("invalid_grant", exception.ResponseBody);
    }
}
