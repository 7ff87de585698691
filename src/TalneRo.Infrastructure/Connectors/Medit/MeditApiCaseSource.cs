using System.Globalization;
using System.Text.Json;
using TalneRo.Core.Connectors;

namespace TalneRo.Infrastructure.Connectors.Medit;

/// <summary>
/// Lists orders and reads case details and file bytes, asking for the authorization context on
/// each call. Every search page is reported through the events callback.
/// </summary>
public sealed class MeditApiCaseSource
{
    private readonly MeditApiClient _client;
    private readonly Func<CancellationToken, ValueTask<MeditApiAuthorizationContext>> _authorization;
    private readonly MeditApiOptions _options;
    private readonly Action<string> _events;

    public MeditApiCaseSource(
        MeditApiClient client,
        Func<CancellationToken, ValueTask<MeditApiAuthorizationContext>> authorization,
        MeditApiOptions options,
        Action<string> events)
    {
        _client = client;
        _authorization = authorization;
        _options = options;
        _events = events;
    }

    /// <summary>
    /// GET /orders/search?status=&amp;page=&amp;size= from page 0 until a page shorter than the page
    /// size or one marked "last". The status is the query's States joined by commas, or the
    /// options' OrderStatus when the query names none. Items without an order number are dropped.
    /// </summary>
    public async Task<IReadOnlyList<MeditCaseSummary>> ListCasesAsync(PlatformCaseQuery query, CancellationToken cancellationToken = default)
    {
        MeditApiAuthorizationContext context = await _authorization(cancellationToken);
        string status = query.States is { Count: > 0 } states ? string.Join(",", states) : _options.OrderStatus;
        int pageSize = Math.Max(1, query.PageSize);
        List<MeditCaseSummary> summaries = new();
        for (int page = 0; ; page++)
        {
            using JsonDocument document = await _client.GetJsonAsync(
                $"/orders/search?status={Uri.EscapeDataString(status)}&page={page}&size={pageSize}",
                context.AuthorizationHeaderValue,
                context.ClientId,
                context.GroupUuid,
                cancellationToken);
            JsonElement root = document.RootElement;
            JsonElement[] items = root.TryGetProperty("content", out JsonElement content) && content.ValueKind == JsonValueKind.Array
                ? content.EnumerateArray().ToArray()
                : [];
            summaries.AddRange(items.Select(ReadOrder).OfType<MeditCaseSummary>());
            _events($"medit-orders-search-page:{page}:count:{items.Length}");
            if (items.Length < pageSize || root.TryGetProperty("last", out JsonElement last) && last.ValueKind == JsonValueKind.True)
            {
                return summaries;
            }
        }
    }

    /// <summary>
    /// GET /cases/{caseUuid}. The caller disposes the document.
    /// </summary>
    public async Task<JsonDocument> GetCaseAsync(string caseUuid, CancellationToken cancellationToken = default)
    {
        MeditApiAuthorizationContext context = await _authorization(cancellationToken);
        return await _client.GetJsonAsync($"/cases/{Uri.EscapeDataString(caseUuid)}", context.AuthorizationHeaderValue, context.ClientId, context.GroupUuid, cancellationToken);
    }

    /// <summary>
    /// GET /files/{fileUuid}: the file's bytes.
    /// </summary>
    public async Task<byte[]> DownloadFileAsync(string fileUuid, CancellationToken cancellationToken = default)
    {
        MeditApiAuthorizationContext context = await _authorization(cancellationToken);
        return await _client.GetBytesAsync($"/files/{Uri.EscapeDataString(fileUuid)}", context.AuthorizationHeaderValue, context.ClientId, context.GroupUuid, cancellationToken);
    }

    /// <summary>
    /// The order number is both the order id and the visible code. The case name, when present,
    /// takes priority over the patient's name; a missing creation date gives today's date.
    /// </summary>
    private static MeditCaseSummary? ReadOrder(JsonElement item)
    {
        string? orderNumber = MeditApiClient.ReadString(item, "orderNumber");
        if (string.IsNullOrWhiteSpace(orderNumber))
        {
            return null;
        }

        JsonElement medCase = MeditApiClient.ReadObject(item, "case");
        JsonElement patient = MeditApiClient.ReadObject(medCase, "patient");
        JsonElement clinic = MeditApiClient.ReadObject(item, "clinic");
        DateTimeOffset? createdAt = ReadDateTimeOffset(item, "dateCreated");
        return new MeditCaseSummary(
            orderNumber,
            MeditApiClient.ReadString(medCase, "uuid"),
            orderNumber,
            MeditApiClient.ReadString(clinic, "name") ?? "Clinique Medit",
            MeditApiClient.ReadString(medCase, "name") ?? MeditApiClient.ReadString(patient, "name") ?? "Patient Medit",
            createdAt is null ? DateOnly.FromDateTime(DateTime.Today) : DateOnly.FromDateTime(createdAt.Value.UtcDateTime),
            MeditApiClient.ReadString(item, "status"),
            ReadDateTimeOffset(item, "dateUpdated"),
            item.GetRawText());
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC; a missing or unparseable one gives null.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(JsonElement element, string propertyName)
    {
        return DateTimeOffset.TryParse(MeditApiClient.ReadString(element, propertyName), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
            ? value
            : null;
    }
}
