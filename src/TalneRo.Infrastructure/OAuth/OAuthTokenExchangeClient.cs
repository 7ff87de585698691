/*
 * Trades an authorization code with its PKCE verifier, or a refresh token, for a fresh token set.
 * Both public methods build the grant fields and pass them to RequestTokenAsync. That method adds
 * the client credentials, encodes the body, posts it, and turns a non-2xx answer into
 * OAuthTokenRequestException. It then maps the JSON answer onto OAuthTokenSet, stamped with the
 * time the answer arrived.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using TalneRo.Core.Connectors.OAuth;

namespace TalneRo.Infrastructure.OAuth;

/// <summary>
/// Calls a platform's OAuth token endpoint. The body is JSON or form-encoded as the
/// configuration's TokenRequestFormat says, and the client credentials go as its
/// ClientAuthenticationMethod says: client_id alone, client_id and client_secret in the body, or
/// an HTTP Basic header. A non-2xx answer raises OAuthTokenRequestException with its body.
/// </summary>
public sealed class OAuthTokenExchangeClient
{
    private readonly HttpClient _httpClient;

    public OAuthTokenExchangeClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<OAuthTokenSet> ExchangeAuthorizationCodeAsync(
        OAuthProviderConfiguration configuration,
        string clientId,
        string clientSecret,
        string code,
        string codeVerifier,
        CancellationToken cancellationToken = default)
    {
        // The code_verifier must be the one whose challenge went into the authorization request.
        // The redirect_uri is taken from the configuration, so it has to match the one used there.
        return RequestTokenAsync(
            configuration,
            configuration.TokenEndpoint,
            clientId,
            clientSecret,
            new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = configuration.RedirectUri,
                ["code_verifier"] = codeVerifier
            },
            cancellationToken);
    }

    /// <summary>
    /// Goes to RefreshTokenEndpoint, or to TokenEndpoint when that is blank.
    /// </summary>
    public Task<OAuthTokenSet> RefreshAccessTokenAsync(
        OAuthProviderConfiguration configuration,
        string clientId,
        string clientSecret,
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        return RequestTokenAsync(
            configuration,
            string.IsNullOrWhiteSpace(configuration.RefreshTokenEndpoint) ? configuration.TokenEndpoint : configuration.RefreshTokenEndpoint,
            clientId,
            clientSecret,
            new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            },
            cancellationToken);
    }

    private async Task<OAuthTokenSet> RequestTokenAsync(
        OAuthProviderConfiguration configuration,
        string endpoint,
        string clientId,
        string clientSecret,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken)
    {
        // An endpoint that is not an absolute URI throws UriFormatException here, before anything
        // is sent.
        var endpointUri = new Uri(endpoint);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpointUri);
        // client_id always goes in the body, even under Basic, where it is also in the header.
        // This method adds to the dictionary it was given, which both callers build fresh for each
        // request.
        fields["client_id"] = clientId;
        // Any method other than ClientSecretPost or Basic sends client_id alone, and the secret is
        // never sent.
        if (configuration.ClientAuthenticationMethod == OAuthClientAuthenticationMethod.ClientSecretPost)
        {
            fields["client_secret"] = clientSecret;
        }
        else if (configuration.ClientAuthenticationMethod == OAuthClientAuthenticationMethod.Basic)
        {
            // The header value is base64 of the UTF-8 bytes of "id:secret". The client_id added to
            // the body above stays there alongside it.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}")));
        }

        // Any format other than Json falls back to form encoding.
        request.Content = configuration.TokenRequestFormat == OAuthTokenRequestFormat.Json
            ? JsonContent.Create(fields)
            : new FormUrlEncodedContent(fields);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so that the exception can carry it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new OAuthTokenRequestException(endpointUri, response.StatusCode, response.ReasonPhrase ?? string.Empty, body);
        }

        // A 2xx body that is not JSON throws JsonException. A JSON root that is not an object
        // makes ReadString throw InvalidOperationException.
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // A missing access_token gives an empty string rather than an error. token_type defaults
        // to "Bearer". expires_in counts only as a JSON number that fits in an int, so the string
        // "3600" gives null. ReceivedAtUtc is taken after the answer arrives, which makes it the
        // base for any expiry computed from ExpiresInSeconds.
        return new OAuthTokenSet
        {
            AccessToken = ReadString(root, "access_token") ?? string.Empty,
            RefreshToken = ReadString(root, "refresh_token"),
            IdToken = ReadString(root, "id_token"),
            TokenType = ReadString(root, "token_type") ?? "Bearer",
            Scope = ReadString(root, "scope"),
            ExpiresInSeconds = root.TryGetProperty("expires_in", out var expiresIn) && expiresIn.ValueKind == JsonValueKind.Number && expiresIn.TryGetInt32(out var seconds) ? seconds : null,
            ReceivedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// A missing property, or one that is not a JSON string such as a number or null, gives null.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName) =>
        element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

/// <summary>
/// The message holds only the numeric status and reason, such as "OAuth token request failed: 400
/// Bad Request". The server's body is kept in ResponseBody.
/// </summary>
public sealed class OAuthTokenRequestException : Exception
{
    public OAuthTokenRequestException(
        Uri endpoint,
        HttpStatusCode statusCode,
        string reasonPhrase,
        string responseBody)
        : base($"OAuth token request failed: {(int)statusCode} {reasonPhrase}")
    {
        Endpoint = endpoint;
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
        ResponseBody = responseBody;
    }

    public Uri Endpoint { get; }

    public HttpStatusCode StatusCode { get; }

    public string ReasonPhrase { get; }

    public string ResponseBody { get; }
}
