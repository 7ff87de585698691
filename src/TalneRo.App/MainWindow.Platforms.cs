/*
 * Handles connecting and disconnecting lab platforms through the main window's shared credentials
 * overlay. OpenPlatformCredentials records the chosen platform in _credentialsOverlayPlatform and
 * sets up the overlay. The save and connect handlers read that field, check and store the typed
 * values through TrySavePlatformCredentials, and then start a connection that depends on the
 * platform. For LabPlatform.Alliedstar the session lives on the license server: the app asks that
 * server for an authorization URL, opens it in the browser, waits for a local callback and sends
 * the captured OpenID or UnionID back. Disconnecting may delete that server session, then clears
 * local tokens, saves secrets and settings, and refreshes the platform cards.
 */
using System.Diagnostics;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors.Provisioning;
using TalneRo.Infrastructure.OAuth;
using System.Windows;

namespace TalneRo.App;

public partial class MainWindow
{
    /// <summary>
    /// Asks for confirmation, then tries the server-side cleanup before clearing local state. A
    /// skipped or failed server cleanup never stops the local disconnection. Its message replaces
    /// the default status and toast text instead.
    /// </summary>
    private async Task DisconnectPlatformAsync(LabPlatform platform)
    {
        var confirmation = MessageBox.Show(
            this,
            T(
                $"Déconnecter {platform.DisplayName()} ? TalneRo supprimera l'autorisation enregistrée pour ce poste. Il faudra reconnecter la plateforme avant de recevoir de nouveaux cas.",
                $"Disconnect {platform.DisplayName()}? TalneRo will remove the authorization saved for this machine. You will need to reconnect the platform before receiving new cases."),
            T($"Déconnexion {platform.DisplayName()}", $"{platform.DisplayName()} disconnection"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Only Yes continues. No leaves tokens and settings untouched.
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        string? serverCleanupMessage = null;
        try
        {
            // Null means there is nothing to report: either the platform has no server session or
            // the deletion succeeded. A non-null result explains why the server part did not
            // happen.
            serverCleanupMessage = await DeleteServerConnectorSessionIfNeededAsync(platform);
        }
        catch (Exception ex)
        {
            // An exception from the server call becomes a message and is also logged with a local
            // HH:mm time stamp. The local steps below still run.
            serverCleanupMessage = T(
                $"Déconnexion locale effectuée, mais suppression VPS impossible : {ex.Message}",
                $"Local disconnection completed, but VPS cleanup failed: {ex.Message}");
            AddErrorMessage($"{DateTime.Now:HH:mm} - {platform.DisplayName()} - {serverCleanupMessage}");
        }

        // Shining3D has its own token store and an MQTT bridge. Stopping the bridge and resetting
        // the trigger, connection-state and forced-poll fields means none of the old session's
        // tracking carries over into a later reconnect.
        if (platform == LabPlatform.Shining3D)
        {
            ClearShining3DAuthorizationTokens();
            _shining3DMqttBridge.Stop();
            _lastShining3DMqttTriggerUtc = null;
            _lastShining3DMqttConnectionState = null;
            _shining3DForcePollUntilUtc = null;
        }
        else
        {
            ClearPlatformTokens(platform);
        }

        // State is changed in memory first, then secrets and settings are saved. The cards are
        // refreshed last, after everything they show has been updated and saved.
        MarkPlatformDisconnectedByUser(platform);
        _secretsStore.Save(_secrets);
        SaveCurrentSettings();
        RefreshPlatformConnectionCards();
        var message = serverCleanupMessage ?? T(
            $"{platform.DisplayName()} est déconnecté sur ce poste.",
            $"{platform.DisplayName()} is disconnected on this machine.");
        SetStatus(T($"{platform.DisplayName()} déconnecté", $"{platform.DisplayName()} disconnected"), message);
        ShowToast(message);
    }

    /// <summary>
    /// Only LabPlatform.Alliedstar has a server-side session to delete; any other platform returns
    /// null at once. Returns a user-facing message when the license server cannot be used and null
    /// after a successful delete. Exceptions from the delete call reach DisconnectPlatformAsync.
    /// </summary>
    private async Task<string?> DeleteServerConnectorSessionIfNeededAsync(LabPlatform platform)
    {
        if (platform != LabPlatform.Alliedstar)
        {
            return null;
        }

        // Both a usable base URI and a license payload are required, because the request carries
        // the license id.
        if (!TryBuildLicenseServerBaseUri(out var licenseServerBaseUri) || _licenseStatus.Payload is null)
        {
            return T(
                "Déconnexion locale effectuée. Serveur de licence indisponible pour supprimer la session Alliedstar VPS.",
                "Local disconnection completed. License server unavailable to delete the Alliedstar VPS session.");
        }

        await _connectorProvisioningClient.DeleteConnectorSessionAsync(
            new Uri(licenseServerBaseUri, $"/api/client/connectors/{LabPlatform.Alliedstar.Code().ToLowerInvariant()}/session"),
            await GetConnectorServerAccessTokenAsync(),
            new ConnectorSessionDeleteRequest
            {
                LicenseId = _licenseStatus.Payload.LicenseId,
                MachineFingerprint = GetMachineFingerprint(),
                ApplicationCode = LicenseApplicationCode
            },
            CancellationToken.None);

        return null;
    }

    /// <summary>
    /// Prepares the shared overlay for one platform and shows it. No values are kept from an
    /// earlier opening: every secret box and both ID fields are emptied, so stored secrets are
    /// never shown again. On save, a blank secret means the stored one is kept.
    /// </summary>
    private void OpenPlatformCredentials(LabPlatform platform)
    {
        // The save and connect handlers read this later to decide which platform their input
        // belongs to.
        _credentialsOverlayPlatform = platform;
        var requiresSecret = RequiresLocalSecretEntry(platform);
        var requiresApiKey = RequiresPlatformApiKey(platform);
        var hasProvisionedConnector = GetProvisionedConnectorDefinition(platform) is not null;
        var useServerProxy = UsesServerProxyMode(platform);
        PlatformCredentialsTitleTextBlock.Text = T(
            $"Connexion {platform.DisplayName()}",
            $"{platform.DisplayName()} connection");
        PlatformClientIdLabelTextBlock.Text = platform == LabPlatform.Shining3D
            ? "App ID"
            : "Client ID";
        PlatformClientSecretLabelTextBlock.Text = platform == LabPlatform.Shining3D
            ? "App Key"
            : "Client secret";
        ShiningConnectionPublicKeyPanel.Visibility = platform == LabPlatform.Shining3D && !useServerProxy
            ? Visibility.Visible
            : Visibility.Collapsed;
        PlatformApiKeyPanel.Visibility = requiresApiKey ? Visibility.Visible : Visibility.Collapsed;
        AlliedstarSessionPanel.Visibility = platform == LabPlatform.Alliedstar
            ? Visibility.Visible
            : Visibility.Collapsed;
        PlatformClientIdTextBox.Text = platform == LabPlatform.Shining3D
            ? GetShining3DAppIdForDisplay() ?? string.Empty
            : GetPlatformClientId(platform) ?? string.Empty;
        // A provisioned connector gets its Client ID from the server. The box is therefore
        // read-only, and TrySavePlatformCredentials does not write the value back.
        PlatformClientIdTextBox.IsReadOnly = hasProvisionedConnector;
        PlatformClientSecretLabelTextBlock.Visibility = requiresSecret ? Visibility.Visible : Visibility.Collapsed;
        PlatformClientSecretPasswordBox.Visibility = requiresSecret ? Visibility.Visible : Visibility.Collapsed;
        PlatformClientSecretPasswordBox.Clear();
        ShiningConnectionPublicKeyPasswordBox.Clear();
        PlatformApiKeyPasswordBox.Clear();
        AlliedstarOpenIdTextBox.Text = string.Empty;
        AlliedstarUnionIdTextBox.Text = string.Empty;
        PlatformCredentialsErrorTextBlock.Text = string.Empty;
        // requiresApiKey is tested first, so a platform that needs an API key gets that text even
        // when its connector is provisioned.
        PlatformCredentialsHelperTextBlock.Text = requiresApiKey
            ? T(
                "Saisis le Client ID, le Client secret et l'API key fournis par Dexis. Les secrets sont chiffrés localement sur ce poste.",
                "Enter the Client ID, Client secret and API key provided for Dexis. Secrets are encrypted locally on this machine.")
            : hasProvisionedConnector && !requiresSecret
                ? T(
                    "Cette configuration est fournie automatiquement par ton serveur de licences. Il suffit de lancer la connexion.",
                    "This configuration is provided automatically by your license server. You only need to start the connection.")
                : T(
                    "Saisis les identifiants fournis par la plateforme. Le secret est chiffré localement sur ce poste.",
                    "Enter the credentials provided by the platform. The secret is encrypted locally on this machine.");
        // Example: a provisioned connector with no secret or API key that needs a reconnect gets
        // the browser text, because the connection starts by itself below. A platform that needs a
        // secret gets the button hint instead.
        PlatformCredentialsInfoTextBlock.Text = IsPlatformReconnectRequired(platform)
            ? CanConnectPlatformWithoutManualEntry(platform)
                ? T(
                    "La session a expiré. La connexion va s'ouvrir automatiquement dans le navigateur.",
                    "The session expired. The connection will open automatically in your browser.")
                : T(
                    "La session a expiré. Clique sur \"Enregistrer et connecter\" pour relancer la connexion.",
                    "The session expired. Click \"Save and connect\" to reconnect.")
            : hasProvisionedConnector && !requiresSecret
                ? T(
                    "Client ID et endpoints déjà récupérés depuis le VPS.",
                    "Client ID and endpoints were already loaded from the VPS.")
            : string.Empty;
        // Alliedstar overrides both texts set above and starts with its manual OpenID/UnionID
        // panel collapsed.
        if (platform == LabPlatform.Alliedstar)
        {
            AlliedstarSessionPanel.IsExpanded = false;
            PlatformCredentialsHelperTextBlock.Text = T(
                "Cette configuration est fournie automatiquement par ton serveur de licences. L'autorisation s'ouvre automatiquement dans le navigateur.",
                "This configuration is provided automatically by your license server. Authorization opens automatically in your browser.");
            PlatformCredentialsInfoTextBlock.Text = T(
                "Les champs OpenID et UnionID restent disponibles uniquement en saisie manuelle avancee si Alliedstar les fournit directement.",
                "OpenID and UnionID fields remain available only in advanced manual entry if Alliedstar provides them directly.");
        }
        // && binds tighter than ||. The plain Save button is hidden for Alliedstar, and also when
        // a provisioned connector needs neither a secret nor an API key, since then there is
        // nothing to save without connecting.
        SavePlatformCredentialsButton.Visibility = platform == LabPlatform.Alliedstar ||
                                                  hasProvisionedConnector && !requiresSecret && !requiresApiKey
            ? Visibility.Collapsed
            : Visibility.Visible;
        SaveAndConnectPlatformButton.Content = platform == LabPlatform.Alliedstar
            ? T("Enregistrer et connecter Alliedstar", "Save and connect Alliedstar")
            : T("Enregistrer et connecter", "Save and connect");
        PlatformCredentialsOverlay.Visibility = Visibility.Visible;
        PlatformClientIdTextBox.Focus();
        // When no field needs input, the connection starts by itself once the overlay has loaded.
        if (CanConnectPlatformWithoutManualEntry(platform))
        {
            _ = Dispatcher.BeginInvoke(async () =>
            {
                // Checked again when the queued work runs, because the user may have closed the
                // overlay or opened another platform in the meantime.
                if (_credentialsOverlayPlatform == platform &&
                    PlatformCredentialsOverlay.Visibility == Visibility.Visible)
                {
                    await ConnectCurrentPlatformCredentialsAsync();
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void ClosePlatformCredentialsButton_Click(object sender, RoutedEventArgs e)
    {
        ClosePlatformCredentialsOverlay();
    }

    /// <summary>
    /// Saves without starting an OAuth connection. For Alliedstar it still runs the session flow,
    /// since that authorization is kept on the server. The overlay closes only if every step
    /// succeeded; otherwise the error text stays visible.
    /// </summary>
    private async void SavePlatformCredentialsButton_Click(object sender, RoutedEventArgs e)
    {
        // With no platform recorded the overlay has no target, so it is simply closed.
        if (_credentialsOverlayPlatform is not { } platform)
        {
            ClosePlatformCredentialsOverlay();
            return;
        }

        if (!TrySavePlatformCredentials(platform))
        {
            return;
        }

        if (platform == LabPlatform.Alliedstar &&
            !await SaveAlliedstarSessionAsync())
        {
            return;
        }

        ClosePlatformCredentialsOverlay();
    }

    private async void SaveAndConnectPlatformButton_Click(object sender, RoutedEventArgs e)
    {
        await ConnectCurrentPlatformCredentialsAsync();
    }

    /// <summary>
    /// Shared by the Save and connect button and the automatic start in OpenPlatformCredentials.
    /// Credentials are saved first, and a validation failure stops here with the error already
    /// shown.
    /// </summary>
    private async Task ConnectCurrentPlatformCredentialsAsync()
    {
        if (_credentialsOverlayPlatform is not { } platform)
        {
            ClosePlatformCredentialsOverlay();
            return;
        }

        if (!TrySavePlatformCredentials(platform))
        {
            return;
        }

        // Only the Alliedstar branch closes the overlay here, and only when it succeeds.
        if (platform == LabPlatform.Shining3D)
        {
            await StartShining3DOAuthConnectionAsync();
        }
        else if (platform == LabPlatform.Alliedstar)
        {
            if (await SaveAlliedstarSessionAsync())
            {
                ClosePlatformCredentialsOverlay();
            }
        }
        else
        {
            await StartOAuthConnectionAsync(platform);
        }
    }

    /// <summary>
    /// True only for a provisioned connector that needs neither a local secret nor an API key, so
    /// nothing has to be typed.
    /// </summary>
    private bool CanConnectPlatformWithoutManualEntry(LabPlatform platform)
    {
        return GetProvisionedConnectorDefinition(platform) is not null &&
               !RequiresLocalSecretEntry(platform) &&
               !RequiresPlatformApiKey(platform);
    }

    /// <summary>
    /// Checks the overlay fields in the order Client ID, secret, API key. The first failure sets
    /// the error text and returns false before anything is stored. Accepted values go into _secrets
    /// and the settings and are saved. A blank secret or API key is accepted when one is already
    /// stored, and the stored one is then kept.
    /// </summary>
    private bool TrySavePlatformCredentials(LabPlatform platform)
    {
        var clientId = PlatformClientIdTextBox.Text.Trim();
        var secret = PlatformClientSecretPasswordBox.Password.Trim();
        var shiningPublicKey = ShiningConnectionPublicKeyPasswordBox.Password.Trim();
        var apiKey = PlatformApiKeyPasswordBox.Password.Trim();
        var requiresSecret = RequiresLocalSecretEntry(platform);
        var requiresApiKey = RequiresPlatformApiKey(platform);
        var hasProvisionedConnector = GetProvisionedConnectorDefinition(platform) is not null;
        // Computed from the field values before the Shining3D AppId is overwritten further down.
        // Any non-blank App Key or public key counts as a change, even if it equals the stored
        // value.
        var shiningCredentialsChanged = platform == LabPlatform.Shining3D &&
                                  (HasShining3DAppIdChanged(clientId) ||
                                   !string.IsNullOrWhiteSpace(secret) ||
                                   !string.IsNullOrWhiteSpace(shiningPublicKey));
        if (string.IsNullOrWhiteSpace(clientId))
        {
            PlatformCredentialsErrorTextBlock.Text = T("Renseigne le Client ID.", "Enter the Client ID.");
            return false;
        }

        if (requiresSecret && string.IsNullOrWhiteSpace(secret) && !HasPlatformSecret(platform))
        {
            PlatformCredentialsErrorTextBlock.Text = T("Renseigne le Client secret.", "Enter the Client secret.");
            return false;
        }

        if (requiresApiKey && string.IsNullOrWhiteSpace(apiKey) && !HasPlatformApiKey(platform))
        {
            PlatformCredentialsErrorTextBlock.Text = T("Renseigne l'API key.", "Enter the API key.");
            return false;
        }

        // A provisioned connector keeps the Client ID supplied by the server.
        if (!hasProvisionedConnector)
        {
            SetPlatformClientId(platform, clientId);
        }

        if (platform == LabPlatform.Shining3D)
        {
            // The old tokens belong to the previous credentials, so they are dropped and a new
            // authorization is needed. The info text set at the end tells the user this.
            if (shiningCredentialsChanged)
            {
                ClearShining3DAuthorizationTokens();
            }

            // Written even for a provisioned connector, unlike the generic Client ID above.
            _secrets.Shining3D.AppId = clientId;
            if (!string.IsNullOrWhiteSpace(shiningPublicKey))
            {
                // Only a newly typed public key replaces the protected copy; a blank field leaves
                // it as it is.
                _secrets.Shining3D.ConnectionPublicKeyProtected = WindowsSecretProtector.Protect(shiningPublicKey);
                ShiningConnectionPublicKeyPasswordBox.Clear();
            }
        }

        if (!string.IsNullOrWhiteSpace(secret))
        {
            SetPlatformSecret(platform, secret);
            // For Shining3D the same value is also stored as the App Key, protected with
            // WindowsSecretProtector.
            if (platform == LabPlatform.Shining3D)
            {
                _secrets.Shining3D.AppKeyProtected = WindowsSecretProtector.Protect(secret);
            }

            // The box is cleared once the value is stored, so it does not stay in the UI.
            PlatformClientSecretPasswordBox.Clear();
        }

        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            SetPlatformApiKey(platform, apiKey);
            PlatformApiKeyPasswordBox.Clear();
        }

        // Saved once, after every field has been applied.
        _secretsStore.Save(_secrets);
        SaveCurrentSettings();
        RefreshPlatformConnectionCards();
        PlatformCredentialsErrorTextBlock.Text = string.Empty;
        PlatformCredentialsInfoTextBlock.Text = shiningCredentialsChanged
            ? T("Identifiants enregistrés. Reconnecte Shining 3D pour créer un nouveau token.", "Credentials saved. Reconnect Shining 3D to create a new token.")
            : T("Identifiants enregistrés.", "Credentials saved.");
        return true;
    }

    /// <summary>
    /// Works in two stages through a recursive call. When both OpenID and UnionID are empty, it
    /// asks the license server for an authorization URL, opens it in the browser and waits up to
    /// five minutes for the local callback. It then copies the captured IDs into the text boxes and
    /// calls itself. When at least one ID is present, it sends them to the license server as the
    /// session and marks the platform connected. Any failure returns false with error text.
    /// </summary>
    private async Task<bool> SaveAlliedstarSessionAsync()
    {
        var openId = AlliedstarOpenIdTextBox.Text.Trim();
        var unionId = AlliedstarUnionIdTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(openId) && string.IsNullOrWhiteSpace(unionId))
        {
            if (!TryBuildLicenseServerBaseUri(out var baseUri) || _licenseStatus.Payload is null)
            {
                PlatformCredentialsErrorTextBlock.Text = T(
                    "Serveur de licence indisponible pour ouvrir l'autorisation Alliedstar.",
                    "License server unavailable to open Alliedstar authorization.");
                return false;
            }

            try
            {
                PlatformCredentialsErrorTextBlock.Text = string.Empty;
                PlatformCredentialsInfoTextBlock.Text = T(
                    "Demande de l'URL d'autorisation Alliedstar au serveur de licences...",
                    "Requesting the Alliedstar authorization URL from the license server...");
                // A non-empty provisioned RedirectUri takes priority. Otherwise, or when it is not
                // an absolute localhost URI, the localhost fallback is used, so the redirect
                // always points at localhost.
                var redirectUrl = NormalizeAlliedstarDesktopRedirectUrl(FirstNonEmpty([
                    GetProvisionedConnectorDefinition(LabPlatform.Alliedstar)?.RedirectUri,
                    "http://localhost:39117"
                ]));
                var authorization = await _connectorProvisioningClient.CreateAlliedstarAuthorizationUrlAsync(
                    new Uri(baseUri, "/api/client/connectors/alliedstar/authorization-url"),
                    await GetConnectorServerAccessTokenAsync(),
                    new AlliedstarAuthorizationUrlProxyRequest
                    {
                        LicenseId = _licenseStatus.Payload.LicenseId,
                        MachineFingerprint = GetMachineFingerprint(),
                        ApplicationCode = LicenseApplicationCode,
                        RedirectUrl = redirectUrl,
                        OutUid = BuildAlliedstarOutUid(),
                        NotifyUrl = BuildAlliedstarNotifyUrl(baseUri)
                    },
                    CancellationToken.None);
                // A null response and a blank URL are both treated as no URL.
                if (string.IsNullOrWhiteSpace(authorization?.Url))
                {
                    PlatformCredentialsErrorTextBlock.Text = T(
                        "Le serveur de licence n'a pas renvoye d'URL Alliedstar.",
                        "The license server did not return an Alliedstar URL.");
                    return false;
                }

                PlatformCredentialsInfoTextBlock.Text = T(
                    "Ouverture d'Alliedstar dans le navigateur. TalneRo attend le retour local...",
                    "Opening Alliedstar in the browser. TalneRo is waiting for the local callback...");
                // The token source and the listener's own timeout both use five minutes.
                // Cancellation appears as an OperationCanceledException, which is caught below and
                // reported as a timeout.
                using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                // The wait is started before the browser is launched and is only awaited
                // afterward.
                var callbackTask = _oauthCallbackListener.WaitForCallbackAsync(
                    redirectUrl,
                    TimeSpan.FromMinutes(5),
                    cancellationTokenSource.Token);
                // UseShellExecute lets the system's default handler, normally the browser, open
                // the URL.
                Process.Start(new ProcessStartInfo(authorization.Url.Trim())
                {
                    UseShellExecute = true
                });
                var callback = await callbackTask;
                if (!string.IsNullOrWhiteSpace(callback.Error))
                {
                    PlatformCredentialsErrorTextBlock.Text = callback.Error;
                    return false;
                }

                // Several spellings of each parameter are tried, in the order given.
                var capturedOpenId = ReadAlliedstarCallbackValue(callback, "openid", "openId", "open_id");
                var capturedUnionId = ReadAlliedstarCallbackValue(callback, "unionid", "unionId", "union_id");
                if (string.IsNullOrWhiteSpace(capturedOpenId) && string.IsNullOrWhiteSpace(capturedUnionId))
                {
                    PlatformCredentialsErrorTextBlock.Text = T(
                        "Retour Alliedstar reçu, mais aucun OpenID ou UnionID n'a été fourni dans l'URL de retour.",
                        "Alliedstar callback received, but no OpenID or UnionID was provided in the callback URL.");
                    // The raw path and query are shown so the user can see what the callback
                    // actually carried.
                    PlatformCredentialsInfoTextBlock.Text = callback.RawPathAndQuery;
                    return false;
                }

                AlliedstarOpenIdTextBox.Text = capturedOpenId;
                AlliedstarUnionIdTextBox.Text = capturedUnionId;
                // At least one ID is now non-empty, so the recursive call takes the save branch
                // below. That branch handles its own errors and returns false for them.
                return await SaveAlliedstarSessionAsync();
            }
            catch (OperationCanceledException)
            {
                PlatformCredentialsErrorTextBlock.Text = T(
                    "Temps d'attente dépassé pendant l'autorisation Alliedstar.",
                    "Alliedstar authorization timed out.");
                return false;
            }
            catch (Exception ex)
            {
                PlatformCredentialsErrorTextBlock.Text = T(
                    $"Ouverture Alliedstar impossible : {ex.Message}",
                    $"Unable to open Alliedstar: {ex.Message}");
                return false;
            }
        }

        // The manual-entry path, also reached by the recursive call after a callback.
        if (!TryBuildLicenseServerBaseUri(out var licenseServerBaseUri) || _licenseStatus.Payload is null)
        {
            PlatformCredentialsErrorTextBlock.Text = T(
                "Serveur de licence indisponible pour enregistrer la session Alliedstar.",
                "License server unavailable to save the Alliedstar session.");
            return false;
        }

        try
        {
            PlatformCredentialsErrorTextBlock.Text = string.Empty;
            PlatformCredentialsInfoTextBlock.Text = T(
                "Enregistrement de l'autorisation Alliedstar sur le serveur...",
                "Saving Alliedstar authorization on the server...");
            await _connectorProvisioningClient.SaveAlliedstarSessionAsync(
                new Uri(licenseServerBaseUri, "/api/client/connectors/alliedstar/session"),
                await GetConnectorServerAccessTokenAsync(),
                new AlliedstarSaveSessionProxyRequest
                {
                    LicenseId = _licenseStatus.Payload.LicenseId,
                    MachineFingerprint = GetMachineFingerprint(),
                    ApplicationCode = LicenseApplicationCode,
                    OpenId = openId,
                    UnionId = unionId
                },
                CancellationToken.None);
            // The platform is marked connected and its service start time ensured only after the
            // server has accepted the session. Settings are then saved and the cards refreshed.
            MarkPlatformConnectedByUser(LabPlatform.Alliedstar);
            EnsurePlatformServiceStartedAtUtc(LabPlatform.Alliedstar, DateTimeOffset.UtcNow);
            SaveCurrentSettings();
            RefreshPlatformConnectionCards();
            PlatformCredentialsInfoTextBlock.Text = T(
                "Autorisation Alliedstar enregistrée sur le VPS. La connexion sera utilisée au prochain cycle.",
                "Alliedstar authorization saved on the VPS. The connection will be used on the next cycle.");
            return true;
        }
        catch (Exception ex)
        {
            PlatformCredentialsErrorTextBlock.Text = T(
                $"Enregistrement Alliedstar impossible : {ex.Message}",
                $"Unable to save Alliedstar authorization: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The result is deterministic for a given license and machine, so repeated authorizations
    /// reuse the same identifier. It is "talnero" followed by the first 24 lowercase hex
    /// characters of the SHA-256 hash, 35 characters in all.
    /// </summary>
    private string BuildAlliedstarOutUid()
    {
        // With no payload loaded, the seed starts with the separator, so the identifier then
        // depends on the machine fingerprint alone.
        var seed = $"{_licenseStatus.Payload?.LicenseId}|{GetMachineFingerprint()}";
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
        return $"talnero{Convert.ToHexString(hash).ToLowerInvariant()[..24]}";
    }

    /// <summary>
    /// Builds the webhook URL sent with the authorization request, with the license id as an
    /// escaped query value; for example, an id containing &amp; is sent as %26. With no license id
    /// it returns null, and NotifyUrl is then null in the request.
    /// </summary>
    private string? BuildAlliedstarNotifyUrl(Uri licenseServerBaseUri)
    {
        if (_licenseStatus.Payload is null || string.IsNullOrWhiteSpace(_licenseStatus.Payload.LicenseId))
        {
            return null;
        }

        // The leading slash replaces any path on the license server's base URI.
        var builder = new UriBuilder(new Uri(licenseServerBaseUri, "/webhooks/alliedstar"))
        {
            Query = $"licenseId={Uri.EscapeDataString(_licenseStatus.Payload.LicenseId)}"
        };
        return builder.Uri.AbsoluteUri;
    }

    private static string NormalizeAlliedstarDesktopRedirectUrl(string? redirectUrl)
    {
        if (!Uri.TryCreate(redirectUrl, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return "http://localhost:39117";
        }

        var builder = new UriBuilder(uri.Scheme, uri.Host, uri.Port)
        {
            Path = string.Empty,
            Query = string.Empty,
            Fragment = string.Empty
        };
        return builder.Uri.AbsoluteUri.TrimEnd('/');
    }

    /// <summary>
    /// Drops every query parameter whose unescaped name contains notify or notifi, ignoring case,
    /// and keeps the others in order. A parameter with no = is judged by its whole text. Example:
    /// a=1&amp;notify_url=x&amp;b=2 becomes a=1&amp;b=2. A string that is not absolute, or has no
    /// query, is returned unchanged.
    /// </summary>
    private static string RemoveAlliedstarServerNotifyUrl(string authorizationUrl)
    {
        if (!Uri.TryCreate(authorizationUrl, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Query))
        {
            return authorizationUrl;
        }

        var builder = new UriBuilder(uri);
        var filteredQuery = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(parameter =>
            {
                var separatorIndex = parameter.IndexOf('=');
                var name = separatorIndex >= 0 ? parameter[..separatorIndex] : parameter;
                name = Uri.UnescapeDataString(name);
                return !name.Contains("notify", StringComparison.OrdinalIgnoreCase) &&
                       !name.Contains("notifi", StringComparison.OrdinalIgnoreCase) &&
                       !name.Contains("notification", StringComparison.OrdinalIgnoreCase);
            });
        builder.Query = string.Join("&", filteredQuery);
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Returns the trimmed value of the first listed name that has a non-blank value, or an empty
    /// string if none does. The callers check for blank, not null.
    /// </summary>
    private static string ReadAlliedstarCallbackValue(LocalOAuthCallbackResult callback, params string[] names)
    {
        foreach (var name in names)
        {
            if (callback.QueryValues.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
