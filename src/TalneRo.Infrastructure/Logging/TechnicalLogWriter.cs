using System.Globalization;
using TalneRo.Core.Cases;

namespace TalneRo.Infrastructure.Logging;

/// <summary>
/// Appends one line per entry, "timestamp LEVEL message key=value ...", to the day's file
/// "technical-yyyy-MM-dd.log" (local date) in the folder it is given, creating the folder on the
/// first write. Line breaks in an entry become spaces, so each entry stays on one line. Writes
/// from every instance in the process go one at a time.
/// </summary>
public sealed class TechnicalLogWriter
{
    private static readonly SemaphoreSlim WriteLock = new(1, 1);
    private readonly string _logDirectory;

    public TechnicalLogWriter(string logDirectory)
    {
        _logDirectory = logDirectory;
    }

    public Task InfoAsync(string message, CancellationToken cancellationToken = default, params (string Key, string? Value)[] fields) =>
        WriteAsync("INFO", message, fields, cancellationToken);

    public Task WarningAsync(string message, CancellationToken cancellationToken = default, params (string Key, string? Value)[] fields) =>
        WriteAsync("WARN", message, fields, cancellationToken);

    public Task ErrorAsync(string message, CancellationToken cancellationToken = default) =>
        WriteAsync("ERROR", message, [], cancellationToken);

    /// <summary>
    /// Adds the exception's type and message, not its stack trace.
    /// </summary>
    public Task ErrorAsync(string message, Exception exception, CancellationToken cancellationToken = default) =>
        WriteAsync("ERROR", $"{message} exception={exception.GetType().Name}: {exception.Message}", [], cancellationToken);

    /// <summary>
    /// An event name with a short reason, written as "reason=...", before the other fields.
    /// </summary>
    public Task ErrorAsync(string eventName, string reason, CancellationToken cancellationToken, params (string Key, string? Value)[] fields) =>
        WriteAsync("ERROR", eventName, [("reason", reason), .. fields], cancellationToken);

    /// <summary>
    /// The folder comes last, since the support report redacts from "folder=" to the end of the
    /// line.
    /// </summary>
    public Task CaseDownloadedAsync(DentalCase dentalCase, string caseFolderPath, CancellationToken cancellationToken = default) =>
        InfoAsync(
            $"case-downloaded platform={dentalCase.Platform.Code()} trackingCode={dentalCase.TrackingCode} orderId={dentalCase.ExternalOrderId} files={dentalCase.Files.Count} folder={caseFolderPath}",
            cancellationToken);

    /// <summary>
    /// Deletes the ".log" files of the folder last written before now minus the retention. A
    /// missing folder or a file that cannot be deleted is left alone.
    /// </summary>
    public static void PurgeOlderThan(string logDirectory, TimeSpan retention)
    {
        if (!Directory.Exists(logDirectory))
        {
            return;
        }

        var cutoffUtc = DateTime.UtcNow - retention;
        foreach (var logFile in Directory.EnumerateFiles(logDirectory, "*.log"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(logFile) < cutoffUtc)
                {
                    File.Delete(logFile);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private async Task WriteAsync(string level, string message, (string Key, string? Value)[] fields, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.Now;
        var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} {level} {message}"
            + string.Concat(fields.Select(field => $" {field.Key}={field.Value}"));
        line = line.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
        var path = Path.Combine(_logDirectory, $"technical-{now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.log");

        await WriteLock.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(_logDirectory);
            await File.AppendAllTextAsync(path, line, cancellationToken);
        }
        finally
        {
            WriteLock.Release();
        }
    }
}
