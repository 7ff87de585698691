/*
 * Turns a dental case into a folder name, a relative folder path and a PDF file name, following
 * the configured FolderNamingOptions. BuildCaseFolderName chooses between custom parts and a fixed
 * rule, and each layout joins sanitized patient, dentist, platform, date and visible-code segments
 * with hyphens. Dentist names are simplified, normalized into accent-free uppercase keys and
 * looked up in a mapping table built once in the constructor; the special cabinet test uses the
 * same lookup to recognize aliases. Every segment passes through SanitizeSegment, so a blank
 * result becomes "Sans nom" instead of an empty piece.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TalneRo.Core.Cases;

namespace TalneRo.Core.Folders;

public sealed class FolderNameBuilder
{
    /// <summary>
    /// Matches any run of whitespace, so replacing it with one space leaves single spacing.
    /// </summary>
    private static readonly Regex RepeatedSpaces = new("\\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches "clone" or "cloner" as a whole word in any case; "Cloner2" or "declone" do not match
    /// because a letter or digit touches the word.
    /// </summary>
    private static readonly Regex MeditCloneMarker = new(@"(?<![\p{L}\p{N}])(?:clone|cloner)(?![\p{L}\p{N}])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private readonly FolderNamingOptions _options;
    /// <summary>
    /// Keys are already simplified and normalized, so any lookup must normalize the name the same
    /// way first.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _normalizedDentistFolderNameMappings;

    public FolderNameBuilder(FolderNamingOptions? options = null)
    {
        _options = options ?? new FolderNamingOptions();
        _normalizedDentistFolderNameMappings = BuildNormalizedDentistFolderNameMappings(_options.DentistFolderNameMappings);
    }

    public string BuildCaseFolderName(DentalCase dentalCase)
    {
        // A non-null CustomParts list takes precedence over Rule even when it is empty, and an
        // empty list then yields "Sans nom".
        if (_options.CustomParts is not null)
        {
            return BuildCustomFolderName(dentalCase);
        }

        return _options.Rule switch
        {
            FolderNamingRule.PlatformThenCodeDentistPatientDate => BuildPlatformCaseFolderName(dentalCase),
            _ => BuildPatientDateCodeFolderName(dentalCase)
        };
    }

    public string BuildCaseFolderRelativePath(DentalCase dentalCase)
    {
        string caseFolderName = BuildCaseFolderName(dentalCase);

        // Dentist subfolders take precedence over every rule and use the mapped dentist name,
        // while the rule-based prefixes below use the raw sanitized dentist name or the platform
        // display name.
        if (_options.UseDentistSubfolders)
        {
            string dentistFolderName = BuildDentistFolderName(dentalCase);
            return Path.Combine(dentistFolderName, caseFolderName);
        }

        // With custom parts and no dentist subfolders, the path is the flat folder name whatever
        // Rule says.
        if (_options.CustomParts is not null)
        {
            return caseFolderName;
        }

        return _options.Rule switch
        {
            FolderNamingRule.DentistThenPatientDateCode => Path.Combine(SanitizeSegment(dentalCase.DentistName), caseFolderName),
            FolderNamingRule.PlatformThenCodeDentistPatientDate => Path.Combine(SanitizeSegment(dentalCase.Platform.DisplayName()), caseFolderName),
            _ => caseFolderName
        };
    }

    public string BuildDentistFolderName(DentalCase dentalCase)
    {
        return SanitizeSegment(ResolveDentistFolderName(dentalCase.DentistName));
    }

    private string BuildCustomFolderName(DentalCase dentalCase)
    {
        // Parts that produce null, such as unknown enum values or a dropped visible code, are
        // removed before joining, so no doubled hyphens appear.
        var parts = _options.CustomParts!
            .Select(part => BuildPartValue(dentalCase, part))
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();

        return parts.Length == 0 ? "Sans nom" : string.Join("-", parts);
    }

    private string? BuildPartValue(DentalCase dentalCase, FolderNamePart part)
    {
        return part switch
        {
            FolderNamePart.PatientName => SanitizeSegment(dentalCase.PatientName),
            FolderNamePart.Date => GetFolderDate(dentalCase).ToString(_options.DateFormat),
            FolderNamePart.VisiblePlatformCode => GetVisibleCodeForFolder(dentalCase),
            FolderNamePart.DentistName => SanitizeSegment(dentalCase.DentistName),
            FolderNamePart.Platform => SanitizeSegment(dentalCase.Platform.DisplayName()),
            _ => null
        };
    }

    private string BuildPatientDateCodeFolderName(DentalCase dentalCase)
    {
        string patientName = SanitizeSegment(dentalCase.PatientName);
        string date = GetFolderDate(dentalCase).ToString(_options.DateFormat);
        string? visibleCode = GetVisibleCodeForFolder(dentalCase);

        // Example: a Medit case from the matched cabinet with code "MF12345" and patient "Name"
        // gives "MF12345-Name-" followed by the date in DateFormat; any other kept code goes last
        // instead.
        if (ShouldPlaceVisibleCodeBeforeDate(dentalCase, visibleCode))
        {
            return $"{visibleCode}-{patientName}-{date}";
        }

        if (!string.IsNullOrWhiteSpace(visibleCode))
        {
            return $"{patientName}-{date}-{visibleCode}";
        }

        return $"{patientName}-{date}";
    }

    private string BuildPlatformCaseFolderName(DentalCase dentalCase)
    {
        string date = GetFolderDate(dentalCase).ToString(_options.DateFormat);
        string dentistName = SanitizeSegment(dentalCase.DentistName);
        string patientName = SanitizeSegment(dentalCase.PatientName);
        string? visibleCode = GetVisibleCodeForFolder(dentalCase);

        if (!string.IsNullOrWhiteSpace(visibleCode))
        {
            return $"{visibleCode}-{dentistName}-{patientName}-{date}";
        }

        return $"{dentistName}-{patientName}-{date}";
    }

    private DateOnly GetFolderDate(DentalCase dentalCase)
    {
        // The due date is used only when DateSource equals "dueDate" ignoring case and the case
        // has a DeliveryOn value; any other DateSource text, or a missing delivery date, falls
        // back to the received date.
        return string.Equals(_options.DateSource, "dueDate", StringComparison.OrdinalIgnoreCase)
            && dentalCase.DeliveryOn is DateOnly dueDate
            ? dueDate
            : dentalCase.ReceivedOn;
    }

    private string? GetVisibleCodeForFolder(DentalCase dentalCase)
    {
        // Returning null makes every caller leave out the code segment entirely.
        if (!_options.IncludeVisibleCodeWhenAvailable || string.IsNullOrWhiteSpace(dentalCase.VisiblePlatformCode))
        {
            return null;
        }

        string visibleCode = dentalCase.VisiblePlatformCode.Trim();
        // Shining3D codes never appear in folder names.
        if (dentalCase.Platform == LabPlatform.Shining3D)
        {
            return null;
        }

        if (dentalCase.Platform == LabPlatform.Medit)
        {
            // When the patient name already has at least as many clone markers as the code, as
            // with code "X clone" and patient "Name clone", the code adds nothing and is dropped.
            int visibleCloneCount = MeditCloneMarker.Matches(visibleCode).Count;
            int patientCloneCount = MeditCloneMarker.Matches(dentalCase.PatientName).Count;
            if (visibleCloneCount > 0 && patientCloneCount >= visibleCloneCount)
            {
                return null;
            }
        }

        // For Medit, a code is kept only if it contains "Cloner" or the dentist is the matched
        // cabinet and the code looks like MF, CO or CE followed by at least four digits.
        if (dentalCase.Platform == LabPlatform.Medit
            && !visibleCode.Contains("Cloner", StringComparison.OrdinalIgnoreCase)
            && (!IsCabinetZentenor(dentalCase.DentistName)
                || !Regex.IsMatch(visibleCode, @"\b(?:MF|CO|CE)\d{4,}\b", RegexOptions.IgnoreCase)))
        {
            return null;
        }

        return SanitizeSegment(visibleCode);
    }

    /// <summary>
    /// Only a Medit code from the matched cabinet that fits the MF, CO or CE pattern moves to the
    /// front; the test runs on the code after sanitizing.
    /// </summary>
    private bool ShouldPlaceVisibleCodeBeforeDate(DentalCase dentalCase, string? visibleCode)
    {
        return dentalCase.Platform == LabPlatform.Medit
            && !string.IsNullOrWhiteSpace(visibleCode)
            && IsCabinetZentenor(dentalCase.DentistName)
            && Regex.IsMatch(visibleCode, @"\b(?:MF|CO|CE)\d{4,}\b", RegexOptions.IgnoreCase);
    }

    public string BuildPdfFileName(DentalCase dentalCase)
    {
        string dentistName = SanitizeSegment(dentalCase.DentistName);
        string patientName = SanitizeSegment(dentalCase.PatientName);
        // Uses the sanitized raw dentist name, not the mapped folder name.
        return $"Fiche - {dentistName} - {patientName}.pdf";
    }

    public string SanitizeFileName(string value)
    {
        return SanitizeSegment(value);
    }

    /// <summary>
    /// Keeps the text before '/', then before '(', then before ','; strips a leading "dr", "dr.",
    /// "docteur" or "doctor"; collapses spaces; and title-cases the result in the current culture.
    /// For example, "Dr. CABINET ZENTENOR (main), annex" becomes "Cabinet Zentenor". If nothing is
    /// left, the original string is returned untrimmed.
    /// </summary>
    private static string SimplifyDentistName(string dentistName)
    {
        string simplified = dentistName.Trim();
        if (simplified.Contains('/', StringComparison.Ordinal))
        {
            simplified = simplified.Split('/', 2)[0];
        }

        int parenthesisStart = simplified.IndexOf('(', StringComparison.Ordinal);
        if (parenthesisStart >= 0)
        {
            simplified = simplified[..parenthesisStart];
        }

        if (simplified.Contains(',', StringComparison.Ordinal))
        {
            simplified = simplified.Split(',', 2)[0];
        }

        simplified = Regex.Replace(simplified, @"^\s*(dr\.?|docteur|doctor)\s+", string.Empty, RegexOptions.IgnoreCase);
        simplified = RepeatedSpaces.Replace(simplified, " ").Trim();

        return string.IsNullOrWhiteSpace(simplified)
            ? dentistName
            : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(simplified.ToLower(CultureInfo.CurrentCulture));
    }

    private string ResolveDentistFolderName(string dentistName)
    {
        string simplifiedDentistName = SimplifyDentistName(dentistName);
        string normalizedKey = NormalizeDentistMappingKey(simplifiedDentistName);

        // A mapping applies only when both the normalized key and the stored value are non-blank;
        // otherwise the simplified name is used. Mapped values are returned as stored and are
        // sanitized by the caller.
        return !string.IsNullOrWhiteSpace(normalizedKey)
            && _normalizedDentistFolderNameMappings.TryGetValue(normalizedKey, out string? mapped)
            && !string.IsNullOrWhiteSpace(mapped)
            ? mapped
            : simplifiedDentistName;
    }

    private bool IsCabinetZentenor(string dentistName)
    {
        // The cabinet is recognized by its own simplified name, by the second listed name, or by
        // any dentist whose mapping resolves to it, so aliases set up in the mappings also
        // qualify.
        string simplifiedNormalized = NormalizeDentistMappingKey(SimplifyDentistName(dentistName));
        string resolvedNormalized = NormalizeDentistMappingKey(ResolveDentistFolderName(dentistName));

        return simplifiedNormalized == "CABINET ZENTENOR"
            || simplifiedNormalized == "CENTRE SOURIRE EXEMPLE"
            || resolvedNormalized == "CABINET ZENTENOR";
    }

    private static IReadOnlyDictionary<string, string> BuildNormalizedDentistFolderNameMappings(
        IReadOnlyDictionary<string, string>? input)
    {
        // An empty dictionary is returned instead of null, so lookups need no null check.
        if (input is null || input.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, string> kvp in input)
        {
            // Blank keys or values are skipped; keys are simplified as the looked-up names are, and
            // later entries whose keys normalize to the same string overwrite earlier ones.
            if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
            {
                continue;
            }

            string normalizedKey = NormalizeDentistMappingKey(SimplifyDentistName(kvp.Key));
            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                continue;
            }

            normalized[normalizedKey] = kvp.Value.Trim();
        }

        return normalized;
    }

    private static string NormalizeDentistMappingKey(string value)
    {
        // FormD splits an accented letter into its base letter and a combining mark, and dropping
        // the marks turns "é" into "E"; for example, "Cabinet Zenténor" keys as "CABINET
        // ZENTENOR".
        string decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        bool previousWasSeparator = false;

        foreach (char character in decomposed)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToUpperInvariant(character));
                previousWasSeparator = false;
                continue;
            }

            // Any run of non-alphanumeric characters becomes a single space; e.g.
            // "Cabinet--Zentenor" keys as "CABINET ZENTENOR".
            if (!previousWasSeparator)
            {
                builder.Append(' ');
                previousWasSeparator = true;
            }
        }

        // Trim removes the single space that a leading or trailing symbol leaves behind.
        return builder.ToString().Trim();
    }

    private string SanitizeSegment(string value)
    {
        string sanitized = value.Trim();
        // Path.GetInvalidFileNameChars differs between operating systems, so the same name can
        // sanitize differently on Windows and Linux.
        foreach (char invalidChar in Path.GetInvalidFileNameChars())
        {
            // Each invalid character becomes InvalidCharacterReplacement, a space by default, so
            // "A/B" becomes "A B".
            sanitized = sanitized.Replace(invalidChar.ToString(), _options.InvalidCharacterReplacement, StringComparison.Ordinal);
        }

        sanitized = RepeatedSpaces.Replace(sanitized, " ");
        // Spaces, dots and hyphens are trimmed from both ends, so a segment cannot add an extra
        // hyphen at a join or end in a dot.
        sanitized = sanitized.Trim(' ', '.', '-');

        // A segment that sanitizes to nothing becomes "Sans nom", which keeps every hyphen-joined
        // name free of empty pieces.
        return string.IsNullOrWhiteSpace(sanitized) ? "Sans nom" : sanitized;
    }
}
