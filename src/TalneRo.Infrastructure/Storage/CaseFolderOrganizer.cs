using System.Text.Json;
using TalneRo.Core.Cases;
using TalneRo.Core.Folders;
using TalneRo.Infrastructure.Logging;

namespace TalneRo.Infrastructure.Storage;

/// <summary>
/// PdfPath is null when the case carried no case sheet. Created is false when the case folder
/// already existed.
/// </summary>
public sealed record CaseFolderResult(
    string CaseFolderPath,
    string? PdfPath,
    bool Created,
    int ScanFileCount,
    int SourceFileCount);

public sealed class CaseFolderOrganizer
{
    private readonly FolderNameBuilder _folderNameBuilder;
    private readonly TechnicalLogWriter? _logWriter;

    /// <summary>
    /// With a log writer, each organised case also gets one line in the technical log.
    /// </summary>
    public CaseFolderOrganizer(FolderNameBuilder folderNameBuilder, TechnicalLogWriter? logWriter = null)
    {
        _folderNameBuilder = folderNameBuilder;
        _logWriter = logWriter;
    }

    /// <summary>
    /// Writes the case into the root plus the builder's relative path: every file under its
    /// sanitized name, except the case sheet (the first Pdf-kind file), which is named by
    /// BuildPdfFileName, then "manifest.json" with the platform's display name and the external
    /// order id. Writing again over an existing folder replaces files of the same name.
    /// </summary>
    public async Task<CaseFolderResult> OrganizeAsync(
        string destinationRoot,
        DentalCase dentalCase,
        CancellationToken cancellationToken = default)
    {
        var caseFolderPath = Path.Combine(destinationRoot, _folderNameBuilder.BuildCaseFolderRelativePath(dentalCase));
        var created = !Directory.Exists(caseFolderPath);
        Directory.CreateDirectory(caseFolderPath);

        var caseSheet = dentalCase.Files.FirstOrDefault(file => file.Kind == CaseFileKind.Pdf);
        string? pdfPath = null;
        foreach (var file in dentalCase.Files)
        {
            var filePath = ReferenceEquals(file, caseSheet)
                ? pdfPath = Path.Combine(caseFolderPath, _folderNameBuilder.BuildPdfFileName(dentalCase))
                : Path.Combine(caseFolderPath, _folderNameBuilder.SanitizeFileName(file.FileName));
            await File.WriteAllBytesAsync(filePath, file.Content, cancellationToken);
        }

        var manifest = new Dictionary<string, string?>
        {
            ["platform"] = dentalCase.Platform.DisplayName(),
            ["externalOrderId"] = dentalCase.ExternalOrderId
        };
        await File.WriteAllTextAsync(Path.Combine(caseFolderPath, "manifest.json"), JsonSerializer.Serialize(manifest), cancellationToken);

        if (_logWriter is not null)
        {
            await _logWriter.InfoAsync($"case-folder trackingCode={dentalCase.TrackingCode} created={created} folder={caseFolderPath}", cancellationToken);
        }

        return new CaseFolderResult(
            caseFolderPath,
            pdfPath,
            created,
            dentalCase.Files.Count(file => file.Kind == CaseFileKind.Scan),
            dentalCase.Files.Count(file => file.Kind == CaseFileKind.Source));
    }
}
