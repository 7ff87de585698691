/*
 * Tests how FolderNameBuilder turns a DentalCase into relative folder paths, folder names, a PDF
 * name and sanitized file names under different FolderNamingOptions. The options cover the naming
 * rules, custom part lists that override the rule, and dentist subfolders with name simplification
 * and mappings. They also cover the date source and date format, and when a platform's visible
 * code is shown. The Case helper defaults to a Dexis case with a visible code, and its received
 * and delivery dates differ.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Folders;

namespace TalneRo.Tests.Core;

public sealed class FolderNameBuilderTests
{
    private static DentalCase Case(LabPlatform platform = LabPlatform.Dexis, string dentist = "Dr Martin", string patient = "Dupont Jean", string? code = "DX42") =>
        new(platform, "L-1", code, "order-1", "case-1", dentist, patient, new DateOnly(2024, 5, 3), []) { DeliveryOn = new DateOnly(2024, 5, 10) };

    [Theory]
    [InlineData(FolderNamingRule.PatientDateCode, "Dupont Jean-03-05-2024-DX42")]
    [InlineData(FolderNamingRule.DentistThenPatientDateCode, "Dr Martin/Dupont Jean-03-05-2024-DX42")]
    [InlineData(FolderNamingRule.PlatformThenCodeDentistPatientDate, "Dexis/DX42-Dr Martin-Dupont Jean-03-05-2024")]
    public void Each_rule_builds_its_relative_path(FolderNamingRule rule, string expected)
    {
        var builder = new FolderNameBuilder(new FolderNamingOptions { Rule = rule });

        // Expected paths are written with '/' and converted to the platform separator, so the same
        // data works on any OS.
        Assert.Equal(expected.Replace('/', Path.DirectorySeparatorChar), builder.BuildCaseFolderRelativePath(Case()));
    }

    [Fact]
    public void Custom_parts_replace_the_rule_and_skip_blank_parts()
    {
        var builder = new FolderNameBuilder(new FolderNamingOptions
        {
            Rule = FolderNamingRule.DentistThenPatientDateCode,
            CustomParts = [FolderNamePart.Platform, FolderNamePart.VisiblePlatformCode, FolderNamePart.PatientName]
        });

        // CustomParts win over Rule, so the rule's dentist subfolder is absent. The null visible
        // code is skipped without leaving a doubled separator.
        Assert.Equal("Dexis-Dupont Jean", builder.BuildCaseFolderRelativePath(Case(code: null)));
        // An empty part list produces an empty name, which the builder replaces with "Sans nom".
        Assert.Equal("Sans nom", new FolderNameBuilder(new FolderNamingOptions { CustomParts = [] }).BuildCaseFolderName(Case()));
    }

    [Fact]
    public void Dentist_subfolders_use_the_simplified_and_mapped_dentist_name()
    {
        var builder = new FolderNameBuilder(new FolderNamingOptions
        {
            UseDentistSubfolders = true,
            DentistFolderNameMappings = new Dictionary<string, string> { ["jean-martin"] = "Cabinet Martin", ["Dr FOURNEL Paul"] = "Cabinet Fournel" }
        });

        // The raw dentist string has a title, dots, uppercase letters and a parenthetical remark.
        // It still finds the lowercase hyphenated key, so both sides are compared after
        // simplification.
        Assert.Equal(Path.Combine("Cabinet Martin", "Dupont Jean-03-05-2024-DX42"), builder.BuildCaseFolderRelativePath(Case(dentist: "Dr. Jean MARTIN (ortho)")));
        // With no mapping, the title word and the text after the comma are dropped and the words
        // are capitalized.
        Assert.Equal("Paul Durand", builder.BuildDentistFolderName(Case(dentist: "docteur paul durand, Lyon")));
        // A key written in the raw form, title included, matches too.
        Assert.Equal(Path.Combine("Cabinet Fournel", "Dupont Jean-03-05-2024-DX42"), builder.BuildCaseFolderRelativePath(Case(dentist: "Dr FOURNEL Paul")));
    }

    [Fact]
    public void Due_date_source_uses_the_delivery_date_and_falls_back_to_the_received_date()
    {
        // DateSource is matched without regard to case. The custom format and the disabled visible
        // code make the date choice the only variable in the name.
        var builder = new FolderNameBuilder(new FolderNamingOptions { DateSource = "DUEDATE", DateFormat = "yyyyMMdd", IncludeVisibleCodeWhenAvailable = false });

        Assert.Equal("Dupont Jean-20240510", builder.BuildCaseFolderName(Case()));
        // When DeliveryOn is null, the due-date source falls back to the received date.
        Assert.Equal("Dupont Jean-20240503", builder.BuildCaseFolderName(Case() with { DeliveryOn = null }));
    }

    [Fact]
    public void Invalid_characters_are_replaced_and_an_empty_name_becomes_sans_nom()
    {
        var builder = new FolderNameBuilder(new FolderNamingOptions { InvalidCharacterReplacement = "_" });

        // The slash becomes the replacement string, and the outer spaces and trailing dot are
        // trimmed.
        Assert.Equal("Dupont_Jean", builder.SanitizeFileName(" Dupont/Jean. "));
        // Spaces, dots and dashes are all trimmed here, which leaves nothing, so the fallback name
        // is returned.
        Assert.Equal("Sans nom", builder.SanitizeFileName(" .- "));
    }

    [Fact]
    public void Pdf_file_name_names_dentist_and_patient()
    {
        Assert.Equal("Fiche - Dr Martin - Dupont Jean.pdf", new FolderNameBuilder().BuildPdfFileName(Case()));
    }

    [Fact]
    public void Medit_codes_show_only_for_the_matched_cabinet_and_then_lead_the_name()
    {
        var builder = new FolderNameBuilder();

        // A Medit code stays hidden for an ordinary dentist. It is shown, and placed first, only
        // for the one cabinet name the builder recognizes. A Shining3D case never shows its code,
        // even though it has one.
        Assert.Equal("Dupont Jean-03-05-2024", builder.BuildCaseFolderName(Case(LabPlatform.Medit, code: "MF12345")));
        Assert.Equal("MF12345-Dupont Jean-03-05-2024", builder.BuildCaseFolderName(Case(LabPlatform.Medit, dentist: "Cabinet Zentenor", code: "MF12345")));
        Assert.Equal("Dupont Jean-03-05-2024", builder.BuildCaseFolderName(Case(LabPlatform.Shining3D)));
    }
}
