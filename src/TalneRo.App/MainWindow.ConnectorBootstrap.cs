/*
 * Pulls connector configuration from the licence server and applies it locally, and exchanges
 * OAuth authorization codes through the same server. TryRefreshConnectorBootstrapAsync checks the
 * endpoint and the throttle, fetches a bootstrap reply with a server access token, and hands it to
 * ApplyConnectorBootstrap. That method feeds each platform's credentials to the platform setters,
 * fills the Shining3D settings, rewrites the endpoint overrides file, saves the secrets store and
 * records the success time, then saves settings and redraws the connection cards.
 * TryBuildLicenseServerBaseUri gives both server calls the same root URI. The last two methods
 * decide when a licence check is due and build the licence detail line.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors.OAuth;
using TalneRo.Core.Connectors.Provisioning;
using TalneRo.Core.Licensing;
using System.Text.Json;
using System.Windows;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Refreshes connector material from the licence server. A missing endpoint, a throttled check,
    /// a null reply or any exception leaves the last-success time unchanged, and all but an
    /// exception while saving the reply leave the stored material unchanged too. Passing force
    /// skips only the throttle.
    /// </summary>
    private async Task TryRefreshConnectorBootstrapAsync(
        LicensePayload payload,
        bool force = false)
    {
        // The whitespace test is repeated inside TryBuildLicenseServerBaseUri. Failing either one
        // returns before any network call is made.
        if (string.IsNullOrWhiteSpace(_licenseServerEndpoint) ||
            !TryBuildLicenseServerBaseUri(out var baseUri))
        {
            return;
        }

        if (!force && !ShouldRefreshConnectorBootstrap())
        {
            return;
        }

        try
        {
            // The token is fetched inside the try, so a failure here is swallowed just like a
            // failed fetch.
            var accessToken = await GetConnectorServerAccessTokenAsync();
            var bootstrap = await _connectorProvisioningClient.FetchBootstrapAsync(
                new Uri(baseUri, "/api/client/bootstrap"),
                accessToken,
                new ConnectorBootstrapRequest
                {
                    LicenseId = payload.LicenseId,
                    MachineFingerprint = GetMachineFingerprint(),
                    ApplicationCode = LicenseApplicationCode
                });
            if (bootstrap is null)
            {
                return;
            }

            ApplyConnectorBootstrap(bootstrap);
        }
        catch
        {
            // Keep existing offline connector material as fallback.
        }
    }

    /// <summary>
    /// The reply is assigned first, so the in-memory copy is replaced even if a later write throws.
    /// </summary>
    private void ApplyConnectorBootstrap(ConnectorBootstrapResponse bootstrap)
    {
        _connectorBootstrap = bootstrap;

        // A null platform list counts as empty, and unrecognised platform codes are skipped
        // without error.
        foreach (var definition in bootstrap.Platforms ?? [])
        {
            if (!LabPlatformExtensions.TryParseCode(definition.PlatformCode, out var platform))
            {
                continue;
            }

            // The mode match ignores case. In server-proxy mode the client ID is cleared even if
            // the server sent one; otherwise a blank ID leaves the current one in place.
            if (string.Equals(definition.AuthMode, ConnectorAuthModes.ServerProxy, StringComparison.OrdinalIgnoreCase))
            {
                // Managed server-proxy OAuth providers must not persist client IDs in Windows secrets.
                SetPlatformClientId(platform, null);
            }
            else if (!string.IsNullOrWhiteSpace(definition.ClientId))
            {
                SetPlatformClientId(platform, definition.ClientId);
            }
            // The secret is applied in every auth mode, and a blank value never clears a stored
            // one.
            if (!string.IsNullOrWhiteSpace(definition.ClientSecret))
            {
                SetPlatformSecret(platform, definition.ClientSecret);
            }

            // Shining3D also gets its own fields. The ID and base URL are trimmed, while the
            // secret and public key are protected as received, without trimming.
            if (platform == LabPlatform.Shining3D)
            {
                if (!string.IsNullOrWhiteSpace(definition.ClientId))
                {
                    _secrets.Shining3D.AppId = definition.ClientId.Trim();
                }

                if (!string.IsNullOrWhiteSpace(definition.ClientSecret))
                {
                    _secrets.Shining3D.AppKeyProtected = WindowsSecretProtector.Protect(definition.ClientSecret);
                }

                if (!string.IsNullOrWhiteSpace(definition.PublicKey))
                {
                    _secrets.Shining3D.ConnectionPublicKeyProtected = WindowsSecretProtector.Protect(definition.PublicKey);
                }

                if (!string.IsNullOrWhiteSpace(definition.ApiBaseUrl))
                {
                    _secrets.Shining3D.ApiBaseUrl = definition.ApiBaseUrl.Trim();
                }
            }
        }

        // The overrides file is written before the secrets store. If either write throws, the
        // exception goes up to the caller's catch and the success time is not set.
        PersistProvisionedEndpointOverrides(bootstrap);
        _secretsStore.Save(_secrets);
        // The check counts as successful only once the overrides and secrets are on disk.
        _lastConnectorBootstrapSuccessfulCheckUtc = DateTimeOffset.UtcNow;
        SaveCurrentSettings();
        RefreshPlatformConnectionCards();
    }

    private void PersistProvisionedEndpointOverrides(ConnectorBootstrapResponse bootstrap)
    {
        // A fresh object is built on each call, so a platform absent from the reply loses its
        // earlier override when the file is rewritten.
        var overrides = new PlatformEndpointOverrides();

        foreach (var def in bootstrap.Platforms ?? [])
        {
            if (!LabPlatformExtensions.TryParseCode(def.PlatformCode, out var platform))
            {
                continue;
            }

            var item = new PlatformEndpointOverride
            {
                AuthorizationEndpoint = def.AuthorizationEndpoint,
                TokenEndpoint = def.TokenEndpoint,
                RefreshTokenEndpoint = def.RefreshTokenEndpoint,
                RedirectUri = def.RedirectUri,
                ApiBaseUrl = def.ApiBaseUrl
            };

            // Only DsCore, Medit and Dexis keep overrides, and other parsed platforms are dropped.
            // If a platform appears twice, the later entry wins.
            switch (platform)
            {
                case LabPlatform.DsCore:
                    overrides.DsCore = item;
                    break;
                case LabPlatform.Medit:
                    overrides.Medit = item;
                    break;
                case LabPlatform.Dexis:
                    overrides.Dexis = item;
                    break;
            }
        }

        var filePath = GetPlatformEndpointOverridesFilePath();
        var directory = Path.GetDirectoryName(filePath);
        // GetDirectoryName can return an empty or null value for a bare file name, so directory
        // creation is skipped then.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The whole file is overwritten; nothing is merged with its earlier contents.
        File.WriteAllText(filePath, JsonSerializer.Serialize(overrides, EndpointOverrideJsonOptions));
    }

    private bool TryBuildLicenseServerBaseUri(out Uri baseUri)
    {
        // The null-forgiving placeholder only satisfies the out rule. Callers must use baseUri
        // only when the method returns true.
        baseUri = null!;
        if (string.IsNullOrWhiteSpace(_licenseServerEndpoint) ||
            !Uri.TryCreate(_licenseServerEndpoint, UriKind.Absolute, out var endpointUri))
        {
            return false;
        }

        // Resolving "/" keeps the scheme, host and port and drops any path or query, so the API
        // routes are built from the server root.
        baseUri = new Uri(endpointUri, "/");
        return true;
    }

    private async Task<OAuthTokenSet?> ExchangeAuthorizationCodeViaServerAsync(
        LabPlatform platform,
        string authorizationCode,
        string redirectUri,
        string? codeVerifier,
        CancellationToken cancellationToken)
    {
        // Unlike the bootstrap refresh, this path throws instead of returning quietly.
        if (!TryBuildLicenseServerBaseUri(out var baseUri))
        {
            throw new InvalidOperationException(T("Serveur de licence indisponible pour l'échange OAuth.", "License server is unavailable for OAuth exchange."));
        }

        var accessToken = await GetConnectorServerAccessTokenAsync();

        // The route segment is lower-cased, while PlatformCode in the body keeps the original
        // case.
        var code = platform.Code().ToLowerInvariant();
        // With no licence payload, LicenseId is sent as an empty string. The cancellation token
        // reaches only this call, not the token fetch above.
        var response = await _connectorProvisioningClient.ExchangeOAuthCodeAsync(
            new Uri(baseUri, $"/api/client/connectors/{code}/oauth/exchange"),
            accessToken,
            new ConnectorOAuthExchangeRequest
            {
                LicenseId = _licenseStatus.Payload?.LicenseId ?? string.Empty,
                MachineFingerprint = GetMachineFingerprint(),
                ApplicationCode = LicenseApplicationCode,
                PlatformCode = platform.Code(),
                AuthorizationCode = authorizationCode,
                RedirectUri = redirectUri,
                CodeVerifier = codeVerifier
            },
            cancellationToken);
        // Only a missing access token counts as a bad reply; the token type, scope and lifetime
        // may be null.
        if (response is null || string.IsNullOrWhiteSpace(response.AccessToken))
        {
            throw new InvalidOperationException(T("Réponse OAuth serveur invalide.", "Invalid server OAuth response."));
        }

        // ReceivedAtUtc comes from this machine's clock at the moment the reply arrives.
        return new OAuthTokenSet
        {
            AccessToken = response.AccessToken!,
            TokenType = response.TokenType,
            Scope = response.Scope,
            ExpiresInSeconds = response.ExpiresInSeconds,
            ReceivedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// It returns true when no check has ever succeeded. Otherwise the check is due once the
    /// interval has elapsed: with a 12-hour interval and a last success at 08:00 UTC, it turns true
    /// at 20:00 UTC.
    /// </summary>
    private bool ShouldCallLicenseServer()
    {
        if (string.IsNullOrWhiteSpace(_licenseServerEndpoint))
        {
            return false;
        }

        if (!Uri.TryCreate(_licenseServerEndpoint, UriKind.Absolute, out _))
        {
            return false;
        }

        if (_lastLicenseServerSuccessfulCheckUtc is null)
        {
            return true;
        }

        // The comparison is inclusive, so reaching the exact boundary already counts as due.
        return DateTimeOffset.UtcNow >= _lastLicenseServerSuccessfulCheckUtc.Value.Add(LicenseServerRevalidationInterval);
    }

    private string BuildLicenseDetailText(
        LicensePayload payload,
        LicenseServerValidationResult serverResult)
    {
        // The server's expiry date takes precedence over the one in the payload.
        var expiration = serverResult.ExpiresOn ?? payload.ExpiresOn;
        // The date pattern is fixed for both languages, though "/" is replaced by the current
        // culture's date separator.
        var baseDetail = $"{payload.CustomerName} - {payload.Plan} - {T("expire le", "expires on")} {expiration:dd/MM/yyyy}";

        // Active shows the base text, OfflineGrace adds a fixed note, and any other status appends
        // the server message only when it is not blank.
        return serverResult.Status switch
        {
            LicenseServerValidationStatus.Active => baseDetail,
            LicenseServerValidationStatus.OfflineGrace => baseDetail + " - " + T("mode offline temporaire", "temporary offline mode"),
            _ => string.IsNullOrWhiteSpace(serverResult.Message) ? baseDetail : baseDetail + " - " + serverResult.Message
        };
    }
}
