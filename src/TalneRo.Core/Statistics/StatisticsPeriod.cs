namespace TalneRo.Core.Statistics;

/// <summary>
/// One processed case as the statistics store keeps it. Partial records come from migrated
/// history and carry no dentist or tooth count.
/// </summary>
public sealed record StatisticsCaseRecord(
    DateTimeOffset ProcessedAtUtc,
    string CaseKey,
    string? Platform,
    string? DentistName,
    int? ToothCount,
    bool IsPartial);

/// <summary>
/// CasesChangePercent is null when the previous period had no case and this one has some.
/// </summary>
public sealed record StatisticsTotals(int Cases, int Dentists, double? CasesChangePercent);

/// <summary>
/// An inclusive range of local days.
/// </summary>
public sealed record StatisticsPeriod(DateOnly Start, DateOnly End)
{
    public int DayCount => End.DayNumber - Start.DayNumber + 1;

    /// <summary>
    /// The window of the same length that ends the day before Start.
    /// </summary>
    public StatisticsPeriod Previous => new(Start.AddDays(-DayCount), Start.AddDays(-1));

    /// <summary>
    /// Builds a period ending today; Custom has no dates of its own and is built from its two
    /// dates with the constructor instead.
    /// </summary>
    public static StatisticsPeriod Create(StatisticsPeriodKind kind, DateOnly today) => kind switch
    {
        StatisticsPeriodKind.Last7Days => new(today.AddDays(-6), today),
        StatisticsPeriodKind.Last30Days => new(today.AddDays(-29), today),
        StatisticsPeriodKind.Last90Days => new(today.AddDays(-89), today),
        StatisticsPeriodKind.CurrentYear => new(new DateOnly(today.Year, 1, 1), today),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "A custom period needs its own start and end dates.")
    };
}
