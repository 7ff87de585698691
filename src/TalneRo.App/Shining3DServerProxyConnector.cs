/*
 * Implements the Shining 3D lab platform connector by relaying each operation to a license server
 * rather than contacting the platform directly. Listing, downloading and accepting each build an
 * endpoint from the base address and await an access token from the factory. Each then sends a
 * request carrying the license id, a freshly computed machine fingerprint and the application code
 * through the provisioning client. Between calls, the connector holds only its constructor values.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Connectors.Provisioning;
using TalneRo.Core.Licensing;

namespace TalneRo.App;

sealed class Shining3DServerProxyConnector : ILabPlatformConnector
{
    private readonly LicenseServerConnectorProvisioningClient _client;
    private readonly Uri _baseUri;
    /// <summary>
    /// Awaited once per operation, so each request uses whatever token the factory returns at that
    /// moment; a failing factory fails the call before the client is invoked.
    /// </summary>
    private readonly Func<Task<string>> _accessTokenFactory;
    private readonly string _licenseId;
    /// <summary>
    /// Invoked anew for every request, not cached at construction.
    /// </summary>
    private readonly Func<string> _machineFingerprintFactory;
    private readonly string _applicationCode;

    public Shining3DServerProxyConnector(
        LicenseServerConnectorProvisioningClient client,
        Uri baseUri,
        Func<Task<string>> accessTokenFactory,
        string licenseId,
        Func<string> machineFingerprintFactory,
        string applicationCode)
    {
        _client = client;
        _baseUri = baseUri;
        _accessTokenFactory = accessTokenFactory;
        _licenseId = licenseId;
        _machineFingerprintFactory = machineFingerprintFactory;
        _applicationCode = applicationCode;
    }

    public LabPlatform Platform => LabPlatform.Shining3D;

    /// <summary>
    /// A null client result becomes an empty list. A null States filter is sent as null; otherwise
    /// it is copied to a list. The leading slash in each relative path replaces any path on the
    /// base address, so a base ending in /app/ still resolves to /api/client/... at the host root.
    /// </summary>
    public async Task<IReadOnlyList<PlatformCaseSummary>> ListCasesAsync(PlatformCaseQuery query, CancellationToken cancellationToken = default)
    {
        // Exécuté côté serveur via le router platform Shining3D; aucune écoute locale ne doit être démarrée ici.
        return await _client.ListShining3DCasesAsync(
            new Uri(_baseUri, "/api/client/connectors/shining3d/cases/list"),
            await _accessTokenFactory(),
            new Shining3DListCasesProxyRequest
            {
                LicenseId = _licenseId,
                MachineFingerprint = _machineFingerprintFactory(),
                ApplicationCode = _applicationCode,
                UpdatedAfter = query.UpdatedAfter,
                States = query.States?.ToList(),
                PageSize = query.PageSize
            },
            cancellationToken) ?? Array.Empty<PlatformCaseSummary>();
    }

    public async Task<DentalCase> DownloadCaseAsync(PlatformCaseDownloadRequest request, CancellationToken cancellationToken = default)
    {
        // Unlike listing, a null response is an error and raises InvalidOperationException. The
        // settings are copied flag by flag into the transfer object, so a flag not mapped here is
        // never sent.
        return await _client.DownloadShining3DCaseAsync(
            new Uri(_baseUri, "/api/client/connectors/shining3d/cases/download"),
            await _accessTokenFactory(),
            new Shining3DDownloadCaseProxyRequest
            {
                LicenseId = _licenseId,
                MachineFingerprint = _machineFingerprintFactory(),
                ApplicationCode = _applicationCode,
                Case = request.Case,
                DownloadSettings = new PlatformDownloadSettingsDto
                {
                    DownloadStl = request.DownloadSettings.DownloadStl,
                    DownloadPly = request.DownloadSettings.DownloadPly,
                    DownloadExocad = request.DownloadSettings.DownloadExocad,
                    DownloadThreeShapePly = request.DownloadSettings.DownloadThreeShapePly,
                    DownloadObj = request.DownloadSettings.DownloadObj,
                    DownloadXOrder = request.DownloadSettings.DownloadXOrder
                }
            },
            cancellationToken) ?? throw new InvalidOperationException("Réponse Shining 3D serveur invalide.");
    }

    public async Task AcceptOrderAsync(PlatformCaseSummary order, CancellationToken cancellationToken = default)
    {
        // No result is returned or checked, so a failure reaches the caller only as an exception
        // thrown by the client.
        await _client.AcceptShining3DOrderAsync(
            new Uri(_baseUri, "/api/client/connectors/shining3d/cases/accept"),
            await _accessTokenFactory(),
            new Shining3DAcceptOrderProxyRequest
            {
                LicenseId = _licenseId,
                MachineFingerprint = _machineFingerprintFactory(),
                ApplicationCode = _applicationCode,
                Order = order
            },
            cancellationToken);
    }
}
