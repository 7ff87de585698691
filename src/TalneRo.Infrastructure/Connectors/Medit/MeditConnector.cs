using System.Text.Json;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Settings;

namespace TalneRo.Infrastructure.Connectors.Medit;

/// <summary>
/// Medit through its API: lists orders and downloads an order's case with its files and PDF case
/// sheet. HTTP failures pass through as HttpRequestException.
/// </summary>
public sealed class MeditConnector : ILabPlatformConnector
{
    private readonly MeditApiCaseSource _source;

    public MeditConnector(MeditApiCaseSource source)
    {
        _source = source;
    }

    public LabPlatform Platform => LabPlatform.Medit;

    public async Task<IReadOnlyList<PlatformCaseSummary>> ListCasesAsync(PlatformCaseQuery query, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<MeditCaseSummary> cases = await _source.ListCasesAsync(query, cancellationToken);
        return cases
            .Select(item => new PlatformCaseSummary(
                LabPlatform.Medit,
                item.ExternalOrderId,
                item.ExternalCaseId,
                item.VisiblePlatformCode,
                item.DentistName,
                item.PatientName,
                item.ReceivedOn,
                item.Status ?? string.Empty,
                item.UpdatedAt,
                item.RawJson))
            .ToList();
    }

    /// <summary>
    /// Reads the case detail (GET /cases/{uuid}) and downloads (GET /files/{uuid}) each listed
    /// file whose extension is an enabled mesh format (.stl, .ply, .obj), as a scan, and each PDF,
    /// as the case sheet. Other files are left on the service. The local code is "MED-" plus the
    /// order id.
    /// </summary>
    public async Task<DentalCase> DownloadCaseAsync(PlatformCaseDownloadRequest request, CancellationToken cancellationToken = default)
    {
        PlatformCaseSummary summary = request.Case;
        string caseUuid = summary.ExternalCaseId ?? throw new InvalidOperationException(
            $"Commande Medit {summary.ExternalOrderId} sans UUID de cas.");
        HashSet<string> meshExtensions = request.DownloadSettings.EnabledFormats()
            .Select(format => format switch
            {
                DownloadFormat.Stl => ".stl",
                DownloadFormat.Ply => ".ply",
                DownloadFormat.Obj => ".obj",
                _ => null
            })
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<(string Uuid, string Name)> listedFiles = new();
        using (JsonDocument detail = await _source.GetCaseAsync(caseUuid, cancellationToken))
        {
            if (detail.RootElement.ValueKind == JsonValueKind.Object &&
                detail.RootElement.TryGetProperty("files", out JsonElement files) &&
                files.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement file in files.EnumerateArray())
                {
                    string? uuid = MeditApiClient.ReadString(file, "uuid");
                    string? name = MeditApiClient.ReadString(file, "name");
                    if (!string.IsNullOrWhiteSpace(uuid) && !string.IsNullOrWhiteSpace(name))
                    {
                        listedFiles.Add((uuid, name));
                    }
                }
            }
        }

        List<CaseFile> caseFiles = new();
        foreach ((string uuid, string name) in listedFiles)
        {
            string extension = Path.GetExtension(name);
            bool isPdf = extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            if (!isPdf && !meshExtensions.Contains(extension))
            {
                continue;
            }

            byte[] content = await _source.DownloadFileAsync(uuid, cancellationToken);
            caseFiles.Add(new CaseFile(name, isPdf ? CaseFileKind.Pdf : CaseFileKind.Scan, content));
        }

        return new DentalCase(
            LabPlatform.Medit,
            "MED-" + summary.ExternalOrderId,
            summary.VisiblePlatformCode,
            summary.ExternalOrderId,
            caseUuid,
            summary.DentistName ?? "Clinique Medit",
            summary.PatientName ?? "Patient Medit",
            summary.ReceivedOn,
            caseFiles);
    }
}
