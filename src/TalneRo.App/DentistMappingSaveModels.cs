/*
 * Describes one dentist mapping edit and the outcome of saving it: failures carry only a message
 * and a conflict flag, while successes carry the resulting rules, write time and backup path.
 */
using TalneRo.Core.Rules;

namespace TalneRo.App;

/// <summary>
/// Remove defaults to false, so a change built from two names alone is not a removal.
/// </summary>
public sealed record DentistMappingChange(string SourceName, string TargetName, bool Remove = false);

public sealed record DentistMappingSaveResult(
    bool Success,
    string? ErrorMessage,
    bool IsExternalConflict,
    CaseSheetPrintRules? Rules,
    DateTimeOffset? LastWriteTimeUtc,
    string? BackupPath)
{
    public static DentistMappingSaveResult Failed(string errorMessage, bool isExternalConflict = false)
        => new(false, errorMessage, isExternalConflict, null, null, null);

    public static DentistMappingSaveResult Succeeded(CaseSheetPrintRules rules, DateTimeOffset? lastWriteTimeUtc, string backupPath)
        => new(true, null, false, rules, lastWriteTimeUtc, backupPath);
}
