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
    /// Reads the whole body; a non-success status raises HttpRequestException carrying the status
    /// code, with the code and reason in its message. An empty body gives default.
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
            throw new HttpRequestException(
                $"Le serveur de licence a répondu {(int)response.StatusCode} {response.ReasonPhrase}.",
                null,
                response.StatusCode);
        }

        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
    }
}
