/*
 * Turns processed case records into a statistics snapshot for one period, compared with the period
 * before it. Build first reduces the records to one per case key, assigns each a local calendar
 * day and a resolved dentist name, and sorts them by day. It then splits them into the current and
 * previous periods. From those arrays it derives totals, KPIs, per-dentist and per-platform
 * figures, a trend series and alerts. The helpers only read the arrays that Build passes down and
 * share no other state.
 */
using System.Globalization;
using TalneRo.Core.Rules;

namespace TalneRo.Core.Statistics;

public static class StatisticsEngine
{
    /// <summary>
    /// Both cases and teeth must fall by at least this percentage before a decline alert is raised.
    /// </summary>
    private const double DeclineThreshold = -30.0;
    /// <summary>
    /// Fraction of cases that must carry a tooth count, in each period, before the teeth comparison
    /// is trusted.
    /// </summary>
    private const double MinimumToothCoverage = 0.8;
    private const int MinimumCasesForTrendAlert = 5;

    public static StatisticsSnapshot Build(
        IEnumerable<StatisticsCaseRecord> records,
        StatisticsPeriod period,
        IReadOnlyList<DentistFolderNameMapping> dentistMappings,
        DateOnly today,
        TimeZoneInfo? timeZone = null)
    {
        ArgumentNullException.ThrowIfNull(records);
        if (period.End < period.Start)
            throw new ArgumentException("The statistics end date must not precede its start date.", nameof(period));
        timeZone ??= TimeZoneInfo.Local;

        // Duplicates of a case key (case-insensitive) collapse to one record: a complete record
        // beats a partial one, and among equals the latest ProcessedAtUtc wins. The ascending day
        // order is required later, because BuildAlerts reads the first element as the earliest day
        // in the history.
        var normalized = records
            .Where(record => record is not null && !string.IsNullOrWhiteSpace(record.CaseKey))
            .GroupBy(record => record.CaseKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(record => !record.IsPartial).ThenByDescending(record => record.ProcessedAtUtc).First())
            .Select(record =>
            {
                // The UTC timestamp is converted to the caller's zone before the date is taken, so
                // a case near midnight counts on the local day it was processed.
                var localDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(record.ProcessedAtUtc, timeZone).Date);
                return new ResolvedRecord(record, localDate, DentistAliasResolver.Resolve(record.DentistName, dentistMappings));
            })
            .OrderBy(record => record.LocalDate)
            .ToArray();

        var previousPeriod = period.Previous;
        var currentRecords = InPeriod(normalized, period);
        var previousRecords = InPeriod(normalized, previousPeriod);
        var currentTotals = InternalTotalsFor(currentRecords);
        var previousTotals = InternalTotalsFor(previousRecords);
        var dentists = BuildDentists(normalized, currentRecords, previousRecords, period, today);
        var platforms = BuildPlatforms(currentRecords);
        // Days with no cases are absent, so the later day count only covers active days. Ties on
        // the busiest day go to the earliest date.
        var casesByDay = currentRecords.GroupBy(record => record.LocalDate)
            .Select(group => new { Day = group.Key, Cases = group.Count() })
            .OrderByDescending(item => item.Cases)
            .ThenBy(item => item.Day)
            .ToArray();
        var busiestDay = casesByDay.FirstOrDefault();
        // The today, 7-day and 30-day counts scan the whole history and ignore the chosen period.
        // The 7-day window is today minus 6 through today inclusive. The daily and weekly averages
        // divide by every day in the period, including days with no cases.
        var kpis = new StatisticsKpis(
            currentRecords.Length,
            normalized.Count(record => record.LocalDate == today),
            normalized.Count(record => record.LocalDate >= today.AddDays(-6) && record.LocalDate <= today),
            normalized.Count(record => record.LocalDate >= today.AddDays(-29) && record.LocalDate <= today),
            currentRecords.Length / (double)period.DayCount,
            currentRecords.Length / (double)period.DayCount * 7.0,
            dentists.Count,
            platforms.FirstOrDefault()?.Name,
            dentists.FirstOrDefault()?.Name);

