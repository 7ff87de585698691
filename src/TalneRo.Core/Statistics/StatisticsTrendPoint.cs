/*
 * Record pairing current and previous date ranges with their case counts at one
 * StatisticsTrendGranularity.
 */
namespace TalneRo.Core.Statistics;

public sealed record StatisticsTrendPoint(
    DateOnly CurrentStart,
    DateOnly CurrentEnd,
    DateOnly PreviousStart,
    DateOnly PreviousEnd,
    StatisticsTrendGranularity Granularity,
    int CurrentCases,
    int PreviousCases
);
