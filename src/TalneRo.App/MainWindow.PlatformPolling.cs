/*
 * Runs one polling pass for each lab platform (Shining 3D, Dexis, Alliedstar) and turns the
 * pending orders of each into downloaded case folders. Each pass checks the not-before rule and
 * its own throttle timestamp first, then lists the orders. For each order it filters by service
 * period and by the shared _processedCaseKeys set, skips orders already on disk, downloads,
 * organizes the folder, optionally prints the case sheet and optionally accepts the order, then
 * records activity and marks the order processed. The Shining 3D pass also keeps deep-scan, error
 * and MQTT force-window state that sets its next interval and lookback. The remaining methods
 * resolve Shining 3D credentials from local, fallback and developer sources, save a regenerated
 * connection token, and build the authorization context the pass needs.
 */
using System.Globalization;
using System.Net.Http;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Connectors.Provisioning;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Connectors.Dexis;
using TalneRo.Infrastructure.Connectors.Shining3D;
using TalneRo.Infrastructure.Logging;
using TalneRo.Infrastructure.Storage;
using TalneRo.App.Printing;

namespace TalneRo.App;

public partial class MainWindow
{
    /// <summary>
    /// Polls Shining 3D once and returns (downloaded, failed, listed). Every skip returns (0,0,0),
    /// the same as an empty list. The poll-state fields set here decide the next call's interval
    /// and lookback.
    /// </summary>
    private async Task<(int SuccessCount, int ErrorCount, int VisibleOrderCount)> ProcessShiningPendingCasesAsync(
        string destinationRoot,
        PlatformDownloadSettings shiningDownloadSettings,
        CaseFolderOrganizer folderOrganizer,
        WindowsPdfPrinter pdfPrinter,
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken)
    {
        // The not-before gate runs before the poll timestamp is set. A deferred call therefore
        // doesn't push back the next real poll.
        if (!_caseSheetPrintRules.IsDownloadAllowed(DateTimeOffset.Now))
        {
            await logWriter.InfoAsync("shining3d-download-deferred-not-before", cancellationToken);
            return (0, 0, 0);
        }

        // The current time is read once, so the throttle check, the stored timestamp and the
        // lookback window all use the same instant.
        var utcNow = DateTimeOffset.UtcNow;
        // An MQTT-triggered force window bypasses the interval throttle until its deadline passes
        // or a clean poll clears it.
        var forcePollFromMqtt = _shining3DForcePollUntilUtc is { } forceUntil &&
                                forceUntil >= utcNow;
        // The regular interval applies only once a deep scan has completed and the last poll was
        // clean. Otherwise the retry interval applies.
        var pollingInterval = _hasCompletedShining3DDeepScan && !_lastShining3DPollHadErrors
            ? Shining3DRegularPollingInterval
            : Shining3DRetryPollingInterval;
        // For example, if the interval in force were ten minutes and the last poll was at 10:00
        // UTC, a call at 10:04 returns (0,0,0) and logs waitUntilUtc 10:10, unless an MQTT force
        // window is still open.
        if (!forcePollFromMqtt &&
            _lastShining3DPollUtc is { } lastPoll &&
            utcNow - lastPoll < pollingInterval)
        {
            await logWriter.InfoAsync(
                $"shining3d-poll-skipped waitUntilUtc={lastPoll.Add(pollingInterval):O} deepScanCompleted={_hasCompletedShining3DDeepScan} lastPollHadErrors={_lastShining3DPollHadErrors}",
                cancellationToken);
            return (0, 0, 0);
        }

        // The timestamp is set before any connection attempt, so polls that are skipped or fail
        // below still count toward the interval throttle.
        _lastShining3DPollUtc = utcNow;

        // Declared outside the try so that the finally at the end of the method can dispose it
        // once the pass is done.
        HttpClient? httpClient = null;
        ILabPlatformConnector connector;
        // The mode decides which connector serves the whole pass, listing, download and accept
        // alike.
        var usesServerProxy = UsesServerProxyMode(LabPlatform.Shining3D);
        if (usesServerProxy)
        {
            // The Payload null check also makes the LicenseId access just below safe on this path.
            if (!TryBuildLicenseServerBaseUri(out var serverBaseUri) ||
                _licenseStatus.Payload is null)
            {
                // Missing configuration is not counted as a poll error, so it doesn't switch the
                // throttle to the retry interval.
                _lastShining3DPollHadErrors = false;
                await logWriter.InfoAsync("shining3d-server-proxy-unavailable-skip", cancellationToken);
                return (0, 0, 0);
            }

            // The access-token and fingerprint providers are passed as method groups, not as
            // values read here.
            connector = new Shining3DServerProxyConnector(
                _connectorProvisioningClient,
                serverBaseUri,
                GetConnectorServerAccessTokenAsync,
                _licenseStatus.Payload.LicenseId,
                GetMachineFingerprint,
                LicenseApplicationCode);
        }
        else
        {
            // Unlike the proxy path, this branch builds the context from stored credentials and
            // does not regenerate a token.
            if (!TryBuildShining3DAuthorizationContext(out var context))
            {
                _lastShining3DPollHadErrors = false;
                await logWriter.InfoAsync("shining3d-auth-required-skip", cancellationToken);
                return (0, 0, 0);
            }

            // Only the direct connector gets its own HttpClient, and the finally below disposes
            // it. On the proxy path it stays null.
            httpClient = new HttpClient();
            // The lambda captures the single context built above, so every request in this pass
            // uses the same authorization.
            connector = new Shining3DConnector(
                httpClient,
                _ => ValueTask.FromResult(context));
        }

        try
        {
            IReadOnlyList<PlatformCaseSummary> cases;
            try
            {
                // An MQTT force poll and a poll after a completed deep scan both use the regular
                // lookback. Only before the first clean poll is the wider deep-scan lookback used.
                var searchFrom = utcNow - (forcePollFromMqtt
                    ? Shining3DRegularLookback
                    : _hasCompletedShining3DDeepScan
                        ? Shining3DRegularLookback
                        : Shining3DDeepScanLookback);
                // The search never starts earlier than the service start date.
                if (GetPlatformServiceStartedAtUtc(LabPlatform.Shining3D) is { } shiningServiceStartedAtUtc &&
                    shiningServiceStartedAtUtc > searchFrom)
                {
                    searchFrom = shiningServiceStartedAtUtc;
                }

                await logWriter.InfoAsync(
                    $"shining3d-list-pending-window mode={(forcePollFromMqtt ? "mqtt" : _hasCompletedShining3DDeepScan ? "regular" : "deep")} updatedAfterUtc={searchFrom:O}",
                    cancellationToken);
                // When silent acceptance of early orders is on, no lower bound is sent, so orders
                // from before the service start are listed too, and the service-period branch
                // below accepts them.
                cases = await connector.ListCasesAsync(
                    new PlatformCaseQuery(
                        ShouldSilentlyAcceptCasesBeforeServiceStart() ? null : searchFrom,
                        ["waitAccept", "waitDelivery", "received"],
                        100),
                    cancellationToken);
            }
            catch (Exception exception)
            {
                // A listing failure switches the throttle to the retry interval. The deep-scan
                // flag and the MQTT force window stay as they were, so the next allowed poll
                // repeats the same window.
                _lastShining3DPollHadErrors = true;
                AddErrorMessage($"{DateTime.Now:HH:mm} - Shining 3D - {exception.Message}");
                await logWriter.ErrorAsync("shining3d-list-pending", exception, cancellationToken);
                // No case was seen, so the listed count is zero and a single error stands for the
                // whole listing.
                return (0, 1, 0);
            }

            // The ids are logged before any filtering, so the log shows every order the platform
            // returned, including the ones skipped below.
            await logWriter.InfoAsync(
                $"shining3d-list-pending count={cases.Count} ids={string.Join(",", cases.Select(order => order.ExternalOrderId))}",
                cancellationToken);

            var successCount = 0;
            var errorCount = 0;
            foreach (var shiningCase in cases)
            {
                // The key includes the platform, so equal order ids from different platforms don't
                // collide in _processedCaseKeys.
                var caseKey = $"{LabPlatform.Shining3D}|{shiningCase.ExternalOrderId}";
                // Orders received outside the service period never reach the download path. They
                // are either skipped, or, when silent acceptance is on, only accepted.
                if (!IsCaseWithinPlatformServicePeriod(LabPlatform.Shining3D, shiningCase.ReceivedOn))
                {
                    if (!ShouldSilentlyAcceptCasesBeforeServiceStart())
                    {
                        await logWriter.InfoAsync(
                            $"shining3d-service-start-skip orderId={shiningCase.ExternalOrderId} receivedOn={shiningCase.ReceivedOn:O}",
                            cancellationToken);
                        continue;
                    }

                    // Only orders still waiting for acceptance are accepted silently. Others are
                    // left alone and not marked, so every later poll that lists them logs the same
                    // skip.
                    if (!IsShining3DAcceptableStatus(shiningCase.Status))
                    {
                        await logWriter.InfoAsync(
                            $"shining3d-service-start-accept-skipped-status orderId={shiningCase.ExternalOrderId} status={shiningCase.Status}",
                            cancellationToken);
                        continue;
                    }

                    try
                    {
                        // Accept is not part of ILabPlatformConnector, so each concrete connector
                        // type is matched on its own.
                        switch (connector)
                        {
                            case Shining3DConnector shiningConnector:
                                await shiningConnector.AcceptOrderAsync(shiningCase, cancellationToken);
                                break;
                            case Shining3DServerProxyConnector proxyConnector:
                                await proxyConnector.AcceptOrderAsync(shiningCase, cancellationToken);
                                break;
                        }

                        // The case is marked processed only after the accept succeeds. A failed
                        // accept leaves the key unmarked, so the next poll tries it again. A
                        // connector of another type matches neither case, yet the case is still
                        // marked.
                        MarkCaseProcessed(caseKey);
                        await logWriter.InfoAsync(
                            $"shining3d-service-start-accepted-silently orderId={shiningCase.ExternalOrderId} receivedOn={shiningCase.ReceivedOn:O}",
                            cancellationToken);
                    }
                    catch (Exception exception)
                    {
                        errorCount++;
                        await logWriter.ErrorAsync(
                            $"shining3d-service-start-accept orderId={shiningCase.ExternalOrderId}",
                            exception,
                            cancellationToken);
                    }

                    continue;
                }

                // This check comes after the service-period branch, so orders outside the period
                // are handled by that branch on every poll that lists them, whether or not they
                // were marked.
                if (_processedCaseKeys.Contains(caseKey))
                {
                    continue;
                }

                // A case already on disk is marked processed without being accepted again.
                if (IsCaseAlreadyDownloaded(destinationRoot, LabPlatform.Shining3D, shiningCase.ExternalOrderId))
                {
                    await logWriter.InfoAsync(
                        $"shining3d-already-downloaded-skip orderId={shiningCase.ExternalOrderId}",
                        cancellationToken);
                    MarkCaseProcessed(caseKey);
                    continue;
                }

                try
                {
                    // Each activity step is stamped with local time when it is added, so the steps
                    // show how long each stage took.
                    var activitySteps = new List<string>
                    {
                        FormatActivityStep(DateTime.Now, T(
                            $"Commande {FormatTrackingCode(shiningCase.TrackingCode)} detectee",
                            $"Order {FormatTrackingCode(shiningCase.TrackingCode)} detected"))
                    };
                    // Transient faults are retried inside the helper. Only a final or
                    // non-transient failure reaches the catch below.
                    var downloadedCase = await DownloadShining3DCaseWithRetryAsync(
                        connector,
                        shiningCase,
                        shiningDownloadSettings,
                        logWriter,
                        cancellationToken);
                    // The result is reassigned because the selection returns a case and the
                    // original is not kept.
                    downloadedCase = ApplyModelingPlatformSelection(downloadedCase);

                    // The organizer writes the files under destinationRoot and returns the case
                    // folder path and, when one exists, the PDF path used for printing.
                    var folderResult = await folderOrganizer.OrganizeAsync(
                        destinationRoot,
                        downloadedCase,
                        cancellationToken);
                    await logWriter.CaseDownloadedAsync(
                        downloadedCase,
                        folderResult.CaseFolderPath,
                        cancellationToken);

                    var filesStepText = T("Fichiers telecharges", "Files downloaded");
                    if (ShouldPrintCaseSheetForPlatform(LabPlatform.Shining3D))
                    {
                        // With printing on, a missing PDF throws here. That skips the accept step
                        // and MarkCaseProcessed for this case.
                        if (string.IsNullOrWhiteSpace(folderResult.PdfPath) || !File.Exists(folderResult.PdfPath))
                        {
                            throw new InvalidOperationException(T(
                                "Fiche PDF Shining 3D introuvable apres telechargement.",
                                "Shining 3D PDF case sheet not found after download."));
                        }

                        // The copy count is worked out from the downloaded case, so it can differ
                        // between orders.
                        var printCopies = GetCaseSheetPrintCopies(downloadedCase);
                        var printMode = await pdfPrinter.PrintWithDiagnosticsAsync(
                            folderResult.PdfPath,
                            printCopies,
                            cancellationToken);
                        // The print result is appended to the same activity step as the download,
                        // not added as a separate step.
                        filesStepText += T($" - Fiche imprimee x{printCopies}", $" - Case sheet printed x{printCopies}");
                        await logWriter.InfoAsync(
                            $"shining3d-print trackingCode={downloadedCase.TrackingCode} copies={printCopies} mode={printMode} pdfPath={folderResult.PdfPath}",
                            cancellationToken);
                    }

                    activitySteps.Add(FormatActivityStep(DateTime.Now, filesStepText));

                    // Auto-accept runs only for statuses still waiting for acceptance. Listed
                    // statuses such as "waitDelivery" or "received" are downloaded but logged as
                    // already moved forward.
                    if (ShouldAutoAcceptPlatform(LabPlatform.Shining3D) && IsShining3DAcceptableStatus(shiningCase.Status))
                    {
                        // If the accept throws, the catch below counts an error and the case stays
                        // unmarked. Its folder already exists, though, so the next poll finds it
                        // on disk and marks it without trying the accept again.
                        switch (connector)
                        {
                            case Shining3DConnector shiningConnector:
                                await shiningConnector.AcceptOrderAsync(shiningCase, cancellationToken);
                                break;
                            case Shining3DServerProxyConnector proxyConnector:
                                await proxyConnector.AcceptOrderAsync(shiningCase, cancellationToken);
                                break;
                        }
                        // The downloaded case's order id is preferred, and the listed summary's id
                        // is used when that is null.
                        await logWriter.InfoAsync(
                            $"shining3d-accepted trackingCode={downloadedCase.TrackingCode} orderId={downloadedCase.ExternalOrderId ?? shiningCase.ExternalOrderId}",
                            cancellationToken);
                        activitySteps.Add(FormatActivityStep(DateTime.Now, T("Commande acceptee", "Order accepted")));
                    }
                    else if (ShouldAutoAcceptPlatform(LabPlatform.Shining3D))
                    {
                        await logWriter.InfoAsync(
                            $"shining3d-auto-accept-skipped-status trackingCode={downloadedCase.TrackingCode} status={shiningCase.Status}",
                            cancellationToken);
                        activitySteps.Add(FormatActivityStep(DateTime.Now, T("Commande deja avancee cote Shining", "Order already moved forward in Shining")));
                    }
                    else
                    {
                        await logWriter.InfoAsync(
                            $"shining3d-auto-accept-disabled trackingCode={downloadedCase.TrackingCode}",
                            cancellationToken);
                        activitySteps.Add(FormatActivityStep(DateTime.Now, T("Commande non acceptee automatiquement", "Order not automatically accepted")));
                    }

                    // The success count, the activity entry and the processed mark are recorded
                    // only after every step, including accept, has succeeded.
                    successCount++;
                    // The activity entry links the case folder, so it is added only once the
                    // folder and every step above exist.
                    AddCaseActivity(downloadedCase, activitySteps, folderResult.CaseFolderPath);
                    // The downloaded case is passed along with the key, while on-disk skips and
                    // silent accepts mark the key alone.
                    MarkCaseProcessed(caseKey, downloadedCase);
                }
                catch (Exception exception)
                {
                    errorCount++;
                    // Built from the summary because the download may have failed before any
                    // DentalCase existed.
                    var failedCase = CreateFallbackShiningCase(shiningCase);
                    // When the print-failure handler takes the case, it is not reported as a
                    // normal error. errorCount has already been incremented, though, so the poll
                    // still counts as having errors.
                    if (await HandleCaseSheetPrintFailureAsync(
                            caseKey,
                            failedCase,
                            exception,
                            logWriter,
                            cancellationToken))
                    {
                        continue;
                    }

                    // Reaches the user's error list and the technical log only for failures the
                    // print handler did not take.
                    AddError(failedCase, exception);
                    await logWriter.ErrorAsync(
                        $"shining3d-processing orderId={shiningCase.ExternalOrderId}",
                        exception,
                        cancellationToken);
                }
            }

            // The deep scan counts as complete only after a poll with no errors. Until then the
            // next poll keeps the deep lookback and the retry interval. The MQTT force window is
            // cleared only on such a clean poll.
            if (errorCount == 0)
            {
                // Set after any clean poll, including an MQTT force poll, which did not itself use
                // the deep lookback.
                _hasCompletedShining3DDeepScan = true;
                _lastShining3DPollHadErrors = false;
                if (forcePollFromMqtt)
                {
                    _shining3DForcePollUntilUtc = null;
                }
            }
            else
            {
                _lastShining3DPollHadErrors = true;
            }

            // The listed count includes the orders skipped or already processed, so it can exceed
            // successes plus errors.
            return (successCount, errorCount, cases.Count);
        }
        finally
        {
            // On the proxy path httpClient is null and nothing is disposed here.
            httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Polls Dexis once and returns (downloaded, failed, listed). Every listed case not yet
    /// processed is pending; Dexis shows no status to accept one with, so none is accepted. Every
    /// skip returns (0,0,0).
    /// </summary>
    private async Task<(int SuccessCount, int ErrorCount, int VisibleOrderCount)> ProcessDexisPendingCasesAsync(
        string destinationRoot,
        PlatformDownloadSettings dexisDownloadSettings,
        CaseFolderOrganizer folderOrganizer,
        WindowsPdfPrinter pdfPrinter,
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken)
    {
        // The same not-before rule as Shining 3D, checked before the throttle so that a deferred
        // call leaves the poll timestamp unchanged.
        if (!_caseSheetPrintRules.IsDownloadAllowed(DateTimeOffset.Now))
        {
            await logWriter.InfoAsync("dexis-download-deferred-not-before", cancellationToken);
            return (0, 0, 0);
        }

        var utcNow = DateTimeOffset.UtcNow;
        // Dexis has one fixed interval, with no deep-scan or retry variant. For example, with a
        // five-minute interval, a call four minutes after the last poll returns (0,0,0).
        if (_lastDexisPollUtc is { } lastPoll && utcNow - lastPoll < DexisPollingInterval)
        {
            await logWriter.InfoAsync($"dexis-poll-skipped waitUntilUtc={lastPoll.Add(DexisPollingInterval):O}", cancellationToken);
            return (0, 0, 0);
        }

        // Set before authorization is built, so missing credentials, expired sessions and failed
        // listings all wait a full interval before the next attempt.
        _lastDexisPollUtc = utcNow;

        // The client lives for the whole method because the same DexisApiClient is used for the
        // downloads in the loop, not only for the listing.
        using var httpClient = new HttpClient();
        var client = new DexisApiClient(httpClient, CreateDexisApiOptions());
        DexisAuthorizationContext authorization;
        IReadOnlyList<PlatformCaseSummary> cases;
        try
        {
            // Built inside the try so that missing credentials are caught by the first filter and
            // become a quiet skip rather than an error.
            authorization = await BuildDexisAuthorizationContextAsync(cancellationToken);
            // One request of up to 100 cases, with dentist, laboratory, submission and patient
            // details expanded so the summary mapping can fill names and dates.
            var listed = await client.ListDentalCasesAsync(
                authorization,
                new DexisListCasesRequest(100, Expand: "dentist,laboratory,submission,patientInfo"),
                cancellationToken);
            cases = listed.Cases.Select(ToPlatformCaseSummary).ToList();
        }
        catch (InvalidOperationException exception) when (IsMissingDexisAuthorization(exception))
        {
            await logWriter.InfoAsync("dexis-auth-required-skip", cancellationToken);
            return (0, 0, 0);
        }
        catch (DexisApiException exception) when (IsAuthorizationError(exception))
        {
            HandleExpiredDexisSession();
            AddErrorMessage($"{DateTime.Now:HH:mm} - Dexis - {BuildDexisExpiredSessionMessage()}");
            await logWriter.ErrorAsync("dexis-list-pending", exception, cancellationToken);
            return (0, 1, 0);
        }
        catch (Exception exception) when (IsDexisTransientServiceError(exception))
        {
            // The service is only momentarily unreachable: the next pass retries by itself.
            await logWriter.WarningAsync("dexis-transient-service-error reason=" + ToSingleLineLogValue(exception.Message), cancellationToken);
            return (0, 0, 0);
        }
        catch (Exception exception)
        {
            AddErrorMessage($"{DateTime.Now:HH:mm} - Dexis - {exception.Message}");
            await logWriter.ErrorAsync("dexis-list-pending", exception, cancellationToken);
            return (0, 1, 0);
        }

        await logWriter.InfoAsync(
            $"dexis-list-pending count={cases.Count} ids={string.Join(",", cases.Select(order => order.ExternalOrderId))}",
            cancellationToken);

        var successCount = 0;
        var errorCount = 0;
        foreach (var dexisCase in cases)
        {
            var caseKey = $"{LabPlatform.Dexis}|{dexisCase.ExternalOrderId}";
            // Dexis has no silent-accept branch, so an order outside the service period is always
            // skipped and never marked.
            if (!IsCaseWithinPlatformServicePeriod(LabPlatform.Dexis, dexisCase.ReceivedOn))
            {
                await logWriter.InfoAsync(
                    $"dexis-service-start-skip orderId={dexisCase.ExternalOrderId} receivedOn={dexisCase.ReceivedOn:O}",
                    cancellationToken);
                continue;
            }

            if (_processedCaseKeys.Contains(caseKey))
            {
                continue;
            }

            if (IsCaseAlreadyDownloaded(destinationRoot, LabPlatform.Dexis, dexisCase.ExternalOrderId))
            {
                await logWriter.InfoAsync(
                    $"dexis-already-downloaded-skip orderId={dexisCase.ExternalOrderId}",
                    cancellationToken);
                MarkCaseProcessed(caseKey);
                continue;
            }

            try
            {
                var activitySteps = new List<string>
                {
                    FormatActivityStep(DateTime.Now, T(
                        $"Commande {FormatTrackingCode(dexisCase.TrackingCode)} detectee",
                        $"Order {FormatTrackingCode(dexisCase.TrackingCode)} detected"))
                };
                // Dexis downloads use the same client and authorization as the listing, with no
                // retry around them.
                var downloadedCase = await DownloadDexisCaseAsync(
                    client,
                    authorization,
                    dexisCase,
                    dexisDownloadSettings,
                    cancellationToken);
                downloadedCase = ApplyModelingPlatformSelection(downloadedCase);

                var folderResult = await folderOrganizer.OrganizeAsync(
                    destinationRoot,
                    downloadedCase,
                    cancellationToken);
                await logWriter.CaseDownloadedAsync(
                    downloadedCase,
                    folderResult.CaseFolderPath,
                    cancellationToken);

                var filesStepText = T("Fichiers telecharges", "Files downloaded");
                // Dexis downloads carry no case sheet, so a sheet is printed only when the case
                // folder got one.
                if (ShouldPrintCaseSheetForPlatform(LabPlatform.Dexis) && !string.IsNullOrWhiteSpace(folderResult.PdfPath))
                {
                    var printCopies = GetCaseSheetPrintCopies(downloadedCase);
                    var printMode = await pdfPrinter.PrintWithDiagnosticsAsync(
                        folderResult.PdfPath,
                        printCopies,
                        cancellationToken);
                    filesStepText += T($" - Fiche imprimee x{printCopies}", $" - Case sheet printed x{printCopies}");
                    await logWriter.InfoAsync(
                        $"dexis-print trackingCode={downloadedCase.TrackingCode} copies={printCopies} mode={printMode} pdfPath={folderResult.PdfPath}",
                        cancellationToken);
                }

                activitySteps.Add(FormatActivityStep(DateTime.Now, filesStepText));
                // Dexis has no accept step, so a case succeeds once its files are organized and
                // any sheet is printed.
                successCount++;
                AddCaseActivity(downloadedCase, activitySteps, folderResult.CaseFolderPath);
                MarkCaseProcessed(caseKey, downloadedCase);
            }
            catch (Exception exception)
            {
                errorCount++;
                var failedCase = CreateFallbackDexisCase(dexisCase);
                if (await HandleCaseSheetPrintFailureAsync(
                        caseKey,
                        failedCase,
                        exception,
                        logWriter,
                        cancellationToken))
                {
                    continue;
                }

                AddError(failedCase, exception);
                await logWriter.ErrorAsync(
                    $"dexis-processing orderId={dexisCase.ExternalOrderId}",
                    exception,
                    cancellationToken);
            }
        }

        // Dexis keeps no poll error flag, so a failing pass does not change the next interval.
        return (successCount, errorCount, cases.Count);
    }

    /// <summary>
    /// The order id is the case's casePk, which its downloads need. Names the case lacks read
    /// "Dentiste Dexis" and "Patient Dexis"; the received date is the submission's, else the
    /// case's creation.
    /// </summary>
    private static PlatformCaseSummary ToPlatformCaseSummary(DexisCaseSummary dexisCase)
    {
        // Trim removes the separating space when a part is missing. For example, first name "Ana"
        // with no last name gives "Ana", and both missing give "", which falls back to the
        // placeholder.
        var dentistName = $"{dexisCase.Dentist?.FirstName} {dexisCase.Dentist?.LastName}".Trim();
        var patientName = $"{dexisCase.PatientInfo?.FirstName} {dexisCase.PatientInfo?.LastName}".Trim();
        // CasePk is written with the invariant culture so that DownloadDexisCaseAsync can parse it
        // back the same way.
        return new PlatformCaseSummary(
            LabPlatform.Dexis,
            dexisCase.CasePk.ToString(CultureInfo.InvariantCulture),
            dexisCase.CaseUid,
            dexisCase.CaseId,
            dentistName.Length > 0 ? dentistName : "Dentiste Dexis",
            patientName.Length > 0 ? patientName : "Patient Dexis",
            DateOnly.FromDateTime((dexisCase.Submission?.CreatedAt ?? dexisCase.CreatedAt ?? DateTimeOffset.Now).LocalDateTime),
            dexisCase.Status ?? string.Empty,
            dexisCase.StatusDate,
            dexisCase.RawJson);
    }

    /// <summary>
    /// The case built from its summary, with one file per enabled format (an Exocad project as
    /// Exocad, any other as Scan).
    /// </summary>
    private static async Task<DentalCase> DownloadDexisCaseAsync(
        DexisApiClient client,
        DexisAuthorizationContext authorization,
        PlatformCaseSummary dexisCase,
        PlatformDownloadSettings dexisDownloadSettings,
        CancellationToken cancellationToken)
    {
        // Parses back the casePk text written by ToPlatformCaseSummary. A summary built any other
        // way, without a number here, throws, and the caller counts that as an error for the case.
        var casePk = int.Parse(dexisCase.ExternalOrderId!, CultureInfo.InvariantCulture);
        var files = new List<CaseFile>();
        // One download request per enabled format, in order. A failure on any format throws and
        // drops the files already fetched for this case.
        foreach (var format in dexisDownloadSettings.EnabledFormats())
        {
            var download = await client.DownloadDentalCaseAsync(authorization, casePk, format, dexisCase.TrackingCode!, cancellationToken);
            files.Add(new CaseFile(download.FileName, format == DownloadFormat.Exocad ? CaseFileKind.Exocad : CaseFileKind.Scan, download.Content));
        }

        // The with expression replaces only Files on the fallback case. With no format enabled,
        // the case has an empty file list.
        return CreateFallbackDexisCase(dexisCase) with { Files = files };
    }

    /// <summary>
    /// Polls Alliedstar once through the licence server and returns (downloaded, failed, listed).
    /// Every skip returns (0,0,0). A listing the service is too slow for counts one error and
    /// starts a backoff during which Alliedstar is not asked.
    /// </summary>
    private async Task<(int SuccessCount, int ErrorCount, int VisibleOrderCount)> ProcessAlliedstarPendingCasesAsync(
        string destinationRoot,
        PlatformDownloadSettings alliedstarDownloadSettings,
        CaseFolderOrganizer folderOrganizer,
        WindowsPdfPrinter pdfPrinter,
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken)
    {
        if (!_caseSheetPrintRules.IsDownloadAllowed(DateTimeOffset.Now))
        {
            await logWriter.InfoAsync("alliedstar-download-deferred-not-before", cancellationToken);
            return (0, 0, 0);
        }

        var utcNow = DateTimeOffset.UtcNow;
        // The backoff is checked before the throttle and before the timestamp is set, so skipping
        // for backoff leaves _lastAlliedstarPollUtc unchanged.
        if (ShouldSkipAlliedstarForTransientBackoff(utcNow))
        {
            await logWriter.InfoAsync("alliedstar-transient-backoff-skip", cancellationToken);
            return (0, 0, 0);
        }

        // For example, with a five-minute interval and the last poll at 10:00 UTC, a call at 10:03
        // is skipped until 10:05.
        if (_lastAlliedstarPollUtc is { } lastPoll && utcNow - lastPoll < AlliedstarPollingInterval)
        {
            await logWriter.InfoAsync($"alliedstar-poll-skipped waitUntilUtc={lastPoll.Add(AlliedstarPollingInterval):O}", cancellationToken);
            return (0, 0, 0);
        }

        // Set before the configuration check below, so an unconfigured platform is also asked at
        // most once per interval.
        _lastAlliedstarPollUtc = utcNow;

        // The Alliedstar session lives on the licence server, so without a connection, the server
        // or a licence there is nothing to ask.
        if (!IsPlatformConfigured(LabPlatform.Alliedstar) ||
            !TryBuildLicenseServerBaseUri(out var serverBaseUri) ||
            _licenseStatus.Payload is null)
        {
            await logWriter.InfoAsync("alliedstar-server-proxy-unavailable-skip", cancellationToken);
            return (0, 0, 0);
        }

        IReadOnlyList<PlatformCaseSummary> cases;
        try
        {
            // Both the listing and each download fetch the access token again per request, rather
            // than reusing one token for the pass.
            cases = await _connectorProvisioningClient.ListAlliedstarCasesAsync(
                new Uri(serverBaseUri, "/api/client/connectors/alliedstar/cases/list"),
                await GetConnectorServerAccessTokenAsync(),
                new AlliedstarListCasesProxyRequest
                {
                    LicenseId = _licenseStatus.Payload.LicenseId,
                    MachineFingerprint = GetMachineFingerprint(),
                    ApplicationCode = LicenseApplicationCode,
                    UpdatedAfter = ShouldSilentlyAcceptCasesBeforeServiceStart() ? null : GetPlatformServiceStartedAtUtc(LabPlatform.Alliedstar),
                    PageSize = 100
                },
                cancellationToken) ?? [];
        }
        catch (Exception exception) when (IsAlliedstarTransientServiceError(exception))
        {
            // A slow or unreachable service is reported through the transient path rather than the
            // raw exception message, yet it still counts one error for the pass.
            AddAlliedstarTransientServiceErrorIfNeeded();
            await logWriter.WarningAsync("alliedstar-transient-service-error reason=" + ToSingleLineLogValue(exception.Message), cancellationToken);
            return (0, 1, 0);
        }
        catch (Exception exception)
        {
            AddErrorMessage($"{DateTime.Now:HH:mm} - Alliedstar - {exception.Message}");
            await logWriter.ErrorAsync("alliedstar-list-pending", exception, cancellationToken);
            return (0, 1, 0);
        }

        // A successful listing clears the transient state before the cases are processed, even if
        // every case then fails.
        await MarkAlliedstarTransientServiceRecoveredAsync(logWriter, cancellationToken);
        await logWriter.InfoAsync(
            $"alliedstar-list-pending count={cases.Count} ids={string.Join(",", cases.Select(order => order.ExternalOrderId))}",
            cancellationToken);

        var successCount = 0;
        var errorCount = 0;
        foreach (var alliedstarCase in cases)
        {
            var caseKey = $"{LabPlatform.Alliedstar}|{alliedstarCase.ExternalOrderId}";
            // Orders received outside the service period are either skipped, or, when silent
            // acceptance is on, only accepted.
            if (!IsCaseWithinPlatformServicePeriod(LabPlatform.Alliedstar, alliedstarCase.ReceivedOn))
            {
                if (!ShouldSilentlyAcceptCasesBeforeServiceStart())
                {
                    await logWriter.InfoAsync(
                        $"alliedstar-service-start-skip orderId={alliedstarCase.ExternalOrderId} receivedOn={alliedstarCase.ReceivedOn:O}",
                        cancellationToken);
                    continue;
                }

                try
                {
                    // The key is marked only after the accept returns, so a failed accept is
                    // attempted again on the next poll that lists the order.
                    await AcceptAlliedstarOrderAsync(serverBaseUri, alliedstarCase, cancellationToken);
                    MarkCaseProcessed(caseKey);
                    await logWriter.InfoAsync(
                        $"alliedstar-service-start-accepted-silently orderId={alliedstarCase.ExternalOrderId} receivedOn={alliedstarCase.ReceivedOn:O}",
                        cancellationToken);
                }
                catch (Exception exception)
                {
                    errorCount++;
                    await logWriter.ErrorAsync(
                        $"alliedstar-service-start-accept orderId={alliedstarCase.ExternalOrderId}",
                        exception,
                        cancellationToken);
                }

                continue;
            }

            if (_processedCaseKeys.Contains(caseKey))
            {
                continue;
            }

            if (IsCaseAlreadyDownloaded(destinationRoot, LabPlatform.Alliedstar, alliedstarCase.ExternalOrderId))
            {
                await logWriter.InfoAsync(
                    $"alliedstar-already-downloaded-skip orderId={alliedstarCase.ExternalOrderId}",
                    cancellationToken);
                MarkCaseProcessed(caseKey);
                continue;
            }

            try
            {
                var activitySteps = new List<string>
                {
                    FormatActivityStep(DateTime.Now, T(
                        $"Commande {FormatTrackingCode(alliedstarCase.TrackingCode)} detectee",
                        $"Order {FormatTrackingCode(alliedstarCase.TrackingCode)} detected"))
                };
                // The server does the download and returns the whole case. A null reply becomes an
                // exception, so it takes the same error path as a failed download.
                var downloadedCase = await _connectorProvisioningClient.DownloadAlliedstarCaseAsync(
                    new Uri(serverBaseUri, "/api/client/connectors/alliedstar/cases/download"),
                    await GetConnectorServerAccessTokenAsync(),
                    new AlliedstarDownloadCaseProxyRequest
                    {
                        LicenseId = _licenseStatus.Payload.LicenseId,
                        MachineFingerprint = GetMachineFingerprint(),
                        ApplicationCode = LicenseApplicationCode,
                        Case = alliedstarCase,
                        DownloadSettings = new PlatformDownloadSettingsDto
                        {
                            DownloadStl = alliedstarDownloadSettings.DownloadStl,
                            DownloadPly = alliedstarDownloadSettings.DownloadPly,
                            DownloadExocad = alliedstarDownloadSettings.DownloadExocad,
                            DownloadThreeShapePly = alliedstarDownloadSettings.DownloadThreeShapePly,
                            DownloadObj = alliedstarDownloadSettings.DownloadObj,
                            DownloadXOrder = alliedstarDownloadSettings.DownloadXOrder
                        }
                    },
                    cancellationToken) ?? throw new InvalidOperationException("Réponse Alliedstar serveur invalide.");
                downloadedCase = ApplyModelingPlatformSelection(downloadedCase);

                var folderResult = await folderOrganizer.OrganizeAsync(
                    destinationRoot,
                    downloadedCase,
                    cancellationToken);
                await logWriter.CaseDownloadedAsync(
                    downloadedCase,
                    folderResult.CaseFolderPath,
                    cancellationToken);

                var filesStepText = T("Fichiers telecharges", "Files downloaded");
                if (ShouldPrintCaseSheetForPlatform(LabPlatform.Alliedstar))
                {
                    // With printing on, a missing PDF throws here. That skips the accept step
                    // and MarkCaseProcessed for this case.
                    if (string.IsNullOrWhiteSpace(folderResult.PdfPath) || !File.Exists(folderResult.PdfPath))
                    {
                        throw new InvalidOperationException(T(
                            "Fiche PDF Alliedstar introuvable apres telechargement.",
                            "Alliedstar PDF case sheet not found after download."));
                    }

                    var printCopies = GetCaseSheetPrintCopies(downloadedCase);
                    var printMode = await pdfPrinter.PrintWithDiagnosticsAsync(
                        folderResult.PdfPath,
                        printCopies,
                        cancellationToken);
                    filesStepText += T($" - Fiche imprimee x{printCopies}", $" - Case sheet printed x{printCopies}");
                    await logWriter.InfoAsync(
                        $"alliedstar-print trackingCode={downloadedCase.TrackingCode} copies={printCopies} mode={printMode} pdfPath={folderResult.PdfPath}",
                        cancellationToken);
                }

                activitySteps.Add(FormatActivityStep(DateTime.Now, filesStepText));

                // Unlike Shining 3D, no status check comes first, so every downloaded Alliedstar
                // order is accepted when auto-accept is on.
                if (ShouldAutoAcceptPlatform(LabPlatform.Alliedstar))
                {
                    await AcceptAlliedstarOrderAsync(serverBaseUri, alliedstarCase, cancellationToken);
                    await logWriter.InfoAsync(
                        $"alliedstar-accepted trackingCode={downloadedCase.TrackingCode} orderId={downloadedCase.ExternalOrderId ?? alliedstarCase.ExternalOrderId}",
                        cancellationToken);
                    activitySteps.Add(FormatActivityStep(DateTime.Now, T("Commande acceptee", "Order accepted")));
                }
                else
                {
                    await logWriter.InfoAsync(
                        $"alliedstar-auto-accept-disabled trackingCode={downloadedCase.TrackingCode}",
                        cancellationToken);
                    activitySteps.Add(FormatActivityStep(DateTime.Now, T("Commande non acceptee automatiquement", "Order not automatically accepted")));
                }

                successCount++;
                AddCaseActivity(downloadedCase, activitySteps, folderResult.CaseFolderPath);
                MarkCaseProcessed(caseKey, downloadedCase);
            }
            catch (Exception exception)
            {
                errorCount++;
                // The fallback case is built from the listed summary, since the download may have
                // failed before any case existed.
                var failedCase = CreateFallbackAlliedstarCase(alliedstarCase);
                if (await HandleCaseSheetPrintFailureAsync(
                        caseKey,
                        failedCase,
                        exception,
                        logWriter,
                        cancellationToken))
                {
                    continue;
                }

                AddError(failedCase, exception);
                await logWriter.ErrorAsync(
                    $"alliedstar-processing orderId={alliedstarCase.ExternalOrderId}",
                    exception,
                    cancellationToken);
            }
        }

        return (successCount, errorCount, cases.Count);
    }

    /// <summary>
    /// The Payload! access relies on the caller having checked Payload for null first. Both calls
    /// in ProcessAlliedstarPendingCasesAsync come after that check.
    /// </summary>
    private async Task AcceptAlliedstarOrderAsync(Uri serverBaseUri, PlatformCaseSummary order, CancellationToken cancellationToken)
    {
        await _connectorProvisioningClient.AcceptAlliedstarOrderAsync(
            new Uri(serverBaseUri, "/api/client/connectors/alliedstar/cases/accept"),
            await GetConnectorServerAccessTokenAsync(),
            new AlliedstarAcceptOrderProxyRequest
            {
                LicenseId = _licenseStatus.Payload!.LicenseId,
                MachineFingerprint = GetMachineFingerprint(),
                ApplicationCode = LicenseApplicationCode,
                Order = order
            },
            cancellationToken);
    }


    /// <summary>
    /// Returns the downloaded case, or throws the last exception once the retries run out or the
    /// fault is not transient.
    /// </summary>
    private static async Task<DentalCase> DownloadShining3DCaseWithRetryAsync(
        ILabPlatformConnector connector,
        PlatformCaseSummary shiningCase,
        PlatformDownloadSettings shiningDownloadSettings,
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken)
    {
        // Makes one more attempt than there are delays: each delay is used once, and then there is
        // a final try. With three delays, attempts 0 to 3 run. On the last attempt the filter
        // fails because attempt equals Length, so that exception propagates to the caller.
        for (var attempt = 0; attempt <= Shining3DDownloadRetryDelays.Length; attempt++)
        {
            try
            {
                return await connector.DownloadCaseAsync(
                    new PlatformCaseDownloadRequest(shiningCase, shiningDownloadSettings),
                    cancellationToken);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested
                                              && attempt < Shining3DDownloadRetryDelays.Length
                                              && IsTransientShining3DDownloadException(exception))
            {
                // The delay is indexed by the failed attempt. For example, a transient failure on
                // attempt 0 waits Shining3DDownloadRetryDelays[0] and logs attempt=1.
                var retryDelay = Shining3DDownloadRetryDelays[attempt];
                await logWriter.InfoAsync(
                    $"shining3d-download-retry orderId={shiningCase.ExternalOrderId} attempt={attempt + 1} delaySeconds={retryDelay.TotalSeconds:0} reason={ToSingleLineLogValue(exception.Message)}",
                    cancellationToken);
                // The delay observes the token, so cancelling during a wait throws instead of
                // starting another attempt.
                await Task.Delay(retryDelay, cancellationToken);
            }
        }

        // Not reached, because every iteration either returns or throws. This line only gives the
        // method a terminal statement.
        throw new InvalidOperationException("Shining 3D download retry loop reached an unexpected terminal state.");
    }

    private static bool IsTransientShining3DDownloadException(Exception exception)
    {
        // Walks the InnerException chain so that a wrapped network or IO fault still counts as
        // transient. The loop ends when InnerException is null.
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            // TaskCanceledException counts as transient here, but the caller's filter checks the
            // cancellation token first, so a requested cancel is never retried.
            if (current is TaskCanceledException or TimeoutException or HttpRequestException or IOException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive match on both the camel and snake spellings, plus "pending" and
    /// "requested". A null or any other status gives false.
    /// </summary>
    private static bool IsShining3DAcceptableStatus(string status)
    {
        return string.Equals(status, "waitAccept", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "wait_accept", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "requested", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reading the connection state also changes state: a conflict clears the stored tokens, and a
    /// fallback import is saved, each before the result is known.
    /// </summary>
    private bool HasShining3DConnection()
    {
        // An app id conflict clears the stored authorization tokens and saves that, then reports
        // no connection.
        if (HasShining3DLocalAppIdConflict())
        {
            ClearShining3DAuthorizationTokens();
            _secretsStore.Save(_secrets);
            return false;
        }

        // Saves only when the fallback import reports that it changed something.
        if (EnsureShining3DConnectionTokenImportedFromFallback())
        {
            _secretsStore.Save(_secrets);
        }

        // Reports whether a context can be built now, without returning it.
        return TryBuildShining3DAuthorizationContext(out _);
    }

    private async Task<bool> EnsureShining3DSdkConnectionReadyAsync(
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken)
    {
        // An existing connection is reused, and no new token is requested.
        if (HasShining3DConnection())
        {
            return true;
        }

        // Checked again because HasShining3DConnection returns false both for a conflict and for
        // missing credentials. Only a conflict stops regeneration here.
        if (HasShining3DLocalAppIdConflict())
        {
            await logWriter.InfoAsync(
                "shining3d-sdk-token-regenerate-skip reason=app-id-conflict " + BuildShining3DConnectionDiagnostic(),
                cancellationToken);
            return false;
        }

        // The platform key used for every dictionary lookup below, both in the local stores and in
        // the fallback stores.
        var key = PlatformKey(LabPlatform.Shining3D);
        // The results of both loaders are ignored, and their out values are used as they come
        // back.
        TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out var fallbackSettings);
        TryLoadShining3DDeveloperSecrets(out var developerAppId, out var developerAppKeyProtected, out var developerConnectionPublicKeyProtected);
        // Candidates run from the local settings and secrets, then the fallback settings and
        // secrets, then the developer app id.
        var appId = FirstNonEmpty(
            GetPlatformClientId(LabPlatform.Shining3D),
            _secrets.Shining3D.AppId,
            TryGetDictionaryValue(fallbackSettings.PlatformClientIds, key),
            fallbackSecrets.Shining3D.AppId,
            developerAppId);
        // Each protected candidate is unprotected before it is compared, so a value that cannot be
        // read here counts as absent and the next candidate is tried.
        var appKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(_secrets.PlatformClientSecretsProtected, key)),
            GetPlatformClientSecret(LabPlatform.Shining3D),
            WindowsSecretProtector.Unprotect(fallbackSecrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(fallbackSecrets.PlatformClientSecretsProtected, key)),
            WindowsSecretProtector.Unprotect(developerAppKeyProtected));
        var connectionPublicKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.ConnectionPublicKeyProtected),
            WindowsSecretProtector.Unprotect(fallbackSecrets.Shining3D.ConnectionPublicKeyProtected),
            WindowsSecretProtector.Unprotect(developerConnectionPublicKeyProtected));
        var labOrgCode = FirstNonEmpty(
            _secrets.Shining3D.LabOrgCode,
            TryGetDictionaryValue(_secrets.PlatformGroupUuids, key),
            fallbackSecrets.Shining3D.LabOrgCode,
            TryGetDictionaryValue(fallbackSettings.PlatformGroupUuids, key));
        // A default is the last candidate, so apiBaseUrl is never reported missing. The other four
        // values must all be present.
        var apiBaseUrl = FirstNonEmpty(
            _secrets.Shining3D.ApiBaseUrl,
            TryGetDictionaryValue(_secrets.PlatformGrantedScopes, key),
            fallbackSecrets.Shining3D.ApiBaseUrl,
            TryGetDictionaryValue(fallbackSettings.PlatformGrantedScopes, key),
            Shining3DDefaultApiBaseUrl);

        // Every absent value is collected before the check, so one log line names them all. For
        // example, a missing appKey and labOrgCode give reason=missing-appKey,labOrgCode.
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(appId))
        {
            missing.Add("appId");
        }

        if (string.IsNullOrWhiteSpace(appKey))
        {
            missing.Add("appKey");
        }

        if (string.IsNullOrWhiteSpace(connectionPublicKey))
        {
            missing.Add("connectionPublicKey");
        }

        if (string.IsNullOrWhiteSpace(labOrgCode))
        {
            missing.Add("labOrgCode");
        }

        if (missing.Count > 0)
        {
            await logWriter.InfoAsync(
                "shining3d-sdk-token-regenerate-skip reason=missing-" + string.Join(",", missing)
                + " " + BuildShining3DConnectionDiagnostic(),
                cancellationToken);
            return false;
        }

        try
        {
            // The null-forgiving operators rely on the missing-value check above.
            var connectionToken = await RequestShining3DSdkConnectionTokenAsync(
                appId!,
                appKey!,
                connectionPublicKey!,
                apiBaseUrl!,
                cancellationToken);
            // An empty token leaves every store unchanged, and no setting is saved.
            if (string.IsNullOrWhiteSpace(connectionToken))
            {
                await logWriter.InfoAsync(
                    $"shining3d-sdk-token-regenerate-skip reason=empty-token appId={appId} lab={labOrgCode}",
                    cancellationToken);
                return false;
            }

            // Stored app keys and the public key are kept when readable, and only empty slots are
            // filled. The token, lab code and base URL are always overwritten.
            _secrets.Shining3D.AppId = appId!;
            // The app id is written both to the secrets and, through the setter, to the settings,
            // so both sources agree from now on.
            SetPlatformClientId(LabPlatform.Shining3D, appId);
            if (string.IsNullOrWhiteSpace(WindowsSecretProtector.Unprotect(_secrets.Shining3D.AppKeyProtected)))
            {
                _secrets.Shining3D.AppKeyProtected = WindowsSecretProtector.Protect(appKey);
            }

            if (string.IsNullOrWhiteSpace(WindowsSecretProtector.Unprotect(
                    TryGetDictionaryValue(_secrets.PlatformClientSecretsProtected, key))))
            {
                // Fills the generic per-platform secret slot as well, so that lookups by key also
                // find the app key.
                _secrets.PlatformClientSecretsProtected[key] = WindowsSecretProtector.Protect(appKey);
            }

            if (string.IsNullOrWhiteSpace(WindowsSecretProtector.Unprotect(_secrets.Shining3D.ConnectionPublicKeyProtected)))
            {
                _secrets.Shining3D.ConnectionPublicKeyProtected = WindowsSecretProtector.Protect(connectionPublicKey);
            }

            _secrets.Shining3D.ConnectionTokenProtected = WindowsSecretProtector.Protect(connectionToken);
            _secrets.Shining3D.LabOrgCode = labOrgCode!;
            _secrets.Shining3D.ApiBaseUrl = apiBaseUrl!;
            SetPlatformGroupUuid(LabPlatform.Shining3D, labOrgCode);
            // Both stores are saved because the app id and the group uuid were also set through
            // the settings setters.
            _secretsStore.Save(_secrets);
            SaveCurrentSettings();

            await logWriter.InfoAsync(
                $"shining3d-sdk-token-regenerated appId={appId} lab={labOrgCode}",
                cancellationToken);
            // Returns whether the stored values now build a usable context, not merely whether a
            // token came back.
            return TryBuildShining3DAuthorizationContext(out _);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of being logged as a regeneration failure.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is logged and reported as false. The saves come after the token
            // request, so a failed request writes nothing.
            await logWriter.ErrorAsync("shining3d-sdk-token-regenerate", exception, cancellationToken);
            return false;
        }
    }

