/*
 * Tests the fixed demo cases from DemoCaseFactory, the parsing of LabPlatform codes and aliases,
 * and PlatformServiceStartPolicy's cut-off for which cases count after the service starts.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Demo;

namespace TalneRo.Tests.Core;

public sealed class PlatformRulesTests
{
    [Fact]
    public void Demo_cases_give_one_case_per_platform_with_scans_source_and_sheet()
    {
        var cases = DemoCaseFactory.CreateTodayCases(new DateOnly(2026, 1, 5));

        // The demo cases come one per platform in this fixed order.
        Assert.Equal([LabPlatform.Medit, LabPlatform.DsCore, LabPlatform.Shining3D, LabPlatform.Itero], cases.Select(c => c.Platform));
        var shining = cases[2];
        // The third case carries fixed tracking and dentist values and is received on the day
        // passed to the factory.
        Assert.Equal(("SH-37DC069E", "Dr VALMONT", new DateOnly(2026, 1, 5)), (shining.TrackingCode, shining.DentistName, shining.ReceivedOn));
        Assert.Equal(["Shining3D-upper.stl", "Shining3D-lower.stl", "Shining3D-raw.json", "case-sheet.pdf"], shining.Files.Select(f => f.FileName));
        Assert.Equal("ML-00001", cases[0].TrackingCode);
    }

    [Fact]
    public void Platform_codes_round_trip_and_aliases_parse()
    {
        foreach (var platform in Enum.GetValues<LabPlatform>().Where(p => p != LabPlatform.Unknown))
        {
            // Every platform except Unknown parses back from its lowercased code, so parsing
            // ignores case.
            Assert.True(LabPlatformExtensions.TryParseCode(platform.Code().ToLowerInvariant(), out var parsed));
            Assert.Equal(platform, parsed);
        }

        // An alias with surrounding spaces is trimmed and resolves; blank or null input is
        // refused.
        Assert.True(LabPlatformExtensions.TryParseCode(" is connect ", out var dexis));
        Assert.Equal(LabPlatform.Dexis, dexis);
        Assert.False(LabPlatformExtensions.TryParseCode("  ", out _));
        Assert.False(LabPlatformExtensions.TryParseCode(null, out _));
    }

    [Fact]
    public void Service_start_policy_keeps_cases_from_the_start_day_on()
    {
        var start = new DateTimeOffset(2026, 2, 10, 12, 0, 0, TimeSpan.Zero);
        // The start day is taken from the local time of the start, so the test holds in any time
        // zone.
        var startDay = DateOnly.FromDateTime(start.LocalDateTime);

        Assert.True(PlatformServiceStartPolicy.IsCaseEligible(startDay, start));
        Assert.False(PlatformServiceStartPolicy.IsCaseEligible(startDay.AddDays(-1), start));
        // A null start time makes every case eligible, however old.
        Assert.True(PlatformServiceStartPolicy.IsCaseEligible(startDay.AddDays(-100), null));
    }
}
