using System.Net;
using TalneRo.Core.Settings;

namespace TalneRo.Infrastructure.Connectors.DsCore;

public sealed record DsCoreApiOptions(string ApiBaseUrl)
{
    /// <summary>
    /// The base URL without surrounding spaces or trailing slashes, ready for a path to be added.
    /// </summary>
    public string NormalizedApiBaseUrl => ApiBaseUrl.Trim().TrimEnd('/');
}

public sealed record DsCoreListOrdersRequest(int PageSize, string? PageToken, string? Filter, string? ReadMask);

/// <summary>
/// NextPageToken is null or blank on the last page.
/// </summary>
public sealed record DsCoreListOrdersResult(IReadOnlyList<DsCoreOrderSummary> Orders, string? NextPageToken, string RawJson);

/// <summary>
/// Id is the bare order id; ResourceName is the full "orders/…" name as the API gives it.
/// </summary>
public sealed record DsCoreOrderSummary(
    string Id,
    string ResourceName,
    string? ReadableId,
    string? State,
    string DentistName,
    string PatientName,
    DateOnly CreatedAt,
    DateTimeOffset? UpdatedAt,
    string RawPayload);

public sealed record DsCoreRawJsonResult(string RawJson);

/// <summary>
/// ContentId is the server's X-Content-Id header, when it sends one.
/// </summary>
public sealed record DsCoreBinaryDownload(string FileName, string? MediaType, string? ContentId, byte[] Content);

public sealed record DsCoreDocumentSummary(
    string Id,
    string ResourceName,
    string DisplayName,
    string? FileType,
    string? MimeType,
    string? ContentUri,
    string? PatientId,
    string RawPayload);

public sealed record DsCoreListDocumentsResult(IReadOnlyList<DsCoreDocumentSummary> Documents, string? NextPageToken, string RawJson);

/// <summary>
/// SupportedFormats holds only the file types this client knows.
/// </summary>
public sealed record DsCoreDigitalImpressionSummary(
    string Id,
    string ResourceName,
    string DisplayName,
    IReadOnlyList<DownloadFormat> SupportedFormats,
    string? ContentUri,
    string? PatientId,
    string RawPayload);

public sealed record DsCoreListDigitalImpressionsResult(
    IReadOnlyList<DsCoreDigitalImpressionSummary> DigitalImpressions,
    string? NextPageToken,
    string RawJson);

public sealed class DsCoreApiException : Exception
{
    public DsCoreApiException(
        Uri endpoint,
        HttpStatusCode statusCode,
        string reasonPhrase,
        string responseBody)
        : base($"DS Core API request failed: {(int)statusCode} {reasonPhrase}")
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
