// Stand-in for the scanner platforms' OAuth token endpoints (DS Core's among them), the server
// OAuthTokenExchangeClient posts to: the authorization-code grant with its PKCE verifier checked
// against the challenge registered for that code, and the refresh-token grant. It reads the body
// as JSON or form fields, whichever the client sends, and the client credentials from the body or
// a Basic header.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneRo.Stubs;

/// <summary>
/// With a client secret, every request must carry it; without one, the client id is enough.
/// </summary>
public sealed class OAuthTokenEndpointStub(string clientId, string? clientSecret = null) : StubHost
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, string> _challengeByCode = [];
    private readonly HashSet<string> _refreshTokens = [];

    public string TokenEndpoint => BaseUrl + "/oauth/token";

    /// <summary>
    /// Stands for the user's sign-in on the authorization page: returns a new code, good for one
    /// exchange with the verifier whose S256 challenge is given.
    /// </summary>
    public string IssueCode(string codeChallenge)
    {
        var code = NewToken();
        lock (_gate)
        {
            _challengeByCode[code] = codeChallenge;
        }

        return code;
    }

    protected override void MapRoutes(WebApplication app)
    {
        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var fields = await ReadFieldsAsync(request);
            if (!IsClientAccepted(request, fields))
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            }

            lock (_gate)
            {
                var granted = fields.GetValueOrDefault("grant_type") switch
                {
                    // A presented code is used up, whether or not its verifier matches.
                    "authorization_code" => _challengeByCode.Remove(fields.GetValueOrDefault("code") ?? string.Empty, out var challenge)
                        && challenge == S256(fields.GetValueOrDefault("code_verifier") ?? string.Empty),
                    // Refresh tokens rotate: each one works once.
                    "refresh_token" => _refreshTokens.Remove(fields.GetValueOrDefault("refresh_token") ?? string.Empty),
                    _ => false
                };
                if (!granted)
                {
                    return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
                }

                var refreshToken = NewToken();
                _refreshTokens.Add(refreshToken);
                return Results.Json(new { access_token = NewToken(), refresh_token = refreshToken, token_type = "Bearer", expires_in = 3600 });
            }
        });
    }

    private bool IsClientAccepted(HttpRequest request, Dictionary<string, string> fields)
    {
        var presentedId = fields.GetValueOrDefault("client_id");
        var presentedSecret = fields.GetValueOrDefault("client_secret");
        var authorization = request.Headers.Authorization.ToString();
        if (authorization.StartsWith("Basic ", StringComparison.Ordinal))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization["Basic ".Length..])).Split(':', 2);
            (presentedId, presentedSecret) = (pair[0], pair.ElementAtOrDefault(1));
        }

        return presentedId == clientId && (clientSecret is null || presentedSecret == clientSecret);
    }

    private static async Task<Dictionary<string, string>> ReadFieldsAsync(HttpRequest request)
    {
        if (request.HasJsonContentType())
        {
            return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(request.Body) ?? [];
        }

        return request.HasFormContentType
            ? (await request.ReadFormAsync()).ToDictionary(field => field.Key, field => field.Value.ToString())
            : [];
    }

    private static string S256(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}
