/*
 * Runs one monitoring pass over the lab platforms and keeps the per-platform connection state that
 * the pass and the status cards read. ProcessAvailableCasesAsync reads the download settings and
 * treats a platform as enabled when it has at least one enabled format. It prepares the
 * destination folder, a shared folder organizer and a PDF printer, calls each enabled platform's
 * processor in a fixed order, and sums their counts into the status bar. Any exception stops
 * monitoring. The other helpers read and write per-platform entries, keyed by the enum name, in
 * _secrets and in dictionaries for client ids, start times and user disconnects. Secrets and
 * tokens are stored protected and unprotected on read, and DS Core also mirrors its client secret
 * and refresh token into dedicated fields.
 */
using System.Windows;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Connectors.OAuth;
using TalneRo.Core.Folders;
using TalneRo.Infrastructure.Logging;
using TalneRo.Infrastructure.Storage;
using Forms = System.Windows.Forms;
using Cursors = System.Windows.Input.Cursors;

namespace TalneRo.App;

public partial class MainWindow
{
    /// <summary>
    /// One pass is guarded by two flags. _isRunning is false once monitoring has stopped, and
    /// _isProcessing is true while an earlier pass is still awaiting work.
    /// </summary>
    private async Task ProcessAvailableCasesAsync()
    {
        // Without the _isProcessing check, a timer tick during a long download could start a
        // second pass alongside the first. The finally block clears the flag on every exit path.
        if (!_isRunning || _isProcessing)
        {
            return;
        }

        _isProcessing = true;
        // A new log writer is created under the application data folder on each pass.
        var logWriter = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));
        // monitoringStage is reassigned before each step, so the catch block can say where the
        // pass failed. destinationRoot is declared outside the try block so the catch block can
        // log it too.
        var monitoringStage = "initialisation";
        var destinationRoot = string.Empty;

        try
        {
            // An empty destination falls back to the default path. The default is written back
            // into the text box, so the user sees it and the next pass reads it.
            destinationRoot = DestinationPathTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(destinationRoot))
            {
                destinationRoot = GetDefaultDestinationPath();
                DestinationPathTextBox.Text = destinationRoot;
            }

            monitoringStage = "lecture-parametres";
            var downloadSettings = ReadDownloadSettings();
            // First throws InvalidOperationException if a platform has no entry in the settings.
            // That exception lands in the catch block and stops monitoring like any other failure.
            var dsCoreDownloadSettings = downloadSettings.Platforms.First(platform => platform.Platform == LabPlatform.DsCore);
            var meditDownloadSettings = downloadSettings.Platforms.First(platform => platform.Platform == LabPlatform.Medit);
            var dexisDownloadSettings = downloadSettings.Platforms.First(platform => platform.Platform == LabPlatform.Dexis);
            var shiningDownloadSettings = downloadSettings.Platforms.First(platform => platform.Platform == LabPlatform.Shining3D);
            var alliedstarDownloadSettings = downloadSettings.Platforms.First(platform => platform.Platform == LabPlatform.Alliedstar);
            // A platform counts as enabled only when at least one of its download formats is
            // enabled. A platform with zero enabled formats is skipped with a log marker further
            // down.
            var isDsCoreEnabled = dsCoreDownloadSettings.EnabledFormats().Count > 0;
            var isMeditEnabled = meditDownloadSettings.EnabledFormats().Count > 0;
            var isDexisEnabled = dexisDownloadSettings.EnabledFormats().Count > 0;
            var isShiningFormatEnabled = shiningDownloadSettings.EnabledFormats().Count > 0;
            var isAlliedstarEnabled = alliedstarDownloadSettings.EnabledFormats().Count > 0;

            // The Shining 3D SDK connection is prepared only when a Shining format is selected.
            // isShiningEnabled also requires a saved connection, so a format selection without a
            // connection leads to a skip, not a failure.
            if (isShiningFormatEnabled)
            {
                await EnsureShining3DSdkConnectionReadyAsync(logWriter, CancellationToken.None);
            }

            var isShiningEnabled = isShiningFormatEnabled && HasShining3DConnection();
            monitoringStage = "connexion-shining-mqtt";
            // The MQTT connection state receives the final Shining flag on every pass, including
            // when it is false.
            await EnsureShining3DMqttConnectionStateAsync(isShiningEnabled);

            // When no platform is enabled, this throws. The catch block turns that into a stopped
            // monitoring state with a visible error message.
            if (!isDsCoreEnabled
                && !isMeditEnabled
                && !isDexisEnabled
                && !isShiningEnabled
                && !isAlliedstarEnabled)
            {
                throw new InvalidOperationException(
                    T(
                        "Aucun format DS Core, Medit ou Shining 3D sélectionné dans les paramètres.",
                        "No DS Core, Medit, Dexis or Shining 3D format selected in settings."));
            }

            // The organizer, with its naming options, and the PDF printer are built once per pass
            // and shared by all platform processors, so every platform uses the same naming for
            // that pass.
            var folderOrganizer = new CaseFolderOrganizer(new FolderNameBuilder(ReadFolderNamingOptions()));
            var pdfPrinter = CreateCaseSheetPrinter();

            monitoringStage = "creation-dossier-destination";
            // The destination folder is made ready before any platform work. An IOException raised
            // here is shown to the user with the stage name "creation-dossier-destination".
            await EnsureDestinationFolderReadyWithRetryAsync(
                destinationRoot,
                CancellationToken.None);

            monitoringStage = "journal-parametres";
            await logWriter.InfoAsync(CreateDownloadSettingsLog(downloadSettings));

            // VisibleOrderCount is summed separately from the successes. This lets the final
            // status tell "nothing pending" apart from "pending orders, but nothing new".
            var totalSuccessCount = 0;
            var totalErrorCount = 0;
            var totalVisibleOrderCount = 0;

            // Platforms run one after another in the order DS Core, Medit, Dexis, Shining 3D,
            // Alliedstar. Each call is awaited fully before the next, and a disabled platform only
            // writes a skip marker to the log.
            if (isDsCoreEnabled)
            {
                monitoringStage = "traitement-dscore";
                var dsCoreResult = await ProcessDsCoreRequestedCasesAsync(
                    destinationRoot,
                    dsCoreDownloadSettings,
                    folderOrganizer,
                    pdfPrinter,
                    logWriter,
                    CancellationToken.None);
                totalSuccessCount += dsCoreResult.SuccessCount;
                totalErrorCount += dsCoreResult.ErrorCount;
                totalVisibleOrderCount += dsCoreResult.VisibleOrderCount;
            }
            else
            {
                await logWriter.InfoAsync("dscore-formats-disabled-skip");
            }

            if (isMeditEnabled)
            {
                monitoringStage = "traitement-medit";
                var meditResult = await ProcessMeditPendingCasesAsync(
                    destinationRoot,
                    meditDownloadSettings,
                    folderOrganizer,
                    pdfPrinter,
                    logWriter,
                    CancellationToken.None);
                totalSuccessCount += meditResult.SuccessCount;
                totalErrorCount += meditResult.ErrorCount;
                totalVisibleOrderCount += meditResult.VisibleOrderCount;
            }
            else
            {
                await logWriter.InfoAsync("medit-formats-disabled-skip");
            }

            if (isDexisEnabled)
            {
                monitoringStage = "traitement-dexis";
                var dexisResult = await ProcessDexisPendingCasesAsync(
                    destinationRoot,
                    dexisDownloadSettings,
                    folderOrganizer,
                    pdfPrinter,
                    logWriter,
                    CancellationToken.None);
                totalSuccessCount += dexisResult.SuccessCount;
                totalErrorCount += dexisResult.ErrorCount;
                totalVisibleOrderCount += dexisResult.VisibleOrderCount;
            }
            else
            {
                await logWriter.InfoAsync("dexis-formats-disabled-skip");
            }

            if (isShiningEnabled)
            {
                monitoringStage = "traitement-shining3d";
                var shiningResult = await ProcessShiningPendingCasesAsync(
                    destinationRoot,
                    shiningDownloadSettings,
                    folderOrganizer,
                    pdfPrinter,
                    logWriter,
                    CancellationToken.None);
                totalSuccessCount += shiningResult.SuccessCount;
                totalErrorCount += shiningResult.ErrorCount;
                totalVisibleOrderCount += shiningResult.VisibleOrderCount;
            }
            else
            {
                // The Shining skip can come from missing formats or from a missing connection, so
                // the connection diagnostic is appended to tell the two apart.
                await logWriter.InfoAsync("shining3d-disabled-or-not-configured-skip " + BuildShining3DConnectionDiagnostic());
            }

            if (isAlliedstarEnabled)
            {
                monitoringStage = "traitement-alliedstar";
                var alliedstarResult = await ProcessAlliedstarPendingCasesAsync(
                    destinationRoot,
                    alliedstarDownloadSettings,
                    folderOrganizer,
                    pdfPrinter,
                    logWriter,
                    CancellationToken.None);
                totalSuccessCount += alliedstarResult.SuccessCount;
                totalErrorCount += alliedstarResult.ErrorCount;
                totalVisibleOrderCount += alliedstarResult.VisibleOrderCount;
            }
            else
            {
                await logWriter.InfoAsync("alliedstar-formats-disabled-skip");
            }

            monitoringStage = "mise-a-jour-ui";
            // The error count shown comes from _errorItems, the accumulated error list, not from
            // this pass's totalErrorCount.
            IncrementCasesToday(totalSuccessCount);
            ErrorCountTextBlock.Text = _errorItems.Count.ToString();
            RefreshErrorEmptyState();
            LastUpdateTextBlock.Text = $"{T("Dernière mise à jour", "Last update")} : {DateTime.Now:HH:mm:ss}";
            if (totalErrorCount == 0)
            {
                // Worked example: 3 successes gives "3 case(s) processed". 0 successes with 0
                // visible orders gives "No pending case". 0 successes with 5 visible orders gives
                // "No new case to process".
                var completionMessage = totalSuccessCount > 0
                    ? T($"{totalSuccessCount} cas traité(s). TalneRo reste lancé.", $"{totalSuccessCount} case(s) processed. TalneRo is still running.")
                    : totalVisibleOrderCount == 0
                        ? T("Aucun cas en attente pour le moment. TalneRo reste lancé.", "No pending case for now. TalneRo is still running.")
                        : T("Aucun nouveau cas à traiter. TalneRo reste lancé.", "No new case to process. TalneRo is still running.");

                SetStatus(T("Surveillance active", "Monitoring active"), completionMessage);
            }
            else
            {
                // When the pass had errors and the Medit transient-incident flag is set, the
                // attention status about Medit replaces the generic "review required" message.
                if (_isMeditTransientServiceIncidentActive)
                {
                    SetAttentionStatus(
                        T("Medit temporairement indisponible", "Medit temporarily unavailable"),
                        BuildMeditTransientServiceStatusMessage());
                }
                else
                {
                    SetStatus(
                        T("Surveillance active - vérification requise", "Monitoring active - review required"),
                        T("Certains cas demandent une vérification dans l'onglet Erreurs.", "Some cases require review in the Errors tab."));
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception stops monitoring. It clears the running flag, stops the timer and the
            // MQTT bridge, and resets the buttons so the user can start monitoring again.
            _isRunning = false;
            _monitoringTimer.Stop();
            _shining3DMqttBridge.Stop();
            StartMonitoringButton.IsEnabled = true;
            RefreshRunButtonLabel();
            StopButton.IsEnabled = false;
            // Only IOException messages get the stage name appended. Other exceptions show their
            // message as is, while the log below always records the stage and destination.
            var userMessage = exception is IOException
                ? exception.Message + " (étape: " + monitoringStage + ")"
                : exception.Message;
            AddErrorMessage($"{DateTime.Now:HH:mm} - TalneRo - {userMessage}");
            await logWriter.ErrorAsync("monitoring stage=" + monitoringStage + " destination=" + destinationRoot, exception);
            SetStatus(
                T("Action requise", "Action required"),
                T("La surveillance n'a pas pu rester lancée.", "Monitoring could not remain running."));
        }
        finally
        {
            // The flag is cleared even after a failure. Without this, every later tick would
            // return at the guard.
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Null or whitespace input gives "-". Otherwise CR and LF become spaces so the value stays on
    /// one log line; for example "a\r\nb" becomes "a  b" and is then trimmed.
    /// </summary>
    private static string ToSingleLineLogValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        return value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// The popup is tried first, and the method returns as soon as it succeeds. The tray balloon is
    /// used only when the popup throws: a warning icon with a 10_000 ms timeout. Failures of both
    /// are swallowed.
    /// </summary>
    private void ShowPlatformReconnectTrayNotification(string title, string detail)
    {
        // _lastNotifiedActivityItem is cleared before this notice is shown.
        _lastNotifiedActivityItem = null;

        try
        {
            ShowNewCasePopupNotification(title, detail);
            return;
        }
        catch
        {
            // The Windows tray balloon is only a secondary fallback.
        }

        try
        {
            _trayIcon.BalloonTipTitle = title;
            _trayIcon.BalloonTipText = detail;
            _trayIcon.BalloonTipIcon = Forms.ToolTipIcon.Warning;
            _trayIcon.ShowBalloonTip(10_000);
        }
        catch
        {
            // Best effort only.
        }
    }

    /// <summary>
    /// The method returns early while the named controls are still null, as they are before the
    /// window's XAML has been loaded.
    /// </summary>
    private void RefreshPlatformConnectionCards()
    {
        if (MeditStatusDot is null)
        {
            return;
        }

        // Only Medit and Alliedstar pass their transient-incident flags, so only their cards can
        // show the orange "Slow" state.
        RefreshPlatformConnectionCardState(LabPlatform.Medit, MeditPlatformCard, MeditStatusDot, MeditStatusTextBlock, _isMeditTransientServiceIncidentActive);
        RefreshPlatformConnectionCardState(LabPlatform.DsCore, DsCorePlatformCard, DsCoreStatusDot, DsCoreStatusTextBlock, false);
        RefreshPlatformConnectionCardState(LabPlatform.Dexis, DexisPlatformCard, DexisStatusDot, DexisStatusTextBlock, false);
        RefreshPlatformConnectionCardState(LabPlatform.Shining3D, ShiningPlatformCard, ShiningStatusDot, ShiningStatusTextBlock, false);
        RefreshPlatformConnectionCardState(LabPlatform.Alliedstar, AlliedstarPlatformCard, AlliedstarStatusDot, AlliedstarStatusTextBlock, _isAlliedstarTransientServiceIncidentActive);
        // Only DS Core, Medit and Dexis are checked here, because IsPlatformReconnectRequired
        // returns false for every other platform.
        ReconnectAllButton.Visibility = IsPlatformReconnectRequired(LabPlatform.Medit)
            || IsPlatformReconnectRequired(LabPlatform.DsCore)
            || IsPlatformReconnectRequired(LabPlatform.Dexis)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RefreshPlatformConnectionCardState(
        LabPlatform platform,
        System.Windows.Controls.Border platformCard,
        System.Windows.Shapes.Ellipse statusDot,
        System.Windows.Controls.TextBlock statusTextBlock,
        bool isDegraded)
    {
        // Reconnect-required and unconnected take priority; "Slow" only
        // applies to a platform that is otherwise fully connected.
        var isConfigured = IsPlatformConfigured(platform);
        var isReconnectRequired = IsPlatformReconnectRequired(platform);
        var showDegraded = isConfigured && !isReconnectRequired && isDegraded;
        // Not configured or reconnect required gives RedBrush, configured but degraded gives
        // OrangeBrush, and anything else gives GreenBrush. The brush key must exist in the
        // window's resources, or the cast on the next line fails.
        var stateBrushKey = !isConfigured || isReconnectRequired
            ? "RedBrush"
            : showDegraded ? "OrangeBrush" : "GreenBrush";
        var stateBrush = (System.Windows.Media.Brush)Resources[stateBrushKey];

        statusDot.Fill = stateBrush;
        statusTextBlock.Foreground = stateBrush;
        statusTextBlock.Text = !isConfigured
            ? T("Non connecté", "Not connected")
            : isReconnectRequired
                ? T("Reconnexion nécessaire", "Reconnect required")
                : showDegraded ? T("Ralenti", "Slow") : T("Connecté", "Connected");
        // A hand cursor marks the card as clickable, which is the case when it is unconfigured or
        // needs reconnecting. A healthy card, including a "Slow" one, shows an arrow.
        platformCard.Cursor = isConfigured && !isReconnectRequired ? Cursors.Arrow : Cursors.Hand;
        platformCard.ToolTip = !isConfigured
            ? T("Cliquer pour connecter", "Click to connect")
            : isReconnectRequired
                ? T("Session expirée. Cliquer pour reconnecter.", "Session expired. Click to reconnect.")
                : showDegraded
                    ? T("La plateforme repond lentement. TalneRo retente automatiquement, aucune action requise.", "The platform is responding slowly. TalneRo retries automatically, no action required.")
                    : T("Connexion enregistrée. Modification depuis Paramètres.", "Connection saved. Edit from Settings.");
    }

    /// <summary>
    /// This is a two-state variant with no degraded state. The brush turns red when a reconnect is
    /// required, while the text, cursor and tooltip depend only on isConfigured.
    /// </summary>
    private void RefreshPlatformConnectionCard(
        LabPlatform platform,
        System.Windows.Controls.Border platformCard,
        System.Windows.Shapes.Ellipse statusDot,
        System.Windows.Controls.TextBlock statusTextBlock)
    {
        var isConfigured = IsPlatformConfigured(platform);
        var isReconnectRequired = IsPlatformReconnectRequired(platform);
        var stateBrush = (System.Windows.Media.Brush)Resources[isConfigured && !isReconnectRequired ? "GreenBrush" : "RedBrush"];

        statusDot.Fill = stateBrush;
        statusTextBlock.Foreground = stateBrush;
        statusTextBlock.Text = isConfigured ? T("Connecté", "Connected") : T("Non connecté", "Not connected");
        platformCard.Cursor = isConfigured ? Cursors.Arrow : Cursors.Hand;
        platformCard.ToolTip = isConfigured
            ? T("Connexion enregistrée. Modification depuis Paramètres.", "Connection saved. Edit from Settings.")
            : T("Cliquer pour connecter", "Click to connect");
    }

    /// <summary>
    /// A user disconnect overrides everything else. Shining 3D is judged by its own connection
    /// check. Every other platform needs a client id, plus a secret and an API key only where that
    /// platform requires them.
    /// </summary>
    private bool IsPlatformConfigured(LabPlatform platform)
    {
        if (IsPlatformDisconnectedByUser(platform))
        {
            return false;
        }

        if (platform == LabPlatform.Shining3D)
        {
            return HasShining3DConnection();
        }

        var clientId = GetPlatformClientId(platform);
        // Example: a platform that needs a secret but no API key, with a client id and a stored
        // secret, counts as configured. Remove the secret and it does not.
        return !string.IsNullOrWhiteSpace(clientId)
            && (!RequiresLocalSecretEntry(platform) || HasPlatformSecret(platform))
            && (!RequiresPlatformApiKey(platform) || HasPlatformApiKey(platform));
    }

    private bool IsPlatformReconnectRequired(LabPlatform platform)
    {
        // Only the three OAuth platforms can need a reconnect. It applies when the platform is
        // configured but holds neither a refresh token nor an access token.
        var isOAuthPlatform = platform is LabPlatform.DsCore or LabPlatform.Medit or LabPlatform.Dexis;
        return isOAuthPlatform && IsPlatformConfigured(platform) && !HasPlatformAuthorization(platform);
    }

    private bool HasPlatformAuthorization(LabPlatform platform)
    {
        // Either token is enough, and the expiry time is not checked here.
        return !string.IsNullOrWhiteSpace(GetPlatformRefreshToken(platform))
            || !string.IsNullOrWhiteSpace(GetPlatformAccessToken(platform));
    }

    private string? GetPlatformClientId(LabPlatform platform)
    {
        // A provisioned client id takes precedence over one entered by the user. Both are returned
        // trimmed, because SetPlatformClientId trims before storing.
        var provisioningDefinition = GetProvisionedConnectorDefinition(platform);
        if (!string.IsNullOrWhiteSpace(provisioningDefinition?.ClientId))
        {
            return provisioningDefinition.ClientId.Trim();
        }

        var key = PlatformKey(platform);
        return _platformClientIds.TryGetValue(key, out var clientId) && !string.IsNullOrWhiteSpace(clientId)
            ? clientId
            : null;
    }

    private void SetPlatformClientId(LabPlatform platform, string? clientId)
    {
        var key = PlatformKey(platform);
        // Blank input removes the entry instead of storing it, so lookups never return an empty
        // id.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            _platformClientIds.Remove(key);
            return;
        }

        _platformClientIds[key] = clientId.Trim();
    }

    private DateTimeOffset? GetPlatformMonitoringStartedAtUtc(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        // Values are stored as round-trip "O" strings. A missing or unparseable value yields null,
        // meaning no start time is recorded.
        return _platformMonitoringStartedAtUtc.TryGetValue(key, out var value)
            && DateTimeOffset.TryParse(value, out var startedAtUtc)
                ? startedAtUtc
                : null;
    }

    private void EnsurePlatformMonitoringStartedAtUtc(LabPlatform platform, DateTimeOffset startedAtUtc)
    {
        var key = PlatformKey(platform);
        // The first recorded start wins, and later calls never move it.
        if (_platformMonitoringStartedAtUtc.ContainsKey(key))
        {
            return;
        }

        _platformMonitoringStartedAtUtc[key] = startedAtUtc.UtcDateTime.ToString("O");
    }

    private DateTimeOffset? GetPlatformServiceStartedAtUtc(LabPlatform platform)
    {
        // The service start time and the monitoring start time share one store.
        return GetPlatformMonitoringStartedAtUtc(platform);
    }

    private void EnsurePlatformServiceStartedAtUtc(LabPlatform platform, DateTimeOffset startedAtUtc)
    {
        // The controls are refreshed only when a start is actually recorded, and only once the
        // window is ready.
        if (GetPlatformServiceStartedAtUtc(platform).HasValue)
        {
            return;
        }

        EnsurePlatformMonitoringStartedAtUtc(platform, startedAtUtc);
        if (_isWindowReady)
        {
            RefreshPlatformServiceStartControls();
        }
    }

    /// <summary>
    /// Unlike the Ensure variant, this overwrites the start. Only the date is kept, and local
    /// midnight is converted to UTC; in a zone at UTC+2 it is stored as 22:00 UTC of the previous
    /// day.
    /// </summary>
    private void SetPlatformServiceStartedAtUtc(LabPlatform platform, DateTime localDate)
    {
        // The kind is set to Unspecified because the DateTimeOffset constructor rejects a Local or
        // Utc DateTime whose offset does not match its kind.
        var startedAtLocal = DateTime.SpecifyKind(localDate.Date, DateTimeKind.Unspecified);
        var startedAtUtc = new DateTimeOffset(startedAtLocal, TimeZoneInfo.Local.GetUtcOffset(startedAtLocal));
        _platformMonitoringStartedAtUtc[PlatformKey(platform)] = startedAtUtc.UtcDateTime.ToString("O");
        RefreshPlatformServiceStartControls();
    }

    private bool IsCaseWithinPlatformServicePeriod(LabPlatform platform, DateOnly receivedOn)
    {
        // A null start time is passed through to the policy, which decides eligibility for that
        // case.
        return PlatformServiceStartPolicy.IsCaseEligible(receivedOn, GetPlatformServiceStartedAtUtc(platform));
    }

    private bool HasPlatformSecret(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        // The per-platform entry is checked first. DS Core alone also falls back to its dedicated
        // protected field.
        if (_secrets.PlatformClientSecretsProtected.TryGetValue(key, out var protectedSecret) && !string.IsNullOrWhiteSpace(protectedSecret))
        {
            return true;
        }

        return platform == LabPlatform.DsCore && !string.IsNullOrWhiteSpace(_secrets.DsCoreClientSecretProtected);
    }

    /// <summary>
    /// An existing dictionary entry is unprotected and returned. DS Core falls back to its
    /// dedicated field, and any other platform without an entry gets null.
    /// </summary>
    private string? GetPlatformClientSecret(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        if (_secrets.PlatformClientSecretsProtected.TryGetValue(key, out var protectedSecret))
        {
            return WindowsSecretProtector.Unprotect(protectedSecret);
        }

        return platform == LabPlatform.DsCore
            ? WindowsSecretProtector.Unprotect(_secrets.DsCoreClientSecretProtected)
            : null;
    }

    private bool HasPlatformApiKey(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        return _secrets.PlatformApiKeysProtected.TryGetValue(key, out var protectedApiKey) && !string.IsNullOrWhiteSpace(protectedApiKey);
    }

    private string? GetPlatformApiKey(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        return _secrets.PlatformApiKeysProtected.TryGetValue(key, out var protectedApiKey)
            ? WindowsSecretProtector.Unprotect(protectedApiKey)
            : null;
    }

    private string? GetPlatformAccessToken(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        return _secrets.PlatformAccessTokensProtected.TryGetValue(key, out var protectedToken)
            ? WindowsSecretProtector.Unprotect(protectedToken)
            : null;
    }

    private DateTimeOffset? GetPlatformAccessTokenExpiresAtUtc(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        // A missing or unparseable expiry gives null.
        return _secrets.PlatformAccessTokenExpiresAtUtc.TryGetValue(key, out var value)
            && DateTimeOffset.TryParse(value, out var expiresAt)
                ? expiresAt
                : null;
    }

    /// <summary>
    /// The lookup order is the same as for the client secret: the per-platform entry first, then
    /// the DS Core dedicated field.
    /// </summary>
    private string? GetPlatformRefreshToken(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        if (_secrets.PlatformRefreshTokensProtected.TryGetValue(key, out var protectedToken))
        {
            return WindowsSecretProtector.Unprotect(protectedToken);
        }

        return platform == LabPlatform.DsCore
            ? WindowsSecretProtector.Unprotect(_secrets.DsCoreRefreshTokenProtected)
            : null;
    }

    private string? GetPlatformGroupUuid(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        // Blank stored values are reported as null, so callers only need a null check.
        return _secrets.PlatformGroupUuids.TryGetValue(key, out var groupUuid) && !string.IsNullOrWhiteSpace(groupUuid)
            ? groupUuid
            : null;
    }

    private string? GetPlatformScope(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        return _secrets.PlatformGrantedScopes.TryGetValue(key, out var scope) && !string.IsNullOrWhiteSpace(scope)
            ? scope
            : null;
    }

    private void SetPlatformGroupUuid(LabPlatform platform, string? groupUuid)
    {
        var key = PlatformKey(platform);
        if (string.IsNullOrWhiteSpace(groupUuid))
        {
            _secrets.PlatformGroupUuids.Remove(key);
            return;
        }

        _secrets.PlatformGroupUuids[key] = groupUuid.Trim();
    }

    private void SetPlatformSecret(LabPlatform platform, string secret)
    {
        // The secret is protected once and the same value is written to both stores for DS Core,
        // so both lookup paths return the same secret.
        var protectedSecret = WindowsSecretProtector.Protect(secret);
        var key = PlatformKey(platform);
        _secrets.PlatformClientSecretsProtected[key] = protectedSecret;
        if (platform == LabPlatform.DsCore)
        {
            _secrets.DsCoreClientSecretProtected = protectedSecret;
        }
    }

    private void SetPlatformApiKey(LabPlatform platform, string apiKey)
    {
        var key = PlatformKey(platform);
        _secrets.PlatformApiKeysProtected[key] = WindowsSecretProtector.Protect(apiKey);
    }

    /// <summary>
    /// Saves a token set after authorization and clears any user disconnect. Blank access tokens,
    /// refresh tokens and scopes leave the stored values in place. The expiry is always replaced or
    /// removed, so an old expiry is never paired with a new token.
    /// </summary>
    private void SetPlatformTokens(LabPlatform platform, OAuthTokenSet tokenSet)
    {
        var key = PlatformKey(platform);
        // This must be computed before any token is written, because afterwards
        // HasPlatformAuthorization would already be true. The service start is recorded only on
        // the first authorization and is not moved by later refreshes.
        var firstAuthorization = !HasPlatformAuthorization(platform);
        MarkPlatformConnectedByUser(platform);
        if (firstAuthorization)
        {
            EnsurePlatformServiceStartedAtUtc(platform, DateTimeOffset.UtcNow);
        }
        if (!string.IsNullOrWhiteSpace(tokenSet.AccessToken))
        {
            _secrets.PlatformAccessTokensProtected[key] = WindowsSecretProtector.Protect(tokenSet.AccessToken);
        }

        if (tokenSet.ExpiresAtUtc.HasValue)
        {
            _secrets.PlatformAccessTokenExpiresAtUtc[key] = tokenSet.ExpiresAtUtc.Value.ToString("O");
        }
        else
        {
            _secrets.PlatformAccessTokenExpiresAtUtc.Remove(key);
        }

        if (!string.IsNullOrWhiteSpace(tokenSet.RefreshToken))
        {
            var protectedToken = WindowsSecretProtector.Protect(tokenSet.RefreshToken);
            _secrets.PlatformRefreshTokensProtected[key] = protectedToken;
            if (platform == LabPlatform.DsCore)
            {
                _secrets.DsCoreRefreshTokenProtected = protectedToken;
            }
        }

        if (!string.IsNullOrWhiteSpace(tokenSet.Scope))
        {
            _secrets.PlatformGrantedScopes[key] = tokenSet.Scope.Trim();
        }
    }

    /// <summary>
    /// Removes every per-platform credential, including the client secret and API key. For a
    /// platform that requires a secret, IsPlatformConfigured then returns false.
    /// </summary>
    private void ClearPlatformSecret(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        _secrets.PlatformClientSecretsProtected.Remove(key);
        _secrets.PlatformApiKeysProtected.Remove(key);
        _secrets.PlatformAccessTokensProtected.Remove(key);
        _secrets.PlatformAccessTokenExpiresAtUtc.Remove(key);
        _secrets.PlatformRefreshTokensProtected.Remove(key);
        _secrets.PlatformGroupUuids.Remove(key);
        _secrets.PlatformGrantedScopes.Remove(key);
        if (platform == LabPlatform.DsCore)
        {
            _secrets.DsCoreClientSecretProtected = null;
            _secrets.DsCoreRefreshTokenProtected = null;
        }
    }

    /// <summary>
    /// Keeps the client secret and API key, so an OAuth platform stays configured but has no
    /// authorization. IsPlatformReconnectRequired then returns true and the card shows "Reconnect
    /// required".
    /// </summary>
    private void ClearPlatformTokens(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        _secrets.PlatformAccessTokensProtected.Remove(key);
        _secrets.PlatformAccessTokenExpiresAtUtc.Remove(key);
        _secrets.PlatformRefreshTokensProtected.Remove(key);
        _secrets.PlatformGroupUuids.Remove(key);
        _secrets.PlatformGrantedScopes.Remove(key);
        if (platform == LabPlatform.DsCore)
        {
            _secrets.DsCoreRefreshTokenProtected = null;
        }
    }

    private bool IsPlatformDisconnectedByUser(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        // A missing key counts as not disconnected.
        return _platformDisconnectedByUser.TryGetValue(key, out var disconnected) && disconnected;
    }

    private void MarkPlatformDisconnectedByUser(LabPlatform platform)
    {
        var key = PlatformKey(platform);
        _platformDisconnectedByUser[key] = true;
        // The start time is removed together with the disconnect, so the next
        // EnsurePlatformServiceStartedAtUtc call records a fresh service period.
        _platformMonitoringStartedAtUtc.Remove(key);
        if (_isWindowReady)
        {
            RefreshPlatformServiceStartControls();
        }
    }

    private void MarkPlatformConnectedByUser(LabPlatform platform)
    {
        // The key is removed rather than set to false. Either way, IsPlatformDisconnectedByUser
        // returns false afterwards.
        _platformDisconnectedByUser.Remove(PlatformKey(platform));
    }

    /// <summary>
    /// The key is the enum member's name, so renaming a member would orphan every entry stored
    /// under the old name.
    /// </summary>
    private static string PlatformKey(LabPlatform platform) => platform.ToString();
}
