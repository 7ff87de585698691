using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TalneRo.Infrastructure.Connectors.Medit;

/// <summary>
/// Thin wrapper over the Medit API. Every call sends the bearer token and the client ID (header
/// X-Client-Id), and the group UUID (header X-Group-Uuid) where one is given. A non-success status
/// raises HttpRequestException carrying that status, with the response body in its message.
/// </summary>
public sealed class MeditApiClient
{
    private readonly HttpClient _httpClient;
    private readonly MeditApiOptions _options;

    public MeditApiClient(HttpClient httpClient, MeditApiOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    /// <summary>
    /// GET /me. A missing or non-object "group" gives a user without a group.
    /// </summary>
    public async Task<MeditCurrentUser> GetCurrentUserAsync(string authorization, string clientId, CancellationToken cancellationToken = default)
    {
        using JsonDocument document = await GetJsonAsync("/me", authorization, clientId, null, cancellationToken);
        JsonElement group = ReadObject(document.RootElement, "group");
        return new MeditCurrentUser(group.ValueKind == JsonValueKind.Object
            ? new MeditGroup(ReadString(group, "uuid"), ReadString(group, "name"))
            : null);
    }

    /// <summary>
    /// GET of a path (with its query) under the base URL, parsed as JSON. The caller disposes the
    /// document.
    /// </summary>
    public async Task<JsonDocument> GetJsonAsync(
        string path,
        string authorization,
        string clientId,
        string? groupUuid,
        CancellationToken cancellationToken = default)
    {
        byte[] content = await GetBytesAsync(path, authorization, clientId, groupUuid, cancellationToken);
        return JsonDocument.Parse(content);
    }

    public async Task<byte[]> GetBytesAsync(
        string path,
        string authorization,
        string clientId,
        string? groupUuid,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = CreateRequest(HttpMethod.Get, path, authorization, clientId, groupUuid);
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
        byte[] content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        EnsureSuccess(response, content);
        return content;
    }

    /// <summary>
    /// PUT /orders/{orderNumber}/accept with {groupUuid, printCount}. With DryRun nothing is sent
    /// and the result is a success. A 2xx answer is read as {success, message}; an empty body or
    /// one without "success" counts as accepted.
    /// </summary>
    public async Task<MeditAcceptOrderResult> AcceptOrderWithTokenAsync(
        MeditAcceptOrderRequest request,
        string authorization,
        string clientId,
        CancellationToken cancellationToken = default)
    {
        if (_options.DryRun)
        {
            return new MeditAcceptOrderResult(true, "dry-run");
        }

        using HttpRequestMessage message = CreateRequest(
            HttpMethod.Put,
            $"/orders/{Uri.EscapeDataString(request.OrderNumber)}/accept",
            authorization,
            clientId,
            null);
        message.Content = JsonContent.Create(new { groupUuid = request.GroupUuid, printCount = request.PrintCount });
        using HttpResponseMessage response = await _httpClient.SendAsync(message, cancellationToken);
        byte[] content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        EnsureSuccess(response, content);
        if (content.Length == 0)
        {
            return new MeditAcceptOrderResult(true, string.Empty);
        }

        using JsonDocument document = JsonDocument.Parse(content);
        JsonElement root = document.RootElement;
        bool success = !root.TryGetProperty("success", out JsonElement flag) || flag.ValueKind != JsonValueKind.False;
        return new MeditAcceptOrderResult(success, ReadString(root, "message") ?? string.Empty);
    }

    public static string BuildBearerAuthorization(string accessToken)
    {
        // Case-insensitive check, so a value that already says "bearer x" is kept as it is.
        string trimmed = accessToken.Trim();
        return trimmed.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : "Bearer " + trimmed;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string authorization, string clientId, string? groupUuid)
    {
        // Paths with or without a leading slash both yield one separator after the base URL.
        string separator = path.StartsWith('/') ? string.Empty : "/";
        HttpRequestMessage request = new(method, new Uri(_options.NormalizedApiBaseUrl + separator + path, UriKind.Absolute));
        request.Headers.TryAddWithoutValidation("Authorization", BuildBearerAuthorization(authorization));
        request.Headers.TryAddWithoutValidation("X-Client-Id", clientId);
        if (!string.IsNullOrWhiteSpace(groupUuid))
        {
            request.Headers.TryAddWithoutValidation("X-Group-Uuid", groupUuid);
        }

        if (!string.IsNullOrWhiteSpace(_options.Language))
        {
            request.Headers.TryAddWithoutValidation("Accept-Language", _options.Language);
        }

        return request;
    }

    /// <summary>
    /// The message carries the status and the body, so a gateway page ("CloudFront", "Gateway
    /// Timeout") or a service error code stays readable to the caller.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, byte[] content)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string message = $"Medit API request failed: {(int)response.StatusCode} {response.ReasonPhrase}";
        string body = Encoding.UTF8.GetString(content).Trim();
        throw new HttpRequestException(
            body.Length == 0 ? message : message + ": " + body,
            null,
            response.StatusCode);
    }

    /// <summary>
    /// The named object, or an undefined element (which reads as absent) when there is none.
    /// </summary>
    internal static JsonElement ReadObject(JsonElement element, string propertyName)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(propertyName, out JsonElement property) &&
               property.ValueKind == JsonValueKind.Object
            ? property
            : default;
    }

    /// <summary>
    /// Numbers come back as their raw text, so numeric ids read like string ids.
    /// </summary>
    internal static string? ReadString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out JsonElement property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            _ => null
        };
    }
}
