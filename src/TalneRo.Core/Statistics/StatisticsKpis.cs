/*
 * Single positional record of headline case counts and averages; DominantPlatform and
 * MostActiveDentist may be null.
 */
namespace TalneRo.Core.Statistics;

public sealed record StatisticsKpis(int TotalCases, int TodayCases, int Last7DaysCases, int Last30DaysCases, double AveragePerDay, double AveragePerWeek, int ActiveDentists, string? DominantPlatform, string? MostActiveDentist);
