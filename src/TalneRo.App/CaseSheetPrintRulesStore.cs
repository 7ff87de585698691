/*
 * Loads and saves a JSON print-rules file at one fixed path. Load falls back to default rules
 * whenever the file is missing, unparsable or unreadable, and it repairs the file on disk as it
 * goes. SaveDentistMappings validates a batch of dentist renames or removals and checks that the
 * file's last write time still matches the one the caller saw. It then merges the changes into the
 * explicit mappings and replaces the file through a temp file, after making a timestamped backup.
 * GetLastWriteTimeUtc supplies the value that callers hand back as the expected time for that
 * check.
 */
using System.Text;
using TalneRo.Core.Rules;
using TalneRo.Core.Statistics;

namespace TalneRo.App;

internal sealed class CaseSheetPrintFailureEntry
{
    public string CaseKey { get; set; } = string.Empty;

    public int FailureCount { get; set; }

    public DateTimeOffset LastFailureUtc { get; set; }
}

public sealed class CaseSheetPrintRulesStore
{
    private readonly string _filePath;

    public CaseSheetPrintRulesStore(string filePath)
    {
        _filePath = filePath;
    }

    public CaseSheetPrintRules Load()
    {
        // Any exception, including one thrown while writing defaults or a backup, makes Load
        // return defaults instead of throwing.
        try
        {
            if (!File.Exists(_filePath))
            {
                SaveDefaultIfMissing();
                return CaseSheetPrintRules.Default;
            }

            var json = File.ReadAllText(_filePath);
            // Unparsable content is copied to a backup first, because the next step overwrites the
            // file with defaults.
            if (!CaseSheetPrintRules.TryParse(json, out var parsed))
            {
                BackupInvalidFile(json);
                File.WriteAllText(_filePath, CaseSheetPrintRules.Default.ToJson());
                return CaseSheetPrintRules.Default;
            }

            // If a blank file parsed, it is rewritten with the parsed rules so the file holds real
            // JSON afterwards.
            SaveIfFileWasEmpty(json, parsed);
            return parsed;
        }
        catch
        {
            return CaseSheetPrintRules.Default;
        }
    }

    public DateTimeOffset? GetLastWriteTimeUtc()
    {
        try
        {
            // A missing file yields null, so a caller that read no file must later pass null for
            // the conflict check to pass.
            return File.Exists(_filePath) ? File.GetLastWriteTimeUtc(_filePath) : default(DateTimeOffset?);
        }
        catch
        {
            return null;
        }
    }

    public DentistMappingSaveResult SaveDentistMapping(
        string sourceName,
        string targetName,
        DateTimeOffset? expectedLastWriteTimeUtc)
    {
        return SaveDentistMappings([new DentistMappingChange(sourceName, targetName)], expectedLastWriteTimeUtc);
    }

