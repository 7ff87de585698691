/*
 * Builds sample dental cases in memory, one for each of four platforms, each with placeholder
 * scan, source and sheet files. CreateTodayCases calls CreateCase for each platform, CreateCase
 * attaches files from CreateFiles, and CreateFiles fills the sheet from CreateDemoPdfText. No
 * state is shared, so every call constructs new cases and files.
 */
using TalneRo.Core.Cases;

namespace TalneRo.Core.Demo;

public static class DemoCaseFactory
{
    /// <summary>
    /// Builds one sample case per platform, all dated receivedOn, so each connector has a case to
    /// show on that day.
    /// </summary>
    public static IReadOnlyList<DentalCase> CreateTodayCases(DateOnly receivedOn)
    {
        // The Medit case passes null for the visible platform code, so the list also covers a case
        // without one.
        return
        [
            CreateCase(LabPlatform.Medit, "ML-00001", null, "medit-order-demo-00001", "medit-case-demo-00001", "Dr VALMONT", "BERNIER Claire", receivedOn),
            CreateCase(LabPlatform.DsCore, "DS-00001", "DS-DAA02XCD", "dscore-order-demo-00001", "dscore-case-demo-00001", "Dr FOURNEL Paul", "ROCHAT Denis", receivedOn),
            CreateCase(LabPlatform.Shining3D, "SH-00001", "SH-37DC069E", "shining-order-demo-00001", "shining-case-demo-00001", "Dr VALMONT", "TALBI Nora", receivedOn),
            CreateCase(LabPlatform.Itero, "IT-00001", "IT-284920", "itero-order-demo-00001", "itero-case-demo-00001", "Dr GARNIER", "KARIMOVA Lena", receivedOn)
        ];
    }

    private static DentalCase CreateCase(
        LabPlatform platform,
        string localCaseCode,
        string? visiblePlatformCode,
        string externalOrderId,
        string externalCaseId,
        string dentistName,
        string patientName,
        DateOnly receivedOn)
    {
        // Files are derived from the platform and external order id, so the JSON and sheet echo
        // this case's order id.
        return new DentalCase(
            Platform: platform,
            LocalCaseCode: localCaseCode,
            VisiblePlatformCode: visiblePlatformCode,
            ExternalOrderId: externalOrderId,
            ExternalCaseId: externalCaseId,
            DentistName: dentistName,
            PatientName: patientName,
            ReceivedOn: receivedOn,
            Files: CreateFiles(platform, externalOrderId));
    }

    private static IReadOnlyList<CaseFile> CreateFiles(LabPlatform platform, string externalOrderId)
    {
        var platformName = platform.DisplayName();
        // Spaces are removed so the display name can be used in file names, for example "Shining
        // 3D" would become "Shining3D-upper.stl".
        var prefix = platformName.Replace(" ", string.Empty, StringComparison.Ordinal);

        // Only the sheet keeps the fixed name "case-sheet.pdf"; the other three file names carry
        // the platform prefix. Each STL is a minimal ASCII solid with no facets.
        return
        [
            new CaseFile($"{prefix}-upper.stl", CaseFileKind.Scan, $"solid {prefix}_upper\nendsolid {prefix}_upper\n"),
            new CaseFile($"{prefix}-lower.stl", CaseFileKind.Scan, $"solid {prefix}_lower\nendsolid {prefix}_lower\n"),
            new CaseFile($"{prefix}-raw.json", CaseFileKind.Source, $$"""
                {
                  "demo": true,
                  "externalOrderId": "{{externalOrderId}}",
                  "platform": "{{platformName}}"
                }
                """),
            new CaseFile("case-sheet.pdf", CaseFileKind.Pdf, CreateDemoPdfText(platformName, externalOrderId))
        ];
    }

    /// <summary>
    /// Returns plain text, not a real PDF document, for use as the sheet file's content.
    /// </summary>
    private static string CreateDemoPdfText(string platformName, string externalOrderId)
    {
        // The raw string's common indentation, up to the closing quotes, is stripped from every
        // line.
        return $"""
            TalneRo demo PDF

            Platform: {platformName}
            External order: {externalOrderId}

            This file is a placeholder for the platform case sheet.
            """;
    }
}
