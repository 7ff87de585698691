/*
 * Checks that ThreeShapeOrderPackageGenerator turns a Shining3D case into a zipped order package,
 * and that it returns null for cases it cannot build. Each test builds a case with ShiningCase,
 * calls TryBuild, and then opens the returned archive. ReadOrder pulls out the order XML and the
 * generator's AdditionalInfoItem key/value pairs. The tests assert on those pairs and on the
 * archive entry names.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using TalneRo.Core.Cases;
using TalneRo.Infrastructure.ThreeShape;

namespace TalneRo.Tests.Infrastructure;

public sealed class ThreeShapeOrderPackageGeneratorTests
{
    /// <summary>
    /// Builds a Shining3D case with a source JSON, an upper scan and a lower scan. The tooth array
    /// is nested as an escaped string inside "content". Any rootFields must end with a comma,
    /// because they are spliced in just before "notes".
    /// </summary>
    private static DentalCase ShiningCase(string teethJson, string rootFields = "") => new(
        LabPlatform.Shining3D, "SH-1", "SH-9", "org-1", "case-1", "Dr Roux", "Talbi Nora", new DateOnly(2024, 2, 1),
        [
            new CaseFile("Shining3D-order-1.json", CaseFileKind.Source, $$"""{{{rootFields}}"notes":"bridge","content":"{\"tooths\":{{teethJson}}}"}"""),
            new CaseFile("upper.stl", CaseFileKind.Scan, "solid u"),
            new CaseFile("lower.stl", CaseFileKind.Scan, "solid l")
        ]);

    [Fact]
    public void Shining_case_becomes_a_package_with_order_scans_and_teeth()
    {
        // Three adjacent teeth are given under the "number" key, with an explicit lab
        // configuration path.
        var file = new ThreeShapeOrderPackageGenerator().TryBuild(ShiningCase("""[{\"number\":\"14\"},{\"number\":\"15\"},{\"number\":\"16\"}]"""), "/tmp/lab.dme");

        Assert.NotNull(file);
        Assert.Equal(CaseFileKind.ThreeShapeOrder, file.Kind);
        using var archive = new ZipArchive(new MemoryStream(file.Content));
        var names = archive.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("UpperJawScan.stl", names);
        Assert.Contains("LowerJawScan.stl", names);
        Assert.Contains("Source/Shining3D-order-1.json", names);
        var (xml, info) = ReadOrder(file);
        Assert.Equal(["14", "15", "16"], [info["TalneRoTooth0Fdi"], info["TalneRoTooth1Fdi"], info["TalneRoTooth2Fdi"]]);
        // Only the middle tooth of 14-15-16 is expected to be marked as an inferred pontic.
        Assert.Equal("True", info["TalneRoTooth1InferredPontic"]);
        Assert.Equal("/tmp/lab.dme", info["TalneRoLabConfigurationPath"]);
        // The order number is expected to be "AUTO-SHINING-" followed by the case's external order
        // id, SH-9.
        Assert.Equal("AUTO-SHINING-SH-9", xml.Descendants().Single(e => e.Name.LocalName == "ThreeShapeOrderNo").Value);
    }

    [Fact]
    public void Bridge_across_the_midline_takes_its_pontic_in_arch_order_and_null_fields_fall_back()
    {
        // This case uses the "toothNumber" key and a material on the first tooth. The patient name
        // is set to null so the case-level name must be used instead.
        var dentalCase = ShiningCase("""[{\"toothNumber\":\"12\",\"material\":\"zircone\"},{\"toothNumber\":\"11\"},{\"toothNumber\":\"21\"}]""", "\"patient\":{\"name\":null},");

        var file = new ThreeShapeOrderPackageGenerator().TryBuild(dentalCase);

        Assert.NotNull(file);
        // The package file name joins the dentist and patient names with a hyphen.
        Assert.Equal("Dr Roux-Talbi Nora.3OXZ", file.FileName);
        var (xml, info) = ReadOrder(file);
        // In arch order 12, 11, 21, tooth 11 sits between 12 and 21, so it is the pontic even
        // though it crosses the midline.
        Assert.Equal(["False", "True", "False"], [info["TalneRoTooth0InferredPontic"], info["TalneRoTooth1InferredPontic"], info["TalneRoTooth2InferredPontic"]]);
        Assert.Equal("zircone", info["TalneRoTooth0SourceMaterial"]);
        // "Talbi" comes from the case's own "Talbi Nora", because the source JSON's patient name
        // is null.
        Assert.Equal("Talbi", xml.Descendants().Single(e => e.Name.LocalName == "Patient_LastName").Value);
    }

    private static (XDocument Xml, Dictionary<string, string> Info) ReadOrder(CaseFile file)
    {
        using var archive = new ZipArchive(new MemoryStream(file.Content));
        // The archive must hold exactly one entry ending in ".3OX", compared case-sensitively;
        // Single throws if there are none or several.
        var orderEntry = archive.Entries.Single(e => e.FullName.EndsWith(".3OX", StringComparison.Ordinal));
        // The order XML is read as UTF-16 (Encoding.Unicode).
        using var reader = new StreamReader(orderEntry.Open(), Encoding.Unicode);
        var xml = XDocument.Parse(reader.ReadToEnd());
        // ToDictionary throws if the generator writes the same key twice.
        return (xml, xml.Descendants().Where(e => e.Name.LocalName == "AdditionalInfoItem")
            .ToDictionary(e => (string)e.Attribute("key")!, e => (string)e.Attribute("value")!));
    }

    [Fact]
    public void Cases_it_cannot_build_give_no_package()
    {
        var generator = new ThreeShapeOrderPackageGenerator();
        // A source of "{}" has no tooth list at all.
        var noTeeth = ShiningCase("[]") with { Files = [new CaseFile("Shining3D-order-1.json", CaseFileKind.Source, "{}"), new CaseFile("upper.stl", CaseFileKind.Scan, "u"), new CaseFile("lower.stl", CaseFileKind.Scan, "l")] };
        var oneScan = ShiningCase("""[{\"number\":\"11\"}]""");

        Assert.Null(generator.TryBuild(noTeeth));
        // Take(2) keeps the source and the upper scan and drops the lower scan.
        Assert.Null(generator.TryBuild(oneScan with { Files = oneScan.Files.Take(2).ToList() }));
        Assert.Null(generator.TryBuild(oneScan with { Platform = LabPlatform.Medit }));
    }
}
