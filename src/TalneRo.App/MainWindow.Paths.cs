using System.Windows;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The per-user data folder: settings, secrets, history, stores, rules and the Log folder.
    /// </summary>
    private static string GetApplicationDataPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalneRo");

    private static string GetSettingsFilePath() => Path.Combine(GetApplicationDataPath(), "settings.json");

    private static string GetSecretsFilePath() => Path.Combine(GetApplicationDataPath(), "secrets.json");

    private static string GetHistoryFilePath() => Path.Combine(GetApplicationDataPath(), "history.jsonl");

    private static string GetFileRulesPath() => Path.Combine(GetApplicationDataPath(), "file-rules.json");

    private static string GetProcessedCasesFilePath() => Path.Combine(GetApplicationDataPath(), "processed-cases.jsonl");

    private static string GetCaseSheetPrintFailuresFilePath() => Path.Combine(GetApplicationDataPath(), "case-sheet-print-failures.json");

    private static string GetDailyCounterStateFilePath() => Path.Combine(GetApplicationDataPath(), "daily-counter.json");

    private static string GetLifetimeStatsFilePath() => Path.Combine(GetApplicationDataPath(), "lifetime-stats.json");

    private static string GetStatisticsCasesFilePath() => Path.Combine(GetApplicationDataPath(), "statistics-cases.jsonl");

    private static string GetPlatformEndpointOverridesFilePath() => Path.Combine(GetApplicationDataPath(), "platform-endpoints.json");

    private static string GetLastDsCoreTestDownloadFilePath() => Path.Combine(GetApplicationDataPath(), "last-dscore-test-download.json");

    /// <summary>
    /// Where .stl/.ply files dropped by the user are read for the 3D preview test.
    /// </summary>
    private static string GetStlPlyPreviewSamplesPath() => Path.Combine(GetApplicationDataPath(), "PreviewSamples");

    /// <summary>
    /// The sample files shipped next to the executable.
    /// </summary>
    private static string GetBuiltInStlPlyPreviewSamplesPath() => Path.Combine(AppContext.BaseDirectory, "PreviewSamples");

    private static string GetDefaultDestinationPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TalneRo");

    /// <summary>
    /// The machine-wide folder of the installed application, whose settings and secrets fill in
    /// what the user's own files lack.
    /// </summary>
    private static string GetInstalledApplicationDataPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalneRo");

    /// <summary>
    /// The source checkout the program runs from: the nearest folder above the executable that
    /// holds TalneRo.sln. Null for an installed copy.
    /// </summary>
    private static string? GetCodexWorkspaceProjectRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "TalneRo.sln")))
            {
                return directory.FullName;
            }
        }

        return null;
    }

    /// <summary>
    /// The developer's settings and secrets, kept with the other developer files in the checkout's
    /// .secrets folder. Null outside a checkout.
    /// </summary>
    private static string? GetCodexWorkspaceApplicationDataPath()
        => GetCodexWorkspaceProjectRoot() is { } projectRoot ? Path.Combine(projectRoot, ".secrets") : null;
}
