/*
 * Tests the Shining3D connector against a local cloud stub holding four orders with different
 * states and update times. Each connector's authorization delegate returns a fixed context holding
 * the connection token, the lab org code and the stub URL. ListAsync always uses a page size of 1
 * and a fixed lower update bound, so paging and the time filter are tested together. Accepting an
 * order changes its state in the stub, and later listings see that change; downloaded cases go to
 * a temp folder per instance that is deleted on dispose.
 */
using System.Text;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Folders;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Connectors.Shining3D;
using TalneRo.Infrastructure.Storage;
using TalneRo.Stubs;

namespace TalneRo.Tests.Infrastructure;

public sealed class Shining3DConnectorTests : IAsyncLifetime
{
    /// <summary>
    /// States treated as pending; "finished" is not among them.
    /// </summary>
    private static readonly string[] PendingStates = ["waitAccept", "waitDelivery", "received"];
    /// <summary>
    /// The stub accepts only this app id, token and lab code, and Connector passes the same values.
    /// </summary>
    private readonly Shining3DCloudStub _cloud = new("app-1", "sdk-token", "LAB7");
    private readonly HttpClient _http = new();
    /// <summary>
    /// CreateTempSubdirectory makes a unique folder when the instance is built, and DisposeAsync
    /// deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talnero-shining-").FullName;

    public async Task InitializeAsync()
    {
        await _cloud.StartAsync();
        // o-3 is finished and o-4 was last updated before the query's lower bound, so a pending
        // listing returns only o-1 and o-2.
        _cloud.AddOrder(Order("o-1", "waitAccept", "2024-05-03T08:00:00Z"));
        _cloud.AddOrder(Order("o-2", "waitDelivery", "2024-05-04T08:00:00Z"));
        _cloud.AddOrder(Order("o-3", "finished", "2024-05-04T09:00:00Z"));
        _cloud.AddOrder(Order("o-4", "waitAccept", "2024-04-01T08:00:00Z"));
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _cloud.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// The double-dollar raw string keeps single braces as literal JSON and interpolates only the
    /// doubled ones; the notes field is only checked through RawJson.
    /// </summary>
    private static string Order(string id, string status, string updateOn) => $$"""
        {"orderId":"{{id}}","orderNo":"N-{{id}}","caseId":"c-{{id}}","status":"{{status}}","createOn":"2024-05-02T10:00:00","updateOn":"{{updateOn}}",
         "expectedDeliveryTime":"2024-05-10T10:00:00","doctor":{"name":"Dr Martin"},"patient":{"name":"Dupont Jean"},"notes":"14 15"}
        """;

    /// <summary>
    /// Only the app id and key are set on the credentials, while the token and lab code travel in
    /// the context itself.
    /// </summary>
    private Shining3DConnector Connector(string token = "sdk-token") => new(
        _http,
        _ => ValueTask.FromResult(new Shining3DAuthorizationContext(
            new Shining3DCredentials(appId: "app-1", appKey: "key", username: string.Empty, password: string.Empty, agent: string.Empty, baseUrl: null),
            ConnectionToken: token,
            LabOrgCode: "LAB7",
            ApiBaseUrl: _cloud.BaseUrl + "/")));

    private Task<IReadOnlyList<PlatformCaseSummary>> ListAsync(Shining3DConnector connector, params string[] states)
        => connector.ListCasesAsync(new PlatformCaseQuery(new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero), states, PageSize: 1));

    [Fact]
    public async Task Orders_are_listed_by_state_and_update_time_across_pages()
    {
        var orders = await ListAsync(Connector(), PendingStates);

        Assert.Equal(["o-1", "o-2"], orders.Select(order => order.ExternalOrderId));
        var first = orders[0];
        Assert.Equal(("N-o-1", "c-o-1", "Dr Martin", "Dupont Jean", "waitAccept"), (first.VisiblePlatformCode, first.ExternalCaseId, first.DentistName, first.PatientName, first.Status));
        // ReceivedOn is expected to be the date part of createOn, not of updateOn.
        Assert.Equal(new DateOnly(2024, 5, 2), first.ReceivedOn);
        Assert.Contains("\"notes\":\"14 15\"", first.RawJson);
    }

