/*
 * Tests DsCoreApiClient against a DsCoreCloudStub that accepts a single Authorization header
 * value. The tests cover filtered and paged order listing, reading one order with its comments and
 * PDF sheet, and listing and downloading documents. They also cover digital impressions in a
 * chosen format, a state change that is read back, and a refused token. AddSampleData seeds the
 * server before it starts; it is internal and static so the same data can be used elsewhere. Each
 * test instance has its own server and HttpClient.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Connectors.DsCore;
using TalneRo.Stubs;

namespace TalneRo.Tests.Infrastructure;

public sealed class DsCoreApiClientTests : IAsyncLifetime
{
    private const string Authorization = "Bearer ds-token";
    /// <summary>
    /// The lower bound on update time used by the requested-order filter.
    /// </summary>
    private static readonly DateTimeOffset Since = new(2025, 3, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly DsCoreCloudStub _cloud = new(Authorization);
    private readonly HttpClient _http = new();
    private DsCoreApiClient _client = null!;

    public async Task InitializeAsync()
    {
        AddSampleData(_cloud);
        await _cloud.StartAsync();
        _client = new DsCoreApiClient(_http, new DsCoreApiOptions(_cloud.BaseUrl));
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _cloud.DisposeAsync();
    }

    /// <summary>
    /// Orders o1..o5 (o2 ACCEPTED, o5 updated before Since), patient P1 owns o1, document d1 and
    /// impression di1; impression di2 belongs to patient P2.
    /// </summary>
    internal static void AddSampleData(DsCoreCloudStub cloud)
    {
        // Orders 1 to 4 are updated on day n + 1 of the month Since falls in, so all are inside
        // the bound, while o5 is updated earlier and falls outside it. Every order gets a PDF
        // sheet and one comment.
        for (var n = 1; n <= 5; n++)
        {
            cloud.AddOrder(
                new JsonObject
                {
                    ["name"] = $"orders/o{n}",
                    ["readableId"] = $"R-{n}",
                    ["state"] = n == 2 ? "ACCEPTED" : "REQUESTED",
                    ["patient"] = new JsonObject { ["id"] = $"P{n}", ["givenName"] = "Jean", ["familyName"] = $"Dupont{n}" },
                    ["user"] = new JsonObject { ["title"] = "Dr", ["givenName"] = "Paul", ["familyName"] = "Martin" },
                    ["createTime"] = "2025-03-02T08:00:00Z",
                    ["updateTime"] = n == 5 ? "2025-02-20T08:00:00Z" : $"2025-03-0{n + 1}T08:00:00Z"
                },
                Encoding.ASCII.GetBytes($"%PDF-1.4 sheet o{n}"),
                new JsonObject { ["text"] = $"Teinte A{n}" });
        }

        // One PDF document, owned by patient P1.
        cloud.AddDocument(new JsonObject { ["name"] = "documents/d1", ["displayName"] = "prescription", ["patient"] = new JsonObject { ["id"] = "P1" } }, "application/pdf", Encoding.ASCII.GetBytes("%PDF-1.4 prescription"));
        // di1 offers three formats; di2 belongs to another patient and offers STL only.
        cloud.AddDigitalImpression(new JsonObject { ["name"] = "digitalImpressions/di1", ["displayName"] = "Maxillaire", ["patient"] = new JsonObject { ["id"] = "P1" } }, new Dictionary<string, byte[]>
        {
            ["STL"] = Encoding.ASCII.GetBytes("stl di1"),
            ["PLY"] = Encoding.ASCII.GetBytes("ply di1"),
            ["EXOCAD"] = Encoding.ASCII.GetBytes("exocad di1")
        });
        cloud.AddDigitalImpression(new JsonObject { ["name"] = "digitalImpressions/di2", ["patient"] = new JsonObject { ["id"] = "P2" } }, new Dictionary<string, byte[]> { ["STL"] = [1] });
    }

    /// <summary>
    /// The App's BuildDsCoreRequestedOrderFilter with an update bound.
    /// </summary>
    private static string RequestedFilter() =>
        $"state = \"REQUESTED\" AND update_time >= \"{Since.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)}\"";

    /// <summary>
    /// Pages hold two orders and request only the listed fields.
    /// </summary>
    private Task<DsCoreListOrdersResult> ListRequestedAsync(string? pageToken) =>
        _client.ListOrdersAsync(Authorization, new DsCoreListOrdersRequest(2, pageToken, RequestedFilter(), "name,readable_id,state,patient,user,account,create_time,update_time"));

    [Fact]
    public async Task Lists_requested_orders_over_two_pages()
    {
        var first = await ListRequestedAsync(null);
        var second = await ListRequestedAsync(first.NextPageToken);

        // Only o1, o3 and o4 match, because o2 is ACCEPTED and o5 was updated too early. They
        // arrive as a page of two and then one, after which there is no next token.
        Assert.Equal(["o1", "o3", "o4"], first.Orders.Concat(second.Orders).Select(order => order.Id));
        Assert.Null(second.NextPageToken);
        // The dentist name joins title, given and family names; the patient name puts the given
        // name first.
        Assert.Equal(("R-1", "Dr Paul Martin", "Jean Dupont1"), (first.Orders[0].ReadableId, first.Orders[0].DentistName, first.Orders[0].PatientName));
    }

    [Fact]
    public async Task Reads_one_order_its_comments_and_its_pdf_sheet()
    {
        // GetOrderAsync accepts the full resource name here and a bare id later, while the comment
        // and PDF calls take the bare id.
        var order = await _client.GetOrderAsync(Authorization, "orders/o3");
        var comments = await _client.ListOrderCommentsAsync(Authorization, "o3");
        var pdf = await _client.ExportOrderPdfAsync(Authorization, "o3", "sheet-o3");

        Assert.Equal(("o3", "REQUESTED", new DateTimeOffset(2025, 3, 4, 8, 0, 0, TimeSpan.Zero)), (order.Id, order.State, order.UpdatedAt));
        Assert.Contains("Teinte A3", comments.RawJson);
        // The PDF is named from the given base name plus ".pdf", and it receives a content id.
        Assert.Equal(("sheet-o3.pdf", "application/pdf", "%PDF-1.4 sheet o3"), (pdf.FileName, pdf.MediaType, Encoding.ASCII.GetString(pdf.Content)));
        Assert.NotNull(pdf.ContentId);
    }

    [Fact]
    public async Task Lists_a_patients_documents_and_downloads_their_content()
    {
        var documents = await _client.ListDocumentsAsync(Authorization, filter: "patient.id = \"P1\"");
        var document = Assert.Single(documents.Documents);
        var download = await _client.DownloadDocumentAsync(Authorization, document.ResourceName, document.DisplayName);

        Assert.Equal(("d1", "P1"), (document.Id, document.PatientId));
        Assert.Equal(("prescription.pdf", "%PDF-1.4 prescription"), (download.FileName, Encoding.ASCII.GetString(download.Content)));
        // A filter that matches no patient gives an empty list rather than an error.
        Assert.Empty((await _client.ListDocumentsAsync(Authorization, filter: "patient.id = \"P9\"")).Documents);
    }

    [Fact]
    public async Task Lists_digital_impressions_and_downloads_the_chosen_format()
    {
        var impressions = await _client.ListDigitalImpressionsAsync(Authorization, pageSize: 1);
        var impression = await _client.GetDigitalImpressionAsync(Authorization, "digitalImpressions/di1");
        // The order is passed as a resource name along with the impression id.
        var ply = await _client.DownloadDigitalImpressionAsync(Authorization, "di1", DownloadFormat.Ply, "di1-upper", orderIdOrResourceName: "orders/o1");

        // A page size of 1 returns only di1, with "1" as the token for the next page.
        Assert.Equal(("di1", "1"), (Assert.Single(impressions.DigitalImpressions).Id, impressions.NextPageToken));
        // The supported formats follow the stored format keys in order.
        Assert.Equal([DownloadFormat.Stl, DownloadFormat.Ply, DownloadFormat.Exocad], impression.SupportedFormats);
        // The chosen format's bytes arrive under the given base name with ".zip" appended.
        Assert.Equal(("di1-upper.zip", "ply di1"), (ply.FileName, Encoding.ASCII.GetString(ply.Content)));
    }

    [Fact]
    public async Task A_state_change_is_read_back()
    {
        await _client.ChangeOrderStateAsync(Authorization, "orders/o1", "ACCEPTED");

        // Read back by bare id; UpdatedAt must now be recent, and o1 must leave the requested
        // listing.
        var order = await _client.GetOrderAsync(Authorization, "o1");
        Assert.Equal("ACCEPTED", order.State);
        Assert.True(order.UpdatedAt > DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.DoesNotContain("o1", (await ListRequestedAsync(null)).Orders.Select(listed => listed.Id));
    }

    [Fact]
    public async Task A_refused_token_raises_401()
    {
        // The token is sent without its "Bearer " prefix, so the server refuses it with 401.
        var exception = await Assert.ThrowsAsync<DsCoreApiException>(() => _client.GetOrderAsync("ds-token", "o1"));

        Assert.Equal(HttpStatusCode.Unauthorized, exception.StatusCode);
    }
}
