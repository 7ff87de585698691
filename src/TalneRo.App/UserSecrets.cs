/*
 * Holds the contents of secrets.json as one object tree, read and written through
 * UserSecretsStore. The Protected members and the Shining3D settings sit side by side with plain
 * values such as expiry times, group UUIDs and granted scopes. Every dictionary and the Shining3D
 * object start non-empty-referenced on a new instance, so fresh settings need no null checks.
 */
using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

/// <summary>
/// Credentials and tokens (secrets.json). Members ending in Protected hold WindowsSecretProtector
/// text; dictionaries are keyed by platform.
/// </summary>
public sealed class UserSecrets
{
    public string? DevSpaceSessionTokenProtected { get; set; }
    /// <summary>
    /// Expiry of the DevSpace session token above, kept unprotected.
    /// </summary>
    public DateTimeOffset? DevSpaceSessionExpiresAtUtc { get; set; }
    public string? DsCoreClientSecretProtected { get; set; }
    public string? DsCoreRefreshTokenProtected { get; set; }
    public Dictionary<string, string> PlatformClientSecretsProtected { get; set; } = new();
    public Dictionary<string, string> PlatformApiKeysProtected { get; set; } = new();
    public Dictionary<string, string> PlatformAccessTokensProtected { get; set; } = new();
    /// <summary>
    /// Round-trip ("O") timestamps.
    /// </summary>
    public Dictionary<string, string> PlatformAccessTokenExpiresAtUtc { get; set; } = new();
    public Dictionary<string, string> PlatformRefreshTokensProtected { get; set; } = new();
    /// <summary>
    /// These two dictionaries have no Protected suffix and hold their values as they are.
    /// </summary>
    public Dictionary<string, string> PlatformGroupUuids { get; set; } = new();
    public Dictionary<string, string> PlatformGrantedScopes { get; set; } = new();
    public Shining3DSecrets Shining3D { get; set; } = new();
}

/// <summary>
/// Shining3D connection settings. The app key, public key and token are Protected; the app id, lab
/// code and base URL are kept as plain text.
/// </summary>
public sealed class Shining3DSecrets
{
    public string? AppId { get; set; }
    public string? AppKeyProtected { get; set; }
    public string? ConnectionPublicKeyProtected { get; set; }
    public string? ConnectionTokenProtected { get; set; }
    public string? LabOrgCode { get; set; }
    public string? ApiBaseUrl { get; set; }
}

/// <summary>
/// Adds nothing to JsonFileStore beyond fixing its type to UserSecrets.
/// </summary>
public sealed class UserSecretsStore(string filePath) : JsonFileStore<UserSecrets>(filePath);
