using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

/// <summary>
/// Counts the failed case-sheet prints of each case key (ignoring case).
/// </summary>
internal sealed class CaseSheetPrintFailureStore(string filePath)
{
    private readonly JsonFileStore<List<CaseSheetPrintFailureEntry>> _file = new(filePath);

    /// <summary>
    /// Records one more failure and returns the case's failure count, 1 for the first.
    /// </summary>
    public int RegisterFailure(string caseKey)
    {
        var entries = _file.Load();
        var entry = entries.FirstOrDefault(item => string.Equals(item.CaseKey, caseKey, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            entry = new CaseSheetPrintFailureEntry { CaseKey = caseKey };
            entries.Add(entry);
        }

        entry.FailureCount++;
        entry.LastFailureUtc = DateTimeOffset.UtcNow;
        _file.Save(entries);
        return entry.FailureCount;
    }

    /// <summary>
    /// Drops the cases whose last failure is older than the retention.
    /// </summary>
    public void PurgeOlderThan(TimeSpan retention)
    {
        var cutoff = DateTimeOffset.UtcNow - retention;
        var entries = _file.Load();
        if (entries.RemoveAll(entry => entry.LastFailureUtc < cutoff) > 0)
        {
            _file.Save(entries);
        }
    }
}