        return new StatisticsSnapshot(
            period,
            previousPeriod,
            new StatisticsTotals(currentTotals.Cases, dentists.Count, PercentChange(currentTotals.Cases, previousTotals.Cases)),
            kpis,
            BuildTrend(currentRecords, previousRecords, period),
            dentists,
            platforms,
            BuildAlerts(normalized, currentTotals, previousTotals, previousPeriod, today),
            new StatisticsDetails(
                previousRecords.Length,
                casesByDay.Length,
                busiestDay?.Day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                busiestDay?.Cases ?? 0,
                currentRecords.Count(record => record.Source.IsPartial)),
            currentRecords.Any(record => record.Source.IsPartial));
    }

    /// <summary>
    /// Both bounds are inclusive, matching the way DayCount is used as a divisor elsewhere.
    /// </summary>
    private static ResolvedRecord[] InPeriod(IEnumerable<ResolvedRecord> records, StatisticsPeriod period) =>
        records.Where(record => record.LocalDate >= period.Start && record.LocalDate <= period.End).ToArray();

    private static InternalTotals InternalTotalsFor(IReadOnlyCollection<ResolvedRecord> records)
    {
        // A case without a tooth count adds 0 to Teeth but lowers ToothCoverage. For example, 8 of
        // 10 cases with counts gives a coverage of 0.8.
        var casesWithToothCount = records.Count(record => record.Source.ToothCount is not null);
        return new InternalTotals(
            records.Count,
            records.Sum(record => record.Source.ToothCount ?? 0),
            records.Count == 0 ? 0.0 : casesWithToothCount / (double)records.Count);
    }

    private static IReadOnlyList<DentistStatistics> BuildDentists(
        IReadOnlyList<ResolvedRecord> all,
        IReadOnlyList<ResolvedRecord> current,
        IReadOnlyList<ResolvedRecord> previous,
        StatisticsPeriod period,
        DateOnly today)
    {
        // Only dentists with a case in the current period appear, and an empty resolved name drops
        // a case. The first and last days come from the full history, which always contains this
        // group's records because current is drawn from it.
        return current.Where(record => record.Dentist.Length > 0)
            .GroupBy(record => record.Dentist, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var name = group.Key;
                var records = group.ToArray();
                var previousCount = previous.Count(record => string.Equals(record.Dentist, name, StringComparison.OrdinalIgnoreCase));
                var allOfDentist = all.Where(record => string.Equals(record.Dentist, name, StringComparison.OrdinalIgnoreCase)).ToArray();
                var firstDay = allOfDentist.Min(record => record.LocalDate);
                var lastDay = allOfDentist.Max(record => record.LocalDate);
                // The main platform is the most frequent trimmed, non-blank platform among the
                // current cases. Ties are broken alphabetically, and it is null when no case has a
                // platform.
                var platform = records.Where(record => !string.IsNullOrWhiteSpace(record.Source.Platform))
                    .GroupBy(record => record.Source.Platform!.Trim(), StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(platform => platform.Count())
                    .ThenBy(platform => platform.Key, StringComparer.CurrentCultureIgnoreCase)
                    .Select(platform => platform.Key).FirstOrDefault();
                // Aliases are the raw, trimmed dentist names from the whole history that resolved
                // to this dentist, deduplicated without regard to case.
                var aliases = allOfDentist.Select(record => record.Source.DentistName?.Trim())
                    .Where(alias => !string.IsNullOrWhiteSpace(alias))
                    .Cast<string>()
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(alias => alias, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
                // Per-week and per-month rates scale the daily rate by 7 and 30.44. For example,
                // 12 cases in a 30-day period give 2.8 per week. The New flag means first seen
                // within the last 60 days, and the Inactive flag means no case in the last 14
                // days.
                return new DentistStatistics(
                    name,
                    aliases,
                    records.Length,
                    records.Length / (double)period.DayCount * 7.0,
                    records.Length / (double)period.DayCount * 30.44,
                    lastDay,
                    platform,
                    PercentChange(records.Length, previousCount),
                    firstDay >= today.AddDays(-59),
                    lastDay <= today.AddDays(-14));
            })
            .OrderByDescending(dentist => dentist.Cases)
            .ThenBy(dentist => dentist.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Blank platforms are pooled under a single label. The share is a fraction between 0 and 1 of
    /// the current cases, not a percentage.
    /// </summary>
    private static IReadOnlyList<PlatformStatistics> BuildPlatforms(IReadOnlyList<ResolvedRecord> current) =>
        current.GroupBy(record => string.IsNullOrWhiteSpace(record.Source.Platform) ? "Non renseignée" : record.Source.Platform.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new PlatformStatistics(group.Key, group.Count(), current.Count == 0 ? 0.0 : group.Count() / (double)current.Count))
            .OrderByDescending(platform => platform.Cases)
            .ThenBy(platform => platform.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    private static IReadOnlyList<StatisticsAlert> BuildAlerts(
        IReadOnlyList<ResolvedRecord> normalized,
        InternalTotals current,
        InternalTotals previous,
        StatisticsPeriod previousPeriod,
        DateOnly today)
    {
        var alerts = new List<StatisticsAlert>();
        // A decline is only reported when the history reaches back to the start
        // of the previous period, so a period without earlier data is not
        // mistaken for a drop in activity.
        var previousHistoryIsComplete = normalized.Count > 0 && normalized[0].LocalDate <= previousPeriod.Start;
        // All conditions must hold. For example, 20 cases and 60 teeth falling to 12 cases and 40
        // teeth gives -40% and about -33.3%, which raises the alert. A rise in teeth with a fall
        // in cases does not.
        if (previousHistoryIsComplete
            && current.Cases >= MinimumCasesForTrendAlert
            && previous.Cases >= MinimumCasesForTrendAlert
            && current.ToothCoverage >= MinimumToothCoverage
            && previous.ToothCoverage >= MinimumToothCoverage
            && PercentChange(current.Cases, previous.Cases) is { } casesChange
            && casesChange <= DeclineThreshold
            && PercentChange(current.Teeth, previous.Teeth) is { } teethChange
            && teethChange <= DeclineThreshold)
        {
            // The alert carries the change in cases; the change in teeth is used only as a gate.
            alerts.Add(new StatisticsAlert(StatisticsAlertKind.Decline, null, casesChange));
        }

        // Lifecycle alerts use the full history, not the period. One dentist can get both an
        // Inactive and a New alert if first seen 59 days ago and last seen 14 or more days ago.
        var lifecycles = normalized.Where(record => record.Dentist.Length > 0)
            .GroupBy(record => record.Dentist, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Name = group.Key, First = group.Min(record => record.LocalDate), Last = group.Max(record => record.LocalDate) })
            .ToArray();
        alerts.AddRange(lifecycles.Where(lifecycle => lifecycle.Last <= today.AddDays(-14))
            .Select(lifecycle => new StatisticsAlert(StatisticsAlertKind.Inactive, lifecycle.Name, null)));
        alerts.AddRange(lifecycles.Where(lifecycle => lifecycle.First >= today.AddDays(-59))
            .Select(lifecycle => new StatisticsAlert(StatisticsAlertKind.New, lifecycle.Name, null)));
        return alerts;
    }

    private static IReadOnlyList<StatisticsTrendPoint> BuildTrend(
        IReadOnlyList<ResolvedRecord> current,
        IReadOnlyList<ResolvedRecord> previous,
        StatisticsPeriod period)
    {
        // Periods longer than 120 days use calendar-month points. Periods of 31 days or fewer use
        // daily points, and everything in between uses 7-day buckets.
        if (period.DayCount > 120)
            return BuildMonthlyTrend(current, previous, period);

        var bucketSize = period.DayCount <= 31 ? 1 : 7;
        var granularity = bucketSize == 1 ? StatisticsTrendGranularity.Day : StatisticsTrendGranularity.Week;
        var points = new List<StatisticsTrendPoint>();
        for (var offset = 0; offset < period.DayCount; offset += bucketSize)
        {
            // The last bucket is cut off at the period end. For example, a 45-day period gives six
            // full weeks and a final 3-day bucket for offsets 42 to 44.
            var lastOffset = Math.Min(period.DayCount - 1, offset + bucketSize - 1);
            var currentStart = period.Start.AddDays(offset);
            var currentEnd = period.Start.AddDays(lastOffset);
            // Each previous bucket sits at the same offset from the previous period's start, so
            // points compare like positions rather than like calendar dates.
            var previousStart = period.Previous.Start.AddDays(offset);
            var previousEnd = period.Previous.Start.AddDays(lastOffset);
            points.Add(CreateTrendPoint(current, previous, currentStart, currentEnd, previousStart, previousEnd, granularity));
        }
        return points;
    }

    private static IReadOnlyList<StatisticsTrendPoint> BuildMonthlyTrend(
        IReadOnlyList<ResolvedRecord> current,
        IReadOnlyList<ResolvedRecord> previous,
        StatisticsPeriod period)
    {
        var points = new List<StatisticsTrendPoint>();
        var currentStart = period.Start;
        var dayOffset = 0;
        while (currentStart <= period.End)
        {
            // Segments follow calendar months but are clipped to the period. A period starting on
            // the 15th of a 31-day month has a 17-day first segment.
            var nextMonth = new DateOnly(currentStart.Year, currentStart.Month, 1).AddMonths(1);
            var currentEnd = nextMonth.AddDays(-1) < period.End ? nextMonth.AddDays(-1) : period.End;
            var segmentDays = currentEnd.DayNumber - currentStart.DayNumber + 1;
            // Previous segments copy the current segments' lengths in sequence, starting from the
            // previous period's start. They need not line up with calendar months.
            var previousStart = period.Previous.Start.AddDays(dayOffset);
            var previousEnd = previousStart.AddDays(segmentDays - 1);
            points.Add(CreateTrendPoint(current, previous, currentStart, currentEnd, previousStart, previousEnd, StatisticsTrendGranularity.Month));
            dayOffset += segmentDays;
            currentStart = currentEnd.AddDays(1);
        }
        return points;
    }

    private static StatisticsTrendPoint CreateTrendPoint(
        IReadOnlyList<ResolvedRecord> current,
        IReadOnlyList<ResolvedRecord> previous,
        DateOnly currentStart,
        DateOnly currentEnd,
        DateOnly previousStart,
        DateOnly previousEnd,
        StatisticsTrendGranularity granularity)
    {
        // Both counts use inclusive bounds.
        return new StatisticsTrendPoint(
            currentStart,
            currentEnd,
            previousStart,
            previousEnd,
            granularity,
            current.Count(record => record.LocalDate >= currentStart && record.LocalDate <= currentEnd),
            previous.Count(record => record.LocalDate >= previousStart && record.LocalDate <= previousEnd));
    }

    /// <summary>
    /// Returns a signed percentage, so 12 against 20 gives -40. It returns 0 when both values are
    /// zero, and null when only the previous value is zero, because no finite rise can be stated.
    /// </summary>
    private static double? PercentChange(int current, int previous)
    {
        if (previous != 0)
            return (double)(current - previous) / previous * 100.0;
        return current == 0 ? 0.0 : null;
    }

    /// <summary>
    /// LocalDate is the zone-adjusted processing day. An empty Dentist means no dentist could be
    /// resolved, and such records are excluded from the dentist figures and lifecycle alerts.
    /// </summary>
    private sealed record ResolvedRecord(StatisticsCaseRecord Source, DateOnly LocalDate, string Dentist);

    private sealed record InternalTotals(int Cases, int Teeth, double ToothCoverage);
}
