/*
 * Keeps a JSON list of handled case keys, each with the UTC time it was added. Every method loads
 * the whole list from the file; Append and PurgeOlderThan then write the whole list back. "Recent"
 * means added no longer than the retention span before now.
 */
using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

/// <summary>
/// The keys of the cases already handled, each with the time it was recorded.
/// </summary>
internal sealed class ProcessedCaseStore(string filePath)
{
    private readonly JsonFileStore<List<ProcessedCaseEntry>> _file = new(filePath);

    public void Append(string key)
    {
        var entries = _file.Load();
        // Keys are not checked for duplicates, so appending the same key twice stores two entries.
        entries.Add(new ProcessedCaseEntry { Key = key, TimestampUtc = DateTimeOffset.UtcNow });
        _file.Save(entries);
    }

    public IReadOnlyList<string> LoadRecent(TimeSpan retention)
        => LoadRecentEntries(retention).Select(entry => entry.Key).ToList();

    public IReadOnlyList<ProcessedCaseEntry> LoadRecentEntries(TimeSpan retention)
    {
        var cutoff = DateTimeOffset.UtcNow - retention;
        // An entry exactly at the cutoff counts as recent; PurgeOlderThan removes only the
        // strictly older ones.
        return _file.Load().Where(entry => entry.TimestampUtc >= cutoff).ToList();
    }

    public void PurgeOlderThan(TimeSpan retention)
    {
        var cutoff = DateTimeOffset.UtcNow - retention;
        var entries = _file.Load();
        // The file is written only when at least one entry was removed.
        if (entries.RemoveAll(entry => entry.TimestampUtc < cutoff) > 0)
        {
            _file.Save(entries);
        }
    }
}
