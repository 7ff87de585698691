/*
 * Tests DexisApiClient against a DexisCloudStub that accepts one token and API key pair.
 * InitializeAsync seeds an account, five cases with one note each and two files for case 1, then
 * starts the server and builds the client. Since xUnit creates an instance per test, each test has
 * its own server, and a status change cannot leak into another test. DisposeAsync releases the
 * HttpClient and the server.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Connectors.Dexis;
using TalneRo.Stubs;

namespace TalneRo.Tests.Infrastructure;

public sealed class DexisApiClientTests : IAsyncLifetime
{
    private readonly DexisCloudStub _cloud = new("token-1", "key-1");
    private readonly HttpClient _http = new();
    /// <summary>
    /// These credentials match the stub's; the record's with expression swaps only the API key in
    /// the 401 test.
    /// </summary>
    private readonly DexisAuthorizationContext _authorization = new("token-1", "key-1");
    private DexisApiClient _client = null!;

    public async Task InitializeAsync()
    {
        _cloud.Account = new JsonObject { ["userPk"] = 7, ["email"] = "lab@example.test", ["lastName"] = "Labo" };
        // Odd cases (1, 3, 5) are SUBMITTED and even ones CLOSED. Each dentist's userPk is 10 +
        // pk, and each case's note is written by its dentist.
        for (var pk = 1; pk <= 5; pk++)
        {
            _cloud.AddCase(
                new JsonObject
                {
                    ["casePk"] = pk,
                    ["caseId"] = $"C-{pk}",
                    ["status"] = pk % 2 == 1 ? "SUBMITTED" : "CLOSED",
                    ["dentist"] = new JsonObject { ["userPk"] = 10 + pk, ["lastName"] = $"Martin{pk}" },
                    ["laboratory"] = new JsonObject { ["laboratoryId"] = 3 },
                    ["patientInfo"] = new JsonObject { ["id"] = $"P{pk}", ["lastName"] = "Dupont" }
                },
                new JsonObject { ["notePk"] = 100 + pk, ["text"] = $"Teinte A{pk}", ["author"] = new JsonObject { ["userPk"] = 10 + pk } });
        }

        // Only case 1 has files, one STL and one DENTALPROJECT, for the download test.
        _cloud.AddFile(1, "STL", "C-1 upper.stl", Encoding.UTF8.GetBytes("solid upper"));
        _cloud.AddFile(1, "DENTALPROJECT", "C-1.dentalproject", Encoding.UTF8.GetBytes("<project/>"));
        await _cloud.StartAsync();
        _client = new DexisApiClient(_http, new DexisApiOptions(_cloud.BaseUrl + "/"));
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _cloud.DisposeAsync();
    }

    [Fact]
    public async Task Lists_a_filtered_page_with_its_count_and_expansions()
    {
        // Three cases are SUBMITTED (1, 3, 5). The page holds the second and third of them, while
        // the total still counts all three.
        var result = await _client.ListDentalCasesAsync(_authorization, new DexisListCasesRequest(2, 1, "status eq 'SUBMITTED'", true, "dentist,patientInfo"));

        Assert.Equal([3, 5], result.Cases.Select(dentalCase => dentalCase.CasePk));
        Assert.Equal(3, result.TotalCount);
        Assert.Equal("Martin3", result.Cases[0].Dentist?.LastName);
        Assert.Equal("P3", result.Cases[0].PatientInfo?.Id);
        // The laboratory is not in the expansion list, so it comes back null.
        Assert.Null(result.Cases[0].Laboratory);
        Assert.Equal(3, await _client.CountDentalCasesAsync(_authorization, "status eq 'SUBMITTED'"));
    }

    [Fact]
    public async Task Reads_the_account_one_case_and_its_notes()
    {
        var account = await _client.GetAccountAsync(_authorization);
        var dentalCase = await _client.GetDentalCaseAsync(_authorization, 4);
        var notes = await _client.ListNotesAsync(_authorization, 4);

        Assert.Equal((7, "lab@example.test"), (account.UserPk, account.Email));
        Assert.Equal(("C-4", "CLOSED", "Martin4"), (dentalCase?.CaseId, dentalCase?.Status, dentalCase?.Dentist?.LastName));
        // The note's author is 14 because 10 + 4.
        Assert.Equal(("Teinte A4", 14), (Assert.Single(notes).Text, notes[0].Author?.UserPk));
    }

    [Fact]
    public async Task Downloads_each_format_under_the_server_file_name()
    {
        // Each format selects a different stored file, and the name comes from the server, not
        // from the "case-1" passed in.
        var stl = await _client.DownloadDentalCaseAsync(_authorization, 1, DownloadFormat.Stl, "case-1");
        var project = await _client.DownloadDentalCaseAsync(_authorization, 1, DownloadFormat.Exocad, "case-1");

        Assert.Equal(("C-1 upper.stl", "solid upper"), (stl.FileName, Encoding.UTF8.GetString(stl.Content)));
        Assert.Equal(("C-1.dentalproject", "<project/>"), (project.FileName, Encoding.UTF8.GetString(project.Content)));
    }

    [Fact]
    public async Task A_status_update_is_read_back()
    {
        // The update is read back through GetDentalCaseAsync, and the server also sets StatusDate.
        await _client.UpdateDentalCaseStatusAsync(_authorization, 2, "ACCEPTED", "Pris en charge");

        var dentalCase = await _client.GetDentalCaseAsync(_authorization, 2);
        Assert.Equal("ACCEPTED", dentalCase?.Status);
        Assert.NotNull(dentalCase?.StatusDate);
    }

    [Fact]
    public async Task A_wrong_api_key_raises_401()
    {
        // Only the API key differs, and the failure surfaces as DexisApiException carrying the
        // HTTP status.
        var exception = await Assert.ThrowsAsync<DexisApiException>(() => _client.GetAccountAsync(_authorization with { ApiKey = "other" }));

        Assert.Equal(HttpStatusCode.Unauthorized, exception.StatusCode);
    }
}
