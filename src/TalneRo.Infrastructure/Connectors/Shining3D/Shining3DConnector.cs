/*
 * Lists, downloads and accepts dental lab orders over the Shining 3D SDK API. Each public method
 * first awaits the authorization delegate for a context that supplies the base URL, app id,
 * connection token and lab org code. It then sends its requests through SendAsync, which builds
 * the URL and headers. Calls that expect the JSON envelope go through SendForResultAsync, which
 * checks the HTTP status and the "status" field and hands back a parsed document. File downloads
 * use SendAsync directly because their bodies are raw bytes. The Read helpers turn missing or
 * wrongly typed JSON properties into null instead of throwing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Settings;

namespace TalneRo.Infrastructure.Connectors.Shining3D;

/// <summary>
/// Talks to the Shining 3D SDK API directly. Every request carries X-Auth-AppID and the SDK
/// connection token in X-Auth-Token; answers are {"status":"success","result":...}. A non-2xx
/// answer raises Shining3DApiException, a refused one InvalidOperationException.
/// </summary>
public sealed class Shining3DConnector : ILabPlatformConnector
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Awaited once at the start of each public call, so every request in one operation shares the
    /// same context. Caching or renewing the token is left to the delegate.
    /// </summary>
    private readonly Func<CancellationToken, ValueTask<Shining3DAuthorizationContext>> _authorization;

    public Shining3DConnector(
        HttpClient httpClient,
        Func<CancellationToken, ValueTask<Shining3DAuthorizationContext>> authorization)
    {
        _httpClient = httpClient;
        _authorization = authorization;
    }

    public LabPlatform Platform => LabPlatform.Shining3D;

    /// <summary>
    /// Lists the lab's orders in the given states, updated at or after UpdatedAfter, page by page
    /// (pageNo from 1) until a page comes back shorter than PageSize.
    /// </summary>
    public async Task<IReadOnlyList<PlatformCaseSummary>> ListCasesAsync(PlatformCaseQuery query, CancellationToken cancellationToken = default)
    {
        var context = await _authorization(cancellationToken);
        // The clamp also keeps the loop finite. With a page size of 0, page.Count < 0 could never
        // be true.
        var pageSize = Math.Max(1, query.PageSize);
        var cases = new List<PlatformCaseSummary>();
        // No page limit exists, and the loop ends only on a short page. With 40 matching orders
        // and a page size of 20, pages 1 and 2 are full, so a third request is sent and its empty
        // page ends the loop.
        for (var pageNo = 1; ; pageNo++)
        {
            // Null or blank values are dropped by SendAsync. When no states or UpdatedAfter are
            // given, those parameters are left out of the URL entirely.
            var parameters = new Dictionary<string, string?>
            {
                ["orgCode"] = context.LabOrgCode,
                ["status"] = query.States is { Count: > 0 } states ? string.Join(',', states) : null,
                ["updatedAfter"] = query.UpdatedAfter?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                ["pageNo"] = pageNo.ToString(CultureInfo.InvariantCulture),
                ["pageSize"] = pageSize.ToString(CultureInfo.InvariantCulture)
            };
            // Each page's document is disposed at the end of its iteration. This is fine because
            // ParseOrder copies what it needs into strings, keeping the whole order through
            // GetRawText.
            using var document = await SendForResultAsync(HttpMethod.Get, context, "/sdk/dental/orders", parameters, cancellationToken);
            // GetProperty throws KeyNotFoundException when "result" is missing, and EnumerateArray
            // throws InvalidOperationException when it is not an array.
            var page = document.RootElement.GetProperty("result").EnumerateArray().Select(ParseOrder).ToList();
            cases.AddRange(page);
            if (page.Count < pageSize)
            {
                return cases;
            }
        }
    }

    /// <summary>
    /// The case holds the order JSON as Source file "Shining3D-order-{id}.json", every order file
    /// whose format is enabled (.stl, .ply, .obj, .dentalProject/.exocad, .xorder) under its own
    /// name, PDF files as the case sheet, and any other file as a document.
    /// </summary>
    public async Task<DentalCase> DownloadCaseAsync(PlatformCaseDownloadRequest request, CancellationToken cancellationToken = default)
    {
        var context = await _authorization(cancellationToken);
        var order = request.Case;
        // An order with no id fails here, before any request is sent.
        var orderId = order.ExternalOrderId ?? throw new InvalidOperationException("Commande Shining 3D sans identifiant.");
        var formats = request.DownloadSettings.EnabledFormats();
        // The order JSON written to the case is the text kept from the list call. It is not
        // fetched again here.
        var files = new List<CaseFile>
        {
            new($"Shining3D-order-{orderId}.json", CaseFileKind.Source, order.RawJson)
        };

        var orderPath = "/sdk/dental/orders/" + Uri.EscapeDataString(orderId);
        using (var document = await SendForResultAsync(HttpMethod.Get, context, orderPath + "/files", null, cancellationToken))
        {
            foreach (var file in document.RootElement.GetProperty("result").EnumerateArray())
            {
                var fileName = ReadString(file, "fileName") ?? string.Empty;
                // Files whose format is not enabled are skipped before their bytes are requested,
                // so they cost no download.
                var kind = ClassifyFile(fileName, formats);
                if (kind is null)
                {
                    continue;
                }

                // A missing fileId becomes an empty path segment, so the request goes to
                // ".../files/" and the server decides the answer.
                using var response = await SendAsync(
                    HttpMethod.Get,
                    context,
                    orderPath + "/files/" + Uri.EscapeDataString(ReadString(file, "fileId") ?? string.Empty),
                    null,
                    cancellationToken);
                // The bytes are read before the status check so that a failure can carry the body,
                // decoded as UTF-8, in Shining3DApiException.
                var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                EnsureSuccess(response, Encoding.UTF8.GetString(content));
                files.Add(new CaseFile(fileName, kind.Value, content));
            }
        }

        // The raw order text is parsed again only to read expectedDeliveryTime. Invalid JSON here
        // throws JsonException after the files have already been downloaded.
        using var orderJson = JsonDocument.Parse(order.RawJson);
        // The case id is "SH-" plus the order id, so order 42 becomes "SH-42". DeliveryOn takes
        // the local calendar date of the delivery time, and it is null when that field is missing
        // or cannot be parsed.
        return new DentalCase(
            LabPlatform.Shining3D,
            "SH-" + orderId,
            order.VisiblePlatformCode,
            orderId,
            order.ExternalCaseId,
            order.DentistName ?? string.Empty,
            order.PatientName ?? string.Empty,
            order.ReceivedOn,
            files)
        {
            DeliveryOn = ReadDate(orderJson.RootElement, "expectedDeliveryTime") is { } delivery
                ? DateOnly.FromDateTime(delivery.LocalDateTime)
                : null
        };
    }

    /// <summary>
    /// Accepts the order on behalf of the lab.
    /// </summary>
    public async Task AcceptOrderAsync(PlatformCaseSummary order, CancellationToken cancellationToken = default)
    {
        var context = await _authorization(cancellationToken);
        var orderId = order.ExternalOrderId ?? throw new InvalidOperationException("Commande Shining 3D sans identifiant.");
        // The answer's "result" is never read. Only the HTTP status and the envelope's "status"
        // decide success, and a refusal surfaces as InvalidOperationException.
        using var document = await SendForResultAsync(
            HttpMethod.Post,
            context,
            "/sdk/dental/orders/" + Uri.EscapeDataString(orderId) + "/accept",
            null,
            cancellationToken);
    }

    /// <summary>
    /// Null means the file's format is not enabled. A PLY counts for either PLY format.
    /// </summary>
    private static CaseFileKind? ClassifyFile(string fileName, IReadOnlyList<DownloadFormat> formats)
    {
        // The extension is lowercased, so "Crown.STL" counts as ".stl". PDFs are always kept. Any
        // other extension, or none, becomes a Document whatever formats are enabled, so
        // "notes.txt" is kept. A ".ply" is kept when only ThreeShapePly is enabled.
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".stl" => formats.Contains(DownloadFormat.Stl) ? CaseFileKind.Scan : null,
            ".ply" => formats.Contains(DownloadFormat.Ply) || formats.Contains(DownloadFormat.ThreeShapePly) ? CaseFileKind.Scan : null,
            ".obj" => formats.Contains(DownloadFormat.Obj) ? CaseFileKind.Scan : null,
            ".dentalproject" or ".exocad" => formats.Contains(DownloadFormat.Exocad) ? CaseFileKind.Exocad : null,
            ".xorder" => formats.Contains(DownloadFormat.XOrder) ? CaseFileKind.ThreeShapeOrder : null,
            ".pdf" => CaseFileKind.Pdf,
            _ => CaseFileKind.Document
        };
    }

    /// <summary>
    /// A missing or unreadable createOn falls back to today's local date, so the received date is
    /// never empty. A missing status becomes an empty string.
    /// </summary>
    private static PlatformCaseSummary ParseOrder(JsonElement order)
    {
        var createdAt = ReadDate(order, "createOn");
        return new PlatformCaseSummary(
            LabPlatform.Shining3D,
            ReadString(order, "orderId"),
            ReadString(order, "caseId"),
            ReadString(order, "orderNo"),
            ReadNestedString(order, "doctor", "name"),
            ReadNestedString(order, "patient", "name"),
            createdAt is { } created ? DateOnly.FromDateTime(created.LocalDateTime) : DateOnly.FromDateTime(DateTime.Today),
            ReadString(order, "status") ?? string.Empty,
            ReadDate(order, "updateOn"),
            order.GetRawText());
    }

    private async Task<JsonDocument> SendForResultAsync(
        HttpMethod method,
        Shining3DAuthorizationContext context,
        string relativePath,
        IReadOnlyDictionary<string, string?>? query,
        CancellationToken cancellationToken)
    {
        // The caller owns the returned document and must dispose it, which every caller does with
        // using. A 2xx body that is not JSON makes JsonDocument.Parse throw JsonException.
        using var response = await SendAsync(method, context, relativePath, query, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        var document = JsonDocument.Parse(body);
        var status = ReadString(document.RootElement, "status");
        // "success" is matched in any letter case. A missing status appears as "unknown" in the
        // message, and the document is disposed before the throw because the caller never receives
        // it.
        if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
        {
            document.Dispose();
            throw new InvalidOperationException($"{relativePath} Shining 3D refuse : status={status ?? "unknown"} body={body}");
        }

        return document;
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        Shining3DAuthorizationContext context,
        string relativePath,
        IReadOnlyDictionary<string, string?>? query,
        CancellationToken cancellationToken)
    {
        var builder = new StringBuilder(context.ApiBaseUrl.Trim().TrimEnd('/')).Append(relativePath);
        var separator = '?';
        // A null query is treated as empty. Blank values are skipped, and the separator changes
        // from '?' to '&' after the first pair that is written, so the URL never starts its query
        // with '&'.
        foreach (var (key, value) in query ?? new Dictionary<string, string?>())
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                builder.Append(separator).Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value));
                separator = '&';
            }
        }

        // The request is disposed once it has been sent. The response is returned undisposed, and
        // both callers dispose it with using.
        using var request = new HttpRequestMessage(method, builder.ToString());
        request.Headers.TryAddWithoutValidation("X-Auth-AppID", context.Credentials.AppId);
        request.Headers.TryAddWithoutValidation("X-Auth-Token", context.ConnectionToken);
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    private static void EnsureSuccess(HttpResponseMessage response, string responseBody)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new Shining3DApiException(
                response.RequestMessage?.RequestUri ?? new Uri("about:blank"),
                response.StatusCode,
                response.ReasonPhrase ?? string.Empty,
                responseBody);
        }
    }

    /// <summary>
    /// A date string with no offset is read as local time. A missing property, a non-string
    /// non-number value or text that cannot be parsed gives null.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonElement element, string propertyName)
        => DateTimeOffset.TryParse(ReadString(element, propertyName), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value) ? value : null;

    /// <summary>
    /// Numbers come back as their raw JSON text, so "orderId": 123 reads as "123". A missing
    /// property, a non-object element, or a boolean, null, array or object value gives null.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                _ => null
            }
            : null;

    /// <summary>
    /// When the outer property is missing or is not an object, the ReadString call on it yields
    /// null, so "doctor": null gives a null name.
    /// </summary>
    private static string? ReadNestedString(JsonElement element, string objectPropertyName, string propertyName)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(objectPropertyName, out var nested)
            ? ReadString(nested, propertyName)
            : null;
}
