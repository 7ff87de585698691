/*
 * Checks the JSON-file stores for lifetime and per-case statistics, and the augmenter that adds a
 * 3Shape order package to a case. Each test instance uses a fresh temp folder that does not exist
 * at first, so the stores must create their folders on the first write. Dispose deletes the folder
 * only if something created it.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Settings;
using TalneRo.Core.Statistics;
using TalneRo.Infrastructure.Storage;
using TalneRo.Infrastructure.ThreeShape;

namespace TalneRo.Tests.Infrastructure;

public sealed class StorageStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "talnero-stores-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void A_json_store_starts_empty_keeps_what_it_saved_and_survives_a_broken_file()
    {
        var path = Path.Combine(_folder, "data", "lifetime-stats.json");
        var store = new LifetimeStatsStore(path);
        // A missing file loads as default stats with a total of zero.
        Assert.Equal(0, store.Load().TotalCasesProcessed);

        store.Save(new LifetimeStats { TotalCasesProcessed = 101, LastMilestoneAnnounced = 100 });
        var reloaded = new LifetimeStatsStore(path).Load();
        Assert.Equal((101, 100), (reloaded.TotalCasesProcessed, reloaded.LastMilestoneAnnounced));

        // Corrupt content makes Load return defaults instead of throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(0, store.Load().TotalCasesProcessed);
    }

    [Fact]
    public void Statistics_cases_migrate_each_legacy_key_once_and_purge_old_records()
    {
        var store = new StatisticsCaseStore(Path.Combine(_folder, "statistics-cases.json"));
        var now = DateTimeOffset.UtcNow;
        // Load takes a lower time bound and leaves out records older than it.
        Assert.Empty(store.Load(now.AddYears(-10)));

        store.Append(new StatisticsCaseRecord(now, "MEDIT|1", "Medit Link", "Dr Roux", 2, false));
        // "medit|1" differs from the appended "MEDIT|1" only in case and is expected to count as
        // the same key, so only the two DEXIS records are added: 1 + 2 = 3, and the second
        // migration adds nothing.
        StatisticsCaseRecord[] legacy =
        [
            new(now.AddDays(-3), "medit|1", "Medit Link", null, null, true),
            new(now.AddDays(-3), "DEXIS|2", "Dexis", null, null, true),
            new(now.AddMonths(-30), "DEXIS|3", "Dexis", null, null, true)
        ];
        store.MigrateLegacy(legacy);
        store.MigrateLegacy(legacy);
        Assert.Equal(3, store.Load(now.AddYears(-10)).Count);

        // Purge drops the 30-month-old record, and reloading through a new store shows the purge
        // was saved to the file.
        store.Purge(now.AddMonths(-24));
        var kept = new StatisticsCaseStore(Path.Combine(_folder, "statistics-cases.json")).Load(now.AddYears(-10));
        Assert.Equal(["MEDIT|1", "DEXIS|2"], kept.Select(record => record.CaseKey));
        // The appended record keeps IsPartial false, so the partial legacy duplicate did not
        // replace it.
        Assert.False(kept[0].IsPartial);
        // With a one-day bound only the record dated now remains, because DEXIS|2 is three days
        // old.
        Assert.Single(store.Load(now.AddDays(-1)));
    }

    [Fact]
    public void A_3shape_lab_gets_an_order_package_added_to_a_shining_case()
    {
        var dentalCase = new DentalCase(LabPlatform.Shining3D, "L-1", null, "o-1", "c-1", "Dr Roux", "Durand Anne", new DateOnly(2024, 5, 3),
        [
            new CaseFile("Shining3D-order-1.json", CaseFileKind.Source, """{"notes":"couronne 14"}"""),
            new CaseFile("upper.stl", CaseFileKind.Scan, "solid upper"),
            new CaseFile("lower.stl", CaseFileKind.Scan, "solid lower")
        ]);

        // Augmenting for 3Shape must add exactly one file of the ThreeShapeOrder kind.
        var augmented = ModelingPlatformCaseAugmenter.Apply(dentalCase, ModelingPlatform.ThreeShape);

        Assert.Single(augmented.Files, file => file.Kind == CaseFileKind.ThreeShapeOrder);
        // Assert.Same requires the same instance back: a case that already has the package is
        // unchanged, and Exocad alone adds nothing.
        Assert.Same(augmented, ModelingPlatformCaseAugmenter.Apply(augmented, ModelingPlatform.ThreeShapeAndExocad));
        Assert.Same(dentalCase, ModelingPlatformCaseAugmenter.Apply(dentalCase, ModelingPlatform.Exocad));
    }
}
