/*
 * Describes a staged installer: its version, file name, optional notes, staging time and a
 * promotion time that may be absent.
 */
namespace TalneRo.Core.DevSpace;

public sealed class PendingUpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string InstallerFileName { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTimeOffset StagedAtUtc { get; set; }
    public DateTimeOffset? PromotedAtUtc { get; set; }
}
