/*
 * Holds fleet-wide counts of licenses, active licenses, connected devices and processed cases.
 */
namespace TalneRo.Core.DevSpace;

public sealed class FleetStatsInfo
{
    public int TotalLicenses { get; set; }
    public int ActiveLicenses { get; set; }
    public int ConnectedDevices { get; set; }
    public int TotalCasesProcessedAllTime { get; set; }
}
