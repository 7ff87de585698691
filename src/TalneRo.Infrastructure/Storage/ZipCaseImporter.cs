/*
 * Turns ZIP archives of dental case exports into DentalCase objects, one per archive. ImportAsync
 * first reads metadata through ReadMetadataAsync, which picks a parser by marker entry: an
 * itero_export_*.xml file, then a *.inProject file, else the archive's own file name. It then
 * copies every file entry into memory as a CaseFile classed by extension and adds a generated
 * one-page PDF case sheet when the archive holds no PDF. ImportDirectoryAsync repeats ImportAsync
 * for each .zip in a folder, and ImportedCaseMetadata carries the parsed fields from the parsers
 * to the DentalCase constructor.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TalneRo.Core.Cases;

namespace TalneRo.Infrastructure.Storage;

public sealed class ZipCaseImporter
{
    /// <summary>
    /// Expects yyyy-MM-dd_digits_digits_dentist_patient. The lazy dentist group stops at the first
    /// underscore after the codes, and the patient group runs until _color, _stl, _ply or the end.
    /// For example "…_12_345_DrA_PatB_color" gives doctorCode 12, patientCode 345, dentist DrA and
    /// patient PatB.
    /// </summary>
    private static readonly Regex ShiningFileNamePattern = new(
        "^(?<date>\\d{4}-\\d{2}-\\d{2})_(?<doctorCode>\\d+)_(?<patientCode>\\d+)_(?<dentist>.+?)_(?<patient>.+?)(?:_color|_stl|_ply|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches the first run of six or more digits anywhere in the base name.
    /// </summary>
    private static readonly Regex IteroFileNameCodePattern = new(
        "(?<code>\\d{6,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public async Task<IReadOnlyList<DentalCase>> ImportDirectoryAsync(
        string zipDirectory,
        CancellationToken cancellationToken = default)
    {
        // A missing folder yields an empty list instead of an exception.
        if (!Directory.Exists(zipDirectory))
        {
            return [];
        }

        var cases = new List<DentalCase>();
        // Sorting by name makes the result order stable; an exception from any archive propagates,
        // so no partial list is returned.
        foreach (var zipPath in Directory
                     .EnumerateFiles(zipDirectory, "*.zip")
                     .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            cases.Add(await ImportAsync(zipPath, cancellationToken));
        }

        return cases;
    }

    public async Task<DentalCase> ImportAsync(
        string zipPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);

        using var archive = ZipFile.OpenRead(zipPath);
        // Metadata is read before the entries so the generated case sheet can use it; the marker
        // XML entries are still copied below as Source files.
        var metadata = await ReadMetadataAsync(zipPath, archive, cancellationToken);
        var files = new List<CaseFile>();
        var hasPdf = false;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Folder entries have an empty Name and carry no data.
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                continue;
            }

            // Flattening the full path keeps same-named files from different folders apart, e.g.
            // "scans/upper.stl" becomes "scans_upper.stl".
            var fileName = NormalizeZipFileName(entry.FullName);
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            // The extension is lowercased first so ".STL" and ".stl" match alike; anything
            // unlisted, including the metadata XML, counts as Source.
            var kind = extension switch
            {
                ".stl" or ".ply" or ".obj" => CaseFileKind.Scan,
                ".dentalproject" or ".exocad" => CaseFileKind.Exocad,
                ".pdf" => CaseFileKind.Pdf,
                _ => CaseFileKind.Source,
            };

            if (kind == CaseFileKind.Pdf)
            {
                hasPdf = true;
            }

            files.Add(new CaseFile(
                fileName,
                kind,
                await ReadEntryBytesAsync(entry, cancellationToken)));
        }

        if (!hasPdf)
        {
            files.Add(new CaseFile(
                "case-sheet.pdf",
                CaseFileKind.Pdf,
                CreateBasicCaseSheetPdf(metadata)));
        }

        return new DentalCase(
            metadata.Platform,
            metadata.LocalCaseCode,
            metadata.VisiblePlatformCode,
            metadata.ExternalOrderId,
            metadata.ExternalCaseId,
            metadata.DentistName,
            metadata.PatientName,
            metadata.ReceivedOn,
            files);
    }

    private static async Task<ImportedCaseMetadata> ReadMetadataAsync(
        string zipPath,
        ZipArchive archive,
        CancellationToken cancellationToken)
    {
        // The itero_export_ XML takes priority over an .inProject entry, and in each case only the
        // first matching entry is read.
        var iteroXml = archive.Entries.FirstOrDefault(entry =>
            entry.Name.StartsWith("itero_export_", StringComparison.OrdinalIgnoreCase) &&
            entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        if (iteroXml is not null)
        {
            return await ReadIteroMetadataAsync(zipPath, iteroXml, cancellationToken);
        }

        var shiningProject = archive.Entries.FirstOrDefault(entry =>
            entry.Name.EndsWith(".inProject", StringComparison.OrdinalIgnoreCase));
        if (shiningProject is not null)
        {
            return await ReadShiningMetadataAsync(zipPath, shiningProject, cancellationToken);
        }

        return ReadFallbackMetadata(zipPath);
    }

    private static async Task<ImportedCaseMetadata> ReadIteroMetadataAsync(
        string zipPath,
        ZipArchiveEntry xmlEntry,
        CancellationToken cancellationToken)
    {
        var xml = await ReadEntryTextAsync(xmlEntry, cancellationToken);
        var document = XDocument.Parse(xml);
        var rxInfo = document.Descendants("RxInfo").FirstOrDefault();
        // When the XML has no RxInfo, ElementValue returns null for every field and all the
        // defaults below apply.
        var orderNumber = ElementValue(rxInfo, "OrderID") ??
                          Path.GetFileNameWithoutExtension(zipPath);
        var orderCode = ElementValue(rxInfo, "OrderCode");
        // For "export_1234567.zip" the code is "1234567", the visible code "iTero_1234567" and the
        // local code "IT-iTero_1234567"; a file name without six digits falls back to the order
        // number.
        var externalCaseCode = ReadIteroOrderNumberFromFileName(zipPath) ??
                               orderNumber ??
                               orderCode ??
                               Path.GetFileNameWithoutExtension(zipPath);
        var visibleCode = $"iTero_{externalCaseCode}";
        // "Last, First" in the XML becomes "First Last".
        var patient = FormatCommaName(ElementValue(rxInfo, "Patient")) ??
                      "Patient iTero";
        var doctor = ElementValue(rxInfo, "Doctor") ?? "Dentiste iTero";
        var date = ParseDateOnly(
            ElementValue(rxInfo, "ExportTime"),
            "MM/dd/yyyy HH:mm:ss") ?? DateOnly.FromDateTime(DateTime.Today);

        return new ImportedCaseMetadata(
            LabPlatform.Itero,
            $"IT-{visibleCode}",
            visibleCode,
            orderNumber,
            ElementValue(rxInfo, "UniquePatientIdentifier"),
            doctor,
            patient,
            date);
    }

    private static async Task<ImportedCaseMetadata> ReadShiningMetadataAsync(
        string zipPath,
        ZipArchiveEntry projectEntry,
        CancellationToken cancellationToken)
    {
        var xml = await ReadEntryTextAsync(projectEntry, cancellationToken);
        var document = XDocument.Parse(xml);
        // Keeps only the text before the first '/', trimmed.
        var doctor = ElementValue(document.Root, "DoctorName")?.Split('/')[0].Trim() ??
                     "Dentiste Shining";
        var patient = ElementValue(document.Root, "PatientName") ?? "Patient Shining";
        var doctorCode = ElementValue(document.Root, "DoctorCode");
        var patientCode = ElementValue(document.Root, "PatientCode") ??
                          ElementValue(document.Root, "TrayNo");
        var projectGuid = ElementValue(document.Root, "ProjectGUID");
        var date = ParseDateOnly(
            ElementValue(document.Root, "DateTime"),
            "yyyy-MM-ddTHH:mm:ss") ?? DateOnly.FromDateTime(DateTime.Today);
        // Uses the XML codes only when both are present, else the codes parsed from the file name,
        // else null.
        var visibleCode = CreateVisibleCode(doctorCode, patientCode) ??
                          ReadShiningVisibleCodeFromFileName(zipPath);

        // The local code prefers ProjectGUID, then the visible code, then the file's base name.
        return new ImportedCaseMetadata(
            LabPlatform.Shining3D,
            $"SH-{projectGuid ?? visibleCode ?? Path.GetFileNameWithoutExtension(zipPath)}",
            visibleCode,
            projectGuid,
            projectGuid,
            doctor,
            patient,
            date);
    }

    private static ImportedCaseMetadata ReadFallbackMetadata(string zipPath)
    {
        var baseName = Path.GetFileNameWithoutExtension(zipPath);
        var shiningMatch = ShiningFileNamePattern.Match(baseName);
        // With a matching name, platform, codes, names and date all come from the pattern groups;
        // ParseExact throws if the digit groups do not form a real date.
        if (shiningMatch.Success)
        {
            return new ImportedCaseMetadata(
                LabPlatform.Shining3D,
                $"SH-{baseName}",
                CreateVisibleCode(
                    shiningMatch.Groups["doctorCode"].Value,
                    shiningMatch.Groups["patientCode"].Value),
                baseName,
                baseName,
                shiningMatch.Groups["dentist"].Value,
                shiningMatch.Groups["patient"].Value,
                DateOnly.ParseExact(
                    shiningMatch.Groups["date"].Value,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture));
        }

        // With no recognised format, the base name fills the codes and the patient name, and the
        // dentist gets a fixed label.
        return new ImportedCaseMetadata(
            LabPlatform.Unknown,
            $"ZIP-{baseName}",
            baseName,
            baseName,
            baseName,
            "Dentiste",
            baseName,
            DateOnly.FromDateTime(DateTime.Today));
    }

    private static async Task<byte[]> ReadEntryBytesAsync(
        ZipArchiveEntry entry,
        CancellationToken cancellationToken)
    {
        await using var source = entry.Open();
        await using var target = new MemoryStream();
        await source.CopyToAsync(target, cancellationToken);
        return target.ToArray();
    }

    private static async Task<string> ReadEntryTextAsync(
        ZipArchiveEntry entry,
        CancellationToken cancellationToken)
    {
        var bytes = await ReadEntryBytesAsync(entry, cancellationToken);
        return Encoding.UTF8.GetString(bytes);
    }

    private static string NormalizeZipFileName(string zipEntryName)
    {
        return zipEntryName.Replace('\\', '_').Replace('/', '_');
    }

    /// <summary>
    /// Descendants searches the whole subtree and takes the first match in document order, trimmed;
    /// a null root or a missing element gives null.
    /// </summary>
    private static string? ElementValue(XElement? root, string elementName)
    {
        if (root is null)
        {
            return null;
        }

        return root.Descendants(elementName).FirstOrDefault()?.Value.Trim();
    }

    private static DateOnly? ParseDateOnly(string? value, string format)
    {
        // A null value or one not matching the exact format gives null, which callers replace with
        // today's date.
        return DateTime.TryParseExact(
            value,
            format,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsed)
            ? DateOnly.FromDateTime(parsed)
            : null;
    }

    private static string? FormatCommaName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The count of 2 splits only at the first comma: "Smith, John" gives "John Smith", while
        // "Smith," keeps one part and returns "Smith," unchanged.
        var parts = value.Split(',', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? $"{parts[1]} {parts[0]}" : value.Trim();
    }

    private static string? CreateVisibleCode(string? firstPart, string? secondPart)
    {
        // Both parts are required: "12" and " 345 " give "12_345"; a blank part gives null.
        return string.IsNullOrWhiteSpace(firstPart) || string.IsNullOrWhiteSpace(secondPart)
            ? null
            : $"{firstPart.Trim()}_{secondPart.Trim()}";
    }

    private static string? ReadShiningVisibleCodeFromFileName(string zipPath)
    {
        var match = ShiningFileNamePattern.Match(Path.GetFileNameWithoutExtension(zipPath));
        return match.Success
            ? CreateVisibleCode(
                match.Groups["doctorCode"].Value,
                match.Groups["patientCode"].Value)
            : null;
    }

    private static string? ReadIteroOrderNumberFromFileName(string zipPath)
    {
        var match = IteroFileNameCodePattern.Match(Path.GetFileNameWithoutExtension(zipPath));
        return match.Success ? match.Groups["code"].Value : null;
    }

    /// <summary>
    /// Builds a minimal one-page PDF by hand. Objects are numbered 1 to 5 in array order, and the
    /// references such as "2 0 R" and "4 0 R" depend on that order. Offsets and xref are computed
    /// from ASCII byte counts, which equal character counts because Encoding.ASCII writes one byte
    /// per character.
    /// </summary>
    private static byte[] CreateBasicCaseSheetPdf(ImportedCaseMetadata metadata)
    {
        var lines = new[]
        {
            "TalneRo - Fiche de cas",
            $"Plateforme: {metadata.Platform.DisplayName()}",
            $"Dentiste: {metadata.DentistName}",
            $"Patient: {metadata.PatientName}",
            $"Code: {metadata.VisiblePlatformCode ?? metadata.LocalCaseCode}",
            $"Date: {metadata.ReceivedOn:dd-MM-yyyy}"
        };

        var contentBuilder = new StringBuilder();
        // Opens a text object in font F1 at size 18 at the start position; each later line moves
        // 28 units down.
        contentBuilder.AppendLine("BT");
        contentBuilder.AppendLine("/F1 18 Tf");
        contentBuilder.AppendLine("50 780 Td");
        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0)
            {
                contentBuilder.AppendLine("0 -28 Td");
            }

            contentBuilder.Append('(');
            contentBuilder.Append(EscapePdfText(ToPdfAscii(lines[index])));
            contentBuilder.AppendLine(") Tj");
        }

        contentBuilder.AppendLine("ET");
        var content = Encoding.ASCII.GetBytes(contentBuilder.ToString());
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {content.Length} >>\nstream\n{Encoding.ASCII.GetString(content)}endstream"
        };

        var pdf = new StringBuilder();
        // Entry 0 is a placeholder for the free object 0; each later entry is the byte count
        // before "N 0 obj", i.e. that object's byte offset.
        var offsets = new List<int> { 0 };
        pdf.AppendLine("%PDF-1.4");
        for (var index = 0; index < objects.Length; index++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
            pdf.AppendLine($"{index + 1} 0 obj");
            pdf.AppendLine(objects[index]);
            pdf.AppendLine("endobj");
        }

        // startxref must hold the byte offset of the "xref" keyword, recorded before it is
        // appended.
        var xrefOffset = Encoding.ASCII.GetByteCount(pdf.ToString());
        pdf.AppendLine("xref");
        pdf.AppendLine($"0 {objects.Length + 1}");
        pdf.AppendLine("0000000000 65535 f ");
        foreach (var offset in offsets.Skip(1))
        {
            pdf.AppendLine($"{offset:0000000000} 00000 n ");
        }

        pdf.AppendLine("trailer");
        pdf.AppendLine($"<< /Size {objects.Length + 1} /Root 1 0 R >>");
        pdf.AppendLine("startxref");
        pdf.AppendLine(xrefOffset.ToString(CultureInfo.InvariantCulture));
        pdf.AppendLine("%%EOF");

        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private static string ToPdfAscii(string value)
    {
        // FormD splits "é" into "e" plus a combining accent, and dropping the mark leaves "e";
        // characters with no decomposition stay and later become '?' in ASCII.
        return new string(value
            .Normalize(NormalizationForm.FormD)
            .Where(character => CharUnicodeInfo.GetUnicodeCategory(character)
                != UnicodeCategory.NonSpacingMark)
            .ToArray());
    }

    private static string EscapePdfText(string value)
    {
        // Backslashes are escaped first so the backslashes added before parentheses are not
        // doubled.
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("(", "\\(", StringComparison.Ordinal)
            .Replace(")", "\\)", StringComparison.Ordinal);
    }

    /// <summary>
    /// LocalCaseCode, DentistName and PatientName are always filled by the parsers; the visible
    /// code and external identifiers may be null.
    /// </summary>
    private sealed record ImportedCaseMetadata(
        LabPlatform Platform,
        string LocalCaseCode,
        string? VisiblePlatformCode,
        string? ExternalOrderId,
        string? ExternalCaseId,
        string DentistName,
        string PatientName,
        DateOnly ReceivedOn);
}