    [Fact]
    public async Task A_downloaded_order_holds_its_json_enabled_scans_and_sheet_and_is_written_to_a_case_folder()
    {
        // o-1 gets two STL scans, a PLY and a sheet; with only the first download flag set, the
        // PLY is expected to be dropped.
        _cloud.AddFile("o-1", "upper.stl", Encoding.UTF8.GetBytes("solid upper"));
        _cloud.AddFile("o-1", "lower.stl", Encoding.UTF8.GetBytes("solid lower"));
        _cloud.AddFile("o-1", "upper.ply", Encoding.UTF8.GetBytes("ply"));
        _cloud.AddFile("o-1", "order-sheet.pdf", Encoding.UTF8.GetBytes("%PDF-1.4"));
        var connector = Connector();
        var order = (await ListAsync(connector, "waitAccept")).Single();

        var dentalCase = await connector.DownloadCaseAsync(new PlatformCaseDownloadRequest(
            order,
            new PlatformDownloadSettings(LabPlatform.Shining3D, true, false, false, false, false, false)));
        var result = await new CaseFolderOrganizer(new FolderNameBuilder()).OrganizeAsync(_root, dentalCase);

        // LocalCaseCode is "SH-" followed by the order id, and DeliveryOn is the date of
        // expectedDeliveryTime.
        Assert.Equal((LabPlatform.Shining3D, "SH-o-1", new DateOnly(2024, 5, 10)), (dentalCase.Platform, dentalCase.LocalCaseCode, dentalCase.DeliveryOn));
        // The order's JSON comes first as a Source file named after the order id, followed by the
        // scans in the order they were added and then the sheet.
        Assert.Equal(
            [("Shining3D-order-o-1.json", CaseFileKind.Source), ("upper.stl", CaseFileKind.Scan), ("lower.stl", CaseFileKind.Scan), ("order-sheet.pdf", CaseFileKind.Pdf)],
            dentalCase.Files.Select(file => (file.FileName, file.Kind)));
        Assert.Equal("%PDF-1.4", File.ReadAllText(result.PdfPath!));
        Assert.Equal("solid lower", File.ReadAllText(Path.Combine(result.CaseFolderPath, "lower.stl")));
        Assert.Equal(order.RawJson, File.ReadAllText(Path.Combine(result.CaseFolderPath, "Shining3D-order-o-1.json")));
        // ScanFileCount counts the two STLs and SourceFileCount counts the single JSON file.
        Assert.Equal((2, 1), (result.ScanFileCount, result.SourceFileCount));
    }

    [Fact]
    public async Task An_accepted_order_moves_out_of_the_waiting_state()
    {
        var connector = Connector();
        var order = (await ListAsync(connector, "waitAccept")).Single();

        await connector.AcceptOrderAsync(order);

        // Accepting o-1 records it in the stub and moves it from waitAccept to waitDelivery, which
        // the two listings below confirm.
        Assert.Equal(["o-1"], _cloud.AcceptedOrderIds);
        Assert.Empty(await ListAsync(connector, "waitAccept"));
        Assert.Contains(await ListAsync(connector, "waitDelivery"), accepted => accepted.ExternalOrderId == "o-1");
    }

    [Fact]
    public async Task A_wrong_connection_token_raises_an_api_exception_with_status_401()
    {
        // A stale token must raise Shining3DApiException with status 401 and the stub's response
        // body.
        var exception = await Assert.ThrowsAsync<Shining3DApiException>(() => ListAsync(Connector("stale"), PendingStates));

        Assert.Equal(401, (int)exception.StatusCode);
        Assert.Contains("invalid token", exception.ResponseBody);
    }
}
