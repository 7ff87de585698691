namespace TalneRo.Core.Rules;

/// <summary>
/// One dentist name rewrite: when enabled, a dentist named From is filed and counted as To.
/// </summary>
public sealed class DentistFolderNameMapping
{
    public bool Enabled { get; set; } = true;

    public string From { get; set; } = string.Empty;

    public string To { get; set; } = string.Empty;
}
