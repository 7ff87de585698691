/*
 * Calls a remote REST API for orders, documents and digital impressions, and turns its JSON
 * replies into summary records or raw byte downloads. Each public method builds a relative path
 * and an optional query, then sends through SendAsync, which builds the absolute URI and delegates
 * to SendWithNetworkRetryAsync for retries on network faults. The caller reads the body, and
 * EnsureSuccess turns any non-success status into DsCoreApiException carrying that body. JSON
 * replies are parsed with JsonDocument and the static Read helpers, which return null instead of
 * throwing on missing or mistyped properties. No state is shared between calls beyond the injected
 * HttpClient and options.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using TalneRo.Core.Connectors.DsCore;
using TalneRo.Core.Settings;

namespace TalneRo.Infrastructure.Connectors.DsCore;

public sealed class DsCoreApiClient
{
    /// <summary>
    /// Waits between attempts, indexed by the number of failed attempts so far. Three entries allow
    /// four attempts in all, with at most 1 + 3 + 6 = 10 seconds of waiting before giving up.
    /// </summary>
    private static readonly TimeSpan[] NetworkRetryDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(6)
    ];

    /// <summary>
    /// Supplied by the caller and never disposed here, so the caller keeps ownership of its
    /// lifetime.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly DsCoreApiOptions _options;

    public DsCoreApiClient(HttpClient httpClient, DsCoreApiOptions? options = null)
    {
        _httpClient = httpClient;
        // Without explicit options, the client targets the default API base URL from
        // DsCoreOAuthDefaults.
        _options = options ?? new DsCoreApiOptions(DsCoreOAuthDefaults.ApiBaseUrl);
    }

    public async Task<DsCoreListOrdersResult> ListOrdersAsync(
        string authorizationHeaderValue,
        DsCoreListOrdersRequest request,
        CancellationToken cancellationToken = default)
    {
        // PageSize is clamped into 1..100, so 0 becomes 1 and 250 becomes 100. Null or blank
        // entries are dropped later by BuildUri and never appear in the URL.
        var query = new Dictionary<string, string?>
        {
            ["pageSize"] = Math.Clamp(request.PageSize, 1, 100).ToString(CultureInfo.InvariantCulture),
            ["pageToken"] = request.PageToken,
            ["filter"] = request.Filter,
            ["readMask"] = request.ReadMask
        };

        using var response = await SendJsonAsync(HttpMethod.Get, "/orders", authorizationHeaderValue, query, cancellationToken);
        // The body is read before the status check so that a failed call can carry the server's
        // error text in the exception.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        // ToList materializes every summary before the using declaration disposes the
        // JsonDocument. The summaries keep only strings, including GetRawText copies, so they stay
        // valid after disposal. A missing or non-array "orders" property yields an empty list.
        var orders = ReadArray(document.RootElement, "orders")
            .Select(ParseOrderSummary)
            .ToList();
        var nextPageToken = ReadString(document.RootElement, "nextPageToken");
        return new DsCoreListOrdersResult(orders, nextPageToken, body);
    }

    public async Task<DsCoreOrderSummary> GetOrderAsync(
        string authorizationHeaderValue,
        string orderIdOrResourceName,
        CancellationToken cancellationToken = default)
    {
        // Accepts either a bare id or a full resource name such as "accounts/a/orders/o9", which
        // both reduce to "o9" before being escaped into the path.
        var orderId = ExtractResourceId(orderIdOrResourceName, "orders/");
        using var response = await SendJsonAsync(HttpMethod.Get, $"/orders/{Uri.EscapeDataString(orderId)}", authorizationHeaderValue, null, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        return ParseOrderSummary(document.RootElement);
    }

    public async Task<DsCoreRawJsonResult> ListOrderCommentsAsync(
        string authorizationHeaderValue,
        string orderIdOrResourceName,
        CancellationToken cancellationToken = default)
    {
        var orderId = ExtractResourceId(orderIdOrResourceName, "orders/");
        using var response = await SendJsonAsync(HttpMethod.Get, $"/orders/{Uri.EscapeDataString(orderId)}/comments", authorizationHeaderValue, null, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        // The comments reply is returned unparsed as its raw JSON text.
        return new DsCoreRawJsonResult(body);
    }

    public async Task ChangeOrderStateAsync(
        string authorizationHeaderValue,
        string orderIdOrResourceName,
        string state,
        CancellationToken cancellationToken = default)
    {
        var orderId = ExtractResourceId(orderIdOrResourceName, "orders/");
        // This request is built by hand rather than through SendAsync because it carries a JSON
        // body.
        var uri = BuildUri($"/orders/{Uri.EscapeDataString(orderId)}:changeState", null);
        using var response = await SendWithNetworkRetryAsync(() =>
        {
            var retriedRequest = new HttpRequestMessage(HttpMethod.Post, uri);
            retriedRequest.Headers.TryAddWithoutValidation("Authorization", authorizationHeaderValue);
            retriedRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Serializes to a body of the form {"state": value}, with the state string passed
            // through unchanged.
            retriedRequest.Content = JsonContent.Create(new { state });
            return retriedRequest;
        }, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    public async Task<DsCoreBinaryDownload> ExportOrderPdfAsync(
        string authorizationHeaderValue,
        string orderIdOrResourceName,
        string fallbackFileName,
        CancellationToken cancellationToken = default)
    {
        var orderId = ExtractResourceId(orderIdOrResourceName, "orders/");
        // Asks for application/pdf. The reply bytes are read whole before the status check.
        using var response = await SendAsync(HttpMethod.Get, $"/orders/{Uri.EscapeDataString(orderId)}:exportPdf", authorizationHeaderValue, null, "application/pdf", cancellationToken);
        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // The bytes are decoded as UTF-8 only to give EnsureSuccess readable error text. On
        // success the decoded string is discarded.
        EnsureSuccess(response, Encoding.UTF8.GetString(content));
        return new DsCoreBinaryDownload(
            EnsureExtension(fallbackFileName, ".pdf"),
            response.Content.Headers.ContentType?.MediaType,
            ReadHeader(response, "X-Content-Id"),
            content);
    }

    public async Task<DsCoreListDocumentsResult> ListDocumentsAsync(
        string authorizationHeaderValue,
        int pageSize = 50,
        string? pageToken = null,
        string? filter = null,
        CancellationToken cancellationToken = default)
    {
        var query = new Dictionary<string, string?>
        {
            ["pageSize"] = Math.Clamp(pageSize, 1, 100).ToString(CultureInfo.InvariantCulture),
            ["pageToken"] = pageToken,
            ["filter"] = filter
        };

        using var response = await SendJsonAsync(HttpMethod.Get, "/documents", authorizationHeaderValue, query, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        var documents = ReadArray(document.RootElement, "documents")
            .Select(ParseDocumentSummary)
            .ToList();
        var nextPageToken = ReadString(document.RootElement, "nextPageToken");
        return new DsCoreListDocumentsResult(documents, nextPageToken, body);
    }

    public async Task<DsCoreBinaryDownload> DownloadDocumentAsync(
        string authorizationHeaderValue,
        string documentIdOrResourceName,
        string fallbackFileName,
        CancellationToken cancellationToken = default)
    {
        var documentId = ExtractResourceId(documentIdOrResourceName, "documents/");
        // No Accept header is sent, so the extension is inferred afterwards from the reply's media
        // type or content.
        using var response = await SendAsync(HttpMethod.Get, $"/documents/{Uri.EscapeDataString(documentId)}/content", authorizationHeaderValue, null, null, cancellationToken);
        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        EnsureSuccess(response, Encoding.UTF8.GetString(content));
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        // For example, a text/plain reply gives ".txt", and an unlabelled reply starting with
        // "%PDF" gives ".pdf".
        var extension = GuessDocumentExtension(mediaType, content);
        return new DsCoreBinaryDownload(
            EnsureExtension(fallbackFileName, extension),
            mediaType,
            ReadHeader(response, "X-Content-Id"),
            content);
    }

    public async Task<DsCoreListDigitalImpressionsResult> ListDigitalImpressionsAsync(
        string authorizationHeaderValue,
        int pageSize = 50,
        string? pageToken = null,
        string? filter = null,
        CancellationToken cancellationToken = default)
    {
        var query = new Dictionary<string, string?>
        {
            ["pageSize"] = Math.Clamp(pageSize, 1, 100).ToString(CultureInfo.InvariantCulture),
            ["pageToken"] = pageToken,
            ["filter"] = filter
        };

        using var response = await SendJsonAsync(HttpMethod.Get, "/digitalImpressions", authorizationHeaderValue, query, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        var digitalImpressions = ReadArray(document.RootElement, "digitalImpressions")
            .Select(ParseDigitalImpressionSummary)
            .ToList();
        var nextPageToken = ReadString(document.RootElement, "nextPageToken");
        return new DsCoreListDigitalImpressionsResult(digitalImpressions, nextPageToken, body);
    }

    public async Task<DsCoreDigitalImpressionSummary> GetDigitalImpressionAsync(
        string authorizationHeaderValue,
        string digitalImpressionIdOrResourceName,
        CancellationToken cancellationToken = default)
    {
        var digitalImpressionId = ExtractResourceId(digitalImpressionIdOrResourceName, "digitalImpressions/");
        using var response = await SendJsonAsync(HttpMethod.Get, $"/digitalImpressions/{Uri.EscapeDataString(digitalImpressionId)}", authorizationHeaderValue, null, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        return ParseDigitalImpressionSummary(document.RootElement);
    }

    public async Task<DsCoreBinaryDownload> DownloadDigitalImpressionAsync(
        string authorizationHeaderValue,
        string digitalImpressionIdOrResourceName,
        DownloadFormat format,
        string fallbackFileName,
        bool includeMarginLines = false,
        string? orderIdOrResourceName = null,
        CancellationToken cancellationToken = default)
    {
        var digitalImpressionId = ExtractResourceId(digitalImpressionIdOrResourceName, "digitalImpressions/");
        // includeMarginLines false maps to null, so the parameter is omitted rather than sent as
        // "false". orderId is sent only when given, reduced to a bare id like the impression id.
        var query = new Dictionary<string, string?>
        {
            ["fileType"] = ToDsCoreFileType(format),
            ["includeMarginLines"] = includeMarginLines ? "true" : null,
            ["orderId"] = orderIdOrResourceName is null ? null : ExtractResourceId(orderIdOrResourceName, "orders/")
        };

        using var response = await SendAsync(HttpMethod.Get, $"/digitalImpressions/{Uri.EscapeDataString(digitalImpressionId)}/content", authorizationHeaderValue, query, "application/octet-stream", cancellationToken);
        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        EnsureSuccess(response, Encoding.UTF8.GetString(content));
        return new DsCoreBinaryDownload(
            EnsureExtension(fallbackFileName, ".zip"),
            response.Content.Headers.ContentType?.MediaType,
            ReadHeader(response, "X-Content-Id"),
            content);
    }

    /// <summary>
    /// Same as SendAsync with an Accept header of application/json.
    /// </summary>
    private Task<HttpResponseMessage> SendJsonAsync(
        HttpMethod method,
        string relativePath,
        string authorizationHeaderValue,
        IReadOnlyDictionary<string, string?>? query,
        CancellationToken cancellationToken)
    {
        return SendAsync(method, relativePath, authorizationHeaderValue, query, "application/json", cancellationToken);
    }

    private Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string relativePath,
        string authorizationHeaderValue,
        IReadOnlyDictionary<string, string?>? query,
        string? accept,
        CancellationToken cancellationToken)
    {
        // The URI is built once and reused by every retry attempt. Only the message object is
        // recreated.
        var uri = BuildUri(relativePath, query);
        return SendWithNetworkRetryAsync(() =>
        {
            var request = new HttpRequestMessage(method, uri);
            // TryAddWithoutValidation passes the value through unchecked, so it must already be a
            // complete header value, scheme included.
            request.Headers.TryAddWithoutValidation("Authorization", authorizationHeaderValue);
            // A null or blank accept value means no Accept header at all, which
            // DownloadDocumentAsync relies on.
            if (!string.IsNullOrWhiteSpace(accept))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
            }

            return request;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the first response that arrives, whatever its status code. Only thrown network
    /// faults are retried, and HTTP error statuses go back to the caller for EnsureSuccess.
    /// ResponseHeadersRead returns once headers arrive, so the caller reads and disposes the
    /// response.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithNetworkRetryAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken)
    {
        var attempt = 0;
        // attempt runs 0..3. Every pass either returns, rethrows, throws the wrapped exception, or
        // waits and increments.
        while (attempt <= NetworkRetryDelays.Length)
        {
            try
            {
                // The request is disposed after each attempt; the returned response does not
                // depend on it being kept.
                using var request = requestFactory();
                return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }
            catch (Exception ex) when (IsTemporaryNetworkFailure(ex, cancellationToken) && attempt < NetworkRetryDelays.Length)
            {
                await Task.Delay(NetworkRetryDelays[attempt], cancellationToken);
            }
            catch (Exception ex) when (IsTemporaryNetworkFailure(ex, cancellationToken))
            {
                throw new HttpRequestException("DS Core est temporairement injoignable. TalneRo réessaiera automatiquement au prochain cycle.", ex);
            }

            attempt++;
        }

        throw new HttpRequestException("DS Core est temporairement injoignable. TalneRo réessaiera automatiquement au prochain cycle.");
    }

    /// <summary>
    /// Any exception not matched here, or any fault after cancellation, propagates from
    /// SendWithNetworkRetryAsync unchanged.
    /// </summary>
    private static bool IsTemporaryNetworkFailure(Exception exception, CancellationToken cancellationToken)
    {
        // A requested cancellation is never treated as a network fault, so the
        // OperationCanceledException escapes immediately instead of being retried.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // A TaskCanceledException with the caller's token not cancelled is how an HttpClient
        // timeout surfaces, so it counts as temporary.
        return exception is HttpRequestException or TaskCanceledException or TimeoutException;
    }

    private Uri BuildUri(string relativePath, IReadOnlyDictionary<string, string?>? query)
    {
        var uriBuilder = new StringBuilder(_options.NormalizedApiBaseUrl);
        // Adds a slash only when the relative path lacks one. The base URL is used exactly as
        // NormalizedApiBaseUrl returns it.
        if (!relativePath.StartsWith('/'))
        {
            uriBuilder.Append('/');
        }

        uriBuilder.Append(relativePath);
        if (query is not null)
        {
            var first = true;
            foreach (var item in query)
            {
                // Null, empty or whitespace values are skipped. With pageSize "100", a null
                // pageToken and filter "x", the suffix is "?pageSize=100&filter=x".
                if (string.IsNullOrWhiteSpace(item.Value))
                {
                    continue;
                }

                // The first kept pair gets '?' and later ones '&'. Skipped pairs do not consume
                // the '?'.
                uriBuilder.Append(first ? '?' : '&');
                // Keys and values are percent-escaped, so spaces or '&' inside a filter cannot
                // break the query string.
                uriBuilder.Append(Uri.EscapeDataString(item.Key));
                uriBuilder.Append('=');
                uriBuilder.Append(Uri.EscapeDataString(item.Value));
                first = false;
            }
        }

        return new Uri(uriBuilder.ToString(), UriKind.Absolute);
    }

    private static void EnsureSuccess(HttpResponseMessage response, string responseBody)
    {
        // Statuses in the 2xx range pass. Any other status throws, even when the body parsed fine.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        throw new DsCoreApiException(
            response.RequestMessage?.RequestUri ?? new Uri("about:blank"),
            response.StatusCode,
            response.ReasonPhrase ?? string.Empty,
            responseBody);
    }

    /// <summary>
    /// Maps one order JSON object to a summary, replacing every missing field with a fallback
    /// rather than failing.
    /// </summary>
    private static DsCoreOrderSummary ParseOrderSummary(JsonElement order)
    {
        var rawName = ReadString(order, "name") ?? string.Empty;
        var id = ExtractResourceId(rawName, "orders/");
        var readableId = ReadString(order, "readableId");
        var patient = ReadProperty(order, "patient");
        var user = ReadProperty(order, "user");
        var account = ReadProperty(order, "account");
        // updatedAt falls back to createTime when updateTime is absent or unparsable, and stays
        // null if both are.
        var updatedAt = ReadDateTimeOffset(order, "updateTime") ?? ReadDateTimeOffset(order, "createTime");
        // A missing or unparsable createTime becomes today's local date.
        var createdAt = ReadDateOnly(order, "createTime") ?? DateOnly.FromDateTime(DateTime.Today);

        return new DsCoreOrderSummary(
            Id: string.IsNullOrWhiteSpace(id) ? readableId ?? rawName : id,
            ResourceName: rawName,
            ReadableId: readableId,
            State: ReadString(order, "state"),
            DentistName: ReadUserName(user) ?? ReadAccountName(account) ?? "Dentiste DS Core",
            PatientName: ReadPatientName(patient) ?? "Patient DS Core",
            CreatedAt: createdAt,
            UpdatedAt: updatedAt,
            RawPayload: order.GetRawText());
    }

    private static DsCoreDocumentSummary ParseDocumentSummary(JsonElement document)
    {
        var rawName = ReadString(document, "name") ?? string.Empty;
        var id = ExtractResourceId(rawName, "documents/");
        var patient = ReadProperty(document, "patient");

        return new DsCoreDocumentSummary(
            Id: id,
            ResourceName: rawName,
            DisplayName: ReadString(document, "displayName") ?? id,
            FileType: ReadString(document, "fileType"),
            MimeType: ReadString(document, "mimeType"),
            ContentUri: ReadString(document, "contentUri"),
            PatientId: ReadString(patient, "id"),
            RawPayload: document.GetRawText());
    }

    private static DsCoreDigitalImpressionSummary ParseDigitalImpressionSummary(JsonElement digitalImpression)
    {
        var rawName = ReadString(digitalImpression, "name") ?? string.Empty;
        var id = ExtractResourceId(rawName, "digitalImpressions/");
        var patient = ReadProperty(digitalImpression, "patient");
        // Unknown file type names are dropped, and duplicates differing only in case, such as
        // "stl" and "STL", collapse to one entry.
        var supportedFormats = ReadArray(digitalImpression, "supportedFileTypes")
            .Select(ReadDownloadFormat)
            .Where(format => format.HasValue)
            .Cast<DownloadFormat>()
            .Distinct()
            .ToList();

        return new DsCoreDigitalImpressionSummary(
            Id: id,
            ResourceName: rawName,
            DisplayName: ReadString(digitalImpression, "displayName") ?? id,
            SupportedFormats: supportedFormats,
            ContentUri: ReadString(digitalImpression, "contentUri"),
            PatientId: ReadString(patient, "id"),
            RawPayload: digitalImpression.GetRawText());
    }

    /// <summary>
    /// Returns null when the element is not an object or lacks the property. A present JSON null is
    /// returned as an element of kind Null.
    /// </summary>
    private static JsonElement? ReadProperty(JsonElement element, string propertyName)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Any shape other than an object holding an array yields an empty sequence, so callers never
    /// need a null check.
    /// </summary>
    private static IEnumerable<JsonElement> ReadArray(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // ToArray copies the elements so later enumeration does not depend on the array
        // enumerator.
        return value.EnumerateArray().ToArray();
    }

    private static string? ReadString(JsonElement? element, string propertyName)
    {
        if (element is null
            || element.Value.ValueKind != JsonValueKind.Object
            || !element.Value.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        // Numbers come back as their raw JSON text, so 12 gives "12" and 1.50 gives "1.50".
        // Booleans become "true" or "false". Objects, arrays and null give null.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    private static DateOnly? ReadDateOnly(JsonElement element, string propertyName)
    {
        var value = ReadDateTimeOffset(element, propertyName);
        // The UTC instant is converted to the machine's local time before taking the date. A
        // timestamp late in the UTC day can therefore land on the next day in zones east of UTC.
        return value is null ? null : DateOnly.FromDateTime(value.Value.LocalDateTime);
    }

    private static DateTimeOffset? ReadDateTimeOffset(JsonElement element, string propertyName)
    {
        // A null string makes TryParse return false, so missing properties give null.
        // AssumeUniversal treats timestamps without an offset as UTC.
        return DateTimeOffset.TryParse(
            ReadString(element, propertyName),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : null;
    }

    private static string? ReadPatientName(JsonElement? patient)
    {
        if (patient is null)
        {
            return null;
        }

        var first = ReadString(patient, "givenName");
        var last = ReadString(patient, "familyName");
        // When either name part is present, the parts are joined and trimmed. Only a family name
        // gives that name alone, with no leading space.
        if (!string.IsNullOrWhiteSpace(first) || !string.IsNullOrWhiteSpace(last))
        {
            return $"{first} {last}".Trim();
        }

        // Without name parts, the fallbacks are displayName, then cardId, then id.
        return ReadString(patient, "displayName")
            ?? ReadString(patient, "cardId")
            ?? ReadString(patient, "id");
    }

    private static string? ReadUserName(JsonElement? user)
    {
        if (user is null)
        {
            return null;
        }

        var title = ReadString(user, "title");
        var first = ReadString(user, "givenName");
        var last = ReadString(user, "familyName");
        // Missing parts become empty strings before the join, so an empty user object trims to ""
        // and falls through to the email.
        var fullName = $"{title} {first} {last}".Trim();
        return string.IsNullOrWhiteSpace(fullName) ? ReadString(user, "email") : fullName;
    }

    private static string? ReadAccountName(JsonElement? account)
    {
        // Both reads tolerate a null account and return null, which lets the caller's fallback
        // chain continue.
        return ReadString(account, "displayName") ?? ReadString(account, "uri");
    }

    private static DownloadFormat? ReadDownloadFormat(JsonElement element)
    {
        // Non-string elements use their raw JSON text, so a number never matches and yields null.
        var value = element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        // Matching is case-insensitive: "ply" and "PLY" both give Ply.
        return value?.ToUpperInvariant() switch
        {
            "STL" => DownloadFormat.Stl,
            "PLY" => DownloadFormat.Ply,
            "EXOCAD" => DownloadFormat.Exocad,
            _ => null
        };
    }

    private static string ToDsCoreFileType(DownloadFormat format)
    {
        return format switch
        {
            DownloadFormat.Stl => "STL",
            DownloadFormat.Ply => "PLY",
            DownloadFormat.Exocad => "EXOCAD",
            _ => format.ToString().ToUpperInvariant()
        };
    }

    /// <summary>
    /// Public and static so callers can normalise ids the same way this client does. Blank input
    /// gives "".
    /// </summary>
    public static string ExtractResourceId(string resourceNameOrId, string resourcePrefix)
    {
        if (string.IsNullOrWhiteSpace(resourceNameOrId))
        {
            return string.Empty;
        }

        var trimmed = resourceNameOrId.Trim();
        // Uses the last case-insensitive occurrence of the prefix. "ORDERS/o9" gives "o9", and a
        // name ending in the prefix gives "".
        var prefixIndex = trimmed.LastIndexOf(resourcePrefix, StringComparison.OrdinalIgnoreCase);
        if (prefixIndex >= 0)
        {
            return trimmed[(prefixIndex + resourcePrefix.Length)..];
        }

        // Without the prefix, text after the last slash is kept: "x/y" gives "y", and "o9" is
        // returned trimmed.
        var slashIndex = trimmed.LastIndexOf('/');
        return slashIndex >= 0 ? trimmed[(slashIndex + 1)..] : trimmed;
    }

    private static string? ReadHeader(HttpResponseMessage response, string name)
    {
        // Reads only response headers, not content headers.
        return response.Headers.TryGetValues(name, out var values)
            ? values.FirstOrDefault()
            : null;
    }

    private static string EnsureExtension(string fileName, string extension)
    {
        // Any existing extension is kept, even an unrelated one: "scan.v2" stays as is, while
        // "scan" becomes "scan.zip".
        return Path.HasExtension(fileName) ? fileName : fileName + extension;
    }

    private static string GuessDocumentExtension(string? mediaType, byte[] content)
    {
        if (!string.IsNullOrWhiteSpace(mediaType))
        {
            // MediaType excludes parameters, so "text/plain; charset=utf-8" still matches ".txt".
            // Unlisted types fall back to inspecting the bytes.
            return mediaType.Trim().ToLowerInvariant() switch
            {
                "application/json" or "text/json" => ".json",
                "application/xml" or "text/xml" => ".xml",
                "text/plain" => ".txt",
                "text/html" => ".html",
                "application/pdf" => ".pdf",
                _ => GuessExtensionFromContent(content)
            };
        }

        return GuessExtensionFromContent(content);
    }

    private static string GuessExtensionFromContent(byte[] content)
    {
        // A reply starting with the bytes "%PDF" is taken as a PDF whatever its media type.
        if (content.Length >= 4 && content[0] == '%' && content[1] == 'P' && content[2] == 'D' && content[3] == 'F')
        {
            return ".pdf";
        }

        var text = Encoding.UTF8.GetString(content).TrimStart();
        // Leading whitespace is ignored, so text starting with "{" or "[" after blank lines still
        // counts as JSON.
        if (text.StartsWith("{", StringComparison.Ordinal) || text.StartsWith("[", StringComparison.Ordinal))
        {
            return ".json";
        }

        // Any text starting with '<', HTML included, is labelled ".xml".
        if (text.StartsWith("<", StringComparison.Ordinal))
        {
            return ".xml";
        }

        // Empty content and anything unrecognised default to ".txt".
        return ".txt";
    }
}
