namespace TalneRo.Core.Connectors.Provisioning;

/// <summary>
/// One platform's connector settings in the licence server's bootstrap reply.
/// </summary>
public sealed class ConnectorProvisioningDefinition
{
    public string PlatformCode { get; set; } = string.Empty;

    /// <summary>
    /// One of the ConnectorAuthModes codes.
    /// </summary>
    public string AuthMode { get; set; } = string.Empty;

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    public string? PublicKey { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? DentalCloudBaseUrl { get; set; }

    public string? AuthorizationEndpoint { get; set; }

    public string? TokenEndpoint { get; set; }

    public string? RefreshTokenEndpoint { get; set; }

    public string? RedirectUri { get; set; }

    public bool RequiresLocalSecretEntry { get; set; }
}

/// <summary>
/// The format flags of a download sent to the licence server's proxy routes.
/// </summary>
public sealed class PlatformDownloadSettingsDto
{
    public bool DownloadStl { get; set; }

    public bool DownloadPly { get; set; }

    public bool DownloadExocad { get; set; }

    public bool DownloadThreeShapePly { get; set; }

    public bool DownloadObj { get; set; }

    public bool DownloadXOrder { get; set; }
}
