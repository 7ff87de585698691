/*
 * Maps a dentist name through a chain of enabled From→To alias mappings, matching names only after
 * Normalize strips accents, uppercases letters and digits, and collapses every other character run
 * into one space.
 */
using System.Globalization;
using System.Text;
using TalneRo.Core.Rules;

namespace TalneRo.Core.Statistics;

public static class DentistAliasResolver
{
    public static string Resolve(string? dentistName, IReadOnlyList<DentistFolderNameMapping> mappings)
    {
        var current = string.IsNullOrWhiteSpace(dentistName) ? string.Empty : dentistName.Trim();
        if (current.Length == 0 || mappings == null || mappings.Count == 0)
        {
            return current;
        }

        // Mappings whose From normalizes to the same key collapse into one entry, and the last in
        // list order wins.
        var map = mappings
            .Where(mapping => mapping.Enabled &&
                              !string.IsNullOrWhiteSpace(mapping.From) &&
                              !string.IsNullOrWhiteSpace(mapping.To))
            .GroupBy(mapping => Normalize(mapping.From), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().To.Trim(), StringComparer.OrdinalIgnoreCase);

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Follows aliases transitively (A→B→C yields C); the visited set ends a cycle, so A→B→A
        // returns A.
        while (visited.Add(Normalize(current)) &&
               map.TryGetValue(Normalize(current), out var next))
        {
            current = next;
        }

        return current;
    }

    public static string Normalize(string value)
    {
        var builder = new StringBuilder(value.Length);
        var previousSpace = false;
        // FormD splits accented letters into base letter plus combining mark, which the next check
        // drops, so "José" becomes "JOSE".
        var normalized = value.Normalize(NormalizationForm.FormD);
        foreach (var ch in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToUpperInvariant(ch));
                previousSpace = false;
            }
            else if (!previousSpace)
            {
                // A run such as ", " becomes a single space.
                builder.Append(' ');
                previousSpace = true;
            }
        }

        return builder.ToString().Trim();
    }
}
