/*
 * Tests CaseFolderOrganizer.OrganizeAsync, which writes a case's files under a root folder named
 * by FolderNameBuilder and adds a manifest.json. The first test checks the folder name, the
 * renamed sheet, the file counts and the manifest fields. It then checks that organizing the same
 * case again finds the existing folder. The second test checks that a case imported from a ZIP
 * archive that holds no PDF still ends up with a sheet.
 */
using System.IO.Compression;
using System.Text.Json;
using TalneRo.Core.Cases;
using TalneRo.Core.Folders;
using TalneRo.Infrastructure.Storage;

namespace TalneRo.Tests.Infrastructure;

public sealed class CaseFolderOrganizerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talnero-cases-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task A_case_is_written_with_its_sheet_and_manifest_and_a_second_run_finds_the_folder()
    {
        var dentalCase = new DentalCase(LabPlatform.DsCore, "DS-1", "DS-37DC", "order-42", "case-42", "Dr Martin", "Dupont Jean", new DateOnly(2024, 5, 3),
        [
            new CaseFile("upper.stl", CaseFileKind.Scan, "solid upper"),
            new CaseFile("lower.stl", CaseFileKind.Scan, "solid lower"),
            new CaseFile("order.json", CaseFileKind.Source, "{}"),
            new CaseFile("case-sheet.pdf", CaseFileKind.Pdf, "%PDF-1.4")
        ]);
        var organizer = new CaseFolderOrganizer(new FolderNameBuilder());

        var first = await organizer.OrganizeAsync(_root, dentalCase);

        Assert.True(first.Created);
        // The default builder names the folder from the patient, the received date and the visible
        // code.
        Assert.Equal(Path.Combine(_root, "Dupont Jean-03-05-2024-DS-37DC"), first.CaseFolderPath);
        Assert.Equal(Path.Combine(first.CaseFolderPath, "Fiche - Dr Martin - Dupont Jean.pdf"), first.PdfPath);
        Assert.Equal("%PDF-1.4", File.ReadAllText(first.PdfPath!));
        // Two scans and one source file are counted; the PDF is counted as neither.
        Assert.Equal((2, 1), (first.ScanFileCount, first.SourceFileCount));
        // Scan and source files keep their own names, the PDF is renamed after the dentist and
        // patient, and manifest.json is added. Ordinal order keeps the comparison independent of
        // culture.
        Assert.Equal(
            ["Fiche - Dr Martin - Dupont Jean.pdf", "lower.stl", "manifest.json", "order.json", "upper.stl"],
            Directory.GetFiles(first.CaseFolderPath).Select(Path.GetFileName).Order(StringComparer.Ordinal));

        // The App's IsCaseAlreadyDownloaded looks below the destination for a manifest.json whose
        // "platform" string is the display name and whose "externalOrderId" string is the order id.
        var manifestPath = Assert.Single(Directory.EnumerateFiles(_root, "manifest.json", SearchOption.AllDirectories));
        using (var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath)))
        {
            Assert.Equal(LabPlatform.DsCore.DisplayName(), manifest.RootElement.GetProperty("platform").GetString());
            Assert.Equal("order-42", manifest.RootElement.GetProperty("externalOrderId").GetString());
        }

        var second = await organizer.OrganizeAsync(_root, dentalCase);

        // The second run reports Created as false and points to the same PDF, which shows the
        // existing folder was found.
        Assert.False(second.Created);
        Assert.Equal(first.PdfPath, second.PdfPath);
    }

    [Fact]
    public async Task An_imported_zip_keeps_its_generated_sheet_as_the_case_sheet()
    {
        var zipPath = Path.Combine(_root, "archive.zip");
        // The archive holds only an empty scan entry and no PDF, so any sheet must come from the
        // import itself.
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            archive.CreateEntry("scan.stl");
        }

        var result = await new CaseFolderOrganizer(new FolderNameBuilder()).OrganizeAsync(
            Path.Combine(_root, "out"),
            await new ZipCaseImporter().ImportAsync(zipPath));

        Assert.True(File.Exists(result.PdfPath));
    }
}
