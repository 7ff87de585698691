/*
 * Writes each kind of technical log entry, checks the day's file line by line, and then checks
 * that old files are purged by age. The log directory is a "Log" subfolder of a fresh temp folder
 * and does not exist at first; Dispose removes the parent folder.
 */
using TalneRo.Core.Cases;
using TalneRo.Infrastructure.Logging;

namespace TalneRo.Tests.Infrastructure;

public sealed class TechnicalLogWriterTests : IDisposable
{
    private readonly string _logDirectory = Path.Combine(Directory.CreateTempSubdirectory("talnero-log-").FullName, "Log");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_logDirectory)!, recursive: true);

    [Fact]
    public async Task Entries_are_appended_one_per_line_to_the_days_file_and_old_files_are_purged()
    {
        var writer = new TechnicalLogWriter(_logDirectory);
        var dentalCase = new DentalCase(LabPlatform.DsCore, "DS-1", "DS-9", "order-9", null, "Dr Martin", "Dupont Jean", new DateOnly(2024, 5, 3), []);

        await writer.InfoAsync("monitoring-start");
        await writer.WarningAsync("medit-auth-expired", CancellationToken.None, ("caseId", "c-1"), ("status", "401"));
        await writer.ErrorAsync("medit-case-accept-failed", "timeout", CancellationToken.None, ("caseId", "c-1"));
        await writer.ErrorAsync("shining3d-list-pending", new InvalidOperationException("line one\nline two"));
        // A second writer on the same folder appends to the same daily file, which is why five
        // lines are expected.
        await new TechnicalLogWriter(_logDirectory).CaseDownloadedAsync(dentalCase, "/cases/Dupont Jean");

        // The file name uses the local date, so the test builds it with DateTime.Now.
        var logFile = Path.Combine(_logDirectory, $"technical-{DateTime.Now:yyyy-MM-dd}.log");
        var lines = File.ReadAllLines(logFile);
        Assert.Equal(5, lines.Length);
        // EndsWith skips the timestamp prefix; key=value pairs follow the event name, with reason
        // placed before the extra pairs.
        Assert.EndsWith("INFO monitoring-start", lines[0]);
        Assert.EndsWith("WARN medit-auth-expired caseId=c-1 status=401", lines[1]);
        Assert.EndsWith("ERROR medit-case-accept-failed reason=timeout caseId=c-1", lines[2]);
        // The newline in the exception message is expected as a space, so each entry stays on a
        // single line.
        Assert.EndsWith("ERROR shining3d-list-pending exception=InvalidOperationException: line one line two", lines[3]);
        // trackingCode takes the visible platform code DS-9 rather than the local code, and
        // files=0 reflects the empty file list.
        Assert.EndsWith("INFO case-downloaded platform=DSCORE trackingCode=DS-9 orderId=order-9 files=0 folder=/cases/Dupont Jean", lines[4]);

        var oldFile = Path.Combine(_logDirectory, "technical-2020-01-01.log");
        File.WriteAllText(oldFile, "old");
        // Purging is expected to go by last write time rather than the date in the name: at 31
        // days old against a 30-day limit the file is removed, while today's file stays.
        File.SetLastWriteTimeUtc(oldFile, DateTime.UtcNow.AddDays(-31));

        TechnicalLogWriter.PurgeOlderThan(_logDirectory, TimeSpan.FromDays(30));

        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(logFile));
    }
}
