using System.Text.Json;

namespace TalneRo.App;

/// <summary>
/// One line of history.jsonl: an activity (title, detail, steps, case) or an error message.
/// </summary>
internal sealed class LocalHistoryEntry
{
    public DateTimeOffset TimestampUtc { get; set; }
    public LocalHistoryKind Kind { get; set; }
    public string Time { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public List<string> Steps { get; set; } = new();
    public string? CaseFolderPath { get; set; }
    public string? DentistName { get; set; }
    public string? PatientName { get; set; }
    public DateOnly? DeliveryOn { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// The activity and error history, one JSON object per line, oldest first. Unreadable lines are
/// skipped when reading and dropped when the file is rewritten.
/// </summary>
internal sealed class LocalHistoryStore(string filePath)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public void Append(LocalHistoryEntry entry)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        File.AppendAllText(filePath, JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine);
    }

    /// <summary>
    /// The newest entries within the retention, newest first, at most maxCount.
    /// </summary>
    public IReadOnlyList<LocalHistoryEntry> LoadRecent(TimeSpan retention, int maxCount)
    {
        var cutoff = DateTimeOffset.UtcNow - retention;
        return ReadAll()
            .Where(entry => entry.TimestampUtc >= cutoff)
            .OrderByDescending(entry => entry.TimestampUtc)
            .Take(maxCount)
            .ToList();
    }

    public void PurgeOlderThan(TimeSpan retention)
    {
        var cutoff = DateTimeOffset.UtcNow - retention;
        Rewrite(entry => entry.TimestampUtc >= cutoff);
    }

    public void RemoveByKind(LocalHistoryKind kind) => Rewrite(entry => entry.Kind != kind);

    private List<LocalHistoryEntry> ReadAll()
    {
        var entries = new List<LocalHistoryEntry>();
        if (!File.Exists(filePath))
        {
            return entries;
        }

        foreach (var line in File.ReadLines(filePath).Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            try
            {
                if (JsonSerializer.Deserialize<LocalHistoryEntry>(line, JsonOptions) is { } entry)
                {
                    entries.Add(entry);
                }
            }
            catch (JsonException)
            {
            }
        }

        return entries;
    }

    private void Rewrite(Func<LocalHistoryEntry, bool> keep)
    {
        if (!File.Exists(filePath))
        {
            return;
        }

        File.WriteAllLines(filePath, ReadAll().Where(keep).Select(entry => JsonSerializer.Serialize(entry, JsonOptions)));
    }
}
