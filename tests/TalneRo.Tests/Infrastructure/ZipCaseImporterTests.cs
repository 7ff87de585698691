/*
 * Checks that ZipCaseImporter turns scanner export archives into cases. It recognises the platform
 * from the archive's contents or file name, and reads the patient, dentist, codes and date. Each
 * test writes small zips into its own temporary folder through the Zip helper. It then calls
 * ImportAsync on one archive or ImportDirectoryAsync on the folder and compares the resulting case
 * fields.
 */
using System.IO.Compression;
using System.Text;
using TalneRo.Core.Cases;
using TalneRo.Infrastructure.Storage;

namespace TalneRo.Tests.Infrastructure;

public sealed class ZipCaseImporterTests : IDisposable
{
    /// <summary>
    /// A fresh folder is made for every test instance; Dispose removes it together with all the
    /// zips written into it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("talnero-zip-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Zip(string name, params (string Entry, string Text)[] entries)
    {
        var path = Path.Combine(_folder, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
        {
            // Each entry's text is written with the StreamWriter default encoding, UTF-8.
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(text);
        }

        return path;
    }

    [Fact]
    public async Task Itero_export_reads_its_xml_and_gets_a_generated_sheet()
    {
        // The digits in the archive name become the visible code, "iTero_1234567".
        var zip = Zip("export_1234567.zip",
            ("itero_export_1.xml", "<Export><RxInfo><OrderID>99</OrderID><Patient>Dupont, Jean</Patient><Doctor>Dr Martin</Doctor><ExportTime>03/05/2024 10:00:00</ExportTime></RxInfo></Export>"),
            ("scans/upper.stl", "solid u"));

        var dentalCase = await new ZipCaseImporter().ImportAsync(zip);

        // "Dupont, Jean" becomes "Jean Dupont", and "03/05/2024" is read month first, as March 5.
        Assert.Equal((LabPlatform.Itero, "iTero_1234567", "99", "Jean Dupont", "Dr Martin", new DateOnly(2024, 3, 5)),
            (dentalCase.Platform, dentalCase.VisiblePlatformCode, dentalCase.ExternalOrderId, dentalCase.PatientName, dentalCase.DentistName, dentalCase.ReceivedOn));
        // The entry path "scans/upper.stl" is flattened to "scans_upper.stl".
        Assert.Equal(CaseFileKind.Scan, dentalCase.Files.Single(f => f.FileName == "scans_upper.stl").Kind);
        // The Itero archive carries no PDF, so a generated sheet starting with "%PDF" is expected.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(dentalCase.Files.Single(f => f.FileName == "case-sheet.pdf").Content));
    }

    [Fact]
    public async Task Shining_project_and_dated_name_are_read_as_shining_cases()
    {
        var project = Zip("project.zip",
            ("a.inProject", "<Project><DoctorName>Dr Roux/Lyon</DoctorName><PatientName>Nora</PatientName><DoctorCode>12</DoctorCode><TrayNo>345</TrayNo><ProjectGUID>g-1</ProjectGUID><DateTime>2024-02-01T08:00:00</DateTime></Project>"),
            ("sheet.pdf", "%PDF-1.4"));
        var named = Zip("2024-01-15_12_345_Dr Roux_Nora Talbi_stl.zip", ("x.dentalproject", "p"));

        var fromProject = await new ZipCaseImporter().ImportAsync(project);
        var fromName = await new ZipCaseImporter().ImportAsync(named);

        // The local code is "SH-" plus ProjectGUID, and the visible code is DoctorCode "_" TrayNo.
        // The "/Lyon" part of the doctor name is dropped.
        Assert.Equal((LabPlatform.Shining3D, "SH-g-1", "12_345", "Dr Roux", new DateOnly(2024, 2, 1)),
            (fromProject.Platform, fromProject.LocalCaseCode, fromProject.VisiblePlatformCode, fromProject.DentistName, fromProject.ReceivedOn));
        // The project archive already holds sheet.pdf, so no sheet is generated for it.
        Assert.DoesNotContain(fromProject.Files, f => f.FileName == "case-sheet.pdf");
        // All fields here come only from the file name, which is split on underscores: date,
        // doctor code, tray, dentist, patient.
        Assert.Equal((LabPlatform.Shining3D, "12_345", "Dr Roux", "Nora Talbi", new DateOnly(2024, 1, 15)),
            (fromName.Platform, fromName.VisiblePlatformCode, fromName.DentistName, fromName.PatientName, fromName.ReceivedOn));
        Assert.Equal(CaseFileKind.Exocad, fromName.Files[0].Kind);
    }

    [Fact]
    public async Task Unplaced_archive_is_unknown_and_a_folder_imports_each_zip_in_name_order()
    {
        Zip("b-case.zip", ("notes.txt", "n"));
        Zip("A-case.zip", ("notes.txt", "n"));

        var cases = await new ZipCaseImporter().ImportDirectoryAsync(_folder);

        // The local code is "ZIP-" plus the archive name without its extension, and "A-case" is
        // expected before "b-case".
        Assert.Equal(["ZIP-A-case", "ZIP-b-case"], cases.Select(c => c.LocalCaseCode));
        Assert.All(cases, c => Assert.Equal(LabPlatform.Unknown, c.Platform));
        // A folder that does not exist yields an empty list rather than an error.
        Assert.Empty(await new ZipCaseImporter().ImportDirectoryAsync(Path.Combine(_folder, "missing")));
    }
}