    public DentistMappingSaveResult SaveDentistMappings(
        IReadOnlyList<DentistMappingChange> changes,
        DateTimeOffset? expectedLastWriteTimeUtc)
    {
        // An empty batch fails with a message rather than rewriting the file unchanged.
        if (changes.Count == 0)
        {
            return DentistMappingSaveResult.Failed("Aucun renommage à enregistrer.");
        }

        var normalizedChanges = new List<DentistMappingChange>(changes.Count);
        var sourceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Validation stops at the first bad change and returns before anything touches the file. A
        // removal skips target validation, so its target may be empty.
        foreach (var change in changes)
        {
            var sourceName = change.SourceName?.Trim() ?? string.Empty;
            var targetName = change.TargetName?.Trim() ?? string.Empty;
            var validationError = ValidateDentistName(sourceName) ?? (change.Remove ? null : ValidateDentistName(targetName));
            if (validationError is not null)
            {
                return DentistMappingSaveResult.Failed(validationError);
            }

            var normalizedSource = DentistAliasResolver.Normalize(sourceName);
            var normalizedTarget = DentistAliasResolver.Normalize(targetName);
            // The names are compared after alias normalization, so two spellings that normalize
            // alike count as the same dentist.
            if (!change.Remove && string.Equals(normalizedSource, normalizedTarget, StringComparison.OrdinalIgnoreCase))
            {
                return DentistMappingSaveResult.Failed("Les deux noms de dentiste doivent être différents.");
            }

            // Sources are deduplicated by normalized key, ignoring case, so "Dupont" and "dupont"
            // in one batch are rejected.
            if (!sourceKeys.Add(normalizedSource))
            {
                return DentistMappingSaveResult.Failed("Un même nom détecté ne peut être modifié qu'une fois.");
            }

            // The trimmed names are kept, not the normalized ones, so the file stores the spelling
            // the user typed.
            normalizedChanges.Add(new DentistMappingChange(sourceName, targetName, change.Remove));
        }

        string? backupPath = null;
        string? tempPath = null;
        try
        {
            var currentLastWriteTimeUtc = GetLastWriteTimeUtc();
            // A file that appeared, vanished or was rewritten since the caller's read fails here
            // as an external conflict.
            if (expectedLastWriteTimeUtc != currentLastWriteTimeUtc)
            {
                return DentistMappingSaveResult.Failed(
                    "Le fichier file-rules.json a été modifié ailleurs. Recharge les statistiques avant de réessayer.",
                    isExternalConflict: true);
            }

            // A missing file is parsed as an empty string, and the save fails if that is rejected.
            if (!CaseSheetPrintRules.TryParse(
                    File.Exists(_filePath) ? File.ReadAllText(_filePath) : string.Empty,
                    out var currentRules))
            {
                return DentistMappingSaveResult.Failed("Le fichier file-rules.json est invalide. Aucune modification n'a été effectuée.");
            }

            // Changes apply in batch order. Each one first drops every existing mapping whose
            // normalized From matches its source, and then adds an enabled mapping unless it is a
            // removal. A rename therefore replaces any earlier mapping for that dentist.
            var mappings = currentRules.DentistFolderRules.ExplicitMappings.ToList();
            foreach (var change in normalizedChanges)
            {
                var sourceKey = DentistAliasResolver.Normalize(change.SourceName);
                mappings.RemoveAll(mapping =>
                    string.Equals(
                        DentistAliasResolver.Normalize(mapping.From),
                        sourceKey,
                        StringComparison.OrdinalIgnoreCase));
                if (!change.Remove)
                {
                    mappings.Add(new DentistFolderNameMapping
                    {
                        Enabled = true,
                        From = change.SourceName,
                        To = change.TargetName
                    });
                }
            }

            // All other sections are carried over from the current rules; only the dentist
            // mappings are rebuilt.
            var next = new CaseSheetPrintRules
            {
                ProfileName = currentRules.ProfileName,
                Rules = currentRules.Rules,
                PrintOptions = currentRules.PrintOptions,
                FolderNaming = currentRules.FolderNaming,
                DentistFolderRules = new DentistFolderRules
                {
                    ExplicitMappings = mappings.ToArray()
                }
            };

            var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath)) ?? string.Empty;
            Directory.CreateDirectory(directory);
            // The stamp uses local time to the millisecond. Because the copy refuses to overwrite,
            // a name clash throws and is reported through the catch.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            backupPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(_filePath) + $".backup-{stamp}" + Path.GetExtension(_filePath));
            if (File.Exists(_filePath))
            {
                File.Copy(_filePath, backupPath, overwrite: false);
            }

            // The temp file sits in the same directory as the target. It is written without a BOM
            // and then moved over the target, so readers never see a half-written file.
            tempPath = Path.Combine(directory, $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(tempPath, next.ToJson(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(tempPath, _filePath, overwrite: true);
            // Clearing the path tells the finally block that the move happened and there is
            // nothing left to delete.
            tempPath = null;
            // The new write time is returned so the caller can use it as the expected time for its
            // next save. A backup path is returned only if a copy was made.
            return DentistMappingSaveResult.Succeeded(next, GetLastWriteTimeUtc(), File.Exists(backupPath) ? backupPath : null);
        }
        catch (Exception ex)
        {
            return DentistMappingSaveResult.Failed("Impossible d'enregistrer le renommage : " + ex.Message);
        }
        finally
        {
            if (tempPath is not null && File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Names are checked against folder-name rules: no more than 100 characters, no invalid
    /// file-name characters, and not "." or "..".
    /// </summary>
    private static string? ValidateDentistName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Le nom du dentiste est obligatoire.";
        }

        if (value.Length > 100 ||
            value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            value is "." or "..")
        {
            return "Ce nom de dentiste ne peut pas être utilisé comme nom de dossier.";
        }

        return null;
    }

    private void SaveDefaultIfMissing()
    {
        // A bare file name has no directory part, so the file is written relative to the current
        // directory.
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_filePath, CaseSheetPrintRules.Default.ToJson());
    }

    private void SaveIfFileWasEmpty(string existingJson, CaseSheetPrintRules parsed)
    {
        if (!string.IsNullOrWhiteSpace(existingJson))
        {
            return;
        }

        File.WriteAllText(_filePath, parsed.ToJson());
    }

    private void BackupInvalidFile(string json)
    {
        // Blank content is not worth a backup and is skipped.
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath));
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        Directory.CreateDirectory(directory);
        var baseName = Path.GetFileNameWithoutExtension(_filePath);
        var extension = Path.GetExtension(_filePath);
        // The stamp is only to the second, so a second invalid backup in the same second
        // overwrites the first.
        var backupName = $"{baseName}.invalid-{DateTime.Now:yyyyMMdd-HHmmss}{extension}";
        File.WriteAllText(Path.Combine(directory, backupName), json);
    }
}
