using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Connectors.Provisioning;

namespace TalneRo.Core.Licensing;

/// <summary>
/// The connector routes of the licence server: bootstrap, OAuth through the server, and the
/// Shining 3D and Alliedstar operations it runs on the App's behalf. Each call posts its request as
/// JSON with "Authorization: Bearer token"; a non-success status raises HttpRequestException.
/// </summary>
public sealed class LicenseServerConnectorProvisioningClient
{
    public Task<ConnectorBootstrapResponse?> FetchBootstrapAsync(Uri uri, string accessToken, ConnectorBootstrapRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<ConnectorBootstrapResponse>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    public Task<ConnectorOAuthTokenResponse?> ExchangeOAuthCodeAsync(Uri uri, string accessToken, ConnectorOAuthExchangeRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<ConnectorOAuthTokenResponse>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    public Task<ConnectorOAuthTokenResponse?> RefreshOAuthTokenAsync(Uri uri, string accessToken, ConnectorOAuthRefreshRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<ConnectorOAuthTokenResponse>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    /// <summary>
    /// The reply is a JSON array of case summaries.
    /// </summary>
    public async Task<IReadOnlyList<PlatformCaseSummary>?> ListShining3DCasesAsync(Uri uri, string accessToken, Shining3DListCasesProxyRequest request, CancellationToken cancellationToken = default) =>
        await LicenseServerHttp.SendAsync<List<PlatformCaseSummary>>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    /// <summary>
    /// The reply is the whole case with its files' content.
    /// </summary>
    public Task<DentalCase?> DownloadShining3DCaseAsync(Uri uri, string accessToken, Shining3DDownloadCaseProxyRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<DentalCase>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    public Task AcceptShining3DOrderAsync(Uri uri, string accessToken, Shining3DAcceptOrderProxyRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<object>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    /// <summary>
    /// The reply is a JSON array of case summaries.
    /// </summary>
    public async Task<IReadOnlyList<PlatformCaseSummary>?> ListAlliedstarCasesAsync(Uri uri, string accessToken, AlliedstarListCasesProxyRequest request, CancellationToken cancellationToken = default) =>
        await LicenseServerHttp.SendAsync<List<PlatformCaseSummary>>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    /// <summary>
    /// The reply is the whole case with its files' content.
    /// </summary>
    public Task<DentalCase?> DownloadAlliedstarCaseAsync(Uri uri, string accessToken, AlliedstarDownloadCaseProxyRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<DentalCase>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    public Task AcceptAlliedstarOrderAsync(Uri uri, string accessToken, AlliedstarAcceptOrderProxyRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<object>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    public Task<AlliedstarAuthorizationUrlProxyResponse?> CreateAlliedstarAuthorizationUrlAsync(Uri uri, string accessToken, AlliedstarAuthorizationUrlProxyRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<AlliedstarAuthorizationUrlProxyResponse>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    public Task SaveAlliedstarSessionAsync(Uri uri, string accessToken, AlliedstarSaveSessionProxyRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<object>(HttpMethod.Post, uri, accessToken, request, cancellationToken);

    /// <summary>
    /// DELETE on the connector's session route, with the request as its body.
    /// </summary>
    public Task DeleteConnectorSessionAsync(Uri uri, string accessToken, ConnectorSessionDeleteRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<object>(HttpMethod.Delete, uri, accessToken, request, cancellationToken);
}
