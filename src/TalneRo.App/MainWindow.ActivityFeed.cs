/*
 * Handles several main-window tasks that share the license server connection and the saved
 * settings. It downloads an update installer, keeps it only when its signature checks out, and
 * launches it elevated. It shares a public activity feed by posting each case's part files and
 * case sheet to the server under one saved feed token. It tracks transient Alliedstar failures
 * with a notification cooldown and an escalating backoff window that a recovery call clears. It
 * also provides the Dexis and DS Core connection entry points and classifies Dexis errors as
 * authorization or transient service failures.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Connectors.Provisioning;
using TalneRo.Infrastructure.Connectors.Dexis;
using TalneRo.Infrastructure.Logging;

namespace TalneRo.App;

public partial class MainWindow
{
    // Mise à jour.
    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // A click with no pending installer URL does nothing, so the handler can stay wired even
        // when no update was offered.
        if (string.IsNullOrWhiteSpace(_pendingUpdateInstallerUrl))
        {
            return;
        }

        // Both update buttons stay disabled while the installer is fetched so it cannot be
        // downloaded twice at once. Every failure path below turns them back on before returning.
        InstallUpdateButton.IsEnabled = false;
        SidebarUpdateButton.IsEnabled = false;
        UpdateStatusTextBlock.Text = T("Téléchargement de la version ", "Downloading version ") + _pendingUpdateVersion + "...";

        string installerPath;
        try
        {
            // A failed download, an HTTP error status or a rejected signature all land in the
            // catch below. Nothing is launched in those cases, because a rejected file has already
            // been deleted by DownloadUpdateInstallerAsync.
            installerPath = await DownloadUpdateInstallerAsync(_pendingUpdateInstallerUrl);
        }
        catch (Exception exception)
        {
            UpdateStatusTextBlock.Text = T("Échec du téléchargement : ", "Download failed: ") + exception.Message;
            InstallUpdateButton.IsEnabled = true;
            SidebarUpdateButton.IsEnabled = true;
            return;
        }

        try
        {
            // Verb "runas" only applies through the shell, which is why UseShellExecute is true.
            // It makes Windows show the elevation prompt before the installer starts.
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/S",
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // This handler treats native error 1223, picked out by the when filter, as the user
            // declining the elevation prompt. It is reported as a cancellation, not as a launch
            // failure, and the buttons come back so the user can try again.
            UpdateStatusTextBlock.Text = T("Mise à jour annulée (élévation refusée).", "Update cancelled (elevation declined).");
            InstallUpdateButton.IsEnabled = true;
            SidebarUpdateButton.IsEnabled = true;
            return;
        }
        catch (Exception exception)
        {
            // Any other launch error leaves the downloaded file in the Updates folder and keeps
            // the app running.
            UpdateStatusTextBlock.Text = T("Impossible de lancer l'installateur : ", "Could not launch the installer: ") + exception.Message;
            InstallUpdateButton.IsEnabled = true;
            SidebarUpdateButton.IsEnabled = true;
            return;
        }

        // L'installateur remplace les fichiers de l'application : l'app doit cesser d'utiliser
        // ses propres fichiers pour que le remplacement puisse aboutir.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Streams the installer to disk and returns its path only after the signature check passes. It
    /// is shared by InstallUpdate_Click and DevSpaceDownloadTestButton_Click.
    /// </summary>
    private static async Task<string> DownloadUpdateInstallerAsync(string installerUrl)
    {
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is copied to the
        // file as a stream and is never buffered whole in memory.
        using var response = await httpClient.GetAsync(installerUrl, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status throws HttpRequestException, which both callers show as a download
        // failure.
        response.EnsureSuccessStatusCode();

        // The file name is the last segment of the URL path. For example, a path ending in
        // "/releases/Setup.exe" gives "Setup.exe", while a path ending in "/" gives an empty name
        // and falls back to the fixed name below.
        var fileName = Path.GetFileName(new Uri(installerUrl).LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = "TalneRo-Update.exe";
        }

        // The Updates folder is created on demand. File.Create overwrites an earlier download of
        // the same name.
        var updatesFolder = Path.Combine(GetApplicationDataPath(), "Updates");
        Directory.CreateDirectory(updatesFolder);
        var targetPath = Path.Combine(updatesFolder, fileName);

        await using var fileStream = File.Create(targetPath);
        await using var responseStream = await response.Content.ReadAsStreamAsync();
        await responseStream.CopyToAsync(fileStream);
        // The file is disposed explicitly so it is flushed and closed before the signature is
        // checked and before it may be deleted. The await using at the end of the scope then
        // disposes an already-closed stream.
        await fileStream.DisposeAsync();

        // The installer runs with administrator rights, so one without a trusted signature is
        // deleted instead of returned.
        if (!NativeMethods.HasTrustedSignature(targetPath))
        {
            File.Delete(targetPath);
            throw new InvalidOperationException("L'installateur téléchargé n'a pas de signature valide.");
        }

        // The caller starts the process from this path, so the file stays in the Updates folder
        // after the method returns.
        return targetPath;
    }

    // Lien public de feed d'activité.
    private async void ShareActivityFeedButton_Click(object sender, RoutedEventArgs e)
    {
        // The token is created only once: 16 random bytes become 32 lowercase hex characters. It
        // is persisted through SaveCurrentSettings so the same public link survives restarts, and
        // later clicks reuse it.
        if (string.IsNullOrWhiteSpace(_activityFeedToken))
        {
            _activityFeedToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            SaveCurrentSettings();
        }

        // The link is copied to the clipboard before the dialog opens, so it is ready to paste
        // while the message is still on screen.
        var feedUrl = BuildActivityFeedUrl(_activityFeedToken);
        Clipboard.SetText(feedUrl);
        MessageBox.Show(this,
            T(
                $"Lien public (déjà copié dans le presse-papiers) :\n{feedUrl}\n\nÀ la première ouverture de cette page, il sera possible d'y définir un mot de passe pour la protéger (modifiable ensuite depuis la page elle-même).",
                $"Public link (already copied to clipboard):\n{feedUrl}\n\nThe first time this page is opened, a password can be set there to protect it (changeable later from the page itself)."),
            T("Lien public", "Public link"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // (Ré)upload des cas déjà présents dans la liste, pour que le lien soit tout de
        // suite complet — y compris pour les cas importés depuis une ancienne version du
        // logiciel, alimentés avant l'ajout de l'upload automatique par cas importé.
        ShowToast(T("Mise à jour des cas existants du lien public…", "Updating existing cases in the public link…"));
        // The list is snapshotted with ToList, and uploads run one at a time and are awaited. This
        // way the final toast counts finished requests only.
        var casesWithFolders = _activityItems.Where(item => item.HasCaseFolder).ToList();
        var sentCount = 0;
        foreach (var item in casesWithFolders)
        {
            if (await UploadCaseToFeedAsync(item, _activityFeedToken))
            {
                sentCount++;
            }
        }

        // Worked example: 5 cases with folders and 4 successful uploads show "4/5". An empty list
        // gives 0 == 0, which shows the all-synchronized message with a count of 0.
        ShowToast(sentCount == casesWithFolders.Count
            ? T($"{sentCount} cas synchronisés dans le lien public.", $"{sentCount} cases synchronized in the public link.")
            : T($"{sentCount}/{casesWithFolders.Count} cas synchronisés (les autres ont échoué, réessaie plus tard).", $"{sentCount}/{casesWithFolders.Count} cases synchronized (the rest failed, try again later)."));
    }

    // Envoi automatique d'un cas fraîchement importé vers le lien public. N'empêche jamais
    // l'import lui-même de continuer en cas d'échec (pas de licence, pas de lien encore
    // partagé, hors-ligne, serveur refuse) : la prochaine importation retentera tout.
    private async void SyncNewCaseToActivityFeed(ActivityItem item)
    {
        // No upload happens until a feed link has been shared at least once, because without a
        // token the server has no feed to attach the case to.
        if (string.IsNullOrWhiteSpace(_activityFeedToken) || !item.HasCaseFolder)
        {
            return;
        }

        // The handler is async void, so this catch stops an exception from reaching the
        // dispatcher. UploadCaseToFeedAsync already returns false for most failures.
        try
        {
            await UploadCaseToFeedAsync(item, _activityFeedToken);
        }
        catch
        {
            // Best-effort : l'import a déjà réussi localement, l'utilisateur n'a rien à voir.
        }
    }

    /// <summary>
    /// Sends one multipart POST per case to the license server. It returns false without throwing
    /// when the folder is missing, when no supported part files exist, when the base URI or API
    /// token is absent, or when any I/O or HTTP step fails. It returns true only for a success
    /// status.
    /// </summary>
    private async Task<bool> UploadCaseToFeedAsync(ActivityItem item, string feedToken)
    {
        if (!item.HasCaseFolder || !Directory.Exists(item.CaseFolderPath))
        {
            return false;
        }

        // Pièces uniquement — ni le bordereau (PDF de la fiche), ni les miniatures .png.
        List<string> files;
        try
        {
            // Only top-level files that MeshFileLoader.IsSupported accepts are sent. They are
            // sorted by name, ignoring case, so the parts go out in the same order on every
            // re-upload.
            files = Directory.GetFiles(item.CaseFolderPath, "*", SearchOption.TopDirectoryOnly)
                .Where(MeshFileLoader.IsSupported)
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // Access or I/O errors while listing the folder count as a failed upload, which
            // ShareActivityFeedButton_Click reports in its count.
            return false;
        }

        // A folder that contains only the case sheet is never posted, because parts are required
        // before a request is built.
        if (files.Count == 0)
        {
            return false;
        }

        // Without both the server address and the API token there is no way to authenticate, so
        // the case is skipped. The token is sent below as a Bearer header.
        var baseUri = GetLicenseServerBaseUri();
        if (baseUri is null || string.IsNullOrWhiteSpace(_licenseServerApiToken))
        {
            return false;
        }

        try
        {
            // Missing dentist or patient names are sent as empty strings. The case date uses the
            // round-trip "O" format, and sourceId lets the server recognise a case it has already
            // received.
            using var content = new MultipartFormDataContent
            {
                { new StringContent(item.Title), "trackingCode" },
                { new StringContent(item.Platform), "platform" },
                { new StringContent(item.DentistName ?? string.Empty), "dentistName" },
                { new StringContent(item.PatientName ?? string.Empty), "patientName" },
                { new StringContent(item.TimestampUtc.ToString("O")), "caseDateUtc" },
                { new StringContent(BuildActivityFeedSourceId(item)), "sourceId" },
                { new StringContent(feedToken), "feedToken" }
            };
            foreach (var filePath in files)
            {
                // Each file is read fully into memory and added under the repeated "files" field
                // with its bare file name, not its full path.
                var bytes = await File.ReadAllBytesAsync(filePath);
                content.Add(new ByteArrayContent(bytes), "files", Path.GetFileName(filePath));
            }

            // Fiche de travail (PDF) : envoyée à part, jamais mélangée aux pièces.
            var caseSheetPath = TryFindCaseSheetPath(item.CaseFolderPath);
            // The case sheet goes under its own "caseSheet" field, so the server can tell it apart
            // from the parts.
            if (caseSheetPath is not null)
            {
                var caseSheetBytes = await File.ReadAllBytesAsync(caseSheetPath);
                content.Add(new ByteArrayContent(caseSheetBytes), "caseSheet", Path.GetFileName(caseSheetPath));
            }

            using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _licenseServerApiToken);

            // A relative path that starts with "/" replaces any path already in baseUri, so the
            // request always targets the server root's /api/client/case-shares.
            using var response = await httpClient.PostAsync(new Uri(baseUri, "/api/client/case-shares"), content);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // Stable à travers les ré-importations d'un même cas (SHA-256 fixe pour un
    // timestamp/plateforme/titre/dossier donnés) : permet au serveur de remplacer les
    // pièces d'un cas déjà partagé plutôt que d'en ajouter un doublon, et de conserver le
    // lien public généré une première fois.
    private static string BuildActivityFeedSourceId(ActivityItem item)
    {
        // The seed joins the round-trip timestamp, platform, title and folder path with "|".
        // Re-importing the same case gives the same hash, but renaming the title or moving the
        // folder gives a new ID, and the server then treats it as a different case.
        var seed = $"{item.TimestampUtc:O}|{item.Platform}|{item.Title}|{item.CaseFolderPath}";
        // SHA-256 yields 32 bytes, which become 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the PDF to send as the case sheet, or null when the folder has none or cannot be
    /// listed.
    /// </summary>
    private static string? TryFindCaseSheetPath(string folderPath)
    {
        try
        {
            // Sorting descending on a bool puts names starting with "Fiche -" first. Among equal
            // candidates the most recently written file wins.
            return Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly)
                .Where(path => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(path => Path.GetFileName(path).StartsWith("Fiche -", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the public link that is shown and copied, with the feed token passed as the feed
    /// query parameter.
    /// </summary>
    private static string BuildActivityFeedUrl(string feedToken) => $"https://feed.casesharing.example/activity-feed/?feed={feedToken}";

    /// <summary>
    /// Records one transient Alliedstar failure. It always marks the incident active, increments
    /// the failure count and pushes the backoff end forward. It returns true only when an error
    /// message was actually added. Worked example: a third consecutive failure inside the cooldown
    /// sets the count to 3 and applies the maximum backoff, but it adds no message and returns
    /// false.
    /// </summary>
    private bool AddAlliedstarTransientServiceErrorIfNeeded()
    {
        var nowUtc = DateTimeOffset.UtcNow;
        // The decision to notify is taken before the incident flag is set, so the first failure of
        // a new incident always produces a message.
        var shouldNotify = !_isAlliedstarTransientServiceIncidentActive
            || _lastAlliedstarTransientServiceNotificationUtc is null
            || nowUtc - _lastAlliedstarTransientServiceNotificationUtc >= AlliedstarTransientServiceNotificationCooldown;

        _isAlliedstarTransientServiceIncidentActive = true;
        _alliedstarTransientServiceConsecutiveFailures++;

        // The delay is computed from the already-incremented count, so the first failure uses the
        // first delay.
        var backoffDelay = GetAlliedstarTransientServiceBackoffDelay(_alliedstarTransientServiceConsecutiveFailures);
        _alliedstarTransientServiceBackoffUntilUtc = nowUtc.Add(backoffDelay);

        if (!shouldNotify)
        {
            return false;
        }

        _lastAlliedstarTransientServiceNotificationUtc = nowUtc;
        AddErrorMessage($"{DateTime.Now:HH:mm} - Alliedstar - {T("Alliedstar met temporairement trop de temps à répondre via le VPS (504). TalneRo retente automatiquement. Aucune reconnexion n'est nécessaire.", "Alliedstar is temporarily taking too long to respond through the VPS (504). TalneRo will retry automatically. No reconnection is required.")}");
        return true;
    }

    /// <summary>
    /// Maps the consecutive failure count to a delay: 0 or 1 gives the first delay, 2 gives the
    /// second, and 3 or more gives the maximum.
    /// </summary>
    private static TimeSpan GetAlliedstarTransientServiceBackoffDelay(int consecutiveFailures)
        => consecutiveFailures switch
        {
            <= 1 => AlliedstarTransientFirstBackoffDelay,
            2 => AlliedstarTransientSecondBackoffDelay,
            _ => AlliedstarTransientMaxBackoffDelay
        };

    /// <summary>
    /// True only while a backoff end is set and still in the future. Once it passes, this returns
    /// false, but the field stays set until recovery clears it.
    /// </summary>
    private bool ShouldSkipAlliedstarForTransientBackoff(DateTimeOffset nowUtc)
        => _alliedstarTransientServiceBackoffUntilUtc is { } backoffUntilUtc && backoffUntilUtc > nowUtc;

    /// <summary>
    /// Acts only while an incident is active, so successful polls outside an incident neither reset
    /// anything nor write log entries.
    /// </summary>
    private async Task MarkAlliedstarTransientServiceRecoveredAsync(TechnicalLogWriter logWriter, CancellationToken cancellationToken)
    {
        if (!_isAlliedstarTransientServiceIncidentActive)
        {
            return;
        }

        // Clearing the count here makes the next incident start again at the first, shortest
        // backoff delay.
        _isAlliedstarTransientServiceIncidentActive = false;
        _alliedstarTransientServiceConsecutiveFailures = 0;
        _alliedstarTransientServiceBackoffUntilUtc = null;
        await logWriter.InfoAsync("alliedstar-transient-service-recovered", cancellationToken);
    }

    /// <summary>
    /// Classifies an exception as transient by its type or by its message text. Any
    /// TaskCanceledException or TimeoutException counts, whatever caused it. Among other
    /// exceptions, only an HttpRequestException whose message contains one of the listed fragments
    /// counts.
    /// </summary>
    private static bool IsAlliedstarTransientServiceError(Exception exception)
    {
        if (exception is TaskCanceledException or TimeoutException)
        {
            return true;
        }

        if (exception is not HttpRequestException httpRequestException)
        {
            return false;
        }

        // The match is a plain substring test. For example, a message that contains "504 (Gateway
        // Timeout)" matches on "504" before the other fragments are even checked.
        var message = httpRequestException.Message;
        return message.Contains("504", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Gateway Time-out", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Gateway Timeout", StringComparison.OrdinalIgnoreCase)
            || message.Contains("502", StringComparison.OrdinalIgnoreCase)
            || message.Contains("503", StringComparison.OrdinalIgnoreCase)
            || message.Contains("500 Internal Server Error", StringComparison.OrdinalIgnoreCase)
            || message.Contains("408", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || message.Contains("temporarily", StringComparison.OrdinalIgnoreCase)
            || message.Contains("temporairement", StringComparison.OrdinalIgnoreCase);
    }

    private DentalCase CreateFallbackAlliedstarCase(PlatformCaseSummary summary)
    {
        // The case title falls back to the external order ID when the tracking code is blank. The
        // case ID is that order ID with an "AS-" prefix, and the file list is empty.
        var title = string.IsNullOrWhiteSpace(summary.TrackingCode) ? summary.ExternalOrderId : summary.TrackingCode;
        return new DentalCase(LabPlatform.Alliedstar, $"AS-{summary.ExternalOrderId}", title, summary.ExternalOrderId, summary.ExternalCaseId, summary.DentistName, summary.PatientName, summary.ReceivedOn, []);
    }

    /// <summary>
    /// Builds a summary from a webhook that carries only an order code and a receive time. Clinic
    /// and patient names are fixed placeholders, and the received date is the local calendar date
    /// of the UTC timestamp.
    /// </summary>
    private static PlatformCaseSummary CreateAlliedstarWebhookCaseSummary(
        AlliedstarPendingOrderNotificationResponse notification)
        => new(
            LabPlatform.Alliedstar,
            notification.OrderCode,
            null,
            $"AS-{notification.OrderCode}",
            "Clinique Alliedstar",
            "Patient Alliedstar",
            DateOnly.FromDateTime(notification.ReceivedAtUtc.LocalDateTime),
            "hadSend",
            notification.ReceivedAtUtc,
            "{}");

    // Dexis.
    private async void DexisPlatformCard_Click(object sender, MouseButtonEventArgs e)
    {
        // A card for a connected platform that needs no reconnection ignores clicks. Only new or
        // broken connections open the credential dialog.
        if (IsPlatformConfigured(LabPlatform.Dexis) && !IsPlatformReconnectRequired(LabPlatform.Dexis))
        {
            return;
        }

        // The connector configuration is refreshed from the server first, and the dialog stays
        // closed when Dexis is not provisioned there.
        if (!await TryPrepareDexisCredentialsOverlayAsync())
        {
            return;
        }

        OpenPlatformCredentials(LabPlatform.Dexis);
    }

    /// <summary>
    /// The settings button opens the dialog even when Dexis is already connected, which allows
    /// credentials to be replaced.
    /// </summary>
    private async void SettingsDexisConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await TryPrepareDexisCredentialsOverlayAsync())
        {
            return;
        }

        OpenPlatformCredentials(LabPlatform.Dexis);
    }

    /// <summary>
    /// Re-fetches the connector configuration from the license server just before the credential
    /// overlay is shown. Returns false when no Dexis configuration exists server-side, in which
    /// case the dialog is blocked.
    /// </summary>
    private async Task<bool> TryPrepareDexisCredentialsOverlayAsync()
    {
        // Without a license payload there is nothing to refresh with, so the dialog is allowed to
        // open.
        if (_licenseStatus?.Payload is null)
        {
            return true;
        }

        await TryRefreshConnectorBootstrapAsync(_licenseStatus.Payload, force: true);
        // Blocking happens only when a license server endpoint is configured and still returns no
        // Dexis definition after the forced refresh.
        if (GetProvisionedConnectorDefinition(LabPlatform.Dexis) is not null || string.IsNullOrWhiteSpace(_licenseServerEndpoint))
        {
            return true;
        }

        MessageBox.Show(
            this,
            T(
                $"Configuration Dexis introuvable côté VPS. Vérifie dans l'admin que le connecteur a bien Platform code = DEXIS et Display name = Dexis, puis relance la connexion.",
                $"Dexis configuration was not found on the VPS. Check in admin that the connector uses Platform code = DEXIS and Display name = Dexis, then reconnect."),
            T("Dexis non configuré", "Dexis not configured"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private DexisApiOptions CreateDexisApiOptions()
    {
        // A non-blank override from the platform endpoint settings wins after trimming. Otherwise
        // the fixed public API address is used.
        var endpointOverride = GetPlatformEndpointOverride(LabPlatform.Dexis);
        var baseUrl = !string.IsNullOrWhiteSpace(endpointOverride?.ApiBaseUrl)
            ? endpointOverride!.ApiBaseUrl!.Trim()
            : "https://openapi.cloud.dexis.com";

        return new DexisApiOptions(baseUrl);
    }

    private async Task<DexisAuthorizationContext> BuildDexisAuthorizationContextAsync(CancellationToken cancellationToken)
    {
        // The access token is fetched before the API key is checked, so the token step runs even
        // when the key turns out to be missing.
        var accessToken = await GetUsablePlatformAccessTokenAsync(LabPlatform.Dexis, cancellationToken);
        var apiKey = GetPlatformApiKey(LabPlatform.Dexis);

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // This message contains both "Dexis" and "API key" in each language, which is exactly
            // what IsMissingDexisAuthorization looks for.
            throw new InvalidOperationException(T(
                "API key Dexis manquante. Ouvre \"Connexion à Dexis\" puis enregistre les identifiants.",
                "Missing Dexis API key. Open \"Dexis connection\" and save credentials."));
        }

        return new DexisAuthorizationContext(accessToken, apiKey);
    }

    /// <summary>
    /// Only 401 and 403 count as a rejected session. Other HTTP statuses go through the transient
    /// or general error paths.
    /// </summary>
    private static bool IsAuthorizationError(DexisApiException exception) =>
        exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    /// <summary>
    /// Matches by message text, so it recognises the exception thrown by
    /// BuildDexisAuthorizationContextAsync and any other message naming Dexis together with a token
    /// or API key.
    /// </summary>
    private static bool IsMissingDexisAuthorization(InvalidOperationException exception) =>
        exception.Message.Contains("Dexis", StringComparison.OrdinalIgnoreCase)
        && (exception.Message.Contains("token", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("API key", StringComparison.OrdinalIgnoreCase));

    // A gateway 5xx (502, 503, 504), a 408 or a 429 means the service is momentarily
    // unreachable. Distinguished from a rejected token (401/403, see IsAuthorizationError);
    // the next cycle retries by itself.
    private static bool IsDexisTransientServiceError(Exception exception)
    {
        // Walks the InnerException chain, so a transient cause wrapped inside another exception is
        // still recognised.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException httpException)
            {
                if (httpException.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
                    or HttpStatusCode.GatewayTimeout or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
                {
                    return true;
                }

                // Transport-level failures (DNS, connection refused/reset) leave
                // StatusCode null and only carry the cause in the message.
                if (httpException.StatusCode is null && IsDexisTransientServiceMessage(httpException.Message))
                {
                    return true;
                }
            }

            // These socket error codes mean the network or host could not be reached, or a
            // connection dropped mid-request.
            if (current is SocketException { SocketErrorCode: SocketError.NetworkUnreachable or SocketError.ConnectionAborted or SocketError.ConnectionReset or SocketError.TimedOut or SocketError.HostUnreachable })
            {
                return true;
            }

            // The text check runs on every exception in the chain. An HttpRequestException with an
            // unlisted status such as 500 still counts when its message mentions a timeout.
            if (IsDexisTransientServiceMessage(current.Message))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Substring tests, ignoring case, in English and French, for transport errors that carry their
    /// cause only in the message text.
    /// </summary>
    private static bool IsDexisTransientServiceMessage(string message) =>
        message.Contains("Gateway Time-out", StringComparison.OrdinalIgnoreCase)
        || message.Contains("Gateway Timeout", StringComparison.OrdinalIgnoreCase)
        || message.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase)
        || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
        || message.Contains("connection timed out", StringComparison.OrdinalIgnoreCase)
        || message.Contains("Une tentative de connexion a échoué", StringComparison.OrdinalIgnoreCase)
        || message.Contains("n'a pas répondu", StringComparison.OrdinalIgnoreCase)
        || message.Contains("connexion établie a échoué", StringComparison.OrdinalIgnoreCase);

    private void HandleExpiredDexisSession()
    {
        // The previous state is read before MarkPlatformReconnectRequired changes it; without
        // this, the transition test below could never see a change.
        var wasReconnectRequired = IsPlatformReconnectRequired(LabPlatform.Dexis);
        ClearPlatformTokens(LabPlatform.Dexis);
        // The cleared tokens are saved right away, so a restart does not reload the expired
        // session.
        _secretsStore.Save(_secrets);
        MarkPlatformReconnectRequired(LabPlatform.Dexis);
        // Fire the tray toast only on the transition into "reconnect required", not on every
        // call while the platform stays stuck in that state.
        if (!wasReconnectRequired)
        {
            ShowPlatformReconnectTrayNotification(T("Dexis deconnecte", "Dexis disconnected"), T("La session Dexis a expire. Reconnexion necessaire.", "The Dexis session expired. Reconnect required."));
        }
    }

    private string BuildDexisExpiredSessionMessage()
    {
        return T(
            "Session Dexis expirée ou refusée. Clique sur la carte Dexis indiquée \"Reconnexion nécessaire\", puis sur \"Enregistrer et connecter\" pour relancer l'autorisation. Les identifiants restent enregistrés.",
            "Dexis session expired or was rejected. Click the Dexis card marked \"Reconnect required\", then \"Save and connect\" to authorize again. Credentials remain saved.");
    }

    private static DentalCase CreateFallbackDexisCase(PlatformCaseSummary summary)
    {
        // Same fallback rule as the Alliedstar case, but with a "DEX-" prefix on the case ID.
        var title = string.IsNullOrWhiteSpace(summary.TrackingCode) ? summary.ExternalOrderId : summary.TrackingCode;
        return new DentalCase(LabPlatform.Dexis, $"DEX-{summary.ExternalOrderId}", title, summary.ExternalOrderId, summary.ExternalCaseId, summary.DentistName, summary.PatientName, summary.ReceivedOn, []);
    }

    // DS Core.
    private void DsCorePlatformCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Same guard as the Dexis card, except that DS Core opens the dialog without a server
        // refresh.
        if (IsPlatformConfigured(LabPlatform.DsCore) && !IsPlatformReconnectRequired(LabPlatform.DsCore))
        {
            return;
        }

        OpenPlatformCredentials(LabPlatform.DsCore);
    }

    /// <summary>
    /// The settings entry always opens the dialog, whatever the connection state.
    /// </summary>
    private void SettingsDsCoreConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPlatformCredentials(LabPlatform.DsCore);
    }
}
