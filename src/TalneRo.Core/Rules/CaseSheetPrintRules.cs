using System.Text.Encodings.Web;
using System.Text.Json;
using TalneRo.Core.Cases;
using TalneRo.Core.Statistics;

namespace TalneRo.Core.Rules;

/// <summary>
/// The lab's rules file (file-rules.json): extra case-sheet copies, the hours when sheets print and
/// cases download, the date that names case folders, and dentist renamings.
/// </summary>
public sealed class CaseSheetPrintRules
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // A null where the file needs a value makes the whole file invalid instead of failing later.
        RespectNullableAnnotations = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// No extra copies, printing and downloading at any hour, folders dated by reception, no
    /// renaming.
    /// </summary>
    public static CaseSheetPrintRules Default { get; } = new();

    public string ProfileName { get; init; } = "Standard";

    public IReadOnlyList<CaseSheetPrintRule> Rules { get; init; } = [];

    public CaseSheetPrintOptions PrintOptions { get; init; } = new();

    public CaseFolderNamingRules FolderNaming { get; init; } = new();

    public DentistFolderRules DentistFolderRules { get; init; } = new();

    /// <summary>
    /// Blank text gives the defaults. Text that is not valid rules JSON returns false with the
    /// defaults in rules.
    /// </summary>
    public static bool TryParse(string? text, out CaseSheetPrintRules rules)
    {
        rules = Default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        try
        {
            if (JsonSerializer.Deserialize<CaseSheetPrintRules>(text, JsonOptions) is not { } parsed)
            {
                return false;
            }

            rules = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// The sum of the copies of every enabled rule that matches the case; dentists are compared
    /// after renaming, ignoring case and accents.
    /// </summary>
    public int ComputeAdditionalCopies(DentalCase dentalCase)
    {
        var dentist = DentistAliasResolver.Normalize(
            DentistAliasResolver.Resolve(dentalCase.DentistName, DentistFolderRules.ExplicitMappings));
        return Rules
            .Where(rule => rule.Enabled && rule.AdditionalCopies > 0)
            .Where(rule => string.IsNullOrWhiteSpace(rule.Platform) ||
                           (LabPlatformExtensions.TryParseCode(rule.Platform, out var platform) && platform == dentalCase.Platform))
            .Where(rule => string.IsNullOrWhiteSpace(rule.DentistName) ||
                           string.Equals(DentistAliasResolver.Normalize(rule.DentistName), dentist, StringComparison.OrdinalIgnoreCase))
            .Sum(rule => rule.AdditionalCopies);
    }

    public bool IsPrintingAllowed(DateTimeOffset now)
        => IsWithin(PrintOptions.PrintNotBefore, PrintOptions.PrintNotAfter, now);

    public bool IsDownloadAllowed(DateTimeOffset now)
        => IsWithin(PrintOptions.DownloadNotBefore, PrintOptions.DownloadNotAfter, now);

    /// <summary>
    /// Each enabled renaming as From → final name, following chains the way the statistics do, for
    /// FolderNamingOptions.DentistFolderNameMappings.
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildDentistFolderNameMappings()
    {
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in DentistFolderRules.ExplicitMappings.Where(mapping => mapping.Enabled && !string.IsNullOrWhiteSpace(mapping.From)))
        {
            mappings[mapping.From.Trim()] = DentistAliasResolver.Resolve(mapping.From, DentistFolderRules.ExplicitMappings);
        }

        return mappings;
    }

    /// <summary>
    /// Compares the clock time of now, as its offset shows it. A missing bound leaves that side
    /// open; an end before the start makes the window run over midnight (22:00 to 06:00).
    /// </summary>
    private static bool IsWithin(TimeOnly? notBefore, TimeOnly? notAfter, DateTimeOffset now)
    {
        var time = TimeOnly.FromTimeSpan(now.TimeOfDay);
        var afterStart = notBefore is not { } start || time >= start;
        var beforeEnd = notAfter is not { } end || time < end;
        return notBefore > notAfter ? afterStart || beforeEnd : afterStart && beforeEnd;
    }
}

/// <summary>
/// Adds copies of the case sheet for the cases it matches. A blank platform (a code such as
/// "MEDIT") or dentist matches every case.
/// </summary>
public sealed class CaseSheetPrintRule
{
    public bool Enabled { get; init; } = true;

    public string? Platform { get; init; }

    public string? DentistName { get; init; }

    public int AdditionalCopies { get; init; }
}

/// <summary>
/// Local clock times ("07:30"); a window includes its start and excludes its end.
/// </summary>
public sealed class CaseSheetPrintOptions
{
    public TimeOnly? PrintNotBefore { get; init; }

    public TimeOnly? PrintNotAfter { get; init; }

    public TimeOnly? DownloadNotBefore { get; init; }

    public TimeOnly? DownloadNotAfter { get; init; }
}

/// <summary>
/// DateSource takes FolderNamingOptions' values: "receivedDate" or "dueDate".
/// </summary>
public sealed class CaseFolderNamingRules
{
    public string DateSource { get; init; } = "receivedDate";
}

public sealed class DentistFolderRules
{
    public IReadOnlyList<DentistFolderNameMapping> ExplicitMappings { get; init; } = [];
}
