/*
 * Runs the DsCore connector end to end against a local cloud stub: it lists orders, downloads one,
 * then writes that case into a folder with the case organizer. The stub only serves requests
 * carrying the bearer value it was created with, and the connector gets its header from a delegate
 * that returns that same value. Listing has to come first, because the download request is built
 * from a listed summary.
 */
using System.Text;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Folders;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Connectors.DsCore;
using TalneRo.Infrastructure.Storage;
using TalneRo.Stubs;

namespace TalneRo.Tests.Infrastructure;

public sealed class DsCoreConnectorTests
{
    [Fact]
    public async Task Lists_and_downloads_an_order_with_its_files_in_the_enabled_formats()
    {
        await using var cloud = new DsCoreCloudStub("Bearer ds-token");
        DsCoreApiClientTests.AddSampleData(cloud);
        await cloud.StartAsync();
        using var httpClient = new HttpClient();
        // The token delegate ignores its argument and always returns the header string given to
        // the stub, so every connector call carries a matching value.
        var connector = new DsCoreConnector(new DsCoreApiClient(httpClient, new DsCoreApiOptions(cloud.BaseUrl)), _ => ValueTask.FromResult("Bearer ds-token"));

        // PageSize 2 with four expected orders means the listing has to follow more than one page
        // to return them all.
        var listed = await connector.ListCasesAsync(new PlatformCaseQuery(PageSize: 2));
        var order = listed.Single(summary => summary.ExternalOrderId == "o1");
        // The download flags set here are expected to yield the STL and EXOCAD archives only, plus
        // the order's documents.
        var dentalCase = await connector.DownloadCaseAsync(new PlatformCaseDownloadRequest(order, new PlatformDownloadSettings(LabPlatform.DsCore, true, false, true, false, false, false)));

        Assert.Equal(["o1", "o3", "o4", "o5"], listed.Select(summary => summary.ExternalOrderId));
        Assert.Equal(("DS-o1", "R-1", "o1", "Jean Dupont1"), (dentalCase.LocalCaseCode, dentalCase.VisiblePlatformCode, dentalCase.ExternalOrderId, dentalCase.PatientName));
        // Assert.Equal compares the files as an ordered sequence, so the download must put scans
        // first, then the prescription, then the case sheet.
        Assert.Equal(
            [("Maxillaire STL.zip", CaseFileKind.Scan, "stl di1"), ("Maxillaire EXOCAD.zip", CaseFileKind.Exocad, "exocad di1"), ("prescription.pdf", CaseFileKind.Document, "%PDF-1.4 prescription"), ("case-sheet.pdf", CaseFileKind.Pdf, "%PDF-1.4 sheet o1")],
            dentalCase.Files.Select(file => (file.FileName, file.Kind, Encoding.ASCII.GetString(file.Content))));

        var root = Directory.CreateTempSubdirectory("talnero-dscore-").FullName;
        var written = await new CaseFolderOrganizer(new FolderNameBuilder()).OrganizeAsync(root, dentalCase);
        Assert.True(written.Created);
        // PdfPath holds the Pdf-kind sheet, not the Document-kind prescription, so the organizer
        // picks the sheet by its kind.
        Assert.Equal("%PDF-1.4 sheet o1", File.ReadAllText(written.PdfPath!));
        Assert.True(File.Exists(Path.Combine(written.CaseFolderPath, "Maxillaire EXOCAD.zip")));
        Directory.Delete(root, recursive: true);
    }
}
