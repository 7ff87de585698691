/*
 * Enumerates statistics reporting periods, trend bucket sizes and alert kinds.
 */
namespace TalneRo.Core.Statistics;

public enum StatisticsPeriodKind
{
    Last7Days = 0,
    Last30Days = 1,
    Last90Days = 2,
    CurrentYear = 3,
    Custom = 4
}

public enum StatisticsTrendGranularity
{
    /// <summary>
    /// Zero-valued, so Day is the default granularity.
    /// </summary>
    Day = 0,
    Week = 1,
    Month = 2
}

public enum StatisticsAlertKind
{
    Decline = 0,
    Inactive = 1,
    New = 2
}
