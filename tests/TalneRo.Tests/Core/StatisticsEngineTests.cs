/*
 * Tests StatisticsEngine.Build and StatisticsPeriod. The engine compares a period with the equally
 * long period before it. It removes duplicate case keys and merges dentists through the enabled
 * name mappings. It computes percentage changes and platform shares, daily trend points, KPIs and
 * alerts, and flags partial records. Record places each record at noon UTC a given number of days
 * before Today.
 */
using TalneRo.Core.Rules;
using TalneRo.Core.Statistics;

namespace TalneRo.Tests.Core;

public sealed class StatisticsEngineTests
{
    private static readonly DateOnly Today = new(2026, 3, 31);

    private static StatisticsCaseRecord Record(string key, int daysAgo, string? dentist, string platform = "Dexis", bool partial = false) =>
        new(new DateTimeOffset(Today.AddDays(-daysAgo).ToDateTime(new TimeOnly(12, 0)), TimeSpan.Zero), key, platform, dentist, 2, partial);

    [Fact]
    public void Snapshot_compares_two_periods_and_merges_aliased_dentists()
    {
        // Key c appears twice and must count once. Record d has no dentist and is partial. Records
        // e and f fall in the previous period.
        var records = new[]
        {
            Record("a", 0, "Dr MARTIN"),
            Record("b", 1, "Docteur Martin", "Medit Link"),
            Record("c", 2, "Dr Durand"),
            Record("c", 2, "Dr Durand"),
            Record("d", 3, null, partial: true),
            Record("e", 8, "Dr Martin"),
            Record("f", 9, "Dr Durand")
        };
        var mappings = new[]
        {
            new DentistFolderNameMapping { From = "Docteur Martin", To = "Dr Martin" },
            new DentistFolderNameMapping { From = "Dr MARTIN", To = "Dr Martin" },
            new DentistFolderNameMapping { Enabled = false, From = "Dr Durand", To = "Dr Martin" }
        };
        // Last7Days ending Today spans Today-6 to Today; the previous period is the seven days
        // before that.
        var period = StatisticsPeriod.Create(StatisticsPeriodKind.Last7Days, Today);

        var snapshot = StatisticsEngine.Build(records, period, mappings, Today, TimeZoneInfo.Utc);

        Assert.Equal(new StatisticsPeriod(Today.AddDays(-13), Today.AddDays(-7)), snapshot.PreviousPeriod);
        // The current period has 4 distinct cases (a, b, c, d) and the previous one has 2 (e, f),
        // so the change is (4 - 2) / 2 = 100%.
        Assert.Equal(new StatisticsTotals(4, 2, 100.0), snapshot.Totals);
        var martin = snapshot.Dentists[0];
        // Both enabled mappings fold records a and b into one dentist with 2 cases, against 1
        // previous case (e), so the change is 100%. The aliases list the raw names that were
        // merged into it.
        Assert.Equal(("Dr Martin", 2, 100.0), (martin.Name, martin.Cases, martin.CasesChangePercent));
        Assert.Equal(["Docteur Martin", "Dr Martin"], martin.Aliases);
        // That mapping is disabled, so the second dentist stays separate: 1 case against 1 gives a
        // change of 0%.
        Assert.Equal(0.0, snapshot.Dentists[1].CasesChangePercent);
        // Records a, c and d are Dexis and b is not, so Dexis holds 3 of the 4 cases, a share of
        // 0.75.
        Assert.Equal(("Dexis", 3, 0.75), (snapshot.Platforms[0].Name, snapshot.Platforms[0].Cases, snapshot.Platforms[0].Share));
        Assert.Equal(1, snapshot.Details.PartialCases);
        Assert.True(snapshot.ContainsPartialData);
        // One trend point for each of the seven days.
        Assert.Equal(7, snapshot.Trend.Count);
        // Only record a falls on Today.
        Assert.Equal(1, snapshot.Kpis.TodayCases);
    }

    [Fact]
    public void Periods_are_made_from_their_kind_and_today()
    {
        Assert.Equal(30, StatisticsPeriod.Create(StatisticsPeriodKind.Last30Days, Today).DayCount);
        Assert.Equal(new StatisticsPeriod(new DateOnly(2026, 1, 1), Today), StatisticsPeriod.Create(StatisticsPeriodKind.CurrentYear, Today));
        // A Custom period has no dates it can derive from Today, so Create throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => StatisticsPeriod.Create(StatisticsPeriodKind.Custom, Today));
    }

    [Fact]
    public void Change_without_previous_cases_is_unknown_and_a_reversed_period_is_refused()
    {
        // A single-day period with no earlier data leaves the change unknown (null), and the
        // dentist who has no previous cases raises a New alert.
        var snapshot = StatisticsEngine.Build([Record("a", 0, "Dr A")], new StatisticsPeriod(Today, Today), [], Today, TimeZoneInfo.Utc);

        Assert.Null(snapshot.Totals.CasesChangePercent);
        Assert.Contains(snapshot.Alerts, alert => alert.Kind == StatisticsAlertKind.New && alert.DentistName == "Dr A");
        // A period whose end is before its start is refused; this call also uses the overload
        // without a time zone.
        Assert.Throws<ArgumentException>(() => StatisticsEngine.Build([], new StatisticsPeriod(Today, Today.AddDays(-1)), [], Today));
    }
}
