/*
 * Builds a support zip archive. It first writes the support info as indented JSON. It then copies
 * the history file, every .log file in the log directory, newest first, and the platform endpoints
 * config. Only the log files pass through redaction of folder and patient values. A source file
 * that cannot be read becomes a placeholder entry instead of aborting the archive.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalneRo.App;

internal static partial class SupportReportExporter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static void CreateReport(
        string outputZipPath,
        string appDataPath,
        string historyPath,
        string logDirectory,
        IReadOnlyDictionary<string, string> supportInfo)
    {
        // Create mode opens the path as a new file, so any earlier report is removed first.
        if (File.Exists(outputZipPath))
        {
            File.Delete(outputZipPath);
        }

        string? outputDirectory = Path.GetDirectoryName(outputZipPath);
        // A bare file name has no directory part, so nothing is created in that case.
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        using ZipArchive archive = ZipFile.Open(outputZipPath, ZipArchiveMode.Create);

        AddTextEntry(
            archive,
            "support-info.json",
            JsonSerializer.Serialize(supportInfo, JsonOptions));

        if (File.Exists(historyPath))
        {
            TryAddFileEntry(archive, historyPath, "history/history.jsonl", sanitizeLog: false);
        }

        if (Directory.Exists(logDirectory))
        {
            IEnumerable<string> logFiles = Directory
                .EnumerateFiles(logDirectory, "*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc);

            foreach (string logFile in logFiles)
            {
                TryAddFileEntry(
                    archive,
                    logFile,
                    $"logs/{Path.GetFileName(logFile)}",
                    sanitizeLog: true);
            }
        }

        string endpointsPath = Path.Combine(appDataPath, "platform-endpoints.json");
        if (File.Exists(endpointsPath))
        {
            TryAddFileEntry(
                archive,
                endpointsPath,
                "config/platform-endpoints.json",
                sanitizeLog: false);
        }
    }

    private static void AddTextEntry(
        ZipArchive archive,
        string entryName,
        string content)
    {
        ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using Stream stream = entry.Open();
        using StreamWriter writer = new(stream, new UTF8Encoding(false));
        writer.Write(content);
    }

    private static void AddFileEntry(
        ZipArchive archive,
        string sourcePath,
        string entryName,
        bool sanitizeLog)
    {
        string content = File.ReadAllText(sourcePath);
        if (sanitizeLog)
        {
            content = SanitizeTechnicalLog(content);
        }

        AddTextEntry(archive, entryName, content);
    }

    private static void TryAddFileEntry(
        ZipArchive archive,
        string sourcePath,
        string entryName,
        bool sanitizeLog)
    {
        try
        {
            AddFileEntry(archive, sourcePath, entryName, sanitizeLog);
        }
        catch
        {
            // Any read failure is caught here. For example, an unreadable logs/app.log becomes
            // logs/app.log.unavailable.txt containing a short notice.
            AddTextEntry(
                archive,
                $"{entryName}.unavailable.txt",
                "File could not be read while creating the support report.");
        }
    }

    private static string SanitizeTechnicalLog(string content)
    {
        // Folder values are cut to the end of the line, while patient values are cut only up to
        // the next whitespace. Because folder runs first, "patient=12 folder=D:\a" becomes
        // "patient=[redacted] folder=[redacted]". A patient value placed after folder on the same
        // line is swallowed by the folder redaction.
        string withoutFolder = FolderValueRegex().Replace(content, "folder=[redacted]");
        return PatientValueRegex().Replace(withoutFolder, "patient=[redacted]");
    }

    [GeneratedRegex("folder=[^\\r\\n]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FolderValueRegex();

    [GeneratedRegex("patient=[^\\s\\r\\n]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PatientValueRegex();
}
