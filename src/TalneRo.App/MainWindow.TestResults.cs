/*
 * Declares private positional records nested in MainWindow, each grouping related values such as
 * cases, folder results, settings and event lists into one immutable object with value equality.
 */
using System.Windows;
using TalneRo.Core.Cases;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Connectors.Medit;
using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each positional parameter becomes an init-only property, so an instance can't be changed
    /// after construction.
    /// </summary>
    private sealed record DsCoreDownloadTestResult(DentalCase DentalCase, CaseFolderResult FolderResult, PlatformDownloadSettings DownloadSettings);
    /// <summary>
    /// DownloadedAt is a DateTimeOffset, so the stored moment keeps its UTC offset.
    /// </summary>
    private sealed record LastDsCoreTestDownload(string OrderId, string TrackingCode, string CaseFolderPath, string PdfPath, DateTimeOffset DownloadedAt);
    private sealed record MeditListCasesTestResult(IReadOnlyList<MeditCaseSummary> Cases, IReadOnlyList<string> Events);
    /// <summary>
    /// CaseCount is supplied separately and is not derived from the single CaseSummary.
    /// </summary>
    private sealed record MeditDownloadTestResult(MeditCaseSummary CaseSummary, int CaseCount, DentalCase DentalCase, CaseFolderResult FolderResult, IReadOnlyList<string> Events);
    private sealed record MeditAcceptTestResult(MeditCaseSummary CaseSummary, int CaseCount, IReadOnlyList<string> Events);
    private sealed partial record MeditFinalTestResult(
        MeditCurrentUser CurrentUser,
        IReadOnlyList<MeditCaseSummary> Cases,
        DentalCase DentalCase,
        CaseFolderResult FolderResult,
        string AcceptedOrderId,
        IReadOnlyList<string> Events);
}
