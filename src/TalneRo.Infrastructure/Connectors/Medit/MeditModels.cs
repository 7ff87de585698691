namespace TalneRo.Infrastructure.Connectors.Medit;

/// <summary>
/// Settings of the Medit API calls. OrderStatus is the order status listed when a query names
/// none; DryRun makes acceptance succeed without calling the service; Language is sent as
/// Accept-Language.
/// </summary>
public sealed class MeditApiOptions
{
    public MeditApiOptions(
        string apiBaseUrl,
        string environmentName = "prod",
        bool dryRun = false,
        string orderStatus = "PENDING",
        string stlType = "stl",
        bool separateDownloadsBySource = false,
        string language = "en")
    {
        ApiBaseUrl = apiBaseUrl;
        EnvironmentName = environmentName;
        DryRun = dryRun;
        OrderStatus = orderStatus;
        StlType = stlType;
        SeparateDownloadsBySource = separateDownloadsBySource;
        Language = language;
    }

    public string ApiBaseUrl { get; }
    public string EnvironmentName { get; }
    public bool DryRun { get; }
    public string OrderStatus { get; }
    public string StlType { get; }
    public bool SeparateDownloadsBySource { get; }
    public string Language { get; }

    /// <summary>
    /// The base URL without surrounding spaces or trailing slashes, ready for a path to be added.
    /// </summary>
    public string NormalizedApiBaseUrl => ApiBaseUrl.Trim().TrimEnd('/');
}

/// <summary>
/// What every Medit call needs: the Authorization header value, the application's client ID and
/// the lab's group UUID.
/// </summary>
public sealed record MeditApiAuthorizationContext(string AuthorizationHeaderValue, string ClientId, string GroupUuid)
{
    public static MeditApiAuthorizationContext FromAccessToken(string accessToken, string clientId, string groupUuid) =>
        new(MeditApiClient.BuildBearerAuthorization(accessToken), clientId, groupUuid);
}

public sealed record MeditCurrentUser(MeditGroup? Group);

public sealed record MeditGroup(string? Uuid, string? Name);

/// <summary>
/// One listed order. ExternalOrderId is the order number that acceptance takes, ExternalCaseId the
/// case UUID that the detail and files hang on.
/// </summary>
public sealed record MeditCaseSummary(
    string ExternalOrderId,
    string? ExternalCaseId,
    string? VisiblePlatformCode,
    string DentistName,
    string PatientName,
    DateOnly ReceivedOn,
    string? Status,
    DateTimeOffset? UpdatedAt,
    string RawJson);

public sealed record MeditAcceptOrderRequest(string OrderNumber, string GroupUuid, int PrintCount);

public sealed record MeditAcceptOrderResult(bool Success, string Message);
