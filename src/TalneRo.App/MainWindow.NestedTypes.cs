/*
 * Holds the main window's small helpers and nested types. Opening the dashboard tile starts
 * monitoring, and statistics alerts become display items with localized text and a colour. Records
 * carry release notes, destination-path checks, trend values, alert items and platform rankings. A
 * Win32 import resolves a mapped drive letter to its network path and returns null when that
 * lookup fails.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using TalneRo.Core.Statistics;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Awaits StartMonitoringAsync directly, so any exception it raises reaches the caller of this
    /// method.
    /// </summary>
    private async Task OpenDashboardTileAsync()
    {
        await StartMonitoringAsync();
    }

    private StatisticsAlertItem CreateStatisticsAlertItem(StatisticsAlert alert)
    {
        // Any kind other than Decline, Inactive or New maps to this grey item with empty status
        // and text instead of throwing.
        var emptyAlert = (Status: string.Empty, Color: "#8E8E93", Text: string.Empty);
        // Each T call receives the French text first and the English text second. For example, a
        // Decline alert with Percent 37.6 is formatted with "0" as "38 % de cas" in French and
        // "38% cases" in English.
        var (status, color, text) = alert.Kind switch
        {
            StatisticsAlertKind.Decline => (
                Status: T("Baisse", "Decline"),
                Color: "#D14343",
                Text: T($"Baisse confirmée de l'activité ({alert.Percent:0} % de cas).", $"Confirmed activity decline ({alert.Percent:0}% cases).")),
            StatisticsAlertKind.Inactive => (
                Status: T("Inactif", "Inactive"),
                Color: "#D9822B",
                Text: T(
                    "Aucun cas de " + alert.DentistName + " depuis au moins 14 jours.",
                    "No case from " + alert.DentistName + " for at least 14 days.")),
            StatisticsAlertKind.New => (
                Status: T("Nouveau", "New"),
                Color: "#2EA44F",
                Text: T(
                    alert.DentistName + " est apparu dans les 60 derniers jours.",
                    alert.DentistName + " first appeared in the last 60 days.")),
            _ => emptyAlert
        };

        // The chosen hex colour string is turned into a brush here, so the item carries a
        // ready-to-bind Brush.
        return new StatisticsAlertItem(status, text, BrushFrom(color));
    }

    /// <summary>One published release. Language fields hold that release's own notes.</summary>
    private readonly record struct VersionHistoryEntry(
        string Version,
        string Date,
        string French,
        string English,
        string Spanish,
        string German,
        string Italian,
        string SimplifiedChinese,
        string Hebrew,
        string Portuguese,
        string Russian);

    /// <summary>
    /// UncEquivalent is nullable, so a path can have no network equivalent.
    /// </summary>
    private readonly record struct DestinationPathAnalysis(
        bool IsNetworkPath,
        bool UsesMappedDrive,
        string? UncEquivalent);

    private readonly record struct DestinationFolderCheckResult(
        bool IsAccessible,
        string? ErrorMessage);

    /// <summary>Minimal Win32 import used only to identify mapped drive letters.</summary>
    private static class NativeNetworkMethods
    {
        private const int NoError = 0;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static string? TryGetUncPathForDriveLetter(string driveLetter)
        {
            // Capacity 260 is passed in as the buffer length. Any nonzero result from
            // WNetGetConnection, including a buffer that is too small, yields null.
            var remoteName = new StringBuilder(260);
            var length = remoteName.Capacity;

            try
            {
                return WNetGetConnection(driveLetter, remoteName, ref length) == NoError
                    ? remoteName.ToString()
                    : null;
            }
            catch (EntryPointNotFoundException)
            {
                // If mpr.dll does not export the function, the lookup yields null like any other
                // failure.
                return null;
            }
        }
    }

    /// <summary>
    /// Each item pairs the current and previous values for one label, together with their display
    /// heights and a tooltip.
    /// </summary>
    private sealed record StatisticsTrendItem(
        string Label,
        int CurrentCases,
        int PreviousCases,
        double CurrentHeight,
        double PreviousHeight,
        string Tooltip);

    private sealed record StatisticsAlertItem(string Status, string Text, Brush Color);

    private sealed partial record StatisticsPlatformItem(int Rank, string Name, string CasesLabel, string Share);
}
