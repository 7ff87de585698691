namespace TalneRo.Infrastructure.Storage;

/// <summary>
/// Cases processed since installation and the highest milestone already announced.
/// </summary>
public sealed class LifetimeStats
{
    public int TotalCasesProcessed { get; set; }

    public int LastMilestoneAnnounced { get; set; }
}

public sealed class LifetimeStatsStore(string filePath) : JsonFileStore<LifetimeStats>(filePath);
