/*
 * Connects the desktop app to the Shining 3D lab platform and keeps its real-time MQTT feed in
 * step with that connection. The OAuth flow starts a loopback callback listener, opens the
 * browser, exchanges the returned code either directly with the local App Key and Public Key or
 * through a server proxy, then stores tokens, the API domain and the lab code in `_secrets`. After
 * saving, it restarts the MQTT bridge so the new connection token is used. Bridge callbacks for
 * messages and state changes are marshalled to the UI dispatcher. They share `_isRunning`, the
 * last reported state, the reconnect-incident flag and the debounce and forced-poll timestamps.
 */
using System.Net.Sockets;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Infrastructure.Connectors.Shining3D;
using TalneRo.Infrastructure.Logging;

namespace TalneRo.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs the whole OAuth connection and reports each outcome through the two credential text
    /// blocks instead of throwing, so a failure leaves the window usable.
    /// </summary>
    private async Task StartShining3DOAuthConnectionAsync()
    {
        // A connection token may be importable from fallback sources before OAuth even starts;
        // when one is imported it is persisted and the cards refreshed, so the connected check
        // further down can see it.
        if (EnsureShining3DConnectionTokenImportedFromFallback())
        {
            _secretsStore.Save(_secrets);
            SaveCurrentSettings();
            RefreshPlatformConnectionCards();
        }

        var usesServerProxy = UsesServerProxyMode(LabPlatform.Shining3D);
        var provisionedShining = GetProvisionedConnectorDefinition(LabPlatform.Shining3D);
        var appId = GetLocalShining3DAppId();
        // App Key candidates are listed in priority order: the locally protected key, then the
        // generic platform client secret, then the fallback sources.
        var appKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.AppKeyProtected),
            GetPlatformClientSecret(LabPlatform.Shining3D),
            TryGetShining3DAppKeyFromFallbacks());
        var connectionPublicKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.ConnectionPublicKeyProtected),
            TryGetShining3DConnectionPublicKeyFromFallbacks());

        if (string.IsNullOrWhiteSpace(appId))
        {
            PlatformCredentialsErrorTextBlock.Text = T("App ID Shining 3D manquant.", "Missing Shining 3D App ID.");
            return;
        }

        // The App Key and Public Key are only needed when the code exchange happens locally; in
        // server proxy mode the exchange sends just the code and domain, so their absence is
        // allowed.
        if (!usesServerProxy && (string.IsNullOrWhiteSpace(appKey) || string.IsNullOrWhiteSpace(connectionPublicKey)))
        {
            PlatformCredentialsErrorTextBlock.Text = T(
                "Renseigne l'App Key et la Public Key Shining 3D avant d'ouvrir OAuth.",
                "Enter the Shining 3D App Key and Public Key before opening OAuth.");
            return;
        }

        // Short-circuits only in direct mode; in proxy mode OAuth is always run again, even when a
        // connection already exists.
        if (HasShining3DConnection() && !usesServerProxy)
        {
            PlatformCredentialsErrorTextBlock.Text = string.Empty;
            PlatformCredentialsInfoTextBlock.Text = T(
                "Connexion Shining 3D déjà prête. OAuth et autorisation labo sont valides.",
                "Shining 3D connection is already ready. OAuth and lab authorization are valid.");
            return;
        }

        try
        {
            PlatformCredentialsErrorTextBlock.Text = string.Empty;
            PlatformCredentialsInfoTextBlock.Text = T(
                "Ouverture de l'OAuth Shining 3D dans le navigateur...",
                "Opening Shining 3D OAuth in the browser...");

            var authorizationUri = BuildShining3DAuthorizationUrl(
                appId,
                provisionedShining?.AuthorizationEndpoint,
                provisionedShining?.DentalCloudBaseUrl);

            // One five-minute token bounds both the browser wait and the code exchange, so a hung
            // exchange also ends in the timeout branch.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5));
            // The listener is started before the browser opens so that a fast redirect cannot
            // reach the loopback port before anything is listening.
            var callbackTask = _oauthCallbackListener.WaitForCallbackAsync(
                Shining3DRedirectUri,
                TimeSpan.FromMinutes(5),
                timeout.Token);

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authorizationUri)
            {
                UseShellExecute = true
            });

            var callback = await callbackTask;
            if (!callback.IsSuccess)
            {
                PlatformCredentialsErrorTextBlock.Text = callback.Error
                    ?? T(
                        "Connexion Shining 3D interrompue ou retour OAuth invalide.",
                        "Shining 3D connection interrupted or invalid OAuth callback.");
                return;
            }

            PlatformCredentialsInfoTextBlock.Text = T(
                "OAuth Shining reçu. Validation du token...",
                "Shining OAuth received. Validating token...");

            // The domain returned in the callback query wins over the provisioned, saved and
            // default API base URLs, and it is stored as `ApiBaseUrl` below even when the exchange
            // returns no token.
            var domain = FirstNonEmpty(
                callback.QueryValues.GetValueOrDefault("domain"),
                provisionedShining?.ApiBaseUrl,
                _secrets.Shining3D.ApiBaseUrl,
                Shining3DDefaultApiBaseUrl);
            var result = usesServerProxy
                ? await ExchangeShining3DOAuthCodeViaServerAsync(
                    callback.Code,
                    domain,
                    timeout.Token)
                : await ExchangeShining3DOAuthCodeAsync(
                    appId,
                    appKey,
                    connectionPublicKey,
                    callback.Code,
                    domain,
                    timeout.Token);

            // Tokens and lab code are only overwritten when the exchange returns a non-blank
            // value, so a partial response keeps previously stored values rather than blanking
            // them.
            if (!string.IsNullOrWhiteSpace(result.TokenSet.AccessToken))
            {
                SetPlatformTokens(LabPlatform.Shining3D, result.TokenSet);
            }

            _secrets.Shining3D.ApiBaseUrl = domain;
            if (!string.IsNullOrWhiteSpace(result.ConnectionToken))
            {
                _secrets.Shining3D.ConnectionTokenProtected = WindowsSecretProtector.Protect(result.ConnectionToken);
            }

            if (!string.IsNullOrWhiteSpace(result.LabOrgCode))
            {
                _secrets.Shining3D.LabOrgCode = result.LabOrgCode;
                SetPlatformGroupUuid(LabPlatform.Shining3D, result.LabOrgCode);
            }

            // Secrets are saved before the second fallback import, which runs again in case the
            // exchange gave no connection token; a successful import then needs its own save.
            MarkPlatformConnectedByUser(LabPlatform.Shining3D);
            _secretsStore.Save(_secrets);
            SaveCurrentSettings();
            if (EnsureShining3DConnectionTokenImportedFromFallback())
            {
                _secretsStore.Save(_secrets);
            }
            RefreshPlatformConnectionCards();

            // The MQTT restart runs after persistence, so the bridge is built from the freshly
            // saved token and lab code.
            await RestartShining3DMqttAfterConnectionAsync();

            // A successful OAuth can still leave the API unusable, for example with no connection
            // token or lab code, so the final message is chosen by re-checking the connection
            // rather than assuming success.
            PlatformCredentialsInfoTextBlock.Text = HasShining3DConnection()
                ? T(
                    "OAuth Shining 3D validé. Connexion API prête.",
                    "Shining 3D OAuth validated. API connection ready.")
                : BuildShining3DIncompleteConnectionMessage();
        }
        catch (OperationCanceledException)
        {
            // Reached when the shared five-minute token is cancelled during the callback wait or
            // the exchange.
            PlatformCredentialsErrorTextBlock.Text = T(
                "Temps d'attente dépassé pendant l'OAuth Shining 3D.",
                "Shining 3D OAuth timed out.");
        }
        catch (SocketException) when (HasShining3DConnection())
        {
            // A previous OAuth window may still hold the local loopback port after a successful manual redirect.
            PlatformCredentialsErrorTextBlock.Text = string.Empty;
            PlatformCredentialsInfoTextBlock.Text = T(
                "Connexion Shining 3D prête. Une ancienne fenêtre OAuth est probablement encore ouverte, mais l'API est déjà connectée.",
                "Shining 3D connection is ready. A previous OAuth window is probably still open, but the API is already connected.");
        }
        catch (Exception ex)
        {
            // Any other failure is shown with the exception message appended to the localized
            // prefix.
            PlatformCredentialsErrorTextBlock.Text = T(
                "OAuth Shining 3D impossible pour le moment : ",
                "Shining 3D OAuth failed for now: ") + ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the MQTT session after credentials change; does nothing while monitoring is not
    /// running.
    /// </summary>
    private async Task RestartShining3DMqttAfterConnectionAsync()
    {
        if (!_isRunning)
        {
            return;
        }

        // Clearing the last state makes the next reported state count as the first one seen, so a
        // new "connected" is recorded in the activity list.
        _lastShining3DMqttConnectionState = null;
        // Stopping first ensures the restarted session uses the new token instead of keeping an
        // older session alive.
        _shining3DMqttBridge.Stop();
        await EnsureShining3DMqttConnectionStateAsync(HasShining3DConnection());
    }

    /// <summary>
    /// Explains why the connection is still unusable by re-resolving each required value from a
    /// wider chain than the OAuth flow uses: local secrets, the generic per-platform dictionaries,
    /// the workspace fallback secrets and settings, and the developer secrets.
    /// </summary>
    private string BuildShining3DIncompleteConnectionMessage()
    {
        var platformKey = PlatformKey(LabPlatform.Shining3D);
        var missing = new List<string>();
        var usesServerProxy = UsesServerProxyMode(LabPlatform.Shining3D);
        TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out var fallbackSettings);

        TryLoadShining3DDeveloperSecrets(out var developerAppId, out var developerAppSecret);
        var appId = GetLocalShining3DAppId();
        var appKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(_secrets.PlatformClientSecretsProtected, platformKey)),
            GetPlatformClientSecret(LabPlatform.Shining3D),
            WindowsSecretProtector.Unprotect(fallbackSecrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(fallbackSecrets.PlatformClientSecretsProtected, platformKey)),
            WindowsSecretProtector.Unprotect(developerAppSecret));
        var publicKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.ConnectionPublicKeyProtected),
            WindowsSecretProtector.Unprotect(fallbackSecrets.Shining3D.ConnectionPublicKeyProtected),
            TryGetShining3DConnectionPublicKeyFromFallbacks());
        var token = FirstNonEmpty(
            GetShining3DConnectionTokenFromSecrets(_secrets),
            GetShining3DConnectionTokenFromSecrets(fallbackSecrets),
            TryGetShining3DConnectionTokenFromDeveloperSecrets());
        var labOrgCode = FirstNonEmpty(
            _secrets.Shining3D.LabOrgCode,
            TryGetDictionaryValue(_secrets.PlatformGroupUuids, platformKey),
            fallbackSecrets.Shining3D.LabOrgCode,
            TryGetDictionaryValue(fallbackSecrets.PlatformGroupUuids, platformKey));
        // The App ID falls back further here than in the OAuth flow, including fallback settings
        // client IDs and the developer App ID, so the message reflects every source that could
        // supply it.
        appId = FirstNonEmpty(appId, fallbackSecrets.Shining3D.AppId, TryGetDictionaryValue(fallbackSettings.PlatformClientIds, platformKey), developerAppId);

        if (string.IsNullOrWhiteSpace(appId))
        {
            missing.Add("App ID");
        }

        // The key checks mirror the OAuth preconditions: in proxy mode the App Key and Public Key
        // are never reported missing.
        if (!usesServerProxy && string.IsNullOrWhiteSpace(appKey))
        {
            missing.Add("App Key locale lisible");
        }

        if (!usesServerProxy && string.IsNullOrWhiteSpace(publicKey))
        {
            missing.Add("Public Key");
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            missing.Add("connection token SDK");
        }

        if (string.IsNullOrWhiteSpace(labOrgCode))
        {
            missing.Add("Institution ID/labo");
        }

        // When nothing is missing the repair item is the local configuration itself. With only the
        // token and lab code missing, the English text ends "Item to repair: connection token SDK,
        // Institution ID/labo." The item names stay in French in both languages.
        var summary = missing.Count == 0
            ? "configuration locale"
            : string.Join(", ", missing);

        return T(
            "OAuth Shining 3D validé, mais TalneRo ne peut pas encore appeler l'API. Élément à réparer : ",
            "Shining 3D OAuth validated, but TalneRo cannot call the API yet. Item to repair: ")
            + summary
            + ".";
    }

    /// <summary>
    /// App Key lookup that skips the current secrets: workspace fallback key, then its generic
    /// client-secret entry, then the developer secret, each unprotected before comparison.
    /// </summary>
    private string? TryGetShining3DAppKeyFromFallbacks()
    {
        var platformKey = PlatformKey(LabPlatform.Shining3D);
        TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out _);
        TryLoadShining3DDeveloperSecrets(out _, out var developerAppSecret);

        return FirstNonEmpty(
            WindowsSecretProtector.Unprotect(fallbackSecrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(fallbackSecrets.PlatformClientSecretsProtected, platformKey)),
            WindowsSecretProtector.Unprotect(developerAppSecret));
    }

    /// <summary>
    /// Public Key lookup from the workspace fallback secrets, then the developer secrets via the
    /// three-output overload.
    /// </summary>
    private string? TryGetShining3DConnectionPublicKeyFromFallbacks()
    {
        TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out _);

        TryLoadShining3DDeveloperSecrets(out _, out _, out var developerPublicKey);

        return FirstNonEmpty(
            WindowsSecretProtector.Unprotect(fallbackSecrets.Shining3D.ConnectionPublicKeyProtected),
            WindowsSecretProtector.Unprotect(developerPublicKey));
    }

    /// <summary>
    /// The dedicated protected connection token wins; the generic access-token entry is only a
    /// legacy fallback.
    /// </summary>
    private static string? GetShining3DConnectionTokenFromSecrets(UserSecrets secrets)
    {
        var platformKey = PlatformKey(LabPlatform.Shining3D);
        return FirstNonEmpty(
            WindowsSecretProtector.Unprotect(secrets.Shining3D.ConnectionTokenProtected),
            GetShining3DLegacyConnectionTokenFromGenericSecret(secrets, platformKey));
    }

    /// <summary>
    /// Same legacy rule as the lookup below, but routed through `TryGetReadableProtectedSecret`.
    /// The generic access token is offered as the second candidate only when no expiry is recorded
    /// for the platform.
    /// </summary>
    private static string? TryGetReadableProtectedShining3DConnectionToken(UserSecrets secrets)
    {
        var platformKey = PlatformKey(LabPlatform.Shining3D);
        var hasShining3DAccessToken = !string.IsNullOrWhiteSpace(
            TryGetDictionaryValue(secrets.PlatformAccessTokenExpiresAtUtc, platformKey));

        return TryGetReadableProtectedSecret(
            secrets.Shining3D.ConnectionTokenProtected,
            hasShining3DAccessToken ? null : TryGetDictionaryValue(secrets.PlatformAccessTokensProtected, platformKey));
    }

    /// <summary>
    /// A recorded expiry time marks the generic entry as an OAuth access token; without one the
    /// entry is treated as a legacy-stored connection token.
    /// </summary>
    private static string? GetShining3DLegacyConnectionTokenFromGenericSecret(UserSecrets secrets, string key)
    {
        // Shining access tokens are different from the SDK/provisioning connection token.
        // Never expose the generic token as an API caller credential for Shining.
        if (!string.IsNullOrWhiteSpace(TryGetDictionaryValue(secrets.PlatformAccessTokenExpiresAtUtc, key)))
        {
            return null;
        }

        return WindowsSecretProtector.Unprotect(TryGetDictionaryValue(secrets.PlatformAccessTokensProtected, key));
    }

    /// <summary>
    /// Returns null when the developer secrets hold no connection token; otherwise returns the
    /// unprotected value.
    /// </summary>
    private static string? TryGetShining3DConnectionTokenFromDeveloperSecrets()
    {
        if (!TryLoadShining3DDeveloperConnectionToken(out var protectedToken, out _))
        {
            return null;
        }

        return WindowsSecretProtector.Unprotect(protectedToken);
    }

    /// <summary>
    /// Builds a placeholder case from a platform summary with no files attached. Its local code is
    /// "SH-" plus the external order id, so order 1234 becomes "SH-1234".
    /// </summary>
    private static DentalCase CreateFallbackShiningCase(PlatformCaseSummary summary)
    {
        return new DentalCase(
            LabPlatform.Shining3D,
            "SH-" + summary.ExternalOrderId,
            summary.VisiblePlatformCode,
            summary.ExternalOrderId,
            summary.ExternalCaseId,
            summary.DentistName,
            summary.PatientName,
            summary.ReceivedOn,
            Array.Empty<CaseFile>());
    }

    /// <summary>
    /// Brings the bridge to the state implied by `_isRunning` and the enabled flag. Each branch
    /// writes a line to the technical log under the application data "Log" folder.
    /// </summary>
    private async Task EnsureShining3DMqttConnectionStateAsync(bool isShiningEnabled)
    {
        var logWriter = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));

        // Stop is called unconditionally on these paths, so a disabled platform or stopped monitor
        // never leaves an old session connected.
        if (!_isRunning || !isShiningEnabled)
        {
            _shining3DMqttBridge.Stop();
            await logWriter.InfoAsync($"shining3d-mqtt-stop running={_isRunning} enabled={isShiningEnabled}");
            return;
        }

        // Without a complete authorization context the bridge is stopped rather than started with
        // partial credentials, and the connection diagnostic is logged instead.
        if (!TryBuildShining3DAuthorizationContext(out var context))
        {
            _shining3DMqttBridge.Stop();
            await logWriter.InfoAsync("shining3d-mqtt-auth-required-skip " + BuildShining3DConnectionDiagnostic());
            return;
        }

        var settings = BuildShining3DMqttConnectionSettings(context);
        await _shining3DMqttBridge.StartAsync(settings);
        await logWriter.InfoAsync($"shining3d-mqtt-start host={settings.Host} port={settings.Port} topics={string.Join(",", settings.Topics)} appId={context.Credentials.AppId} lab={context.LabOrgCode}");
    }

    /// <summary>
    /// Turns each MQTT message into a background case-processing pass, throttled by
    /// `Shining3DMqttTriggerDebounce`.
    /// </summary>
    private Task HandleShining3DMqttMessageAsync(Shining3DMqttMessage message)
    {
        var now = DateTimeOffset.UtcNow;
        // A message inside the debounce window queues no new pass; it only extends the forced-poll
        // deadline, so a burst of messages yields one immediate pass plus continued polling.
        if (_lastShining3DMqttTriggerUtc is { } lastTriggerUtc && now - lastTriggerUtc < Shining3DMqttTriggerDebounce)
        {
            _shining3DForcePollUntilUtc = now.Add(Shining3DMqttForcedPollWindow);
            return Task.CompletedTask;
        }

        _lastShining3DMqttTriggerUtc = now;
        // Every accepted message also opens a forced-poll window starting now.
        _shining3DForcePollUntilUtc = now.Add(Shining3DMqttForcedPollWindow);
        // The pass runs on the UI dispatcher at Background priority, and the handler returns at
        // once without awaiting it.
        Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            // Monitoring may have stopped between queuing and execution, so `_isRunning` is
            // checked again on the dispatcher.
            if (!_isRunning)
            {
                return;
            }

            await ProcessAvailableCasesAsync();
        }),
        System.Windows.Threading.DispatcherPriority.Background);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Logs every bridge state, then updates activity entries on the UI thread; it may be invoked
    /// off the UI thread, which is why the dispatcher is used.
    /// </summary>
    private void HandleShining3DMqttConnectionStateChanged(string state)
    {
        var logWriter = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));
        // The log write is fire-and-forget so that the bridge callback is not blocked.
        _ = logWriter.InfoAsync("shining3d-mqtt-state state=" + state);

        if (!_isRunning)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isRunning)
            {
                return;
            }

            // A repeated state, compared case-insensitively, only refreshes the last-update time,
            // so duplicate notifications add no activity entries.
            if (string.Equals(_lastShining3DMqttConnectionState, state, StringComparison.OrdinalIgnoreCase))
            {
                LastUpdateTextBlock.Text = T("Dernière mise à jour", "Last update") + $" : {DateTime.Now:HH:mm:ss}";
                return;
            }

            var previousState = _lastShining3DMqttConnectionState;
            _lastShining3DMqttConnectionState = state;

            if (state == "reconnecting")
            {
                // The incident flag keeps a reconnect storm to a single activity entry until
                // "connected" clears it.
                if (!_isShining3DReconnectIncidentActive)
                {
                    _isShining3DReconnectIncidentActive = true;
                    AddSystemActivity(
                        "Shining 3D",
                        T("MQTT reconnexion", "MQTT reconnecting"),
                        T("Reconnexion au flux Shining en cours", "Reconnecting to Shining stream"),
                        [
                            FormatActivityStep(
                                DateTime.Now,
                                T("Tentative de reconnexion MQTT", "Trying MQTT reconnection"))
                        ]);
                    var now = DateTimeOffset.UtcNow;
                    // The tray notification is skipped when the first state seen is "reconnecting"
                    // or when the previous state was "stopped", and is rate-limited by
                    // `Shining3DReconnectNotificationCooldown`.
                    if (previousState is not null
                        && !string.Equals(previousState, "stopped", StringComparison.OrdinalIgnoreCase)
                        && (_lastShining3DReconnectNotificationUtc is not { } lastReconnectNotificationUtc
                            || now - lastReconnectNotificationUtc >= Shining3DReconnectNotificationCooldown))
                    {
                        _lastShining3DReconnectNotificationUtc = now;
                        ShowPlatformReconnectTrayNotification(
                            T("Shining 3D deconnecte", "Shining 3D disconnected"),
                            T("Le flux temps reel Shining 3D est coupe. Reconnexion en cours.", "The Shining 3D real-time stream is down. Reconnecting."));
                    }
                }
            }
            else if (state == "connected")
            {
                var wasReconnectActive = _isShining3DReconnectIncidentActive;
                _isShining3DReconnectIncidentActive = false;
                // "Connected" is recorded only after an incident or as the first state since
                // startup or restart; routine reconnections without an incident stay quiet.
                if (wasReconnectActive || previousState is null)
                {
                    AddSystemActivity(
                        "Shining 3D",
                        T("MQTT connecté", "MQTT connected"),
                        T("Ecoute temps reel active", "Real-time listening active"),
                        [
                            FormatActivityStep(
                                DateTime.Now,
                                T("Le flux Shining temps reel est pret", "The Shining real-time stream is ready"))
                        ]);
                }
            }
            else if (state == "stopped"
                && previousState is not null
                && !string.Equals(previousState, "stopped", StringComparison.OrdinalIgnoreCase))
            {
                // Setting the incident flag here means the next "connected" will be recorded as a
                // recovery.
                _isShining3DReconnectIncidentActive = true;
                AddSystemActivity(
                    "Shining 3D",
                    T("MQTT inactif", "MQTT inactive"),
                    T("Le flux temps reel Shining 3D n'est pas actif", "The Shining 3D real-time stream is not active"),
                    [
                        FormatActivityStep(
                            DateTime.Now,
                            T("Verifier la connexion Shining 3D", "Check the Shining 3D connection"))
                    ]);
            }

            LastUpdateTextBlock.Text = T("Dernière mise à jour", "Last update") + $" : {DateTime.Now:HH:mm:ss}";
        }),
        System.Windows.Threading.DispatcherPriority.Background);
    }

    private void HandleShining3DMqttDiagnosticMessage(string message)
    {
        var logWriter = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));
        _ = logWriter.InfoAsync("shining3d-mqtt-diagnostic " + message);
    }

    /// <summary>
    /// Derives the broker endpoint from options built around the inferred node and API base URL,
    /// then subscribes to two order topics. For app id A1 and lab L9 these are
    /// "sdk/dental/order/A1" and "sdk/dental/order/L9". The connection token and the
    /// "sdk_"-prefixed app id are passed with them.
    /// </summary>
    private static Shining3DMqttConnectionSettings BuildShining3DMqttConnectionSettings(
        Shining3DAuthorizationContext context)
    {
        var options = new Shining3DApiOptions(
            InferShining3DNode(context.ApiBaseUrl),
            context.ApiBaseUrl,
            "",
            "",
            Shining3DRedirectUri,
            "S256",
            "auto_ui_lab_frankfurt",
            true);
        var (host, port) = ParseBrokerHostAndPort(options.NormalizedMqttBroker);
        IReadOnlyList<string> topics =
        [
            "sdk/dental/order/" + context.Credentials.AppId,
            "sdk/dental/order/" + context.LabOrgCode
        ];

        return new Shining3DMqttConnectionSettings(
            host,
            port,
            BuildStableShining3DMqttClientId(context),
            context.ConnectionToken,
            "sdk_" + context.Credentials.AppId,
            topics);
    }

    /// <summary>
    /// The client id has no random part: the same machine, app and lab always give the same id
    /// across restarts. Each part is passed through `SanitizeMqttClientIdPart` with limits 24, 24
    /// and 12.
    /// </summary>
    private static string BuildStableShining3DMqttClientId(Shining3DAuthorizationContext context)
    {
        var machine = SanitizeMqttClientIdPart(Environment.MachineName, 24);
        var appId = SanitizeMqttClientIdPart(context.Credentials.AppId, 24);
        var labOrgCode = SanitizeMqttClientIdPart(context.LabOrgCode, 12);
        return $"alf-{machine}-{appId}-{labOrgCode}";
    }

    /// <summary>
    /// Maps the API host to a node name by substring, checked in a fixed order. A host containing
    /// "hzapi." gives "hz". An unparseable URL or an unmatched host gives "frankfurt".
    /// </summary>
    private static string InferShining3DNode(string apiBaseUrl)
    {
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri))
        {
            return "frankfurt";
        }

        var host = uri.Host.ToLowerInvariant();
        if (host.Contains("hzapi.", StringComparison.Ordinal))
        {
            return "hz";
        }

        if (host.Contains("ruapi.", StringComparison.Ordinal))
        {
            return "ru";
        }

        // This check is a plain substring test, so any host containing "sapi." that did not match
        // an earlier check maps to "silicon".
        if (host.Contains("sapi.", StringComparison.Ordinal))
        {
            return "silicon";
        }

        if (host.Contains("tkapi.", StringComparison.Ordinal))
        {
            return "tokyo";
        }

        return "frankfurt";
    }
}
