using TalneRo.Core.Statistics;

namespace TalneRo.Infrastructure.Storage;

/// <summary>
/// The processed cases the statistics are built from, kept as one JSON array.
/// </summary>
public sealed class StatisticsCaseStore(string filePath)
{
    private readonly JsonFileStore<List<StatisticsCaseRecord>> _file = new(filePath);

    public void Append(StatisticsCaseRecord record)
    {
        var records = _file.Load();
        records.Add(record);
        _file.Save(records);
    }

    public IReadOnlyList<StatisticsCaseRecord> Load(DateTimeOffset since)
        => _file.Load().Where(record => record.ProcessedAtUtc >= since).ToList();

    /// <summary>
    /// Adds only the records whose case key, ignoring case, is not stored yet, so running it on
    /// every start adds each legacy case once.
    /// </summary>
    public void MigrateLegacy(IEnumerable<StatisticsCaseRecord> legacyRecords)
    {
        var records = _file.Load();
        var knownKeys = records.Select(record => record.CaseKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = legacyRecords.Where(record => knownKeys.Add(record.CaseKey)).ToList();
        if (added.Count > 0)
        {
            records.AddRange(added);
            _file.Save(records);
        }
    }

    /// <summary>
    /// Removes the records processed before retentionStart.
    /// </summary>
    public void Purge(DateTimeOffset retentionStart)
    {
        var records = _file.Load();
        if (records.RemoveAll(record => record.ProcessedAtUtc < retentionStart) > 0)
        {
            _file.Save(records);
        }
    }
}
