using System.Text.Json;
using System.Text.RegularExpressions;
using TalneRo.Core.Cases;

namespace TalneRo.Infrastructure.Statistics;

/// <summary>
/// Reads the teeth of a case from the order JSON the platforms deliver, for the statistics.
/// </summary>
public sealed class CaseToothCounter
{
    private static readonly Regex FdiTooth = new("^[1-4][1-8]$", RegexOptions.Compiled);

    /// <summary>
    /// Counts the distinct FDI tooth numbers listed under "tooths" or "teeth" arrays, at any depth,
    /// in the case's Source JSON files; a string holding JSON (such as a Shining 3D order's
    /// "content") is read too. An item is a number, or an object with "number" or
    /// "toothNumber". Null when no tooth is listed. Throws on a Source file that is not JSON.
    /// </summary>
    public int? TryCountTeeth(DentalCase dentalCase)
    {
        var teeth = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in dentalCase.Files.Where(file => file.Kind == CaseFileKind.Source
                     && file.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            using var document = JsonDocument.Parse(file.Content);
            Collect(document.RootElement, teeth);
        }

        return teeth.Count == 0 ? null : teeth.Count;
    }

    private static void Collect(JsonElement element, HashSet<string> teeth)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.Array
                        && (property.NameEquals("tooths") || property.NameEquals("teeth")))
                    {
                        foreach (var item in property.Value.EnumerateArray())
                        {
                            var number = item.ValueKind == JsonValueKind.Object
                                ? (item.TryGetProperty("number", out var value) || item.TryGetProperty("toothNumber", out value) ? value : default)
                                : item;
                            var text = number.ValueKind is JsonValueKind.String or JsonValueKind.Number ? number.ToString().Trim() : string.Empty;
                            if (FdiTooth.IsMatch(text))
                            {
                                teeth.Add(text);
                            }
                        }
                    }
                    else
                    {
                        Collect(property.Value, teeth);
                    }
                }

                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    Collect(item, teeth);
                }

                break;
            case JsonValueKind.String when element.GetString()!.TrimStart().StartsWith('{'):
                using (var inner = JsonDocument.Parse(element.GetString()!))
                {
                    Collect(inner.RootElement, teeth);
                }

                break;
        }
    }
}
