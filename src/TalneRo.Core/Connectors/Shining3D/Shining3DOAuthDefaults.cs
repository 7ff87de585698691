/*
 * Builds the browser authorization URL for the Shining3D OAuth code flow with a PKCE challenge.
 * BuildAuthorizationUrl rejects blank required arguments, then picks a base URL through
 * NormalizeBaseUrl, falling back to the Frankfurt constant. It fills the redirect and
 * challenge-method defaults and joins the parameters with BuildQueryString, which escapes every
 * key and value.
 */
using System.Text;

namespace TalneRo.Core.Connectors.Shining3D;

public static class Shining3DOAuthDefaults
{
    public const string DefaultNode = "frankfurt";
    public const string FrankfurtDentalCloudUrl = "https://ff.dental3dcloud.com";
    public const string FrankfurtApiBaseUrl = "https://ffapi.shining3d.com";
    public const string DefaultRedirectUri = "http://localhost:39117/shining3d/oauth/callback";
    public const string DefaultCheckCode = "talnero-shining3d-202";
    /// <summary>
    /// S256 is the PKCE method in which the challenge is a SHA-256 hash of the verifier.
    /// </summary>
    public const string DefaultCodeChallengeMethod = "S256";

    public static string BuildAuthorizationUrl(
        string appId,
        string codeChallenge,
        string thirdUserId,
        string thirdUserName,
        string? redirectUri = null,
        string? dentalCloudBaseUrl = null,
        string codeChallengeMethod = DefaultCodeChallengeMethod)
    {
        if (string.IsNullOrWhiteSpace(appId))
        {
            throw new ArgumentException("A Shining3D App ID is required.", nameof(appId));
        }

        if (string.IsNullOrWhiteSpace(codeChallenge))
        {
            throw new ArgumentException("A Shining3D OAuth code challenge is required.", nameof(codeChallenge));
        }

        if (string.IsNullOrWhiteSpace(thirdUserId))
        {
            throw new ArgumentException("A third-party user ID is required.", nameof(thirdUserId));
        }

        if (string.IsNullOrWhiteSpace(thirdUserName))
        {
            throw new ArgumentException("A third-party user name is required.", nameof(thirdUserName));
        }

        var baseUrl = NormalizeBaseUrl(dentalCloudBaseUrl, FrankfurtDentalCloudUrl);
        var parameters = new Dictionary<string, string>
        {
            ["codeChallenge"] = codeChallenge,
            ["codeChallengeMethod"] = codeChallengeMethod,
            ["redirectUri"] = redirectUri ?? DefaultRedirectUri,
            ["responseType"] = "code",
            ["appId"] = appId,
            ["thirdUserID"] = thirdUserId,
            ["thirdUserName"] = thirdUserName
        };

        return baseUrl + "/p/index?" + BuildQueryString(parameters);
    }

    private static string NormalizeBaseUrl(string? configuredBaseUrl, string fallbackBaseUrl)
    {
        return (string.IsNullOrWhiteSpace(configuredBaseUrl) ? fallbackBaseUrl : configuredBaseUrl.Trim()).TrimEnd('/');
    }

    private static string BuildQueryString(IReadOnlyDictionary<string, string> parameters)
    {
        var builder = new StringBuilder();
        foreach (var parameter in parameters)
        {
            // Adds a separator only before the second and later pairs, so the result has no
            // leading or trailing ampersand.
            if (builder.Length > 0)
            {
                builder.Append('&');
            }

            // Escaping matters for values such as the redirect URI, whose ":" and "/" become %3A
            // and %2F so they stay inside one parameter.
            builder.Append(Uri.EscapeDataString(parameter.Key));
            builder.Append('=');
            builder.Append(Uri.EscapeDataString(parameter.Value));
        }

        return builder.ToString();
    }
}
