/*
 * Exercises the Medit API client, case source and connector against an in-process MeditStub. xUnit
 * builds a new instance per test, so each test gets its own stub and HttpClient, started in
 * InitializeAsync and disposed in DisposeAsync. Connect wires the client, source and authorization
 * context in one place so a test can swap in another token. Tests add cases and orders to the stub
 * before listing; each order points to a case id, and listings return one entry per order.
 */
using System.Net;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Folders;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Connectors.Medit;
using TalneRo.Infrastructure.Storage;
using TalneRo.Stubs;

namespace TalneRo.Tests.Infrastructure;

public sealed class MeditConnectorTests : IAsyncLifetime
{
    private readonly MeditStub _medit = new();
    private readonly HttpClient _http = new();

    public Task InitializeAsync() => _medit.StartAsync();

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _medit.DisposeAsync();
    }

    private (MeditApiClient Client, MeditApiCaseSource Source, MeditApiAuthorizationContext Context) Connect(string? token = null)
    {
        // The trailing slash makes relative request paths resolve under the stub's base URL
        // instead of replacing its last segment.
        var options = new MeditApiOptions(_medit.BaseUrl + "/", environmentName: "prod", dryRun: false, orderStatus: "PENDING", stlType: "stl", separateDownloadsBySource: true, language: "fr");
        var client = new MeditApiClient(_http, options);
        // A null token uses the stub's valid token, and any other string checks how an auth
        // failure surfaces.
        var context = MeditApiAuthorizationContext.FromAccessToken(token ?? _medit.AccessToken, "client-1", _medit.GroupUuid);
        // The context delegate ignores its argument and always returns the same context; the last
        // delegate discards what it is given.
        return (client, new MeditApiCaseSource(client, _ => ValueTask.FromResult(context), options, _ => { }), context);
    }

    /// <summary>
    /// Adds numbered case and order pairs: with count 3 it creates case-1 to case-3 and ORD-1 to
    /// ORD-3, each order pointing to the case with the same number.
    /// </summary>
    private void AddPendingOrders(int count)
    {
        for (var i = 1; i <= count; i++)
        {
            _medit.AddCase($"case-{i}", $"PATIENT {i}", $"Patient {i}");
            _medit.AddOrder($"ORD-{i}", $"case-{i}", $"Cabinet {i}");
        }
    }

    [Fact]
    public async Task Current_user_carries_the_lab_group()
    {
        var user = await Connect().Client.GetCurrentUserAsync(_medit.AccessToken, "client-1");

        Assert.Equal((_medit.GroupUuid, _medit.GroupName), (user.Group?.Uuid, user.Group?.Name));
    }

    [Fact]
    public async Task Pending_orders_are_listed_across_pages()
    {
        AddPendingOrders(3);
        // An ACCEPTED order on an existing case checks that the PENDING state filter leaves it
        // out.
        _medit.AddOrder("ORD-9", "case-1", "Cabinet 9", status: "ACCEPTED");

        // Three pending orders with a page size of 2 take two pages, and the expected list shows
        // the second page is fetched and order is kept.
        var cases = await Connect().Source.ListCasesAsync(new PlatformCaseQuery(States: ["PENDING"], PageSize: 2));

        Assert.Equal(["ORD-1", "ORD-2", "ORD-3"], cases.Select(item => item.ExternalOrderId));
        // The patient name comes from the case's second AddCase argument and the dentist from the
        // order's third AddOrder argument.
        Assert.Equal(("case-2", "Cabinet 2", "PATIENT 2", "PENDING"), (cases[1].ExternalCaseId, cases[1].DentistName, cases[1].PatientName, cases[1].Status));
    }

    [Fact]
    public async Task Order_case_is_downloaded_with_enabled_scans_and_pdf_and_written()
    {
        // Of the four files, only the STL and the PDF are expected back, so the PLY and TXT are
        // skipped under the single enabled flag.
        _medit.AddCase("case-7", "MARTIN Paul", "Martin Paul", ("upper.stl", [1, 2]), ("lower.ply", [3]), ("order.pdf", [37, 80, 68, 70]), ("notes.txt", [4]));
        _medit.AddOrder("ORD-7", "case-7", "Cabinet Sud");
        var connector = new MeditConnector(Connect().Source);
        var summary = (await connector.ListCasesAsync(new PlatformCaseQuery())).Single();
        // A GUID gives each run its own folder; the finally block removes it even when an assert
        // fails, and checks it exists first because a failed download never creates it.
        var root = Path.Combine(Path.GetTempPath(), "talnero-medit-" + Guid.NewGuid().ToString("N"));

        try
        {
            var dentalCase = await connector.DownloadCaseAsync(new PlatformCaseDownloadRequest(summary, new PlatformDownloadSettings(LabPlatform.Medit, true, false, false, false, false, false)));
            var folder = await new CaseFolderOrganizer(new FolderNameBuilder()).OrganizeAsync(root, dentalCase);

            Assert.Equal(("ORD-7", "case-7"), (dentalCase.ExternalOrderId, dentalCase.ExternalCaseId));
            Assert.Equal(["upper.stl", "order.pdf"], dentalCase.Files.Select(file => file.FileName));
            // The PDF written to disk must match the bytes stored in the stub, unchanged.
            Assert.Equal([37, 80, 68, 70], File.ReadAllBytes(folder.PdfPath!));
            Assert.Equal([1, 2], File.ReadAllBytes(Path.Combine(folder.CaseFolderPath, "upper.stl")));
        }
        finally
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
        }
    }

    [Fact]
    public async Task Accepted_order_leaves_the_pending_list()
    {
        AddPendingOrders(2);
        var (client, source, context) = Connect();

        // Acceptance goes straight through the client with the context's header and client id, and
        // the stub records the request's values as the next assertion shows.
        var result = await client.AcceptOrderWithTokenAsync(new MeditAcceptOrderRequest("ORD-1", context.GroupUuid, 0), context.AuthorizationHeaderValue, context.ClientId);

        Assert.True(result.Success);
        Assert.Equal([new MeditStubAcceptance("ORD-1", _medit.GroupUuid, 0)], _medit.Acceptances);
        // Once ORD-1 is accepted, the default listing returns only ORD-2.
        Assert.Equal(["ORD-2"], (await source.ListCasesAsync(new PlatformCaseQuery())).Select(item => item.ExternalOrderId));
    }

    [Fact]
    public async Task Expired_token_surfaces_as_unauthorized_http_error()
    {
        AddPendingOrders(1);

        // An unknown token must raise HttpRequestException carrying 401 rather than return an
        // empty list.
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => Connect("expired-token").Source.ListCasesAsync(new PlatformCaseQuery()));

        Assert.Equal(HttpStatusCode.Unauthorized, exception.StatusCode);
    }
}
