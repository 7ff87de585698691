/*
 * Init-only settings read by FolderNameBuilder. A non-null CustomParts overrides Rule, a
 * DateSource of "dueDate" selects the delivery date, and InvalidCharacterReplacement stands in for
 * characters the file system rejects.
 */
namespace TalneRo.Core.Folders;

public sealed class FolderNamingOptions
{
    public FolderNamingRule Rule { get; init; }

    public IReadOnlyList<FolderNamePart>? CustomParts { get; init; }

    public string DateFormat { get; init; } = "dd-MM-yyyy";

    public string DateSource { get; init; } = "receivedDate";

    public bool IncludeVisibleCodeWhenAvailable { get; init; } = true;

    public string InvalidCharacterReplacement { get; init; } = " ";

    public bool UseDentistSubfolders { get; init; }

    public IReadOnlyDictionary<string, string>? DentistFolderNameMappings { get; init; }
}
