/*
 * Polls the Medit platform, files its pending cases into case folders and accepts each order,
 * while keeping the dashboard, tray and log informed of session and service problems.
 * ProcessMeditPendingCasesAsync lists pending cases, downloads each through the connector,
 * organizes it on disk and then accepts the order. When Medit returns 504/CloudFront-type errors,
 * the incident fields below drive a notification cooldown and a two-minute backoff that later
 * polls consult before calling Medit. A paged /cases/search reader can stand in for a failed case
 * listing; it merges pages and deduplicates them. Small helpers read loosely typed JSON, mask
 * values, toggle test buttons and route settings clicks to the platform connect or disconnect
 * flows.
 */
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using TalneRo.App.Printing;
using TalneRo.Infrastructure.Connectors.DsCore;
using TalneRo.Infrastructure.Connectors.Medit;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Settings;
using TalneRo.Infrastructure.Logging;
using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// True from the first transient Medit failure until a successful listing calls
    /// MarkMeditTransientServiceRecoveredAsync. While it stays false, the next failure always
    /// notifies.
    /// </summary>
    private bool _isMeditTransientServiceIncidentActive;
    /// <summary>
    /// UTC time of the last error message added for the current incident. Compared with the
    /// 15-minute cooldown so that repeated failures don't flood the error list.
    /// </summary>
    private DateTimeOffset? _lastMeditTransientServiceNotificationUtc;
    /// <summary>
    /// Counts transient failures since the last recovery. Once it reaches
    /// MeditTransientServiceBackoffFailureThreshold, every further failure pushes the backoff
    /// window forward again.
    /// </summary>
    private int _meditTransientServiceConsecutiveFailures;
    private static readonly TimeSpan MeditTransientServiceNotificationCooldown = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan MeditTransientServiceBackoffDelay = TimeSpan.FromMinutes(2);
    /// <summary>
    /// When set and still in the future, ShouldSkipMeditForTransientBackoff makes polls skip Medit.
    /// Recovery resets it to null.
    /// </summary>
    private DateTimeOffset? _meditTransientServiceBackoffUntilUtc;

    /// <summary>
    /// Builds the multi-line report for the final Medit test. It has four numbered steps:
    /// connection with group UUID, orders count, download with tracking code and file count, and
    /// accepted order id, followed by the distinct events in first-seen order.
    /// </summary>
    private string BuildMeditFinalTestPreview(MeditFinalTestResult result)
    {
        // Shows at most ten cases, for example "1. ML-ABCD1234 | - | 05/03/2024". A blank status
        // becomes "-". A missing UpdatedAt falls back to the ReceivedOn date without a time.
        IEnumerable<string> caseLines = result.Cases
            .Take(10)
            .Select((item, index) => $"{index + 1}. {item.VisiblePlatformCode} | {(string.IsNullOrWhiteSpace(item.Status) ? "-" : item.Status)} | {item.UpdatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? item.ReceivedOn.ToString("dd/MM/yyyy")}");

        return T("Environnement test Medit validé.", "Medit test environment validated.") +
            Environment.NewLine +
            $"1. {T("Connexion", "Connection")} : OK ({result.CurrentUser.Group?.Uuid})" +
            Environment.NewLine +
            $"2. {T("Appel commandes", "Orders query")} : {result.Cases.Count} / 10" +
            Environment.NewLine +
            string.Join(Environment.NewLine, caseLines) +
            Environment.NewLine +
            $"3. {T("Téléchargement", "Download")} : {result.DentalCase.TrackingCode} ({result.FolderResult.SourceFileCount} {T("fichier(s) source", "source file(s)")})" +
            Environment.NewLine +
            $"{T("Dossier test", "Test folder")} : {result.FolderResult.CaseFolderPath}" +
            Environment.NewLine +
            $"4. {T("Acceptation", "Acceptance")} : {result.AcceptedOrderId}" +
            Environment.NewLine +
            $"{T("Events", "Events")} : {string.Join(", ", result.Events.Distinct(StringComparer.Ordinal))}";
    }

    /// <summary>
    /// Tries the normal case listing first. Only HttpRequestExceptions that
    /// ShouldFallbackToCaseSearchInUi accepts switch to the paged search; every other exception
    /// propagates unchanged.
    /// </summary>
    private async Task<IReadOnlyList<MeditCaseSummary>> ListMeditCasesWithUiFallbackAsync(
        MeditApiCaseSource source,
        MeditApiClient apiClient,
        MeditApiAuthorizationContext context,
        PlatformCaseQuery query,
        List<string> events,
        CancellationToken cancellationToken)
    {
        try
        {
            return await source.ListCasesAsync(query, cancellationToken);
        }
        catch (HttpRequestException exception) when (ShouldFallbackToCaseSearchInUi(exception))
        {
            // Started/completed events bracket the fallback, so a missing "completed" entry in the
            // event list shows that the search itself threw.
            events.Add("medit-ui-fallback-cases-search-started");
            IReadOnlyList<MeditCaseSummary> uiFallback = await ListMeditCaseSearchFallbackPagesAsync(apiClient, context, query, events, cancellationToken);
            events.Add("medit-ui-fallback-cases-search-completed");
            return uiFallback;
        }
    }

    /// <summary>
    /// Walks /cases/search pages from page 0 and merges them into one deduplicated list in
    /// first-seen order. It stops when ShouldStopMeditSearchPagination says so, or after 100 pages,
    /// which with the 40-item page limit caps the result at 4000 summaries.
    /// </summary>
    private static async Task<IReadOnlyList<MeditCaseSummary>> ListMeditCaseSearchFallbackPagesAsync(
        MeditApiClient apiClient,
        MeditApiAuthorizationContext context,
        PlatformCaseQuery query,
        List<string> events,
        CancellationToken cancellationToken)
    {
        const int uiAttemptedPageCap = 100;
        // Keeps the page size between 1 and 40. For example, a query PageSize of 0 becomes 1 and a
        // PageSize of 100 becomes 40.
        int pageSize = Math.Clamp(query.PageSize, 1, 40);
        List<MeditCaseSummary> summaries = new();
        HashSet<string> seenKeys = new(StringComparer.OrdinalIgnoreCase);
        for (int page = 0; page < uiAttemptedPageCap; page++)
        {
            string searchPath = BuildMeditCaseSearchPath(query, page, pageSize);
            using JsonDocument document = await apiClient.GetJsonAsync(
                searchPath,
                context.AuthorizationHeaderValue,
                context.ClientId,
                context.GroupUuid,
                cancellationToken);
            // Materialized once, because the page is used three times: for deduplication, for the
            // event text and for the stop check.
            MeditCaseSummary[] pageSummaries = ReadMeditCaseSearchSummaries(document.RootElement).ToArray();
            foreach (MeditCaseSummary summary in pageSummaries)
            {
                // The key combines order id and case id, compared case-insensitively. A summary
                // without a case id gets "-", for example "CASE-abc|-". An item repeated on a
                // later page is therefore kept only once.
                string key = summary.ExternalOrderId + "|" + (summary.ExternalCaseId ?? "-");
                if (seenKeys.Add(key))
                {
                    summaries.Add(summary);
                }
            }

            // Logs the raw ids of this page before deduplication, so duplicates across pages stay
            // visible in the event list.
            events.Add($"medit-ui-fallback-cases-search-page:{page}:count:{pageSummaries.Length}:ids:" + string.Join(",", pageSummaries.Select(summary => summary.ExternalOrderId)));

            if (ShouldStopMeditSearchPagination(document.RootElement, page, pageSize, pageSummaries.Length))
            {
                return summaries;
            }
        }

        // Reached only when all 100 pages were read without a stop signal, so the list may be
        // incomplete.
        events.Add($"medit-ui-fallback-cases-search-capped:{uiAttemptedPageCap}:total:{summaries.Count}");
        return summaries;
    }

    /// <summary>
    /// Builds the search query string. The start is the UpdatedAfter time in Unix milliseconds, or
    /// 0 when none is given, and the end is one day past the current UTC time. Name, status and
    /// patientCode are sent empty.
    /// </summary>
    private static string BuildMeditCaseSearchPath(PlatformCaseQuery query, int page, int pageSize)
    {
        long start = query.UpdatedAfter?.ToUnixTimeMilliseconds() ?? 0L;
        long end = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        return "/cases/search?schema=latest" +
            $"&size={pageSize}" +
            $"&page={page}" +
            $"&start={start}" +
            $"&end={end}" +
            "&name=&status=&patientCode=";
    }

    /// <summary>
    /// Decides whether pagination is done. It stops on an empty page, on a "last" flag of true, or
    /// once page + 1 reaches a positive "totalPages". Otherwise it stops on a short page. For
    /// example, with pageSize 40 and totalPages 3, page 2 stops even if it is full; a page of 25
    /// items out of 40 also stops.
    /// </summary>
    private static bool ShouldStopMeditSearchPagination(JsonElement root, int page, int pageSize, int pageSummaryCount)
    {
        if (pageSummaryCount == 0)
        {
            return true;
        }

        if (TryReadMeditPaginationBool(root, "last", out bool isLastPage) && isLastPage)
        {
            return true;
        }

        if (TryReadMeditPaginationInt(root, "totalPages", out int totalPages) && totalPages > 0 && page + 1 >= totalPages)
        {
            return true;
        }

        // A full page with no pagination metadata keeps paging, so the 100-page cap is the only
        // bound in that case.
        return pageSummaryCount < pageSize;
    }

    /// <summary>
    /// Looks for the flag on the root first, then inside a nested "page" object, so both flat and
    /// nested pagination layouts are read. It returns false with value false when neither has a
    /// JSON boolean.
    /// </summary>
    private static bool TryReadMeditPaginationBool(JsonElement root, string propertyName, out bool value)
    {
        if (TryReadMeditBool(root, propertyName, out value))
        {
            return true;
        }

        if (root.TryGetProperty("page", out JsonElement page) &&
            page.ValueKind == JsonValueKind.Object &&
            TryReadMeditBool(page, propertyName, out value))
        {
            return true;
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Accepts only real JSON true/false values. A string such as "true" is treated as absent.
    /// </summary>
    private static bool TryReadMeditBool(JsonElement element, string propertyName, out bool value)
    {
        if (element.TryGetProperty(propertyName, out JsonElement property) &&
            property.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = property.GetBoolean();
            return true;
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Same root-then-"page" lookup as TryReadMeditPaginationBool, applied to integers.
    /// </summary>
    private static bool TryReadMeditPaginationInt(JsonElement root, string propertyName, out int value)
    {
        if (TryReadMeditInt(root, propertyName, out value))
        {
            return true;
        }

        if (root.TryGetProperty("page", out JsonElement page) &&
            page.ValueKind == JsonValueKind.Object &&
            TryReadMeditInt(page, propertyName, out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32, or a string holding an invariant-culture integer
    /// such as "3". Decimals, out-of-range numbers and other kinds yield false with value 0.
    /// </summary>
    private static bool TryReadMeditInt(JsonElement element, string propertyName, out int value)
    {
        if (element.TryGetProperty(propertyName, out JsonElement property))
        {
            if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out value))
            {
                return true;
            }

            if (property.ValueKind == JsonValueKind.String && int.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Lazily turns the "content" array of a search response into summaries. A missing or non-array
    /// "content" yields nothing. Items without a non-blank "uuid" are skipped.
    /// </summary>
    private static IEnumerable<MeditCaseSummary> ReadMeditCaseSearchSummaries(JsonElement root)
    {
        if (!root.TryGetProperty("content", out JsonElement content))
        {
            yield break;
        }

        if (content.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (JsonElement item in content.EnumerateArray())
        {
            string? uuid = ReadJsonString(item, "uuid");
            if (string.IsNullOrWhiteSpace(uuid))
            {
                continue;
            }

            DateTimeOffset? updatedAt = ReadJsonDateTimeOffset(item, "dateUpdated");
            // A missing or unparsable "dateCreated" falls back to today's local date.
            DateOnly receivedOn = ReadJsonDateOnly(item, "dateCreated") ?? DateOnly.FromDateTime(DateTime.Today);
            string patientName = "Patient Medit";
            if (item.TryGetProperty("patient", out JsonElement patient) && patient.ValueKind == JsonValueKind.Object)
            {
                patientName = ReadJsonString(patient, "name") ?? patientName;
            }

            string? caseName = ReadJsonString(item, "name");
            // Whenever the item carries its own "name", that name replaces the patient's name as
            // the displayed patient name.
            patientName = caseName ?? patientName;
            // Uses at most the first eight characters of the uuid, upper-cased. For example,
            // "abcd1234-ef..." gives "ML-ABCD1234".
            string defaultVisibleCode = "ML-" + uuid[..Math.Min(8, uuid.Length)].ToUpperInvariant();
            string visibleCode = BuildMeditVisibleCodeFromCaseName(defaultVisibleCode, caseName);

            // The order id is "CASE-" plus the uuid, and the uuid itself becomes the case id. The
            // dentist is a fixed label, and the item's full raw JSON travels along for later use.
            yield return new MeditCaseSummary(
                "CASE-" + uuid,
                uuid,
                visibleCode,
                "Clinique Medit",
                patientName,
                receivedOn,
                ReadJsonString(item, "status"),
                updatedAt,
                item.GetRawText());
        }
    }

    /// <summary>
    /// When the case name contains clone markers, the visible code is replaced entirely by one
    /// "Cloner" per marker. For example, "Dupont clone clone" gives "Cloner-Cloner"; without
    /// markers the ML- code is kept.
    /// </summary>
    private static string BuildMeditVisibleCodeFromCaseName(string defaultVisibleCode, string? caseName)
    {
        int cloneCount = CountMeditCloneMarkers(caseName);
        return cloneCount <= 0
            ? defaultVisibleCode
            : string.Join("-", Enumerable.Repeat("Cloner", cloneCount));
    }

    /// <summary>
    /// Splits the name on whitespace, common punctuation and dashes, including en and em dashes. It
    /// then counts tokens equal to "clone" or "cloner", ignoring case. A token such as "clones" or
    /// "cloning" doesn't count.
    /// </summary>
    private static int CountMeditCloneMarkers(string? caseName)
    {
        if (string.IsNullOrWhiteSpace(caseName))
        {
            return 0;
        }

        char[] separators = [' ', '\t', '\r', '\n', '-', '_', '/', '\\', '|', '(', ')', '[', ']', '{', '}', ',', ';', ':', '.', '!', '?', '+', '–', '—'];
        string[] tokens = caseName.Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int count = 0;
        foreach (string token in tokens)
        {
            if (token.Equals("clone", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("cloner", StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Puts Medit into the reconnect-required state after a rejected session.
    /// </summary>
    private void HandleExpiredMeditSession()
    {
        // Read before MarkPlatformReconnectRequired changes it, so the tray notification appears
        // only on the first transition and not on every later poll.
        bool wasReconnectRequired = IsPlatformReconnectRequired(LabPlatform.Medit);

        // Tokens are cleared and the secrets store is saved before the card is refreshed, so the
        // refreshed card reflects the cleared tokens.
        ClearPlatformTokens(LabPlatform.Medit);
        _secretsStore.Save(_secrets);
        MarkPlatformReconnectRequired(LabPlatform.Medit);

        if (!wasReconnectRequired)
        {
            ShowPlatformReconnectTrayNotification(
                T("Medit deconnecte", "Medit disconnected"),
                T("La session Medit a expire. Reconnexion necessaire.", "The Medit session expired. Reconnect required."));
        }
    }

    /// <summary>
    /// The text is used as the message of the HttpRequestException thrown when a download hits
    /// 401/403, and tells the user how to authorize again.
    /// </summary>
    private string BuildMeditExpiredSessionMessage()
    {
        return T(
            "Session Medit expirée ou refusée. Clique sur la carte Medit indiquée \"Reconnexion nécessaire\", puis sur \"Enregistrer et connecter\" pour relancer l'autorisation. Les identifiants restent enregistrés.",
            "Medit session expired or was rejected. Click the Medit card marked \"Reconnect required\", then \"Save and connect\" to authorize again. Credentials remain saved.");
    }

    /// <summary>
    /// Records one transient failure and returns whether an error message was added. It notifies
    /// when no incident is active, when nothing was sent yet, or when 15 minutes have passed since
    /// the last notice. For example, failures at 10:00, 10:05 and 10:16 notify at 10:00 and 10:16
    /// only.
    /// </summary>
    private bool AddMeditTransientServiceErrorIfNeeded()
    {
        DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
        bool shouldNotify = !_isMeditTransientServiceIncidentActive ||
            _lastMeditTransientServiceNotificationUtc is null ||
            nowUtc - _lastMeditTransientServiceNotificationUtc is not { } elapsed ||
            elapsed >= MeditTransientServiceNotificationCooldown;

        // Counting and backoff happen even when the notice is suppressed, so a quiet failure still
        // extends the backoff once the threshold is reached.
        _isMeditTransientServiceIncidentActive = true;
        _meditTransientServiceConsecutiveFailures++;
        if (_meditTransientServiceConsecutiveFailures >= MeditTransientServiceBackoffFailureThreshold)
        {
            _meditTransientServiceBackoffUntilUtc = nowUtc.Add(MeditTransientServiceBackoffDelay);
        }

        if (!shouldNotify)
        {
            return false;
        }

        _lastMeditTransientServiceNotificationUtc = nowUtc;
        AddErrorMessage(
            DateTime.Now.ToString("HH:mm") + " - Medit - " +
            T(
                "Medit est temporairement indisponible (504/CloudFront). TalneRo retente automatiquement. Aucune reconnexion n'est nécessaire.",
                "Medit is temporarily unavailable (504/CloudFront). TalneRo will retry automatically. No reconnection is required."));
        return true;
    }

    /// <summary>
    /// True only while a backoff end is set and still later than the given time. Otherwise the poll
    /// calls Medit again.
    /// </summary>
    private bool ShouldSkipMeditForTransientBackoff(DateTimeOffset nowUtc)
    {
        return _meditTransientServiceBackoffUntilUtc is { } backoffUntilUtc &&
            backoffUntilUtc > nowUtc;
    }

    /// <summary>
    /// The retry time is the backoff end converted to local HH:mm. Without a backoff, the message
    /// only says that retries are automatic.
    /// </summary>
    private string BuildMeditTransientServiceStatusMessage()
    {
        DateTimeOffset? nextRetryLocal = _meditTransientServiceBackoffUntilUtc?.ToLocalTime();
        string retryText = nextRetryLocal is null
            ? T("TalneRo retente automatiquement.", "TalneRo will retry automatically.")
            : T($"Nouvelle tentative Medit vers {nextRetryLocal.Value:HH:mm}.", $"Next Medit retry around {nextRetryLocal.Value:HH:mm}.");

        return T(
            "Medit est temporairement indisponible côté API/CloudFront. DS Core et Shining continuent de fonctionner. ",
            "Medit is temporarily unavailable on the API/CloudFront side. DS Core and Shining keep running. ") +
            retryText;
    }

    /// <summary>
    /// Does nothing unless an incident is active, so a normal successful poll writes no recovery
    /// log entry. Otherwise it clears all three incident fields together.
    /// </summary>
    private async Task MarkMeditTransientServiceRecoveredAsync(TechnicalLogWriter logWriter, CancellationToken cancellationToken)
    {
        if (!_isMeditTransientServiceIncidentActive)
        {
            return;
        }

        _isMeditTransientServiceIncidentActive = false;
        _meditTransientServiceConsecutiveFailures = 0;
        _meditTransientServiceBackoffUntilUtc = null;
        await logWriter.InfoAsync("medit-transient-service-recovered", cancellationToken);
    }

    /// <summary>
    /// Uses the trimmed destination box text, or the default path when it is blank. For example,
    /// "D:\Cases" gives "D:\Cases\_TalneRo Tests\Medit".
    /// </summary>
    private string GetMeditTestDestinationRoot()
    {
        string destinationRoot = DestinationPathTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(destinationRoot))
        {
            destinationRoot = GetDefaultDestinationPath();
        }

        return Path.Combine(destinationRoot, "_TalneRo Tests", "Medit");
    }

    /// <summary>
    /// Builds a file-less case from a summary, with the local code "MED-" plus the order id. The
    /// visible code falls back to the order id when the summary has none.
    /// </summary>
    private static DentalCase CreateFallbackMeditCase(MeditCaseSummary summary)
    {
        string visibleCode = string.IsNullOrWhiteSpace(summary.VisiblePlatformCode)
            ? summary.ExternalOrderId
            : summary.VisiblePlatformCode;

        return new DentalCase(
            LabPlatform.Medit,
            "MED-" + summary.ExternalOrderId,
            visibleCode,
            summary.ExternalOrderId,
            summary.ExternalCaseId,
            summary.DentistName,
            summary.PatientName,
            summary.ReceivedOn,
            []);
    }

    /// <summary>
    /// Runs one Medit polling pass and returns accepted cases, errors and the number of pending
    /// orders listed. It lists through source.ListCasesAsync directly, without the search fallback.
    /// A 401/403 or any other exception during a case's download or filing is rethrown, which ends
    /// the pass for the remaining cases.
    /// </summary>
    private async Task<(int SuccessCount, int ErrorCount, int VisibleOrderCount)> ProcessMeditPendingCasesAsync(
        string destinationRoot,
        PlatformDownloadSettings meditDownloadSettings,
        CaseFolderOrganizer folderOrganizer,
        WindowsPdfPrinter pdfPrinter,
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken)
    {
        // During a service incident's backoff, Medit is not called at all.
        if (ShouldSkipMeditForTransientBackoff(DateTimeOffset.UtcNow))
        {
            await logWriter.InfoAsync("medit-transient-backoff-skip", cancellationToken);
            return (0, 0, 0);
        }

        // Without a saved Medit connection the platform is skipped quietly.
        MeditApiAuthorizationContext context;
        try
        {
            context = await BuildMeditAuthorizationContextAsync(cancellationToken);
        }
        catch (InvalidOperationException exception) when (IsMissingMeditAuthorization(exception))
        {
            await logWriter.InfoAsync("medit-auth-required-skip", cancellationToken);
            return (0, 0, 0);
        }

        using HttpClient httpClient = new();
        MeditApiOptions options = CreateMeditApiOptions();
        MeditApiClient apiClient = new(httpClient, options);
        // The source always receives the context built above. The discarded-argument callback
        // ignores whatever the source reports through it.
        MeditApiCaseSource source = new(apiClient, _ => ValueTask.FromResult(context), options, _ => { });
        MeditConnector connector = new(source);

        // A 504/CloudFront-type failure of the listing counts one error and feeds the incident
        // state; any other failure propagates. A listing that succeeds ends an active incident.
        IReadOnlyList<MeditCaseSummary> pendingCases;
        try
        {
            // A default PlatformCaseQuery asks for pending cases without an update-time filter.
            pendingCases = await source.ListCasesAsync(new PlatformCaseQuery(), cancellationToken);
        }
        catch (Exception exception) when (IsMeditTransientServiceError(exception))
        {
            AddMeditTransientServiceErrorIfNeeded();
            await logWriter.WarningAsync(
                "medit-transient-service-error",
                cancellationToken,
                ("status", exception is HttpRequestException { StatusCode: { } statusCode } ? ((int)statusCode).ToString(CultureInfo.InvariantCulture) : "-"));
            return (0, 1, 0);
        }

        await MarkMeditTransientServiceRecoveredAsync(logWriter, cancellationToken);
        if (pendingCases.Count == 0)
        {
            return (0, 0, 0);
        }

        int successCount = 0;
        int errorCount = 0;

        foreach (MeditCaseSummary summary in pendingCases)
        {
            // Stands for the case in logs until the download has produced the real one.
            DentalCase dentalCase = CreateFallbackMeditCase(summary);
            CaseFolderResult folderResult;
            try
            {
                // Replaces the fallback case with the downloaded one after the modeling-platform
                // selection is applied. Later log entries and activity use the downloaded case's
                // code.
                dentalCase = ApplyModelingPlatformSelection(await connector.DownloadCaseAsync(
                    new PlatformCaseDownloadRequest(ToPlatformCaseSummary(summary), meditDownloadSettings),
                    cancellationToken));
                folderResult = await folderOrganizer.OrganizeAsync(destinationRoot, dentalCase, cancellationToken);
            }
            catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized ||
                exception.StatusCode == HttpStatusCode.Forbidden)
            {
                await logWriter.WarningAsync(
                    "medit-auth-expired",
                    cancellationToken,
                    ("caseId", dentalCase.LocalCaseCode),
                    ("status", ((int)(exception.StatusCode ?? HttpStatusCode.Unauthorized)).ToString(CultureInfo.InvariantCulture)));
                HandleExpiredMeditSession();
                // The new exception keeps the original as inner exception and the same status
                // code, but carries the user-facing reconnect text. A sibling catch clause doesn't
                // catch this throw, so it reaches the caller.
                throw new HttpRequestException(BuildMeditExpiredSessionMessage(), exception, exception.StatusCode);
            }
            catch (Exception exception)
            {
                await logWriter.ErrorAsync(
                    "medit-download-failed",
                    exception.GetType().Name,
                    cancellationToken,
                    ("caseId", dentalCase.LocalCaseCode));
                throw;
            }

            // Acceptance happens only after every file has been written into the case folder,
            // which OrganizeAsync completes before it returns.
            await logWriter.InfoAsync(
                "medit-download-client-satisfied",
                cancellationToken,
                ("caseId", dentalCase.LocalCaseCode),
                ("caseFolderPath", folderResult.CaseFolderPath),
                ("sourceFileCount", folderResult.SourceFileCount.ToString(CultureInfo.InvariantCulture)),
                ("filesystemFileCount", Directory.EnumerateFiles(folderResult.CaseFolderPath, "*", SearchOption.AllDirectories).Count().ToString(CultureInfo.InvariantCulture)));
            await logWriter.InfoAsync(
                "medit-direct-print-disabled",
                cancellationToken,
                ("caseId", dentalCase.LocalCaseCode));

            // A failed acceptance is recorded and the loop moves on to the next case. Only
            // accepted cases count toward SuccessCount; refused ones count as errors.
            MeditAcceptOrderResult result = await apiClient.AcceptOrderWithTokenAsync(
                new MeditAcceptOrderRequest(summary.ExternalOrderId, context.GroupUuid, 0),
                context.AuthorizationHeaderValue,
                context.ClientId,
                cancellationToken);
            if (result.Success)
            {
                AddCaseActivity(dentalCase, [FormatActivityStep(DateTime.Now, T("Commande acceptee", "Order accepted"))], folderResult.CaseFolderPath);
                // The processed key has the form "Medit|<order id>", for example "Medit|CASE-abc".
                MarkCaseProcessed($"{LabPlatform.Medit}|{summary.ExternalOrderId}", dentalCase);
                successCount++;
                await logWriter.InfoAsync(
                    "medit-case-accepted-silent",
                    cancellationToken,
                    ("caseId", dentalCase.LocalCaseCode));
                continue;
            }

            AddError(dentalCase, new InvalidOperationException(result.Message));
            errorCount++;
            await logWriter.ErrorAsync(
                "medit-case-accept-failed",
                string.IsNullOrWhiteSpace(result.Message) ? "unknown" : result.Message,
                cancellationToken,
                ("caseId", dentalCase.LocalCaseCode));
        }

        // VisibleOrderCount is the listed total, so successes plus errors can be lower when
        // acceptance wasn't reached for some cases.
        return (successCount, errorCount, pendingCases.Count);
    }

    /// <summary>
    /// Opens the credentials dialog only for an unconfigured Alliedstar card. A click on a
    /// configured card does nothing.
    /// </summary>
    private void AlliedstarPlatformCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (IsPlatformConfigured(LabPlatform.Alliedstar))
        {
            return;
        }

        OpenPlatformCredentials(LabPlatform.Alliedstar);
    }

    /// <summary>
    /// Enables or disables the DS Core and Medit test buttons together, so one test can't be
    /// started while another runs.
    /// </summary>
    private void SetConnectorTestButtonsEnabled(bool isEnabled)
    {
        TestDsCoreApiButton.IsEnabled = isEnabled;
        TestDsCoreOrderDetailsButton.IsEnabled = isEnabled;
        TestDsCoreDownloadButton.IsEnabled = isEnabled;
        TestDsCorePrintButton.IsEnabled = isEnabled;
        TestDsCoreAcceptButton.IsEnabled = isEnabled;
        TestMeditConnectionButton.IsEnabled = isEnabled;
        TestMeditOrdersButton.IsEnabled = isEnabled;
        TestMeditDownloadButton.IsEnabled = isEnabled;
        TestMeditAcceptButton.IsEnabled = isEnabled;
        TestMeditFinalButton.IsEnabled = isEnabled;
    }

    /// <summary>
    /// Both overloads treat only 401 and 403 as authorization errors. A null status code is not
    /// one.
    /// </summary>
    private static bool IsAuthorizationError(DsCoreApiException exception)
    {
        return exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
    }

    private static bool IsAuthorizationError(HttpRequestException exception)
    {
        return exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
    }

    /// <summary>
    /// Refreshes every platform card. Only Medit, DS Core and Dexis also get the attention status
    /// with reconnect instructions.
    /// </summary>
    private void MarkPlatformReconnectRequired(LabPlatform platform)
    {
        RefreshPlatformConnectionCards();

        if (platform is LabPlatform.Medit or LabPlatform.DsCore or LabPlatform.Dexis)
        {
            string platformName = platform.DisplayName();
            SetAttentionStatus(
                T("Reconnexion " + platformName + " requise", platformName + " reconnect required"),
                T(
                    $"La session {platformName} a expiré. Clique sur la carte {platformName} du tableau de bord pour relancer l'autorisation.",
                    $"The {platformName} session expired. Click the {platformName} dashboard card to authorize again."));
        }
    }

    private void ClearPlatformReconnectRequired(LabPlatform platform)
    {
        RefreshPlatformConnectionCards();

        // The pattern is tested first, then the flag is read again. The status returns to
        // monitoring or ready only when one of the three platforms is actually out of the
        // reconnect state.
        if (platform is LabPlatform.Medit or LabPlatform.DsCore or LabPlatform.Dexis && !IsPlatformReconnectRequired(platform))
        {
            if (_isRunning)
            {
                SetStatus(
                    T("Surveillance active", "Monitoring active"),
                    T("Recherche et classement des nouveaux cas...", "Searching and filing new cases..."));
            }
            else
            {
                SetStatus(
                    T("Système prêt", "System ready"),
                    T("Aucune surveillance active pour le moment.", "No active monitoring for now."));
            }
        }
    }

    /// <summary>
    /// Shows at most the first and last four characters. For example, "abcdefghij" becomes
    /// "abcd...ghij", a value of eight characters or fewer becomes only asterisks, and a blank
    /// value becomes "-".
    /// </summary>
    private static string MaskSensitiveValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        string trimmed = value.Trim();
        if (trimmed.Length <= 8)
        {
            return new string('*', trimmed.Length);
        }

        return $"{trimmed[..4]}...{trimmed[^4..]}";
    }

    /// <summary>
    /// Falls back on 500, 502, 503 or 504. It also falls back when the exception message mentions
    /// invalid_order_info or the /orders/search path, whatever the status.
    /// </summary>
    private static bool ShouldFallbackToCaseSearchInUi(HttpRequestException exception)
    {
        if (exception.StatusCode is HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
        {
            return true;
        }

        string message = exception.Message;
        return message.Contains("invalid_order_info", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("/orders/search", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ReadJsonString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement property))
        {
            return null;
        }

        // Numbers come back as their raw JSON text, for example 42 becomes "42". Booleans, null,
        // objects and arrays give null.
        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// The date is taken from the UTC instant, so a timestamp with a positive offset just after
    /// local midnight keeps the previous UTC day.
    /// </summary>
    private static DateOnly? ReadJsonDateOnly(JsonElement element, string propertyName)
    {
        DateTimeOffset? timestamp = ReadJsonDateTimeOffset(element, propertyName);
        return timestamp is null ? null : DateOnly.FromDateTime(timestamp.Value.UtcDateTime);
    }

    private static DateTimeOffset? ReadJsonDateTimeOffset(JsonElement element, string propertyName)
    {
        string? value = ReadJsonString(element, propertyName);
        // A missing property leaves value null, which fails to parse and yields null. Strings
        // without an offset are read as UTC.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset timestamp)
            ? timestamp
            : null;
    }

    /// <summary>
    /// Copies every field one to one and tags the summary as a Medit case, for the connector's
    /// download request.
    /// </summary>
    private static PlatformCaseSummary ToPlatformCaseSummary(MeditCaseSummary summary)
    {
        return new PlatformCaseSummary(
            LabPlatform.Medit,
            summary.ExternalOrderId,
            summary.ExternalCaseId,
            summary.VisiblePlatformCode,
            summary.DentistName,
            summary.PatientName,
            summary.ReceivedOn,
            summary.Status,
            summary.UpdatedAt,
            summary.RawJson);
    }

    private string FormatBoolean(bool value)
    {
        return value ? T("oui", "yes") : T("non", "no");
    }

    /// <summary>
    /// Returns 0 for a non-object root, a missing property or a non-array value. The kind check
    /// avoids the exception TryGetProperty throws on non-object elements.
    /// </summary>
    private static int CountJsonArray(JsonElement root, string propertyName)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(propertyName, out JsonElement element) ||
            element.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }

        return element.GetArrayLength();
    }

    /// <summary>
    /// The same root guard applies here. It is true only when the property exists and is itself a
    /// JSON object.
    /// </summary>
    private static bool HasObject(JsonElement root, string propertyName)
    {
        return root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(propertyName, out JsonElement element) &&
            element.ValueKind == JsonValueKind.Object;
    }


    /// <summary>
    /// Unlike the dashboard card, this settings button opens the Alliedstar credentials dialog even
    /// when the platform is already configured.
    /// </summary>
    private void SettingsAlliedstarConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPlatformCredentials(LabPlatform.Alliedstar);
    }

    /// <summary>
    /// As an async void handler it returns to WPF at the first await, and an exception escaping
    /// DisconnectPlatformAsync surfaces on the dispatcher. The other disconnect handlers below
    /// follow the same pattern for their own platforms.
    /// </summary>
    private async void SettingsMeditDisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        await DisconnectPlatformAsync(LabPlatform.Medit);
    }

    private async void SettingsDsCoreDisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        await DisconnectPlatformAsync(LabPlatform.DsCore);
    }

    private async void SettingsShiningDisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        await DisconnectPlatformAsync(LabPlatform.Shining3D);
    }

    private async void SettingsDexisDisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        await DisconnectPlatformAsync(LabPlatform.Dexis);
    }

    private async void SettingsAlliedstarDisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        await DisconnectPlatformAsync(LabPlatform.Alliedstar);
    }
}
