using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalneRo.Core.Licensing;

/// <summary>
/// The one HttpClient and the JSON conventions (camelCase) of the licence server, update host and
/// dev space clients.
/// </summary>
internal static class LicenseServerHttp
{
    internal static readonly HttpClient Client = new();

    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sends body (if any) as JSON, with "Authorization: Bearer token" when a token is given.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendRawAsync(
        HttpMethod method,
        Uri uri,
        string? token,
        object? body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, uri);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        return await Client.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Reads the whole body; a non-success status raises LicenseServerApiException carrying it. An
    /// empty body gives default.
    /// </summary>
    internal static async Task<T?> SendAsync<T>(
        HttpMethod method,
        Uri uri,
        string? token,
        object? body,
        CancellationToken cancellationToken)
    {
        using var response = await SendRawAsync(method, uri, token, body, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new LicenseServerApiException(uri, response.StatusCode, response.ReasonPhrase ?? string.Empty, text);
        }

        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
    }
}

public sealed class LicenseServerApiException : Exception
{
    public LicenseServerApiException(
        Uri endpoint,
        HttpStatusCode statusCode,
        string reasonPhrase,
        string responseBody)
        : base($"Le serveur de licence a répondu {(int)statusCode} {reasonPhrase}.")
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
