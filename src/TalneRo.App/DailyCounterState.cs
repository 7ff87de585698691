using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

/// <summary>
/// The "cases today" counter and its counter day (yyyy-MM-dd).
/// </summary>
public sealed class DailyCounterState
{
    public int CasesToday { get; set; }
    public string? CounterDate { get; set; }
}

public sealed class DailyCounterStateStore(string filePath) : JsonFileStore<DailyCounterState>(filePath);