    /// <summary>
    /// Reports which credential sources are present. Keys and tokens appear only as
    /// HasReadableSecret flags, while app ids are also written as values.
    /// </summary>
    private string BuildShining3DConnectionDiagnostic()
    {
        // The fallback and developer sources are loaded again on each call, so the diagnostic
        // shows their current state rather than a cached one.
        TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out var fallbackSettings);
        TryLoadShining3DDeveloperSecrets(out var developerAppId, out var developerAppKeyProtected);
        TryLoadShining3DDeveloperConnectionToken(out var developerConnectionTokenProtected, out _);
        var key = PlatformKey(LabPlatform.Shining3D);
        var localAppId = GetPlatformClientId(LabPlatform.Shining3D);
        var localSecretsAppId = _secrets.Shining3D.AppId;
        var fallbackSettingsAppId = TryGetDictionaryValue(fallbackSettings.PlatformClientIds, key);
        var fallbackSecretsAppId = fallbackSecrets.Shining3D.AppId;
        // A single space-separated line of key=value pairs. Most entries are true/false presence
        // flags; only the four AppIdValue entries hold actual ids.
        return string.Join(
            " ",
            $"localAppId={!string.IsNullOrWhiteSpace(_secrets.Shining3D.AppId)}",
            $"settingsAppId={!string.IsNullOrWhiteSpace(GetPlatformClientId(LabPlatform.Shining3D))}",
            $"fallbackAppId={!string.IsNullOrWhiteSpace(fallbackSecrets.Shining3D.AppId)}",
            $"developerAppId={!string.IsNullOrWhiteSpace(developerAppId)}",
            $"localSettingsAppIdValue={localAppId}",
            $"localSecretsAppIdValue={localSecretsAppId}",
            $"fallbackSettingsAppIdValue={fallbackSettingsAppId}",
            $"fallbackSecretsAppIdValue={fallbackSecretsAppId}",
            $"localAppIdConflict={HasShining3DLocalAppIdConflict()}",
            $"localAppKey={HasReadableSecret(_secrets.Shining3D.AppKeyProtected)}",
            $"genericAppKey={HasReadableSecret(TryGetDictionaryValue(_secrets.PlatformClientSecretsProtected, key))}",
            $"fallbackAppKey={HasReadableSecret(fallbackSecrets.Shining3D.AppKeyProtected)}",
            $"fallbackGenericAppKey={HasReadableSecret(TryGetDictionaryValue(fallbackSecrets.PlatformClientSecretsProtected, key))}",
            $"developerAppKey={HasReadableSecret(developerAppKeyProtected)}",
            $"localToken={HasReadableSecret(_secrets.Shining3D.ConnectionTokenProtected)}",
            $"genericToken={HasReadableSecret(TryGetDictionaryValue(_secrets.PlatformAccessTokensProtected, key))}",
            $"genericTokenHasExpiry={!string.IsNullOrWhiteSpace(TryGetDictionaryValue(_secrets.PlatformAccessTokenExpiresAtUtc, key))}",
            $"fallbackToken={HasReadableSecret(fallbackSecrets.Shining3D.ConnectionTokenProtected)}",
            $"fallbackGenericToken={HasReadableSecret(TryGetDictionaryValue(fallbackSecrets.PlatformAccessTokensProtected, key))}",
            $"fallbackGenericTokenHasExpiry={!string.IsNullOrWhiteSpace(TryGetDictionaryValue(fallbackSecrets.PlatformAccessTokenExpiresAtUtc, key))}",
            $"developerConnectionToken={HasReadableSecret(developerConnectionTokenProtected)}",
            $"localLab={!string.IsNullOrWhiteSpace(_secrets.Shining3D.LabOrgCode)}",
            $"fallbackLab={!string.IsNullOrWhiteSpace(fallbackSecrets.Shining3D.LabOrgCode)}",
            $"localApi={!string.IsNullOrWhiteSpace(_secrets.Shining3D.ApiBaseUrl)}",
            $"fallbackApi={!string.IsNullOrWhiteSpace(fallbackSecrets.Shining3D.ApiBaseUrl)}");
    }

    private bool TryBuildShining3DAuthorizationContext(out Shining3DAuthorizationContext context)
    {
        // Client-credential token fallback is allowed only in direct mode, not in server proxy
        // mode.
        var allowClientCredentialTokenFallback = !UsesServerProxyMode(LabPlatform.Shining3D);
        // A conflict is checked first, so none of the three sources below is tried while it lasts.
        if (HasShining3DLocalAppIdConflict())
        {
            // The out value is null on every false return, so callers must check the result before
            // using the context.
            context = null!;
            return false;
        }

        // Tried in order: local stores, then the fallback workspace, then a merged context. The
        // first to succeed wins. A conflict blocks all three.
        if (TryBuildShining3DAuthorizationContextFrom(
            _secrets,
            _platformClientIds,
            out context,
            allowClientCredentialTokenFallback))
        {
            return true;
        }

        // The fallback workspace is tried only when it loads, and it is read from its own secrets
        // and client id map.
        if (TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out var fallbackSettings)
            && TryBuildShining3DAuthorizationContextFrom(
                fallbackSecrets,
                fallbackSettings.PlatformClientIds,
                out context,
                allowClientCredentialTokenFallback))
        {
            return true;
        }

        // Tried last, after each source has failed on its own.
        if (TryBuildMergedShining3DAuthorizationContext(out context, allowClientCredentialTokenFallback))
        {
            return true;
        }

        context = null!;
        return false;
    }
}
