/*
 * Declares the request and response shapes for connector proxy and provisioning calls. They cover
 * listing, downloading and accepting cases, pending order notifications, sessions, authorization
 * URLs, bootstrap, and OAuth token exchange and refresh. Every request type carries the same
 * licence ID, machine fingerprint and application code, and the code defaults to AUTO_LABFLOW. The
 * two platform-prefixed sets of list, download and accept requests have identical shapes. Download
 * and accept requests embed a PlatformCaseSummary.
 */
namespace TalneRo.Core.Connectors.Provisioning;

/// <summary>
/// UpdatedAfter and States start as null, so a caller that sets neither sends no date or state
/// value. PageSize starts at 50.
/// </summary>
public sealed class AlliedstarListCasesProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    public DateTimeOffset? UpdatedAfter { get; set; }

    public List<string>? States { get; set; }

    public int PageSize { get; set; } = 50;
}

public sealed class AlliedstarDownloadCaseProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    /// <summary>
    /// The null! initializer only silences the nullable warning: Case holds null until the caller
    /// assigns a summary, so it must be set before the request is read or serialized.
    /// </summary>
    public PlatformCaseSummary Case { get; set; } = null!;

    /// <summary>
    /// Starts as a fresh settings instance, so it is non-null unless a caller explicitly assigns
    /// null.
    /// </summary>
    public PlatformDownloadSettingsDto DownloadSettings { get; set; } = new();
}

public sealed class AlliedstarAcceptOrderProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    /// <summary>
    /// Like Case on the download request, Order is null until assigned despite its non-nullable
    /// type.
    /// </summary>
    public PlatformCaseSummary Order { get; set; } = null!;
}

public sealed class AlliedstarPendingNotificationsProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    /// <summary>
    /// Caps how many pending notifications one call asks for; it is 25 unless the caller changes
    /// it.
    /// </summary>
    public int Limit { get; set; } = 25;
}

public sealed class AlliedstarAcknowledgeNotificationProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    /// <summary>
    /// A Guid property with no initializer, so a request built without setting it carries
    /// Guid.Empty.
    /// </summary>
    public Guid NotificationId { get; set; }
}

public sealed class AlliedstarPendingOrderNotificationResponse
{
    public Guid Id { get; set; }

    public string OrderCode { get; set; } = string.Empty;

    /// <summary>
    /// Non-nullable, so a response lacking this value yields default(DateTimeOffset) rather than
    /// null.
    /// </summary>
    public DateTimeOffset ReceivedAtUtc { get; set; }
}

public sealed class AlliedstarSaveSessionProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    public string? OpenId { get; set; }

    public string? UnionId { get; set; }
}

public sealed class AlliedstarAuthorizationUrlProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    public string? RedirectUrl { get; set; }

    public string? OutUid { get; set; }

    public string? NotifyUrl { get; set; }
}

public sealed class AlliedstarAuthorizationUrlProxyResponse
{
    public string Url { get; set; } = string.Empty;
}

public sealed class ConnectorSessionDeleteRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";
}

public sealed class ConnectorBootstrapRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";
}

/// <summary>
/// ExpiresOn is kept as a string, so any date parsing is left to the reader. Platforms starts as an
/// empty list, which lets callers enumerate it without a null check.
/// </summary>
public sealed class ConnectorBootstrapResponse
{
    public string Status { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? ExpiresOn { get; set; }

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    /// <summary>
    /// A response that omits the version keeps v1 as its value.
    /// </summary>
    public string ConfigVersion { get; set; } = "v1";

    public List<ConnectorProvisioningDefinition> Platforms { get; set; } = [];
}

public sealed class ConnectorOAuthExchangeRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    public string PlatformCode { get; set; } = string.Empty;

    public string AuthorizationCode { get; set; } = string.Empty;

    /// <summary>
    /// Optional PKCE verifier, paired with the code challenge sent when the authorization URL was
    /// built; Domain is likewise optional.
    /// </summary>
    public string? CodeVerifier { get; set; }

    public string RedirectUri { get; set; } = string.Empty;

    public string? Domain { get; set; }
}

public sealed class ConnectorOAuthRefreshRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    public string PlatformCode { get; set; } = string.Empty;
}

/// <summary>
/// TokenType falls back to Bearer, and a null ExpiresInSeconds means no lifetime was supplied.
/// RefreshManagedByServer stays false unless the response sets it.
/// </summary>
public sealed class ConnectorOAuthTokenResponse
{
    public string PlatformCode { get; set; } = string.Empty;

    public string AccessToken { get; set; } = string.Empty;

    public string TokenType { get; set; } = "Bearer";

    public string? Scope { get; set; }

    public int? ExpiresInSeconds { get; set; }

    public bool RefreshManagedByServer { get; set; }

    public string? ConnectionToken { get; set; }

    public string? GroupUuid { get; set; }

    public string? ApiBaseUrl { get; set; }
}

/// <summary>
/// Same fields and defaults as the other platform's list request, including PageSize 50.
/// </summary>
public sealed class Shining3DListCasesProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    public DateTimeOffset? UpdatedAfter { get; set; }

    public List<string>? States { get; set; }

    public int PageSize { get; set; } = 50;
}

public sealed class Shining3DDownloadCaseProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    public PlatformCaseSummary Case { get; set; } = null!;

    public PlatformDownloadSettingsDto DownloadSettings { get; set; } = new();
}

public sealed class Shining3DAcceptOrderProxyRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = "AUTO_LABFLOW";

    public PlatformCaseSummary Order { get; set; } = null!;
}
