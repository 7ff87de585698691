/*
 * Wraps an OData-style REST API for dental cases, case notes, the signed-in user account, case
 * file downloads and case status updates. Each public method builds a URI with BuildUri, attaches
 * credentials and an Accept header with AddHeaders, and sends the request through the shared
 * HttpClient. It reads the whole body, throws DexisApiException on any non-success status, and
 * parses the JSON with the tolerant Read* helpers. Those helpers return null instead of throwing
 * when a property is missing or has the wrong kind. Parsed records also keep the raw JSON text, so
 * they stay usable after the JsonDocument is disposed.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using TalneRo.Core.Settings;

namespace TalneRo.Infrastructure.Connectors.Dexis;

/// <summary>
/// Holds no per-request state beyond the injected HttpClient and options, so credentials travel
/// with each call in a DexisAuthorizationContext rather than being stored on the client.
/// </summary>
public sealed class DexisApiClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here; every request, including the status update,
    /// goes through it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Only NormalizedApiBaseUrl is read, as the prefix for every request URI.
    /// </summary>
    private readonly DexisApiOptions _options;

    public DexisApiClient(HttpClient httpClient, DexisApiOptions? options = null)
    {
        _httpClient = httpClient;
        // When no options are passed, a fixed default base address is used.
        _options = options ?? new DexisApiOptions("https://openapi.cloud.dexis.com");
    }

    public async Task<DexisListCasesResult> ListDentalCasesAsync(
        DexisAuthorizationContext authorization,
        DexisListCasesRequest request,
        CancellationToken cancellationToken = default)
    {
        // Null or blank entries are dropped by BuildUri, so $count disappears when IncludeCount is
        // false and $filter disappears when Filter is empty. PageSize is clamped to 1..100 (0
        // becomes 1, 250 becomes 100) and a negative Skip becomes 0.
        Dictionary<string, string?> query = new()
        {
            ["$expand"] = string.IsNullOrWhiteSpace(request.Expand)
                ? "dentist,laboratory,submission"
                : request.Expand,
            ["$count"] = request.IncludeCount ? "true" : null,
            ["$top"] = Math.Clamp(request.PageSize, 1, 100).ToString(CultureInfo.InvariantCulture),
            ["$skip"] = Math.Max(0, request.Skip).ToString(CultureInfo.InvariantCulture),
            ["$filter"] = request.Filter
        };

        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Get,
            "/api/v1/DentalCases",
            authorization,
            query,
            "application/json",
            cancellationToken);

        // The body is read before the status check so that an error body can be carried in the
        // exception.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);

        using JsonDocument document = JsonDocument.Parse(body);
        // The root may be a bare array or an object with a "value" array; ReadODataItems accepts
        // either.
        JsonElement root = document.RootElement;
        // ToList runs inside the using scope, while the JsonDocument is still alive, which the
        // JsonElements require.
        IReadOnlyList<DexisCaseSummary> cases = ReadODataItems(root)
            .Select(ParseCaseSummary)
            .ToList();

        // The count is null unless the server returned @odata.count, which normally needs
        // $count=true. The raw body is passed along unchanged.
        return new DexisListCasesResult(cases, ReadInt(root, "@odata.count"), body);
    }

    public async Task<int> CountDentalCasesAsync(
        DexisAuthorizationContext authorization,
        string? filter = null,
        CancellationToken cancellationToken = default)
    {
        // Only the filter is sent; a null filter yields a URI with no query string.
        Dictionary<string, string?> query = new()
        {
            ["$filter"] = filter
        };
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Get,
            "/api/v1/DentalCases/$count",
            authorization,
            query,
            "text/plain",
            cancellationToken);

        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);

        // A body that is not a plain integer, such as an empty string, gives 0 instead of an
        // exception.
        return int.TryParse(body.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
            ? count
            : 0;
    }

    /// <summary>
    /// Any non-success status, including not found, throws from EnsureSuccess, and ParseCaseSummary
    /// always builds an object.
    /// </summary>
    public async Task<DexisCaseSummary?> GetDentalCaseAsync(
        DexisAuthorizationContext authorization,
        int casePk,
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Get,
            $"/api/v1/DentalCases/{casePk}",
            authorization,
            query: null,
            accept: "application/json",
            cancellationToken);

        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);

        using JsonDocument document = JsonDocument.Parse(body);
        // A missing or non-integer casePk in the body becomes 0 in the result.
        return ParseCaseSummary(document.RootElement);
    }

    public async Task<IReadOnlyList<DexisCaseNote>> ListNotesAsync(
        DexisAuthorizationContext authorization,
        int casePk,
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Get,
            $"/api/v1/DentalCases/{casePk}/Notes",
            authorization,
            query: null,
            accept: "application/json",
            cancellationToken);

        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);

        using JsonDocument document = JsonDocument.Parse(body);
        // A response with no recognisable item array yields an empty list.
        return ReadODataItems(document.RootElement)
            .Select(ParseCaseNote)
            .ToList();
    }

    public async Task<DexisUserAccount> GetAccountAsync(
        DexisAuthorizationContext authorization,
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Get,
            "/api/v1/Users/Account",
            authorization,
            query: null,
            accept: "application/json",
            cancellationToken);

        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);

        using JsonDocument document = JsonDocument.Parse(body);
        JsonElement root = document.RootElement;
        // UserPk stays null when the property is absent or not an integer, unlike casePk in case
        // summaries.
        return new DexisUserAccount(
            ReadInt(root, "userPk"),
            ReadString(root, "email"),
            ReadString(root, "lastName"),
            ReadString(root, "firstName"),
            root.GetRawText());
    }

    public async Task<DexisBinaryDownload> DownloadDentalCaseAsync(
        DexisAuthorizationContext authorization,
        int casePk,
        DownloadFormat format,
        string fallbackFileName,
        CancellationToken cancellationToken = default)
    {
        // The format is sent as the API's uppercase token; see ToDexisFormat.
        Dictionary<string, string?> query = new()
        {
            ["format"] = ToDexisFormat(format)
        };

        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Get,
            $"/api/v1/DentalCases/{casePk}/Download",
            authorization,
            query,
            "application/octet-stream",
            cancellationToken);

        // The content is read as bytes, and only the status check decodes it as text for the
        // exception.
        byte[] content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        EnsureSuccess(response, TryReadUtf8(content));

        // A server-supplied name wins. Otherwise the fallback gets the format's extension only if
        // it has none: "case-12" with Stl becomes "case-12.stl", while "case.zip" is kept as is.
        string? fileName = ReadDownloadFileName(response) ?? EnsureExtension(fallbackFileName, FormatExtension(format));
        return new DexisBinaryDownload(
            fileName,
            response.Content.Headers.ContentType?.MediaType,
            format,
            content);
    }

    /// <summary>
    /// Builds its own request instead of calling SendAsync because it needs a JSON body. It reads
    /// the whole response, which is used only for the status check.
    /// </summary>
    public async Task UpdateDentalCaseStatusAsync(
        DexisAuthorizationContext authorization,
        int casePk,
        string status,
        string? description = null,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Put, BuildUri(
            $"/api/v1/DentalCases/{casePk}/UpdateStatus",
            query: null));

        AddHeaders(request, authorization, accept: "application/json");
        // The anonymous object serialises as statusId and statusDescription; a null description is
        // serialised as well.
        request.Content = JsonContent.Create(new
        {
            statusId = status,
            statusDescription = description
        });

        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    /// <summary>
    /// Returns once headers arrive (ResponseHeadersRead); the caller owns the response and must
    /// dispose it after reading the content.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string relativePath,
        DexisAuthorizationContext authorization,
        IReadOnlyDictionary<string, string?>? query,
        string accept,
        CancellationToken cancellationToken)
    {
        Uri uri = BuildUri(relativePath, query);
        using HttpRequestMessage request = new(method, uri);
        AddHeaders(request, authorization, accept);

        return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private void AddHeaders(HttpRequestMessage request, DexisAuthorizationContext authorization, string accept)
    {
        // TryAddWithoutValidation stores the values as given, so tokens in unusual formats are not
        // rejected by header parsing.
        request.Headers.TryAddWithoutValidation("Authorization", BuildBearerAuthorization(authorization.AuthorizationHeaderValue));
        // The API key is trimmed, so surrounding whitespace from configuration is not sent.
        request.Headers.TryAddWithoutValidation("x-api-key", authorization.ApiKey.Trim());
        if (!string.IsNullOrWhiteSpace(accept))
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
        }
    }

    /// <summary>
    /// Adds the scheme only when it is missing, compared case-insensitively: "abc" becomes "Bearer
    /// abc", while "bearer abc" is returned unchanged.
    /// </summary>
    public static string BuildBearerAuthorization(string accessToken)
    {
        return accessToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? accessToken
            : "Bearer " + accessToken;
    }

    /// <summary>
    /// Concatenates the base URL and the path, inserting a slash only when the path lacks one. It
    /// appends the non-blank query pairs, escaping keys and values.
    /// </summary>
    private Uri BuildUri(string relativePath, IReadOnlyDictionary<string, string?>? query)
    {
        StringBuilder builder = new(_options.NormalizedApiBaseUrl);
        if (!relativePath.StartsWith('/'))
        {
            builder.Append('/');
        }

        builder.Append(relativePath);

        if (query is not null)
        {
            // The first kept pair is preceded by '?' and later ones by '&'. For example, {$top:
            // "50", $count: null, $skip: "0"} yields two pairs.
            bool hasQuery = false;
            foreach ((string key, string? value) in query)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                builder.Append(hasQuery ? '&' : '?');
                builder.Append(Uri.EscapeDataString(key));
                builder.Append('=');
                builder.Append(Uri.EscapeDataString(value));
                hasQuery = true;
            }
        }

        // Requires an absolute result, so a relative or malformed base URL makes the Uri
        // constructor throw.
        return new Uri(builder.ToString(), UriKind.Absolute);
    }

    private static void EnsureSuccess(HttpResponseMessage response, string responseBody)
    {
        if (!response.IsSuccessStatusCode)
        {
            // Falls back to about:blank when the response carries no request message, so Endpoint
            // is never null.
            throw new DexisApiException(
                response.RequestMessage?.RequestUri ?? new Uri("about:blank"),
                response.StatusCode,
                response.ReasonPhrase ?? string.Empty,
                responseBody);
        }
    }

    private static DexisCaseSummary ParseCaseSummary(JsonElement item)
    {
        // Nested objects are parsed only when present as JSON objects; a null or absent value
        // leaves the matching field null.
        JsonElement? dentist = ReadObject(item, "dentist");
        JsonElement? laboratory = ReadObject(item, "laboratory");
        JsonElement? submission = ReadObject(item, "submission");
        JsonElement? patientInfo = ReadObject(item, "patientInfo");

        return new DexisCaseSummary(
            ReadInt(item, "casePk") ?? 0,
            ReadString(item, "caseId"),
            ReadString(item, "caseUid"),
            ReadString(item, "status"),
            ReadDateTimeOffset(item, "statusDate"),
            ReadString(item, "caseType"),
            ReadString(item, "caseSubtype"),
            ReadString(item, "caseDate"),
            ReadString(item, "caseTime"),
            ReadDateTimeOffset(item, "acqDate"),
            ReadDateTimeOffset(item, "cdate"),
            ReadString(item, "modelName"),
            ReadString(item, "deviceSn"),
            ReadString(item, "scanMode"),
            ReadString(item, "scanObject"),
            dentist is null ? null : ParseUser(dentist.Value),
            laboratory is null ? null : ParseLaboratory(laboratory.Value),
            submission is null ? null : ParseSubmission(submission.Value),
            patientInfo is null ? null : ParsePatientInfo(patientInfo.Value),
            item.GetRawText());
    }

    private static DexisCaseNote ParseCaseNote(JsonElement item)
    {
        JsonElement? author = ReadObject(item, "author");
        return new DexisCaseNote(
            ReadInt(item, "notePk"),
            ReadDateTimeOffset(item, "cdate"),
            ReadString(item, "text"),
            author is null ? null : ParseUser(author.Value),
            item.GetRawText());
    }

    private static DexisUserSummary ParseUser(JsonElement item)
    {
        return new DexisUserSummary(
            ReadInt(item, "userPk"),
            ReadString(item, "email"),
            ReadString(item, "lastName"),
            ReadString(item, "firstName"));
    }

    private static DexisLaboratorySummary ParseLaboratory(JsonElement item)
    {
        return new DexisLaboratorySummary(
            ReadInt(item, "laboratoryId"),
            ReadString(item, "laboratoryName"),
            ReadString(item, "email"));
    }

    private static DexisSubmissionSummary ParseSubmission(JsonElement item)
    {
        return new DexisSubmissionSummary(
            ReadInt(item, "submPk"),
            ReadInt(item, "casePk"),
            ReadDateTimeOffset(item, "cdate"),
            ReadDateTimeOffset(item, "dueDate"),
            ReadString(item, "comment"),
            ReadString(item, "prescriptionForm"));
    }

    private static DexisPatientInfo ParsePatientInfo(JsonElement item)
    {
        return new DexisPatientInfo(
            ReadString(item, "id"),
            ReadString(item, "firstName"),
            ReadString(item, "lastName"),
            ReadString(item, "gender"),
            ReadString(item, "dateOfBirth"));
    }

    /// <summary>
    /// Copies the elements into an array, but they still refer to the JsonDocument and must be
    /// consumed before it is disposed.
    /// </summary>
    private static IEnumerable<JsonElement> ReadODataItems(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            return root.EnumerateArray().ToArray();
        }

        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("value", out JsonElement value) &&
               value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToArray()
            : Array.Empty<JsonElement>();
    }

    private static JsonElement? ReadObject(JsonElement item, string propertyName)
    {
        return item.ValueKind == JsonValueKind.Object &&
               item.TryGetProperty(propertyName, out JsonElement value) &&
               value.ValueKind == JsonValueKind.Object
            ? value
            : null;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, for example 12.50 as "12.50", and booleans as
    /// "true" or "false". Null, objects and arrays give null.
    /// </summary>
    private static string? ReadString(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    /// <summary>
    /// Accepts JSON numbers that fit in Int32 and strings holding an integer: 42 and "42" both give
    /// 42, while 3.5 or "x" give null.
    /// </summary>
    private static int? ReadInt(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int asInt))
        {
            return asInt;
        }

        return value.ValueKind == JsonValueKind.String &&
               int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Goes through ReadString, so a numeric value is parsed from its text. AssumeUniversal treats
    /// a timestamp without an offset as UTC, and unparsable or missing text gives null.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(JsonElement item, string propertyName)
    {
        string? text = ReadString(item, propertyName);
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
            ? value
            : null;
    }

    private static string? ReadDownloadFileName(HttpResponseMessage response)
    {
        // Prefers the RFC 5987 filename* parameter over plain filename and strips surrounding
        // quotes from either.
        ContentDispositionHeaderValue? disposition = response.Content.Headers.ContentDisposition;
        return disposition?.FileNameStar?.Trim('"') ?? disposition?.FileName?.Trim('"');
    }

    private static string ToDexisFormat(DownloadFormat format)
    {
        // Enum members without an explicit mapping fall back to their uppercased name.
        return format switch
        {
            DownloadFormat.Stl => "STL",
            DownloadFormat.Ply => "PLY",
            DownloadFormat.Exocad => "DENTALPROJECT",
            DownloadFormat.Obj => "OBJ",
            DownloadFormat.XOrder => "XORDER",
            _ => format.ToString().ToUpperInvariant()
        };
    }

    private static string FormatExtension(DownloadFormat format)
    {
        // Unmapped formats get ".bin" so that the fallback file name still has an extension.
        return format switch
        {
            DownloadFormat.Stl => ".stl",
            DownloadFormat.Ply => ".ply",
            DownloadFormat.Exocad => ".dentalproject",
            DownloadFormat.Obj => ".obj",
            DownloadFormat.XOrder => ".xorder",
            _ => ".bin"
        };
    }

    private static string EnsureExtension(string fileName, string extension)
    {
        return Path.HasExtension(fileName) ? fileName : fileName + extension;
    }

    /// <summary>
    /// Decodes an error body for the exception message and returns an empty string if decoding
    /// throws.
    /// </summary>
    private static string TryReadUtf8(byte[] content)
    {
        try
        {
            return Encoding.UTF8.GetString(content);
        }
        catch
        {
            return string.Empty;
        }
    }
}

/// <summary>
/// Carries the failed request URI, status code, reason phrase and raw body so that callers can
/// inspect API error details.
/// </summary>
public sealed class DexisApiException : Exception
{
    /// <summary>
    /// The message holds the numeric status and reason, for example "... failed: 404 Not Found",
    /// while the body is kept only in ResponseBody.
    /// </summary>
    public DexisApiException(
        Uri endpoint,
        HttpStatusCode statusCode,
        string reasonPhrase,
        string responseBody)
        : base($"IS Connect API request failed: {(int)statusCode} {reasonPhrase}")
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
