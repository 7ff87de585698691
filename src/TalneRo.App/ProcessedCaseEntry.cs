/*
 * Holds a string key, empty by default, and a DateTimeOffset timestamp.
 */
namespace TalneRo.App;

internal sealed class ProcessedCaseEntry
{
    public string Key { get; set; } = string.Empty;
    public DateTimeOffset TimestampUtc { get; set; }
}
