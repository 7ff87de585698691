/*
 * Runs the DS Core order pass and the DS Core download test, and handles the Medit connector
 * buttons and their test calls. Every DS Core call gets a usable token, tries each header form
 * from CreateAuthorizationHeaderCandidates, and on 401 or 403 refreshes the token once and tries
 * the forms again before rethrowing the last authorization error. ProcessDsCoreRequestedCasesAsync
 * lists the requested orders once, then for each one fetches its detail, downloads it, writes its
 * folder, accepts it if needed, runs the automation step and marks it processed. The status-line
 * helpers share _caseProgressText, so StartCaseProgress must run for an order before the warning
 * and failure helpers. Each Medit test handler disables the test buttons, runs one timed call,
 * shows the result in green or the error in red, and re-enables the buttons in finally.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TalneRo.App.Printing;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Folders;
using TalneRo.Core.Jobs;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Connectors.DsCore;
using TalneRo.Infrastructure.Logging;
using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

public partial class MainWindow
{
    /// <summary>
    /// Fetches the first order's detail, downloads it with the DS Core formats from settings, and
    /// writes it under the test root rather than the real destination. First throws if settings
    /// hold no DsCore entry.
    /// </summary>
    private async Task<DsCoreDownloadTestResult> TestDsCoreFirstRequestedDownloadAsync(CancellationToken cancellationToken)
    {
        var order = await TestDsCoreFirstOrderDetailAsync(cancellationToken);
        var settings = ReadDownloadSettings();
        var dsCoreDownloadSettings = settings.Platforms.First(platform => platform.Platform == LabPlatform.DsCore);
        // An entry with no enabled format stops the test here, after the order detail is fetched
        // but before any download is attempted.
        if (dsCoreDownloadSettings.EnabledFormats().Count == 0)
        {
            throw new InvalidOperationException(T("Aucun format DS Core sélectionné dans les paramètres.", "No DS Core format selected in settings."));
        }

        // The download goes through the token retry path below, so an expired token gets one
        // refresh before the test fails.
        var downloadedCase = await DownloadDsCoreCaseWithTokenAsync(order, dsCoreDownloadSettings, cancellationToken);
        // The adjusted case, not the raw download, is the one that is organized, logged and saved
        // as the last test download.
        downloadedCase = ApplyModelingPlatformSelection(downloadedCase);
        // The organizer is built on each call from ReadFolderNamingOptions, so it uses whatever
        // naming options are set at this moment.
        var organizer = new CaseFolderOrganizer(new FolderNameBuilder(ReadFolderNamingOptions()), null);
        var folderResult = await organizer.OrganizeAsync(
            GetDsCoreTestDestinationRoot(),
            downloadedCase,
            cancellationToken);
        // Log lines go to a "Log" folder under the application data path, the same place the
        // regular pass writes through its own log writer.
        var logWriter = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));
        await logWriter.InfoAsync($"dscore-test-download trackingCode={downloadedCase.TrackingCode} folder=created", cancellationToken);
        // Recording the case here lets FindLatestDsCoreTestPdfPath return this case's PDF later.
        // File.WriteAllText replaces any earlier record in that file.
        SaveLastDsCoreTestDownload(downloadedCase, folderResult);

        return new DsCoreDownloadTestResult(downloadedCase, folderResult, dsCoreDownloadSettings);
    }

    /// <summary>
    /// Downloads one DS Core order in at most two rounds: first with the current token, then with a
    /// refreshed one if the refresh succeeds. Each round tries every header candidate in order and
    /// returns on the first success. Only authorization failures are caught: a direct 401 or 403
    /// DsCoreApiException, or an exception that IsWrappedDsCoreAuthorizationFailure accepts. Any
    /// other error propagates at once without a refresh. Example: if the current token gives two
    /// candidates and both get 401, the refresh succeeds, and the first refreshed candidate works,
    /// the case comes back on the third attempt.
    /// </summary>
    private async Task<DentalCase> DownloadDsCoreCaseWithTokenAsync(
        DsCoreOrderSummary order,
        PlatformDownloadSettings downloadSettings,
        CancellationToken cancellationToken)
    {
        var accessToken = await GetUsablePlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken);
        // Typed as Exception rather than DsCoreApiException because wrapped authorization failures
        // are stored here too.
        Exception? lastAuthorizationException = null;

        foreach (var authorization in CreateAuthorizationHeaderCandidates(accessToken))
        {
            try
            {
                return await DownloadDsCoreCaseWithAuthorizationAsync(order, downloadSettings, authorization, cancellationToken);
            }
            catch (DsCoreApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                lastAuthorizationException = exception;
            }
            catch (Exception exception) when (IsWrappedDsCoreAuthorizationFailure(exception))
            {
                lastAuthorizationException = exception;
            }
        }

        // The refresh is reached only after every candidate of the first round has failed
        // authorization. If the refresh returns false, the second round is skipped.
        if (await TryRefreshPlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken))
        {
            var refreshedToken = GetPlatformAccessToken(LabPlatform.DsCore);
            // A blank refreshed token also skips the second round, leaving the first round's error
            // to be thrown.
            if (!string.IsNullOrWhiteSpace(refreshedToken))
            {
                foreach (var authorization in CreateAuthorizationHeaderCandidates(refreshedToken))
                {
                    try
                    {
                        return await DownloadDsCoreCaseWithAuthorizationAsync(order, downloadSettings, authorization, cancellationToken);
                    }
                    catch (DsCoreApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    {
                        lastAuthorizationException = exception;
                    }
                    catch (Exception exception) when (IsWrappedDsCoreAuthorizationFailure(exception))
                    {
                        lastAuthorizationException = exception;
                    }
                }
            }
        }

        // The stored error comes from the refreshed round if that round ran. Rethrowing it keeps
        // its status code visible to callers.
        if (lastAuthorizationException is not null)
        {
            throw lastAuthorizationException;
        }

        // Reached only when neither round tried any candidate, because every attempt either
        // returns or stores an authorization error.
        throw new InvalidOperationException(T("Téléchargement DS Core impossible avec le token actuel.", "DS Core download failed with the current token."));
    }

    /// <summary>
    /// Each attempt builds its own HttpClient and connector, and the client is disposed when the
    /// method returns. The token callback ignores its argument and always hands back this exact
    /// header string, so the connector sends only this candidate.
    /// </summary>
    private static async Task<DentalCase> DownloadDsCoreCaseWithAuthorizationAsync(
        DsCoreOrderSummary order,
        PlatformDownloadSettings downloadSettings,
        string authorization,
        CancellationToken cancellationToken)
    {
        using var httpClient = new HttpClient();
        var connector = new DsCoreConnector(
            new DsCoreApiClient(httpClient, CreateDsCoreApiOptions()),
            _ => ValueTask.FromResult(authorization));

        // The DS Core order is converted to the shared summary shape and paired with the DS Core
        // settings, which carry the formats to fetch.
        return await connector.DownloadCaseAsync(
            new PlatformCaseDownloadRequest(ToPlatformCaseSummary(order), downloadSettings),
            cancellationToken);
    }

    /// <summary>
    /// Uses the same two-round token pattern as the download, but catches only direct 401 or 403
    /// DsCoreApiException. Wrapped authorization failures and every other error propagate at once.
    /// </summary>
    private async Task AcceptDsCoreOrderWithTokenAsync(string orderId, CancellationToken cancellationToken)
    {
        var accessToken = await GetUsablePlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken);
        DsCoreApiException? lastAuthorizationException = null;

        foreach (var authorization in CreateAuthorizationHeaderCandidates(accessToken))
        {
            try
            {
                // Returning on the first accepted change means no later candidate sends the state
                // change a second time.
                await ChangeDsCoreOrderStateWithAuthorizationAsync(authorization, orderId, "ACCEPTED", cancellationToken);
                return;
            }
            catch (DsCoreApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                lastAuthorizationException = exception;
            }
        }

        // The refresh runs only when every first-round candidate was refused.
        if (await TryRefreshPlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken))
        {
            var refreshedToken = GetPlatformAccessToken(LabPlatform.DsCore);
            if (!string.IsNullOrWhiteSpace(refreshedToken))
            {
                foreach (var authorization in CreateAuthorizationHeaderCandidates(refreshedToken))
                {
                    try
                    {
                        await ChangeDsCoreOrderStateWithAuthorizationAsync(authorization, orderId, "ACCEPTED", cancellationToken);
                        return;
                    }
                    catch (DsCoreApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    {
                        lastAuthorizationException = exception;
                    }
                }
            }
        }

        // The error thrown is the last refusal, taken from the refreshed round when that round
        // ran.
        if (lastAuthorizationException is not null)
        {
            throw lastAuthorizationException;
        }

        // Reached only when no candidate was tried in either round.
        throw new InvalidOperationException(T("Acceptation DS Core impossible avec le token actuel.", "DS Core accept failed with the current token."));
    }

    /// <summary>
    /// Sends the state change with the header exactly as given. The client and its HttpClient live
    /// only for this one call.
    /// </summary>
    private static async Task ChangeDsCoreOrderStateWithAuthorizationAsync(
        string authorization,
        string orderId,
        string state,
        CancellationToken cancellationToken)
    {
        using var httpClient = new HttpClient();
        var apiClient = new DsCoreApiClient(httpClient, CreateDsCoreApiOptions());
        await apiClient.ChangeOrderStateAsync(authorization, orderId, state, cancellationToken);
    }

    /// <summary>
    /// Builds a case from the order summary alone, with no files. The local case code is "DS-"
    /// followed by the order id, so order id "123" gives "DS-123".
    /// </summary>
    private static DentalCase CreateFallbackDsCoreCase(DsCoreOrderSummary order)
    {
        return new DentalCase(
            LabPlatform.DsCore,
            "DS-" + order.Id,
            order.ReadableId,
            order.Id,
            null,
            order.DentistName,
            order.PatientName,
            order.CreatedAt,
            Array.Empty<CaseFile>());
    }

    /// <summary>
    /// Keeps test downloads apart from real cases. For example, "D:\Cases" becomes
    /// "D:\Cases\_TalneRo Tests\DS Core". A blank box falls back to the default destination.
    /// </summary>
    private string GetDsCoreTestDestinationRoot()
    {
        // The box text is trimmed, so spaces typed around a path do not end up in the test root.
        var configuredDestination = DestinationPathTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(configuredDestination))
        {
            configuredDestination = GetDefaultDestinationPath();
        }

        return Path.Combine(configuredDestination, "_TalneRo Tests", "DS Core");
    }

    /// <summary>
    /// Returns the recorded PDF path only if the record loads, its path is not blank, and the file
    /// is still there. Otherwise it returns null, for example after the test folder has been
    /// deleted.
    /// </summary>
    private string? FindLatestDsCoreTestPdfPath()
    {
        var lastDownload = LoadLastDsCoreTestDownload();
        if (!string.IsNullOrWhiteSpace(lastDownload?.PdfPath) && File.Exists(lastDownload.PdfPath))
        {
            return lastDownload.PdfPath;
        }

        return null;
    }

    private void SaveLastDsCoreTestDownload(DentalCase dentalCase, CaseFolderResult folderResult)
    {
        // The order id falls back to the local case code when the case has no external order id.
        // The timestamp is local time with its offset.
        var lastDownload = new LastDsCoreTestDownload(
            dentalCase.ExternalOrderId ?? dentalCase.LocalCaseCode,
            dentalCase.TrackingCode,
            folderResult.CaseFolderPath,
            folderResult.PdfPath,
            DateTimeOffset.Now);

        var json = JsonSerializer.Serialize(lastDownload, LastDsCoreTestDownloadJsonOptions);
        var filePath = GetLastDsCoreTestDownloadFilePath();
        var directory = Path.GetDirectoryName(filePath);
        // GetDirectoryName gives null or empty for a bare file name, and directory creation is
        // skipped in that case.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Returns null when the file is missing. The catch also turns an unreadable file or invalid
    /// JSON into null, so a damaged record only means that no last download is known.
    /// </summary>
    private LastDsCoreTestDownload? LoadLastDsCoreTestDownload()
    {
        try
        {
            var filePath = GetLastDsCoreTestDownloadFilePath();
            if (!File.Exists(filePath))
            {
                return null;
            }

            var json = File.ReadAllText(filePath);
            // A file that holds the JSON literal null also gives null here.
            return JsonSerializer.Deserialize<LastDsCoreTestDownload>(json, LastDsCoreTestDownloadJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the token as given. On 401 or 403 it retries once with "Bearer " prepared, but only
    /// when the token does not already start with that prefix (case ignored). A failure on the
    /// retry propagates, and no token refresh happens here. Example: "abc" gets 401 and is retried
    /// as "Bearer abc", while "Bearer abc" getting 401 is thrown straight away.
    /// </summary>
    private static async Task<DsCoreOrderSummary> GetDsCoreOrderWithTokenAsync(
        string accessToken,
        string orderId,
        CancellationToken cancellationToken)
    {
        using var httpClient = new HttpClient();
        var apiClient = new DsCoreApiClient(httpClient, CreateDsCoreApiOptions());
        try
        {
            return await apiClient.GetOrderAsync(accessToken, orderId, cancellationToken);
        }
        catch (DsCoreApiException exception) when (
            exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden &&
            !accessToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return await apiClient.GetOrderAsync($"Bearer {accessToken}", orderId, cancellationToken);
        }
    }

    /// <summary>
    /// The requested orders of the current DS Core pass, as listed at its start.
    /// </summary>
    private IReadOnlyList<DsCoreOrderSummary> _dsCoreRequestedStatusOrders = [];

    /// <summary>
    /// The order being processed as the status line shows it, e.g. "DS Core 2/5".
    /// </summary>
    private string _caseProgressText = string.Empty;

    /// <summary>
    /// The step run on each DS Core case once written. The window offers none to set up, so it
    /// stays null.
    /// </summary>
    private readonly Func<DentalCase, CaseFolderResult, CancellationToken, Task<string>>? _automationSettings = null;

    /// <summary>
    /// Lists the requested orders, then processes each in turn. Detail or download errors skip the
    /// order without counting as a failure. Errors after that point count as failures and make the
    /// whole run end as Failed. Returns (created, failed, listed).
    /// </summary>
    private async Task<(int SuccessCount, int ErrorCount, int VisibleOrderCount)> ProcessDsCoreRequestedCasesAsync(
        string destinationRoot,
        PlatformDownloadSettings dsCoreDownloadSettings,
        CaseFolderOrganizer folderOrganizer,
        WindowsPdfPrinter pdfPrinter,
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken)
    {
        // Because this is false, the print block below is skipped. printResult stays null, the
        // print counters stay 0, and every status reads "not printed".
        const bool printingEnabled = false;

        var printedCount = 0;
        var printFailedCount = 0;
        var detailLookupFailedCount = 0;
        var tokenRefreshFailedCount = 0;
        string? lastTokenRefreshFailure = null;
        var createdCount = 0;
        var existingCount = 0;
        var failedCount = 0;
        var authorizationFailedCount = 0;
        var completedCount = 0;
        var index = 0;
        // The order list is taken once at the start of the pass and kept in the field. Orders that
        // arrive later wait for the next pass.
        _dsCoreRequestedStatusOrders = (await ListDsCoreRequestedOrdersAsync(cancellationToken, GetPlatformServiceStartedAtUtc(LabPlatform.DsCore))).Orders;

        // Orders are handled one after another, and each one's errors are caught inside the loop
        // so the rest still run.
        foreach (var order in _dsCoreRequestedStatusOrders)
        {
            index++;
            // Checked before each order, outside the try, so a cancel ends the whole pass with
            // OperationCanceledException and CompleteOperation does not run.
            cancellationToken.ThrowIfCancellationRequested();
            // index is 1-based, so the status shows "DS Core 1/5" for the first of five orders.
            StartCaseProgress(LabPlatform.DsCore.Code(), index, _dsCoreRequestedStatusOrders.Count, LabPlatform.DsCore.DisplayName());

            try
            {
                DentalCase dentalCase;
                try
                {
                    // The detail is fetched fresh with the "Bearer " fallback. The download then
                    // uses that detail, not the list summary, and goes through the refresh
                    // retries.
                    var orderDetail = await GetDsCoreOrderWithTokenAsync(await GetUsablePlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken), order.Id, cancellationToken);
                    dentalCase = await DownloadDsCoreCaseWithTokenAsync(orderDetail, dsCoreDownloadSettings, cancellationToken);
                }
                catch (DsCoreApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // A refusal here skips the order. It counts in detailLookupFailedCount, not
                    // failedCount, so it does not make the run end as Failed.
                    await logWriter.WarningAsync($"dscore-process detail-lookup-unauthorized orderId={order.Id} status={exception.StatusCode}", cancellationToken);
                    await SetCaseProgressWarningAsync(T("jeton DS Core refusé après rafraîchissement, commande ignorée", "DS Core token refused after refresh, order skipped"), 100);
                    detailLookupFailedCount++;
                    continue;
                }
                catch (Exception exception)
                {
                    // Any other detail or download error also skips the order. That includes a
                    // cancellation during these calls, in which case the check at the top of the
                    // loop then ends the pass.
                    await logWriter.WarningAsync($"dscore-process detail-lookup-failed orderId={order.Id} reason={exception.Message}", cancellationToken);
                    await SetCaseProgressWarningAsync(T("détail indisponible, commande ignorée", "order detail unavailable, order skipped"), 100);
                    detailLookupFailedCount++;
                    continue;
                }

                dentalCase = ApplyModelingPlatformSelection(dentalCase);

                // From this step on, errors fall to the outer catches and count as failures.
                var folderResult = await folderOrganizer.OrganizeAsync(destinationRoot, dentalCase, cancellationToken);
                PrintPdfResult? printResult = null;
                if (printingEnabled)
                {
                    try
                    {
                        printResult = await pdfPrinter.PrintIfConfiguredAsync(GetCaseSheetPrintCopies(dentalCase), folderResult.PdfPath, cancellationToken);
                    }
                    catch (Exception printException)
                    {
                        printFailedCount++;
                        await logWriter.WarningAsync($"dscore-process print-failed trackingCode={dentalCase.TrackingCode} reason={printException.Message}", cancellationToken);
                    }

                    if (printResult?.Printed == true)
                    {
                        printedCount++;
                    }
                }

                // Only orders listed in state TO_ACCEPT are accepted, with case ignored, and only
                // after the folder has been written. An order whose files could not be organized
                // is therefore never accepted. The state comes from the list, not from the detail.
                if (string.Equals(order.State, "TO_ACCEPT", StringComparison.OrdinalIgnoreCase))
                {
                    // An acceptance that is refused even after refresh reaches the outer 401/403
                    // catch and counts as a failure.
                    await AcceptDsCoreOrderWithTokenAsync(order.Id, cancellationToken);
                    await SetCaseProgressWarningAsync(T("commande DS Core acceptée", "DS Core order accepted"), 100);
                }

                // With _automationSettings null, this returns the "no automation" text without
                // running anything.
                var automationResult = await RunAutomationIfConfiguredAsync(_automationSettings, dentalCase, folderResult, logWriter, cancellationToken);
                // completedCount counts the orders that got past organizing, acceptance and
                // automation, so it always equals created plus existing.
                completedCount++;
                // Created false means the folder was already there, so, like a case already
                // downloaded, the order is marked processed without its case.
                if (folderResult.Created)
                {
                    createdCount++;
                    // The processed key joins the platform value and the order id with "|". Only a
                    // newly created folder passes the case along with it.
                    MarkCaseProcessed($"{LabPlatform.DsCore}|{order.Id}", dentalCase);
                }
                else
                {
                    existingCount++;
                    MarkCaseProcessed($"{LabPlatform.DsCore}|{order.Id}");
                }

                // There are three outcomes: printed, not printed (no result, as when printing is
                // off), or a result that did not print, which is shown as printer not found.
                var printStatus = printResult?.Printed == true
                    ? T("imprimé", "printed")
                    : printResult is null
                        ? T("non imprimé", "not printed")
                        : T("imprimante introuvable", "printer not found");
                // For example, "created - not printed - no automation". The automation text is cut
                // by TruncateStatus.
                var statusMessage = $"{(folderResult.Created ? T("créé", "created") : T("existe", "exists"))} - {printStatus} - {TruncateStatus(automationResult)}";
                await SetCaseProgressWarningAsync(statusMessage, 100);
                // Newlines in the automation report are replaced with spaces so the log entry
                // stays on one line.
                await logWriter.InfoAsync($"dscore-process trackingCode={dentalCase.TrackingCode} folder={(folderResult.Created ? "created" : "existing")} printed={printResult?.Printed} automation={automationResult.Replace(Environment.NewLine, " ", StringComparison.Ordinal)}", cancellationToken);
            }
            catch (DsCoreApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Reached by refusals from acceptance or later steps. Detail and download refusals
                // never get here, because the inner catches take them. Forbidden is reported as
                // access refused, and Unauthorized as a missing token.
                failedCount++;
                var reason = exception.StatusCode is HttpStatusCode.Forbidden
                    ? T("DS Core refuse l'accès à la commande après rafraîchissement du jeton", "DS Core refused access to the order after token refresh")
                    : T("jeton DS Core manquant", "DS Core token is missing");
                await logWriter.ErrorAsync($"dscore-process orderId={order.Id} failed authorization reason={reason}", cancellationToken);
                // Only the first authorization failure of the pass writes the full snapshot. Later
                // ones write only their single error line.
                if (++authorizationFailedCount == 1)
                {
                    await logWriter.ErrorAsync(CreateAutomationFailureSnapshot(
                        LabPlatform.DsCore.Code(),
                        null,
                        null,
                        null,
                        $"step=dscore-process orderId={order.Id} reason={reason} status={exception.StatusCode}"));
                }

                // The reason goes to the Errors tab and to the red status line for this order.
                await CompleteCaseProgressAsync(reason);
            }
            catch (Exception exception)
            {
                // Every other failure counts toward a Failed run and writes both an error line and
                // a snapshot.
                failedCount++;
                await logWriter.ErrorAsync($"dscore-process orderId={order.Id} failed reason={exception.Message}", cancellationToken);
                await logWriter.ErrorAsync(CreateAutomationFailureSnapshot(
                    LabPlatform.DsCore.Code(),
                    null,
                    null,
                    null,
                    $"step=dscore-process orderId={order.Id} reason={exception.Message}"));
                // The reason is always shown as a download failure, whatever the exception was.
                // The exception's own message is kept in the log lines above.
                await CompleteCaseProgressAsync(T("échec téléchargement", "download failed"));
            }
        }

        // Processed counts created plus existing orders, and skipped ones are left out. For
        // example, 5 requested, 3 created, 1 existing and 1 skipped report 4 processed with status
        // Succeeded.
        var treatedCount = createdCount + existingCount;
        // The run ends as Failed when any order reached an outer catch. Skipped orders alone leave
        // it Succeeded.
        CompleteOperation(T(
            $"DS Core traitées : {treatedCount}, créées : {createdCount}, existantes : {existingCount}, PDF imprimés : {printedCount}, impression impossible : {printFailedCount}, demandées : {_dsCoreRequestedStatusOrders.Count}, terminées : {completedCount}, échecs : {failedCount}, détail ignoré : {detailLookupFailedCount}, rafraîchissement jeton ignoré : {tokenRefreshFailedCount}{FormatTokenRefreshFailure(lastTokenRefreshFailure)}",
            $"DS Core processed: {treatedCount}, created: {createdCount}, existing: {existingCount}, PDF printed: {printedCount}, printing failed: {printFailedCount}, requested: {_dsCoreRequestedStatusOrders.Count}, completed: {completedCount}, errors: {failedCount}, detail skipped: {detailLookupFailedCount}, token refresh skipped: {tokenRefreshFailedCount}{FormatTokenRefreshFailure(lastTokenRefreshFailure)}"),
            failedCount == 0 ? JobStatus.Succeeded : JobStatus.Failed);

        // The first value counts created folders only, so 3 created and 1 existing give 3, not 4.
        return (createdCount, failedCount, _dsCoreRequestedStatusOrders.Count);
    }

    /// <summary>
    /// Puts the order being processed on the status line, e.g. "DS Core 2/5". The technical name
    /// is not shown.
    /// </summary>
    private void StartCaseProgress(string technicalPlatformName, int index, int total, string platformName)
    {
        // The other two progress helpers prefix their messages with this text. If
        // StartCaseProgress is not called for an order, they show the previous order's text.
        _caseProgressText = $"{platformName} {index}/{total}";
        SetStatus(T("Surveillance active", "Monitoring active"), _caseProgressText);
    }

    /// <summary>
    /// Adds a step of the current order to its status line, e.g. "DS Core 2/5 - commande DS Core
    /// acceptée". The percentage is not shown.
    /// </summary>
    private Task SetCaseProgressWarningAsync(string message, int percent)
    {
        // Returns an already completed task, so callers can await it even though no asynchronous
        // work happens.
        SetStatus(T("Surveillance active", "Monitoring active"), $"{_caseProgressText} - {message}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends the current order on a failure: the reason goes to the Errors tab and, in red, to the
    /// status line.
    /// </summary>
    private Task CompleteCaseProgressAsync(string reason)
    {
        // The time uses 24-hour HH:mm, giving lines such as "14:05 - DS Core 2/5 - download
        // failed".
        AddErrorMessage($"{DateTime.Now:HH:mm} - {_caseProgressText} - {reason}");
        SetAttentionStatus(T("Surveillance active - vérification requise", "Monitoring active - review required"), $"{_caseProgressText} - {reason}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows a run's summary on the status line, in red when the run failed.
    /// </summary>
    private void CompleteOperation(string summary, JobStatus status)
    {
        // A failed run's summary replaces the status line in red, and the method returns before
        // the plain status is set.
        if (status == JobStatus.Failed)
        {
            SetAttentionStatus(T("Surveillance active - vérification requise", "Monitoring active - review required"), summary);
            return;
        }

        SetStatus(T("Surveillance active", "Monitoring active"), summary);
    }

    /// <summary>
    /// Empty without a failure, otherwise " (failure)" to close the run's summary.
    /// </summary>
    private static string FormatTokenRefreshFailure(string? failure) =>
        string.IsNullOrWhiteSpace(failure) ? string.Empty : $" ({failure})";

    /// <summary>
    /// Keeps a status on one line and cuts it to 80 characters plus "...".
    /// </summary>
    private static string TruncateStatus(string status)
    {
        var singleLine = ToSingleLineLogValue(status);
        // For example, a 100-character status becomes its first 80 characters plus "...", which is
        // 83 in all. A status of 80 characters or fewer is returned unchanged.
        return singleLine.Length <= 80 ? singleLine : singleLine[..80] + "...";
    }

    /// <summary>
    /// Runs the configured step on a written case and returns its report. None can be set up in
    /// the window, so nothing runs and the report says so.
    /// </summary>
    private Task<string> RunAutomationIfConfiguredAsync(
        Func<DentalCase, CaseFolderResult, CancellationToken, Task<string>>? automation,
        DentalCase dentalCase,
        CaseFolderResult folderResult,
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken) =>
        automation is null
            ? Task.FromResult(T("aucune automatisation", "no automation"))
            : automation(dentalCase, folderResult, cancellationToken);

    /// <summary>
    /// One log line for a failed step: the platform, the case's tracking code, order id and folder
    /// ("-" when unknown), then the details.
    /// </summary>
    private static string CreateAutomationFailureSnapshot(
        string platformName,
        string? trackingCode,
        string? orderId,
        string? caseFolderPath,
        string details) =>
        $"automation-failure platform={platformName} trackingCode={ToSingleLineLogValue(trackingCode ?? string.Empty)} orderId={ToSingleLineLogValue(orderId ?? string.Empty)} folder={ToSingleLineLogValue(caseFolderPath ?? string.Empty)} {details}";

    /// <summary>
    /// A click on the Medit card opens the credentials only when Medit is not configured or needs a
    /// reconnection. With a working connection, the click does nothing.
    /// </summary>
    private void MeditPlatformCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (IsPlatformConfigured(LabPlatform.Medit) && !IsPlatformReconnectRequired(LabPlatform.Medit))
        {
            return;
        }

        OpenPlatformCredentials(LabPlatform.Medit);
    }

    /// <summary>
    /// The settings button always opens the credentials, even when Medit is already connected.
    /// </summary>
    private void SettingsMeditConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPlatformCredentials(LabPlatform.Medit);
    }

    /// <summary>
    /// An async void handler, so every exception must be caught here. The catches run in order:
    /// authorization HTTP errors end the session, other HTTP errors show their status, the
    /// 30-second timeout shows as a cancellation, and anything else shows its message.
    /// </summary>
    private async void TestMeditConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        // The test buttons stay disabled until finally, so tests cannot overlap.
        SetConnectorTestButtonsEnabled(false);
        MeditApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        MeditApiTestResultTextBlock.Text = T("Test connexion Medit en cours...", "Testing Medit connection...");

        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var currentUser = await TestMeditConnectionAsync(cancellationTokenSource.Token);
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditConnectionTestPreview(currentUser);
        }
        catch (HttpRequestException exception) when (IsAuthorizationError(exception))
        {
            HandleExpiredMeditSession();
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditExpiredSessionMessage();
        }
        catch (HttpRequestException exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            // A status such as 404 is shown as "404 NotFound". Without a status code, the
            // exception message is shown instead.
            var statusCodeText = exception.StatusCode is null
                ? string.Empty
                : $"{(int)exception.StatusCode.Value} {exception.StatusCode}";
            var message = T("Test connexion Medit echoue : ", "Medit connection test failed: ") + (string.IsNullOrWhiteSpace(statusCodeText) ? exception.Message : statusCodeText);
            // The request label passed to the diagnostics block names the call that was being
            // tested.
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("GET /me", exception);
        }
        catch (OperationCanceledException)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = T("Test connexion Medit interrompu : delai depasse.", "Medit connection test interrupted: timeout.");
        }
        catch (Exception exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var message = T("Test connexion Medit impossible : ", "Medit connection test failed: ") + exception.Message;
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("GET /me", exception);
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Same pattern as the connection test, with a 45-second limit for the orders search call.
    /// </summary>
    private async void TestMeditOrdersButton_Click(object sender, RoutedEventArgs e)
    {
        SetConnectorTestButtonsEnabled(false);
        MeditApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        MeditApiTestResultTextBlock.Text = T("Test appel 10 commandes Medit en cours...", "Testing 10 Medit orders call...");

        try
        {
            // When the 45 seconds run out, the call is cancelled and the timeout message is shown.
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var result = await TestMeditListCasesAsync(cancellationTokenSource.Token);
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditOrdersTestPreview(result);
        }
        catch (HttpRequestException exception) when (IsAuthorizationError(exception))
        {
            HandleExpiredMeditSession();
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditExpiredSessionMessage();
        }
        catch (HttpRequestException exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var statusCodeText = exception.StatusCode is null
                ? string.Empty
                : $"{(int)exception.StatusCode.Value} {exception.StatusCode}";
            var message = T("Test commandes Medit echoue : ", "Medit orders test failed: ") + (string.IsNullOrWhiteSpace(statusCodeText) ? exception.Message : statusCodeText);
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("GET /orders/search?status=PENDING", exception);
        }
        catch (OperationCanceledException)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = T("Test commandes Medit interrompu : delai depasse.", "Medit orders test interrupted: timeout.");
        }
        catch (Exception exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var message = T("Test commandes Medit impossible : ", "Medit orders test failed: ") + exception.Message;
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("GET /orders/search?status=PENDING", exception);
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Same pattern, with a five-minute limit covering the order search, the case lookup and the
    /// file download.
    /// </summary>
    private async void TestMeditDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        SetConnectorTestButtonsEnabled(false);
        MeditApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        MeditApiTestResultTextBlock.Text = T("Test telechargement Medit en cours...", "Testing Medit download...");

        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var result = await TestMeditFirstPendingDownloadAsync(cancellationTokenSource.Token);
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditDownloadTestPreview(result);
        }
        catch (HttpRequestException exception) when (IsAuthorizationError(exception))
        {
            HandleExpiredMeditSession();
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditExpiredSessionMessage();
        }
        catch (HttpRequestException exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var statusCodeText = exception.StatusCode is null
                ? string.Empty
                : $"{(int)exception.StatusCode.Value} {exception.StatusCode}";
            var message = T("Test telechargement Medit echoue : ", "Medit download test failed: ") + (string.IsNullOrWhiteSpace(statusCodeText) ? exception.Message : statusCodeText);
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("GET /orders/search + GET /cases/{caseUuid} + GET /files/{fileUuid}", exception);
        }
        catch (OperationCanceledException)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = T("Test telechargement Medit interrompu : delai depasse.", "Medit download test interrupted: timeout.");
        }
        catch (Exception exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var message = T("Test telechargement Medit impossible : ", "Medit download test failed: ") + exception.Message;
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("GET /orders/search + GET /cases/{caseUuid} + GET /files/{fileUuid}", exception);
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Same pattern, with a 45-second limit for the acceptance call.
    /// </summary>
    private async void TestMeditAcceptButton_Click(object sender, RoutedEventArgs e)
    {
        SetConnectorTestButtonsEnabled(false);
        MeditApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        MeditApiTestResultTextBlock.Text = T("Test acceptation Medit en cours...", "Testing Medit acceptance...");

        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var result = await TestMeditFirstPendingAcceptAsync(cancellationTokenSource.Token);
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditAcceptTestPreview(result);
        }
        catch (HttpRequestException exception) when (IsAuthorizationError(exception))
        {
            HandleExpiredMeditSession();
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditExpiredSessionMessage();
        }
        catch (HttpRequestException exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var statusCodeText = exception.StatusCode is null
                ? string.Empty
                : $"{(int)exception.StatusCode.Value} {exception.StatusCode}";
            var message = T("Test acceptation Medit echoue : ", "Medit acceptance test failed: ") + (string.IsNullOrWhiteSpace(statusCodeText) ? exception.Message : statusCodeText);
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("PUT /orders/{orderNumber}/accept", exception);
        }
        catch (OperationCanceledException)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = T("Test acceptation Medit interrompu : delai depasse.", "Medit acceptance test interrupted: timeout.");
        }
        catch (Exception exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var message = T("Test acceptation Medit impossible : ", "Medit acceptance test failed: ") + exception.Message;
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("PUT /orders/{orderNumber}/accept", exception);
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Same pattern, with a seven-minute limit for the whole sequence of connection, orders,
    /// download and acceptance.
    /// </summary>
    private async void TestMeditFinalButton_Click(object sender, RoutedEventArgs e)
    {
        SetConnectorTestButtonsEnabled(false);
        MeditApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        MeditApiTestResultTextBlock.Text = T("Test final Medit en cours : connexion, 10 commandes, téléchargement 1 commande, puis acceptation...", "Final Medit test running: connection, 10 orders, 1 order download, then acceptance...");

        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(7));
            var result = await RunMeditFinalTestAsync(cancellationTokenSource.Token);
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditFinalTestPreview(result);
        }
        catch (HttpRequestException exception) when (IsAuthorizationError(exception))
        {
            // An authorization failure at any step of the sequence ends the Medit session, the
            // same way the single tests do.
            HandleExpiredMeditSession();
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = BuildMeditExpiredSessionMessage();
        }
        catch (HttpRequestException exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var statusCodeText = exception.StatusCode is null
                ? string.Empty
                : $"{(int)exception.StatusCode.Value} {exception.StatusCode}";
            var message = T("Test final Medit échoué : ", "Final Medit test failed: ") + (string.IsNullOrWhiteSpace(statusCodeText) ? exception.Message : statusCodeText);
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("Final sequence (connection + orders + download + accept)", exception);
        }
        catch (OperationCanceledException)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            MeditApiTestResultTextBlock.Text = T("Test final Medit interrompu : délai dépassé.", "Final Medit test interrupted: timeout.");
        }
        catch (Exception exception)
        {
            MeditApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            var message = T("Test final Medit impossible : ", "Final Medit test failed: ") + exception.Message;
            MeditApiTestResultTextBlock.Text = message + BuildMeditDiagnosticsBlock("Final sequence (connection + orders + download + accept)", exception);
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }
    /// <summary>
    /// Matches the message text in French or English, case ignored. If the wording of the messages
    /// thrown for a missing token changes, this check stops matching.
    /// </summary>
    private static bool IsMissingMeditAuthorization(InvalidOperationException exception)
    {
        return exception.Message.Contains("token Medit valide", StringComparison.OrdinalIgnoreCase) ||
               exception.Message.Contains("valid Medit token", StringComparison.OrdinalIgnoreCase) ||
               exception.Message.Contains("token plateforme valide", StringComparison.OrdinalIgnoreCase) ||
               exception.Message.Contains("valid platform token", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the exception and its InnerException chain and returns true at the first
    /// HttpRequestException that matches. A match is a 408, a 429, any status from 502 to 504, a
    /// 500 whose message looks transient, or a missing status with a transient message. Example: an
    /// InvalidOperationException wrapping an HttpRequestException with 503 gives true, and a 500
    /// with an unrelated message gives false.
    /// </summary>
    private static bool IsMeditTransientServiceError(Exception exception)
    {
        var current = exception;
        while (current is not null)
        {
            if (current is HttpRequestException httpException)
            {
                if (httpException.StatusCode is
                    HttpStatusCode.RequestTimeout or
                    HttpStatusCode.TooManyRequests or
                    >= HttpStatusCode.BadGateway and <= HttpStatusCode.GatewayTimeout)
                {
                    return true;
                }

                // A 500 alone is not enough. Its message must also match one of the transient
                // texts.
                if (httpException.StatusCode == HttpStatusCode.InternalServerError &&
                    IsMeditTransientServiceMessage(httpException.Message))
                {
                    return true;
                }

                // No status code usually means the request never got a response. It counts as
                // transient only with a matching message.
                if (!httpException.StatusCode.HasValue && IsMeditTransientServiceMessage(httpException.Message))
                {
                    return true;
                }
            }

            // Only the InnerException chain is followed, one level at a time.
            current = current.InnerException;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive substring checks. For example, "The operation has timed out." matches
    /// through "timed out".
    /// </summary>
    private static bool IsMeditTransientServiceMessage(string message)
    {
        return message.Contains("CloudFront", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Gateway Time-out", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Gateway Timeout", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("request could not be satisfied", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("timed out", StringComparison.OrdinalIgnoreCase);
    }
}
