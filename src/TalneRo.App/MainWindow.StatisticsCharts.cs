/*
 * Turns the current statistics snapshot and raw case records into what the statistics view shows:
 * trend bars, alerts, the dentist table and the selected-dentist panel, platform ranking with
 * donut slices, detail figures and change labels. Most refresh methods read the shared
 * _statisticsSnapshot and return without touching the UI when it is null. Dentist filtering reads
 * the same search box text in both the table and the details list. Clicking a period button stores
 * the new period kind, updates the button states, saves settings and only then calls
 * RefreshStatisticsUi, so the refresh sees the new kind.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalneRo.Core.Cases;
using TalneRo.Core.Statistics;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps the UI language to the culture used for month names and tooltip dates; any language not
    /// listed, including unknown values, falls back to fr-FR.
    /// </summary>
    private CultureInfo GetStatisticsDisplayCulture()
    {
        var cultureName = _language switch
        {
            UiLanguage.Spanish => "es-ES",
            UiLanguage.German => "de-DE",
            UiLanguage.Italian => "it-IT",
            UiLanguage.SimplifiedChinese => "zh-CN",
            UiLanguage.Hebrew => "he-IL",
            UiLanguage.Portuguese => "pt-PT",
            UiLanguage.Russian => "ru-RU",
            UiLanguage.English => "en-GB",
            _ => "fr-FR"
        };

        return CultureInfo.GetCultureInfo(cultureName);
    }

    /// <summary>
    /// Builds the axis label under a trend bar from the abbreviated month of CurrentStart. Monthly
    /// points show only the month; other granularities put the two-digit day above it, so a weekly
    /// point starting on the 5th of March in en-GB reads "05", a line break, then "Mar".
    /// </summary>
    private string FormatStatisticsTrendLabel(StatisticsTrendPoint point)
    {
        var culture = GetStatisticsDisplayCulture();
        var month = culture.DateTimeFormat.GetAbbreviatedMonthName(point.CurrentStart.Month);
        // Abbreviated month names are lowercase in some cultures, such as French, so they are
        // title-cased to look consistent.
        month = culture.TextInfo.ToTitleCase(month);

        return point.Granularity == StatisticsTrendGranularity.Month
            ? month
            : $"{point.CurrentStart:dd}{Environment.NewLine}{month}";
    }

    private string FormatStatisticsTrendTooltip(StatisticsTrendPoint point)
    {
        var culture = GetStatisticsDisplayCulture();
        // A single-day point shows one full date; a range shows the year only on its end date, as
        // "3 Mar – 9 Mar" followed by the end year.
        var period = point.CurrentStart == point.CurrentEnd
            ? point.CurrentStart.ToString("d MMM yyyy", culture)
            : point.CurrentStart.ToString("d MMM", culture) + " – " +
              point.CurrentEnd.ToString("d MMM yyyy", culture);

        return T(
            $"{period} · {point.CurrentCases} cas actuels · {point.PreviousCases} précédemment",
            $"{period} · {point.CurrentCases} current cases · {point.PreviousCases} previously");
    }

        private void RefreshStatisticsTrend()
    {
        if (_statisticsSnapshot is null) return;
        // Both series share one scale, so their bars can be compared. The floor of 1 keeps the
        // later division from being by zero when every count is zero.
        var maximum = Math.Max(1, _statisticsSnapshot.Trend.SelectMany(point => new[] { point.CurrentCases, point.PreviousCases }).Max());
        // Bar heights are scaled so the largest count reaches 132, with a 3 minimum so zero counts
        // still show a sliver. With a maximum of 20, a count of 5 gives 33 and a count of 0 gives
        // 3.
        StatisticsTrendItemsControl.ItemsSource = _statisticsSnapshot.Trend.Select(point => new StatisticsTrendItem(
                FormatStatisticsTrendLabel(point),
                point.CurrentCases,
                point.PreviousCases,
                Math.Max(3, point.CurrentCases / (double)maximum * 132),
                Math.Max(3, point.PreviousCases / (double)maximum * 132),
                FormatStatisticsTrendTooltip(point)))
            .ToArray();
    }

    private void RefreshStatisticsAlerts()
    {
        if (_statisticsSnapshot is null) return;
        StatisticsAlertsItemsControl.ItemsSource = _statisticsSnapshot.Alerts.Select(CreateStatisticsAlertItem).ToArray();
        // The empty-state text shows only when there are no alerts.
        StatisticsAlertsEmptyTextBlock.Visibility = _statisticsSnapshot.Alerts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshStatisticsDentistTable()
    {
        if (_statisticsSnapshot is null) return;
        // The trimmed search matches everything when it is empty; otherwise it keeps dentists
        // whose name or any alias contains it, ignoring case under the current culture.
        var search = StatisticsDentistSearchTextBox.Text.Trim();
        // The alias column stays blank when the only alias is the name itself, ignoring case.
        // Averages use "0.#", so 4.0 shows as "4" and 3.46 as "3.5". The inactive status wins over
        // new, and each status has its own colour.
        var rows = _statisticsSnapshot.Dentists
            .Where(dentist => search.Length == 0 ||
                              dentist.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                              dentist.Aliases.Any(alias => alias.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
            .Select(dentist => new StatisticsDentistItem(
                dentist.Name,
                dentist.Aliases.Count == 1 && string.Equals(dentist.Aliases[0], dentist.Name, StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : string.Join(", ", dentist.Aliases),
                dentist.Cases,
                dentist.AveragePerWeek.ToString("0.#", CultureInfo.CurrentCulture),
                dentist.AveragePerMonth.ToString("0.#", CultureInfo.CurrentCulture),
                dentist.LastCaseDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                dentist.PrimaryPlatform ?? "—",
                FormatStatisticsChangeShort(dentist.CasesChangePercent),
                dentist.IsInactive ? T("Inactif", "Inactive") : dentist.IsNew ? T("Nouveau", "New") : T("Actif", "Active"),
                dentist.IsInactive ? BrushFrom("#D9822B") : dentist.IsNew ? BrushFrom("#2F80ED") : BrushFrom("#2EA44F")))
            .ToArray();

        StatisticsDentistItemsControl.ItemsSource = rows;
        StatisticsDentistEmptyTextBlock.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Looks up the selected dentist by name, ignoring case. A blank selection, a missing snapshot
    /// or a name no longer in the snapshot collapses the panel.
    /// </summary>
    private void RefreshSelectedDentistPanel(IReadOnlyList<StatisticsCaseRecord> records, StatisticsPeriod period)
    {
        var selected = string.IsNullOrWhiteSpace(_selectedStatisticsDentist)
            ? null
            : _statisticsSnapshot?.Dentists.FirstOrDefault(dentist => string.Equals(dentist.Name, _selectedStatisticsDentist, StringComparison.OrdinalIgnoreCase));

        if (selected is null)
        {
            StatisticsDentistPanel.Visibility = Visibility.Collapsed;
            return;
        }

        StatisticsDentistPanel.Visibility = Visibility.Visible;
        StatisticsDentistPanelTitleTextBlock.Text = selected.Name;
        StatisticsDentistPanelSummaryTextBlock.Text = T(
            $"{selected.Cases} cas · moyenne {selected.AveragePerWeek:0.#}/semaine · dernière activité le {selected.LastCaseDate:dd/MM/yyyy}",
            $"{selected.Cases} cases · average {selected.AveragePerWeek:0.#}/week · last activity on {selected.LastCaseDate:yyyy-MM-dd}");
        StatisticsDentistAliasesTextBlock.Text = selected.Aliases.Count == 0 ? "—" : string.Join(" · ", selected.Aliases);

        // Each record's dentist name goes through DentistAliasResolver with the explicit mappings,
        // so aliases count toward the canonical name. Records are dated by their local processing
        // day, and only days inside the period, bounds included, are kept.
        var dentistRecords = records
            .Select(record => new
            {
                Record = record,
                Dentist = DentistAliasResolver.Resolve(record.DentistName, _caseSheetPrintRules.DentistFolderRules.ExplicitMappings),
                Date = DateOnly.FromDateTime(record.ProcessedAtUtc.ToLocalTime().Date)
            })
            .Where(item => string.Equals(item.Dentist, selected.Name, StringComparison.OrdinalIgnoreCase) &&
                           item.Date >= period.Start &&
                           item.Date <= period.End)
            .ToArray();

        // History lists at most the 12 most recent days that have cases, newest first, with the
        // number of cases on each day.
        StatisticsDentistHistoryItemsControl.ItemsSource = dentistRecords
            .GroupBy(item => item.Date)
            .OrderByDescending(group => group.Key)
            .Take(12)
            .Select(group => T($"{group.Key:dd/MM/yyyy} · {group.Count()} cas", $"{group.Key:yyyy-MM-dd} · {group.Count()} cases"))
            .ToArray();

        // Records with a blank platform are grouped under a "not provided" label. Grouping ignores
        // case, so different spellings of one platform merge, and groups are ordered by case
        // count, largest first.
        StatisticsDentistPlatformItemsControl.ItemsSource = dentistRecords
            .GroupBy(item => string.IsNullOrWhiteSpace(item.Record.Platform) ? T("Non renseignée", "Not provided") : item.Record.Platform, StringComparer.OrdinalIgnoreCase)
            .Select(group => new StatisticsDentistPlatformItem(group.Key, group.Count()))
            .OrderByDescending(item => item.Cases)
            .ToArray();
    }

    private void RefreshStatisticsPlatforms()
    {
        if (_statisticsSnapshot is null) return;

        // Rank follows the snapshot's platform order, starting at 1. Share is a fraction formatted
        // as a whole percentage, so 0.4 shows as 40 percent.
        StatisticsPlatformRankingItemsControl.ItemsSource = _statisticsSnapshot.Platforms
            .Select((platform, index) => new StatisticsPlatformItem(
                index + 1,
                platform.Name,
                $"{platform.Cases} {T("cas", "cases")}",
                platform.Share.ToString("P0", CultureInfo.CurrentCulture)))
            .ToArray();

        // With no platforms the donut is cleared and its empty-state text is shown instead.
        if (_statisticsSnapshot.Platforms.Count == 0)
        {
            StatisticsPlatformDonutItemsControl.ItemsSource = null;
            StatisticsPlatformEmptyTextBlock.Visibility = Visibility.Visible;
            return;
        }

        StatisticsPlatformEmptyTextBlock.Visibility = Visibility.Collapsed;
        // Centre and radius of 72 make the slices fill a 144 by 144 area.
        var center = new Point(72, 72);
        var radius = 72.0;
        var startAngle = 0.0;
        var slices = new List<StatisticsPlatformSlice>();

        // Slices are laid end to end: each sweep is share times 360 degrees and starts where the
        // previous one ended. Shares of 0.5, 0.3 and 0.2 give sweeps of 180, 108 and 72 that start
        // at 0, 180 and 288.
        foreach (var platform in _statisticsSnapshot.Platforms)
        {
            var sweepAngle = platform.Share * 360.0;
            slices.Add(new StatisticsPlatformSlice(
                platform.Name,
                GetStatisticsPlatformBrush(platform.Name),
                BuildPieSliceGeometry(center, radius, startAngle, sweepAngle)));
            startAngle += sweepAngle;
        }

        StatisticsPlatformDonutItemsControl.ItemsSource = slices;
    }

    /// <summary>
    /// Colour is chosen by substring, ignoring case, and the checks run in order, so a name
    /// containing both "Medit" and "Dexis" gets the Medit colour. Unmatched names get grey.
    /// </summary>
    private static Brush GetStatisticsPlatformBrush(string platformName)
    {
        if (platformName.Contains("Medit", StringComparison.OrdinalIgnoreCase)) return BrushFrom("#4C8DFF");
        if (platformName.Contains("DS Core", StringComparison.OrdinalIgnoreCase)) return BrushFrom("#34C759");
        if (platformName.Contains("Shining", StringComparison.OrdinalIgnoreCase)) return BrushFrom("#FF9F0A");
        if (platformName.Contains("Dexis", StringComparison.OrdinalIgnoreCase)) return BrushFrom("#AF52DE");
        if (platformName.Contains("Allied", StringComparison.OrdinalIgnoreCase)) return BrushFrom("#5AC8FA");
        return BrushFrom("#8E8E93");
    }

    private void RefreshStatisticsDetails(IReadOnlyList<StatisticsCaseRecord> records, StatisticsPeriod period)
    {
        if (_statisticsSnapshot is null) return;

        // Here the search only matches the resolved dentist name, not aliases as the table does,
        // and it filters records before they are split by period.
        var search = StatisticsDentistSearchTextBox.Text.Trim();
        var scoped = records
            .Select(record => new
            {
                Record = record,
                Date = DateOnly.FromDateTime(record.ProcessedAtUtc.ToLocalTime().Date),
                Dentist = DentistAliasResolver.Resolve(record.DentistName, _caseSheetPrintRules.DentistFolderRules.ExplicitMappings)
            })
            .Where(item => search.Length == 0 || item.Dentist.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .ToArray();

        // The current and previous windows both include their end dates. A record counts in both
        // lists if the two ranges overlap.
        var current = scoped.Where(item => item.Date >= period.Start && item.Date <= period.End).ToArray();
        var previous = scoped.Where(item => item.Date >= period.Previous.Start && item.Date <= period.Previous.End).ToArray();
        // The busiest day has the most cases, and a tie goes to the earliest day. With no current
        // records it is null, so the list shows "—" and 0.
        var busiestDay = current.GroupBy(item => item.Date)
            .Select(group => new { Day = group.Key, Cases = group.Count() })
            .OrderByDescending(item => item.Cases)
            .ThenBy(item => item.Day)
            .FirstOrDefault();

        StatisticsDetailItemsControl.ItemsSource = new[]
        {
            new StatisticsDetailItem(T("Cas période précédente", "Previous period cases"), previous.Length.ToString(CultureInfo.InvariantCulture)),
            new StatisticsDetailItem(T("Jours avec activité", "Days with activity"), current.Select(item => item.Date).Distinct().Count().ToString(CultureInfo.InvariantCulture)),
            new StatisticsDetailItem(T("Jour le plus actif", "Busiest day"), busiestDay?.Day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—"),
            new StatisticsDetailItem(T("Cas ce jour-là", "Cases that day"), (busiestDay?.Cases ?? 0).ToString(CultureInfo.InvariantCulture)),
            new StatisticsDetailItem(T("Données partielles", "Partial records"), current.Count(item => item.Record.IsPartial).ToString(CultureInfo.InvariantCulture))
        };
    }

    /// <summary>
    /// A null change means there is no baseline. A negative change shows its absolute value after a
    /// down arrow, so -12.34 reads "▼ 12.3 %". Exactly zero reads as stable.
    /// </summary>
    private string FormatStatisticsChange(double? change)
    {
        if (change is null) return T("Pas de base de comparaison", "No comparison baseline");
        return change.Value switch
        {
            > 0 => $"▲ {change.Value:0.#} % {T("vs période précédente", "vs previous period")}",
            < 0 => $"▼ {Math.Abs(change.Value):0.#} % {T("vs période précédente", "vs previous period")}",
            _ => T("Stable vs période précédente", "Stable vs previous period")
        };
    }

    /// <summary>
    /// Short form for the table. NaN matches neither relational pattern, so like zero it falls to
    /// "Stable".
    /// </summary>
    private string FormatStatisticsChangeShort(double? change)
    {
        return change switch
        {
            null => "—",
            > 0 => $"▲ {change.Value:0.#} %",
            < 0 => $"▼ {Math.Abs(change.Value):0.#} %",
            _ => T("Stable", "Stable")
        };
    }

    private static string? TryReadLegacyPlatform(string caseKey)
    {
        // Splitting with a limit of 2 always yields at least one part, so parts[0] is the text
        // before the first '|', or the whole key when there is none.
        var parts = caseKey.Split('|', 2, StringSplitOptions.None);

        return LabPlatformExtensions.TryParseCode(parts[0], out var platform)
            ? platform.DisplayName()
            : null;
    }

    private void StatisticsPeriodButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold a StatisticsPeriodKind name, or a numeric value, which
        // Enum.TryParse also accepts. Any other sender or tag is ignored.
        if (sender is not Button button || button.Tag is not string tag ||
            !Enum.TryParse<StatisticsPeriodKind>(tag, out var kind))
        {
            return;
        }

        _statisticsPeriodKind = kind;
        SetStatisticsPeriodButtonStates();
        SaveCurrentSettings();
        RefreshStatisticsUi();
    }

}
