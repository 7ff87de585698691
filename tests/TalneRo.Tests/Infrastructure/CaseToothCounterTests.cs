/*
 * Tests that CaseToothCounter.TryCountTeeth counts the distinct FDI tooth numbers found in a
 * case's source JSON, and returns null when there are none.
 */
using TalneRo.Core.Cases;
using TalneRo.Infrastructure.Statistics;

namespace TalneRo.Tests.Infrastructure;

public sealed class CaseToothCounterTests
{
    private static DentalCase Case(params CaseFile[] files) =>
        new(LabPlatform.Shining3D, "SH-1", null, "o", null, "Dr A", "P", new DateOnly(2026, 1, 1), files);

    [Fact]
    public void Counts_distinct_fdi_teeth_of_the_order_json_and_nothing_without_teeth()
    {
        // Teeth appear twice in this JSON: as strings inside the escaped JSON in content (14, 15)
        // and as integers under items (15, 36, 99). The expected count of 3 is 14, 15 and 36: the
        // repeated 15 counts once and 99 is not an FDI tooth.
        var order = new CaseFile("Shining3D-order-1.json", CaseFileKind.Source,
            """{"content":"{\"tooths\":[{\"number\":\"14\"},{\"number\":\"15\"}]}","items":[{"teeth":[15, 36, 99]}]}""");

        Assert.Equal(3, new CaseToothCounter().TryCountTeeth(Case(order, new CaseFile("upper.stl", CaseFileKind.Scan, "solid"))));
        // A source file without teeth gives null rather than zero.
        Assert.Null(new CaseToothCounter().TryCountTeeth(Case(new CaseFile("raw.json", CaseFileKind.Source, """{"demo":true}"""))));
    }
}
