/*
 * Each platform connector reports its platform, lists case summaries matching a query, and
 * downloads one case as a DentalCase.
 */
using TalneRo.Core.Cases;

namespace TalneRo.Core.Connectors;
public interface ILabPlatformConnector
{
    LabPlatform Platform { get; }
    Task<IReadOnlyList<PlatformCaseSummary>> ListCasesAsync(PlatformCaseQuery query, CancellationToken cancellationToken = default);
    Task<DentalCase> DownloadCaseAsync(PlatformCaseDownloadRequest request, CancellationToken cancellationToken = default);
}
