/*
 * Positional record holding one dentist's case summary; PrimaryPlatform and CasesChangePercent are
 * nullable, so either may hold no value.
 */
namespace TalneRo.Core.Statistics;

public sealed record DentistStatistics(
    string Name,
    IReadOnlyList<string> Aliases,
    int Cases,
    double AveragePerWeek,
    double AveragePerMonth,
    DateOnly LastCaseDate,
    string? PrimaryPlatform,
    double? CasesChangePercent,
    bool IsNew,
    bool IsInactive
);
