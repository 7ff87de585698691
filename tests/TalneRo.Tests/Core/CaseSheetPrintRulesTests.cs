/*
 * Tests how CaseSheetPrintRules reads its JSON settings and what it does with them. Blank text
 * falls back to the shared Default instance, and refused text does too. Printing and downloading
 * are each allowed only inside a daily time window, extra copies are summed over the enabled rules
 * that match, and dentist renamings become folder-name mappings for FolderNameBuilder. Parse fails
 * the test at once if TryParse refuses the text. Case builds a minimal DentalCase whose received
 * and delivery dates differ.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Folders;
using TalneRo.Core.Rules;

namespace TalneRo.Tests.Core;

public sealed class CaseSheetPrintRulesTests
{
    /// <summary>
    /// The download window starts in the evening and ends in the morning, so it wraps past
    /// midnight. The third copy rule and the last mapping are disabled, so they must have no
    /// effect. The first two mappings form a chain: the first one's target is the second one's
    /// source.
    /// </summary>
    private const string RulesJson = """
        {
          "profileName": "Labo",
          "rules": [
            { "platform": "MEDIT", "additionalCopies": 1 },
            { "dentistName": "Cabinet Dupont", "additionalCopies": 2 },
            { "dentistName": "Jean Martin", "additionalCopies": 5, "enabled": false }
          ],
          "printOptions": { "printNotBefore": "07:30", "printNotAfter": "19:00", "downloadNotBefore": "22:00", "downloadNotAfter": "06:00" },
          "folderNaming": { "dateSource": "dueDate" },
          "dentistFolderRules": { "explicitMappings": [
            { "from": "Jean Martin", "to": "Martin Paul" },
            { "from": "Martin Paul", "to": "Cabinet Dupont" },
            { "from": "Dr Roux", "to": "Ignored", "enabled": false }
          ] }
        }
        """;

    private static CaseSheetPrintRules Parse(string text)
    {
        Assert.True(CaseSheetPrintRules.TryParse(text, out var rules));
        return rules;
    }

    /// <summary>
    /// The received and delivery dates differ so that a folder name shows which date source was
    /// applied.
    /// </summary>
    private static DentalCase Case(LabPlatform platform, string dentist) =>
        new(platform, "L-1", "C-1", "o-1", "c-1", dentist, "Durand Anne", new DateOnly(2024, 5, 3), []) { DeliveryOn = new DateOnly(2024, 5, 10) };

    [Theory]
    [InlineData("", true)]
    [InlineData("   ", true)]
    [InlineData("{", false)]
    [InlineData("null", false)]
    [InlineData("{\"printOptions\": null}", false)]
    [InlineData("{\"dentistFolderRules\": {\"explicitMappings\": [{\"from\": null, \"to\": \"X\"}]}}", false)]
    public void Blank_text_gives_the_defaults_and_invalid_text_is_refused(string text, bool accepted)
    {
        // Assert.Same shows that blank input and refused input both hand back the very Default
        // instance, not a half-filled object. Refused input includes a null printOptions and a
        // mapping with a null source.
        Assert.Equal(accepted, CaseSheetPrintRules.TryParse(text, out var rules));
        Assert.Same(CaseSheetPrintRules.Default, rules);
    }

    [Fact]
    public void The_defaults_allow_everything_and_add_nothing()
    {
        var rules = CaseSheetPrintRules.Default;

        // Printing at 03:00 and downloading at 13:00 are both allowed, so the defaults impose no
        // time window.
        Assert.True(rules.IsPrintingAllowed(new DateTimeOffset(2024, 5, 3, 3, 0, 0, TimeSpan.Zero)));
        Assert.True(rules.IsDownloadAllowed(new DateTimeOffset(2024, 5, 3, 13, 0, 0, TimeSpan.Zero)));
        Assert.Equal(0, rules.ComputeAdditionalCopies(Case(LabPlatform.Medit, "Dr Martin")));
        Assert.Equal("receivedDate", rules.FolderNaming.DateSource);
        // The defaults must serialize to JSON that TryParse accepts again.
        Assert.True(CaseSheetPrintRules.TryParse(rules.ToJson(), out _));
    }

    [Theory]
    [InlineData(7, 29, false, false)]
    [InlineData(7, 30, true, false)]
    [InlineData(18, 59, true, false)]
    [InlineData(19, 0, false, false)]
    [InlineData(22, 0, false, true)]
    [InlineData(5, 59, false, true)]
    [InlineData(6, 0, false, false)]
    public void Printing_and_downloading_follow_their_windows_on_the_given_clock(int hour, int minute, bool print, bool download)
    {
        var rules = Parse(RulesJson);
        // The +2 hour offset shows the windows are read on the given clock. The cases show each
        // start is inclusive and each end exclusive: printing is allowed at 07:30 but not at
        // 19:00, and downloading at 22:00 and 05:59 but not at 06:00.
        var now = new DateTimeOffset(2024, 5, 3, hour, minute, 0, TimeSpan.FromHours(2));

        Assert.Equal(print, rules.IsPrintingAllowed(now));
        Assert.Equal(download, rules.IsDownloadAllowed(now));
    }

    [Theory]
    [InlineData(LabPlatform.Medit, "Dr Roux", 1)]
    [InlineData(LabPlatform.Dexis, "cabinet  DUPONT", 2)]
    [InlineData(LabPlatform.Medit, "Jean Martin", 3)]
    [InlineData(LabPlatform.Dexis, "Dr Roux", 0)]
    public void Extra_copies_add_up_over_the_matching_enabled_rules_after_renaming(LabPlatform platform, string dentist, int copies)
    {
        // A Medit case with an unmatched dentist gets 1 copy from the platform rule. A Dexis case
        // whose dentist differs from a rule only in case and doubled spaces still gets 2. A Medit
        // case for the dentist who starts the renaming chain gets 1 + 2 = 3, because the name is
        // followed to the second rule's dentist and the disabled 5-copy rule adds nothing. A Dexis
        // case with no match gets 0.
        Assert.Equal(copies, Parse(RulesJson).ComputeAdditionalCopies(Case(platform, dentist)));
    }

    [Fact]
    public void Dentist_renamings_name_the_case_folders_and_survive_a_round_trip()
    {
        // The rules go through ToJson and Parse again, so the mappings and the date source must
        // survive serialization.
        var rules = Parse(Parse(RulesJson).ToJson());
        var builder = new FolderNameBuilder(new FolderNamingOptions
        {
            UseDentistSubfolders = true,
            DentistFolderNameMappings = rules.BuildDentistFolderNameMappings(),
            DateSource = rules.FolderNaming.DateSource
        });

        Assert.Equal("Labo", rules.ProfileName);
        // A disabled mapping is left out of the dictionary altogether.
        Assert.False(rules.BuildDentistFolderNameMappings().ContainsKey("Dr Roux"));
        // The dentist carries a title prefix, yet the expected top folder is the end of the
        // two-step chain. The patient folder uses the delivery date because the fixture selects
        // dueDate.
        Assert.Equal(
            Path.Combine("Cabinet Dupont", "Durand Anne-10-05-2024-C-1"),
            builder.BuildCaseFolderRelativePath(Case(LabPlatform.Dexis, "Dr Jean Martin")));
    }
}
