/*
 * Holds everything the window restores on start as plain mutable properties, and UserSettingsStore
 * ties that shape to one JSON file through JsonFileStore, given the file path. No member here
 * checks, derives or normalizes a value, so every rule on these values is kept by the code that
 * sets them.
 */
using TalneRo.Core.Licensing;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

/// <summary>
/// Everything the window restores on start (settings.json). Dictionaries are keyed by platform
/// name ("Medit", "DsCore", "Dexis", "Shining3D", "Alliedstar"); dates are yyyy-MM-dd text.
/// </summary>
public sealed class UserSettings
{
    public string? LicenseKey { get; set; }
    public string? LicenseServerApiToken { get; set; }
    public string? LicenseServerEndpoint { get; set; }
    public string? HwidActivationServerApiToken { get; set; }
    public string? HwidActivationServerEndpoint { get; set; }
    public DateTimeOffset? LastLicenseServerSuccessfulCheckUtc { get; set; }
    public DateOnly? LastKnownServerExpiresOn { get; set; }
    public LicenseServerValidationStatus? LastKnownServerStatus { get; set; }
    public string? LastKnownServerLicenseId { get; set; }
    public bool LastKnownServerHasStripeSubscription { get; set; }
    public DateTimeOffset? LastConnectorBootstrapSuccessfulCheckUtc { get; set; }
    public string? ConnectorBootstrapJson { get; set; }
    public string? DestinationPath { get; set; }
    public string? LastSeenChangelogVersion { get; set; }
    public string? ActivityFeedToken { get; set; }
    /// <summary>
    /// Each dictionary and list is created empty, so code holding a freshly constructed instance
    /// can add or look up entries without a null check.
    /// </summary>
    public Dictionary<string, string> PlatformClientIds { get; set; } = new();
    public Dictionary<string, string> PlatformGroupUuids { get; set; } = new();
    public Dictionary<string, string> PlatformGrantedScopes { get; set; } = new();
    public Dictionary<string, string> PlatformMonitoringStartedAtUtc { get; set; } = new();
    public Dictionary<string, bool> PlatformDisconnectedByUser { get; set; } = new();
    public bool AcceptCasesBeforeServiceStartSilently { get; set; }
    public bool IsDarkTheme { get; set; }
    public string? Language { get; set; }
    public string? StatisticsPeriodKind { get; set; }
    public string? StatisticsCustomStartDate { get; set; }
    public string? StatisticsCustomEndDate { get; set; }
    public bool RunInBackground { get; set; }
    public bool StartWithWindows { get; set; }
    public bool AutoStartMonitoring { get; set; }
    public bool PrintCaseSheets { get; set; }
    /// <summary>
    /// With no value set, this enum property holds its default (zero) member.
    /// </summary>
    public ModelingPlatform ModelingPlatform { get; set; }
    public bool UseDentistSubfolders { get; set; }
    /// <summary>
    /// PrintCopies starts at 1, unlike the other numbers here, which start at 0. Nothing in this
    /// type stops a zero or negative count.
    /// </summary>
    public int PrintCopies { get; set; } = 1;
    public Dictionary<string, bool> PrintCaseSheetsByPlatform { get; set; } = new();
    /// <summary>
    /// Nothing in this type ties CasesToday to CasesTodayDate. Any reset of the count when the day
    /// changes is left to the caller.
    /// </summary>
    public int CasesToday { get; set; }
    public string? CasesTodayDate { get; set; }
    public List<FolderPartSettings> FolderParts { get; set; } = new();
    public Dictionary<string, PlatformFormatSettings> PlatformFormats { get; set; } = new();
    public Dictionary<string, bool> AutoAcceptPlatforms { get; set; } = new();
}

/// <summary>
/// One folder-name part (a FolderNamePart name) in the user's order.
/// </summary>
public sealed class FolderPartSettings
{
    public string Part { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
}

/// <summary>
/// Holds one flag per download format. It is stored as a value in UserSettings.PlatformFormats
/// under a platform name, so each platform keeps its own format choices.
/// </summary>
public sealed class PlatformFormatSettings
{
    public bool Stl { get; set; }
    public bool Ply { get; set; }
    public bool Exocad { get; set; }
    public bool ThreeShapePly { get; set; }
    public bool Obj { get; set; }
    public bool XOrder { get; set; }
}

/// <summary>
/// The primary constructor only passes the file path on to JsonFileStore, which does all the
/// loading and saving for UserSettings.
/// </summary>
public sealed class UserSettingsStore(string filePath) : JsonFileStore<UserSettings>(filePath);
