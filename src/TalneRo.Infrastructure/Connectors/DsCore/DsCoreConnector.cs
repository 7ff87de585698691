using System.Globalization;
using System.Text.Json;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Settings;

namespace TalneRo.Infrastructure.Connectors.DsCore;

/// <summary>
/// Lists DS Core orders and downloads one order as a case: the digital impressions of the order's
/// patient in each enabled format they support, that patient's documents, and the order's PDF
/// sheet. Every call asks the callback for the Authorization value; a refused one surfaces as the
/// client's DsCoreApiException (401/403) unchanged.
/// </summary>
public sealed class DsCoreConnector : ILabPlatformConnector
{
    private readonly DsCoreApiClient _client;
    private readonly Func<CancellationToken, ValueTask<string>> _authorization;

    public DsCoreConnector(DsCoreApiClient client, Func<CancellationToken, ValueTask<string>> authorization)
    {
        _client = client;
        _authorization = authorization;
    }

    public LabPlatform Platform => LabPlatform.DsCore;

    /// <summary>
    /// Lists every page of the orders in each asked state (REQUESTED when none is given), updated
    /// at or after UpdatedAfter when it is set.
    /// </summary>
    public async Task<IReadOnlyList<PlatformCaseSummary>> ListCasesAsync(PlatformCaseQuery query, CancellationToken cancellationToken = default)
    {
        var authorization = await _authorization(cancellationToken);
        var cases = new List<PlatformCaseSummary>();
        foreach (var state in query.States is { Count: > 0 } states ? states : ["REQUESTED"])
        {
            var filter = query.UpdatedAfter is { } updatedAfter
                ? $"state = \"{state}\" AND update_time >= \"{updatedAfter.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)}\""
                : $"state = \"{state}\"";
            var orders = await ListAllAsync(async pageToken =>
            {
                var page = await _client.ListOrdersAsync(authorization, new DsCoreListOrdersRequest(query.PageSize, pageToken, filter, null), cancellationToken);
                return (page.Orders, page.NextPageToken);
            });
            cases.AddRange(orders.Select(order => new PlatformCaseSummary(
                LabPlatform.DsCore,
                order.Id,
                order.Id,
                order.ReadableId,
                order.DentistName,
                order.PatientName,
                order.CreatedAt,
                order.State ?? string.Empty,
                order.UpdatedAt,
                order.RawPayload)));
        }

        return cases;
    }

    /// <summary>
    /// The patient is the "patient.id" of the case's order JSON. Impressions are saved as Scan
    /// files (EXOCAD as Exocad), documents as Document files, and the sheet as "case-sheet.pdf".
    /// </summary>
    public async Task<DentalCase> DownloadCaseAsync(PlatformCaseDownloadRequest request, CancellationToken cancellationToken = default)
    {
        var authorization = await _authorization(cancellationToken);
        var summary = request.Case;
        var orderId = summary.ExternalOrderId ?? string.Empty;
        var patientFilter = $"patient.id = \"{ReadPatientId(summary.RawJson)}\"";
        var files = new List<CaseFile>();

        var impressions = await ListAllAsync(async pageToken =>
        {
            var page = await _client.ListDigitalImpressionsAsync(authorization, pageToken: pageToken, filter: patientFilter, cancellationToken: cancellationToken);
            return (page.DigitalImpressions, page.NextPageToken);
        });
        foreach (var impression in impressions)
        {
            foreach (var format in request.DownloadSettings.EnabledFormats().Where(impression.SupportedFormats.Contains))
            {
                var download = await _client.DownloadDigitalImpressionAsync(
                    authorization,
                    impression.Id,
                    format,
                    $"{impression.DisplayName} {format.ToString().ToUpperInvariant()}",
                    orderIdOrResourceName: orderId,
                    cancellationToken: cancellationToken);
                files.Add(new CaseFile(download.FileName, format == DownloadFormat.Exocad ? CaseFileKind.Exocad : CaseFileKind.Scan, download.Content));
            }
        }

        var documents = await ListAllAsync(async pageToken =>
        {
            var page = await _client.ListDocumentsAsync(authorization, pageToken: pageToken, filter: patientFilter, cancellationToken: cancellationToken);
            return (page.Documents, page.NextPageToken);
        });
        foreach (var document in documents)
        {
            var download = await _client.DownloadDocumentAsync(authorization, document.Id, document.DisplayName, cancellationToken);
            files.Add(new CaseFile(download.FileName, CaseFileKind.Document, download.Content));
        }

        var sheet = await _client.ExportOrderPdfAsync(authorization, orderId, "case-sheet", cancellationToken);
        files.Add(new CaseFile(sheet.FileName, CaseFileKind.Pdf, sheet.Content));

        return new DentalCase(
            LabPlatform.DsCore,
            "DS-" + orderId,
            summary.VisiblePlatformCode,
            orderId,
            null,
            summary.DentistName ?? "Dentiste DS Core",
            summary.PatientName ?? "Patient DS Core",
            summary.ReceivedOn,
            files);
    }

    /// <summary>
    /// Follows the page tokens until a page comes back without one.
    /// </summary>
    private static async Task<List<T>> ListAllAsync<T>(Func<string?, Task<(IReadOnlyList<T> Items, string? NextPageToken)>> listPage)
    {
        var items = new List<T>();
        string? pageToken = null;
        do
        {
            var page = await listPage(pageToken);
            items.AddRange(page.Items);
            pageToken = page.NextPageToken;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));

        return items;
    }

    /// <summary>
    /// Blank when the JSON carries no "patient.id" string.
    /// </summary>
    private static string ReadPatientId(string orderJson)
    {
        using var document = JsonDocument.Parse(orderJson);
        return document.RootElement.TryGetProperty("patient", out var patient)
            && patient.ValueKind == JsonValueKind.Object
            && patient.TryGetProperty("id", out var id)
            && id.ValueKind == JsonValueKind.String
            ? id.GetString() ?? string.Empty
            : string.Empty;
    }
}
