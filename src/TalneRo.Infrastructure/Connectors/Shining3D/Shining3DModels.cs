using System.Net;

namespace TalneRo.Infrastructure.Connectors.Shining3D;

/// <summary>
/// The SDK application's identity; AppId and AppKey are the values the cloud issued to it.
/// </summary>
public sealed class Shining3DCredentials(
    string appId,
    string appKey,
    string username,
    string password,
    string agent,
    string? baseUrl)
{
    public string AppId { get; } = appId;
    public string AppKey { get; } = appKey;
    public string Username { get; } = username;
    public string Password { get; } = password;
    public string Agent { get; } = agent;
    public string? BaseUrl { get; } = baseUrl;
}

/// <summary>
/// What every API call needs: the application, the SDK connection token, the lab and the API base.
/// </summary>
public sealed record Shining3DAuthorizationContext(
    Shining3DCredentials Credentials,
    string ConnectionToken,
    string LabOrgCode,
    string ApiBaseUrl);

/// <summary>
/// The cloud node's settings. NormalizedMqttBroker is "host[:port]": the given broker without
/// scheme or trailing slash, or the default broker when it is blank.
/// </summary>
public sealed record Shining3DApiOptions(
    string Node,
    string ApiBaseUrl,
    string DentalCloudBaseUrl,
    string MqttBroker,
    string RedirectUri,
    string CodeChallengeMethod,
    string Agent,
    bool MqttEnabled)
{
    private const string DefaultMqttBroker = "ffmqtt.dental3dcloud.com:8883";

    public string NormalizedMqttBroker
    {
        get
        {
            if (string.IsNullOrWhiteSpace(MqttBroker))
            {
                return DefaultMqttBroker;
            }

            var broker = MqttBroker.Trim().TrimEnd('/');
            var schemeEnd = broker.IndexOf("://", StringComparison.Ordinal);
            return schemeEnd >= 0 ? broker[(schemeEnd + 3)..] : broker;
        }
    }
}

/// <summary>
/// Host and Port of the broker; the SDK connection token is the password and "sdk_" + app id the
/// user name. Port 8883 is reached over TLS, any other port in plain TCP.
/// </summary>
public sealed record Shining3DMqttConnectionSettings(
    string Host,
    int Port,
    string ClientId,
    string Password,
    string Username,
    IReadOnlyList<string> Topics);

public sealed record Shining3DMqttMessage(string Topic, string Payload);

public sealed class Shining3DApiException : Exception
{
    public Shining3DApiException(
        Uri endpoint,
        HttpStatusCode statusCode,
        string reasonPhrase,
        string responseBody)
        : base($"Shining 3D API request failed: {(int)statusCode} {reasonPhrase}")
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
