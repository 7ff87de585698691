/*
 * Immutable records holding one statistics result: a snapshot groups both periods, totals, KPIs,
 * trend, dentist, platform and alert lists, and detail counts.
 */
namespace TalneRo.Core.Statistics;

public sealed record StatisticsDetails(
    int PreviousPeriodCases,
    int ActiveDays,
    string? BusiestDayLabel,
    int BusiestDayCases,
    int PartialCases);

/// <summary>
/// Percent defaults to null, so an alert can be built from a kind and an optional dentist name
/// alone.
/// </summary>
public sealed record StatisticsAlert(StatisticsAlertKind Kind, string? DentistName, double? Percent = null);

public sealed record StatisticsSnapshot(
    StatisticsPeriod Period,
    StatisticsPeriod PreviousPeriod,
    StatisticsTotals Totals,
    StatisticsKpis Kpis,
    IReadOnlyList<StatisticsTrendPoint> Trend,
    IReadOnlyList<DentistStatistics> Dentists,
    IReadOnlyList<PlatformStatistics> Platforms,
    IReadOnlyList<StatisticsAlert> Alerts,
    StatisticsDetails Details,
    bool ContainsPartialData);
