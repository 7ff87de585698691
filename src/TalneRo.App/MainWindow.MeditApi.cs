/*
 * Runs the Medit test actions behind the main window: a connection check, a listing of pending
 * orders, a download of the first pending order, an acceptance of that order, and a combined final
 * test. Each action first builds an authorization context holding the token, client ID and group
 * UUID. It then creates a new HttpClient and a MeditApiClient from freshly built options, and
 * lists up to 10 PENDING cases through MeditApiCaseSource and the UI fallback helper, with source
 * events collected in a list. The download paths pass the first case to MeditConnector, organize
 * it under the test root and require its PDF sheet on disk. Preview builders turn each result into
 * user-facing text, and the diagnostics block adds masked identifiers and a shortened error
 * message.
 */
using System.Net.Http;
using System.Windows;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Connectors.OAuth;
using TalneRo.Core.Folders;
using TalneRo.Infrastructure.Connectors.Medit;
using TalneRo.Infrastructure.Logging;
using TalneRo.Infrastructure.Storage;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks the stored credentials by fetching the current user, then records that user's group
    /// UUID for the platform and saves the secrets store.
    /// </summary>
    private async Task<MeditCurrentUser> TestMeditConnectionAsync(CancellationToken cancellationToken)
    {
        // The context is built first, so a missing client ID, missing scopes or a missing group
        // fail before the current-user request is sent.
        var context = await BuildMeditAuthorizationContextAsync(cancellationToken);
        using var httpClient = new HttpClient();
        var client = new MeditApiClient(httpClient, CreateMeditApiOptions());
        var currentUser = await client.GetCurrentUserAsync(context.AuthorizationHeaderValue, context.ClientId, cancellationToken);
        // An account with no group, or with a blank group UUID, stops the test with a localized
        // error, so an empty UUID is never stored.
        if (string.IsNullOrWhiteSpace(currentUser.Group?.Uuid))
        {
            throw new InvalidOperationException(T(
                "Connexion Medit valide, mais aucun laboratoire/groupe n'a ete trouve.",
                "Medit connection is valid, but no lab/group was found."));
        }

        SetPlatformGroupUuid(LabPlatform.Medit, currentUser.Group.Uuid);
        // Persists _secrets after the group UUID has been set, so the value outlives this window
        // session.
        _secretsStore.Save(_secrets);
        return currentUser;
    }

    /// <summary>
    /// Lists up to 10 PENDING orders and returns them together with every event string the case
    /// source reported through events.Add.
    /// </summary>
    private async Task<MeditListCasesTestResult> TestMeditListCasesAsync(CancellationToken cancellationToken)
    {
        var context = await BuildMeditAuthorizationContextAsync(cancellationToken);
        var events = new List<string>();
        using var httpClient = new HttpClient();
        var options = CreateMeditApiOptions();
        var client = new MeditApiClient(httpClient, options);
        var source = new MeditApiCaseSource(
            client,
            _ => ValueTask.FromResult(context),
            options,
            events.Add);
        // Receives both the case source and the raw client, plus the shared events list, so events
        // from either path end up in the result.
        var cases = await ListMeditCasesWithUiFallbackAsync(
            source,
            client,
            context,
            new PlatformCaseQuery(States: ["PENDING"], PageSize: 10),
            events,
            cancellationToken);
        return new MeditListCasesTestResult(cases, events);
    }

    /// <summary>
    /// Downloads the first pending order into the test destination root without accepting it. Fails
    /// when no order is listed, when no Medit format is enabled, or when no PDF sheet exists after
    /// organizing.
    /// </summary>
    private async Task<MeditDownloadTestResult> TestMeditFirstPendingDownloadAsync(CancellationToken cancellationToken)
    {
        var context = await BuildMeditAuthorizationContextAsync(cancellationToken);
        var events = new List<string>();
        using var httpClient = new HttpClient();
        var options = CreateMeditApiOptions();
        var client = new MeditApiClient(httpClient, options);
        var source = new MeditApiCaseSource(
            client,
            _ => ValueTask.FromResult(context),
            options,
            events.Add);
        var cases = await ListMeditCasesWithUiFallbackAsync(
            source,
            client,
            context,
            new PlatformCaseQuery(States: ["PENDING"], PageSize: 10),
            events,
            cancellationToken);
        if (cases.Count == 0)
        {
            throw new InvalidOperationException(T("Aucune commande Medit PENDING visible pour le test de telechargement.", "No visible PENDING Medit order for the download test."));
        }

        // Takes the first entry in the order the listing returned.
        var selectedCase = cases[0];
        // First throws InvalidOperationException if the download settings have no Medit entry.
        var downloadSettings = ReadDownloadSettings().Platforms
            .First(platform => platform.Platform == LabPlatform.Medit);
        // Stops the test before the connector is contacted when the Medit settings have no enabled
        // format.
        if (downloadSettings.EnabledFormats().Count == 0)
        {
            throw new InvalidOperationException(T("Aucun format Medit selectionne dans les parametres.", "No Medit format selected in settings."));
        }

        var connector = new MeditConnector(source);
        var dentalCase = await connector.DownloadCaseAsync(
            new PlatformCaseDownloadRequest(ToPlatformCaseSummary(selectedCase), downloadSettings),
            cancellationToken);
        // The adjusted case replaces dentalCase before organizing, so the organizer and the log
        // line both see the adjusted value.
        dentalCase = ApplyModelingPlatformSelection(dentalCase);

        var organizer = new CaseFolderOrganizer(new FolderNameBuilder(ReadFolderNamingOptions()));
        var folderResult = await organizer.OrganizeAsync(GetMeditTestDestinationRoot(), dentalCase, cancellationToken);
        // A null or blank PdfPath and a path with no file on disk both count as failure.
        if (string.IsNullOrWhiteSpace(folderResult.PdfPath) || !File.Exists(folderResult.PdfPath))
        {
            throw new InvalidOperationException(T("La fiche PDF Medit est introuvable apres telechargement.", "The Medit PDF case sheet was not found after download."));
        }

        // The log line is written only after the PDF check passes, and it records just the
        // tracking code.
        var logger = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));
        await logger.InfoAsync($"medit-test-download trackingCode={dentalCase.TrackingCode} folder=created", cancellationToken);
        return new MeditDownloadTestResult(selectedCase, cases.Count, dentalCase, folderResult, events);
    }

    /// <summary>
    /// Sends an accept request for the first listed pending order, with no download or folder step.
    /// </summary>
    private async Task<MeditAcceptTestResult> TestMeditFirstPendingAcceptAsync(CancellationToken cancellationToken)
    {
        var context = await BuildMeditAuthorizationContextAsync(cancellationToken);
        var events = new List<string>();
        using var httpClient = new HttpClient();
        var options = CreateMeditApiOptions();
        var client = new MeditApiClient(httpClient, options);
        var source = new MeditApiCaseSource(
            client,
            _ => ValueTask.FromResult(context),
            options,
            events.Add);
        var cases = await ListMeditCasesWithUiFallbackAsync(
            source,
            client,
            context,
            new PlatformCaseQuery(States: ["PENDING"], PageSize: 10),
            events,
            cancellationToken);
        if (cases.Count == 0)
        {
            throw new InvalidOperationException(T("Aucune commande Medit PENDING visible pour le test d'acceptation.", "No visible PENDING Medit order for the acceptance test."));
        }

        var selectedCase = cases[0];
        // The case's ExternalOrderId is what the accept request receives as its order number.
        await AcceptMeditOrderWithTokenAsync(client, context, selectedCase.ExternalOrderId, cancellationToken);
        return new MeditAcceptTestResult(selectedCase, cases.Count, events);
    }

    /// <summary>
    /// A user without a group shows "-" for both the lab name and the group UUID.
    /// </summary>
    private string BuildMeditConnectionTestPreview(MeditCurrentUser currentUser)
    {
        return T("Connexion Medit OK.", "Medit connection OK.") + Environment.NewLine +
            T("Laboratoire", "Lab") + " : " + (currentUser.Group?.Name ?? "-") + Environment.NewLine +
            "Group UUID: " + (currentUser.Group?.Uuid ?? "-");
    }

    private string BuildMeditOrdersTestPreview(MeditListCasesTestResult result)
    {
        // An empty list still reports success, because seeing no pending order is a valid outcome.
        if (result.Cases.Count == 0)
        {
            return T("Test 10 commandes Medit OK : aucune commande PENDING visible.", "Medit 10 orders test OK: no visible PENDING order.");
        }

        // Take(10) caps the output at ten lines, and index + 1 numbers them from 1, so the third
        // case prints as "3. code | status | time".
        var lines = result.Cases
            .Take(10)
            .Select((item, index) =>
            {
                // A blank status is shown as "-" so the columns stay aligned.
                var status = string.IsNullOrWhiteSpace(item.Status) ? "-" : item.Status;
                // Uses UpdatedAt converted to local time, with hours and minutes, when it is
                // present. Otherwise it falls back to ReceivedOn, shown as a date only.
                var timestamp = item.UpdatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? item.ReceivedOn.ToString("dd/MM/yyyy");
                return $"{index + 1}. {item.VisiblePlatformCode} | {status} | {timestamp}";
            });
        // The events are deduplicated with ordinal comparison, so repeats appear once while
        // entries that differ only in case are both kept.
        return T($"Test 10 commandes Medit OK : {result.Cases.Count} commande(s) PENDING visible(s).", $"Medit 10 orders test OK: {result.Cases.Count} visible PENDING order(s).") +
            Environment.NewLine +
            string.Join(Environment.NewLine, lines) +
            Environment.NewLine +
            T("Events", "Events") + " : " + string.Join(", ", result.Events.Distinct(StringComparer.Ordinal));
    }

    private string BuildMeditDownloadTestPreview(MeditDownloadTestResult result)
    {
        // CaseCount is shown out of 10, which matches the PageSize of the listing query.
        return T("Test telechargement Medit OK.", "Medit download test OK.") + Environment.NewLine +
            "1. " + T("Commande selectionnee", "Selected order") + " : " + result.CaseSummary.VisiblePlatformCode + Environment.NewLine +
            $"2. {T("Top commandes appele", "Top orders queried")} : {result.CaseCount} / 10" + Environment.NewLine +
            $"3. {T("Fichiers source enregistres", "Source files saved")} : {result.FolderResult.SourceFileCount}" + Environment.NewLine +
            T("Dossier test", "Test folder") + " : " + result.FolderResult.CaseFolderPath + Environment.NewLine +
            T("Events", "Events") + " : " + string.Join(", ", result.Events.Distinct(StringComparer.Ordinal));
    }

    private string BuildMeditAcceptTestPreview(MeditAcceptTestResult result)
    {
        return T("Test acceptation Medit OK.", "Medit acceptance test OK.") + Environment.NewLine +
            "1. " + T("Commande acceptee", "Accepted order") + " : " + result.CaseSummary.VisiblePlatformCode + Environment.NewLine +
            "Order ID: " + result.CaseSummary.ExternalOrderId + Environment.NewLine +
            $"2. {T("Top commandes appele", "Top orders queried")} : {result.CaseCount} / 10" + Environment.NewLine +
            T("Events", "Events") + " : " + string.Join(", ", result.Events.Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// Builds the technical context appended under an error message. The leading NewLine plus the
    /// empty first list entry produce two line breaks before the header, which leaves a blank line
    /// between the message and the block.
    /// </summary>
    private string BuildMeditDiagnosticsBlock(string operation, Exception? exception = null)
    {
        var clientId = GetPlatformClientId(LabPlatform.Medit);
        var groupUuid = GetPlatformGroupUuid(LabPlatform.Medit);
        var scope = GetPlatformScope(LabPlatform.Medit);
        var apiBaseUrl = CreateMeditApiOptions().NormalizedApiBaseUrl;

        var lines = new List<string>
        {
            string.Empty,
            T("Contexte technique :", "Technical context:"),
            $"Operation: {operation}",
            $"API: {apiBaseUrl}",
            $"Client ID: {MaskSensitiveValue(clientId)}",
            $"Group UUID: {MaskSensitiveValue(groupUuid)}",
            $"Scope: {scope ?? "(unknown)"}",
        };

        // The server message is added only when an exception is passed in.
        if (exception is not null)
        {
            var message = exception.Message;
            // Messages longer than 1200 characters keep their first 1200 characters plus "...", so
            // a 1500-character message becomes 1203 characters.
            const int maxLength = 1200;
            if (message.Length > maxLength)
            {
                message = message[..maxLength] + "...";
            }

            lines.Add($"Server message: {message}");
        }

        return Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Rebuilt on every call, so it picks up the current endpoint override and UI language. The
    /// order status "PENDING" matches the state used by every listing query here.
    /// </summary>
    private MeditApiOptions CreateMeditApiOptions()
    {
        var apiBaseUrl = ResolveMeditApiBaseUrl();
        return new MeditApiOptions(
            apiBaseUrl,
            environmentName: InferMeditEnvironmentName(apiBaseUrl),
            dryRun: false,
            orderStatus: "PENDING",
            stlType: "stl",
            separateDownloadsBySource: true,
            language: _language == UiLanguage.French ? "fr" : "en");
    }

    /// <summary>
    /// Resolves the base URL in a fixed order. A configured override wins if it parses as an
    /// absolute URI. Otherwise a missing OAuth preset yields the built-in resources URL. Otherwise
    /// the URL is derived from the authorization endpoint after the overrides are applied.
    /// </summary>
    private string ResolveMeditApiBaseUrl()
    {
        var overrideEndpoint = GetPlatformEndpointOverride(LabPlatform.Medit);
        var apiBaseUrl = overrideEndpoint?.ApiBaseUrl;
        if (!string.IsNullOrWhiteSpace(apiBaseUrl) && Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var overrideApiUri))
        {
            // The trailing slash that Uri.ToString adds to a bare host is trimmed, and a stage
            // resources host is rewritten to the production host.
            return NormalizeMeditApiBaseUrl(overrideApiUri.ToString().TrimEnd('/'));
        }

        var preset = PlatformOAuthDefaults.Get(LabPlatform.Medit);
        if (preset is null)
        {
            return "https://openapi-resources.meditlink.com/v1";
        }

        var effectivePreset = ApplyPlatformEndpointOverrides(preset);
        return InferMeditApiBaseUrlFromAuthorizationEndpoint(effectivePreset.AuthorizationEndpoint);
    }

    private static string InferMeditEnvironmentName(string apiBaseUrl)
    {
        return "prod";
    }

    private static string InferMeditApiBaseUrlFromAuthorizationEndpoint(string authorizationEndpoint)
    {
        _ = authorizationEndpoint;
        return "https://openapi-resources.meditlink.com/v1";
    }

    /// <summary>
    /// Replaces the stage resources host with the production host, ignoring case. URLs without that
    /// host come back unchanged.
    /// </summary>
    private static string NormalizeMeditApiBaseUrl(string apiBaseUrl)
    {
        return apiBaseUrl.Replace("stage-openapi-resources.meditlink.com", "openapi-resources.meditlink.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same rewrite as above, applied to the stage and production OAuth hosts.
    /// </summary>
    private static string NormalizeMeditOAuthEndpoint(string endpoint)
    {
        return endpoint.Replace("stage-openapi-auth.meditlink.com", "openapi-auth.meditlink.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the whole chain in order: user and group check, listing, download, folder organization,
    /// PDF check, forced print, log line, and finally acceptance. Because acceptance comes last,
    /// the accept request is sent only after every earlier step has succeeded.
    /// </summary>
    private async Task<MeditFinalTestResult> RunMeditFinalTestAsync(CancellationToken cancellationToken)
    {
        var context = await BuildMeditAuthorizationContextAsync(cancellationToken);
        var events = new List<string>();
        using var httpClient = new HttpClient();
        var apiOptions = CreateMeditApiOptions();
        var apiClient = new MeditApiClient(httpClient, apiOptions);
        var currentUser = await apiClient.GetCurrentUserAsync(context.AuthorizationHeaderValue, context.ClientId, cancellationToken);
        // Unlike TestMeditConnectionAsync, this path checks the group but does not store or save
        // it.
        if (string.IsNullOrWhiteSpace(currentUser.Group?.Uuid))
        {
            throw new InvalidOperationException(T(
                "Connexion Medit valide, mais aucun laboratoire/groupe n'a été trouvé.",
                "Medit connection is valid, but no lab/group was found."));
        }

        var source = new MeditApiCaseSource(
            apiClient,
            _ => ValueTask.FromResult(context),
            apiOptions,
            events.Add);
        var cases = await ListMeditCasesWithUiFallbackAsync(
            source,
            apiClient,
            context,
            new PlatformCaseQuery(States: ["PENDING"], PageSize: 10),
            events,
            cancellationToken);
        if (cases.Count == 0)
        {
            throw new InvalidOperationException(T("Aucune commande Medit PENDING visible pour le test.", "No visible PENDING Medit order for this test."));
        }

        var selectedCase = cases[0];
        var downloadSettings = ReadDownloadSettings().Platforms
            .First(platform => platform.Platform == LabPlatform.Medit);
        if (downloadSettings.EnabledFormats().Count == 0)
        {
            throw new InvalidOperationException(T("Aucun format Medit sélectionné dans les paramètres.", "No Medit format selected in settings."));
        }

        var connector = new MeditConnector(source);
        var dentalCase = await connector.DownloadCaseAsync(
            new PlatformCaseDownloadRequest(ToPlatformCaseSummary(selectedCase), downloadSettings),
            cancellationToken);
        dentalCase = ApplyModelingPlatformSelection(dentalCase);

        var organizer = new CaseFolderOrganizer(new FolderNameBuilder(ReadFolderNamingOptions()));
        var folderResult = await organizer.OrganizeAsync(GetMeditTestDestinationRoot(), dentalCase, cancellationToken);
        if (string.IsNullOrWhiteSpace(folderResult.PdfPath) || !File.Exists(folderResult.PdfPath))
        {
            throw new InvalidOperationException(T("La fiche PDF Medit est introuvable apres telechargement.", "The Medit PDF case sheet was not found after download."));
        }

        var printer = CreateCaseSheetPrinter();
        // The copy count comes from GetCaseSheetPrintCopies for this case. The event is recorded
        // only after printing returns.
        await printer.PrintAsync(folderResult.PdfPath, GetCaseSheetPrintCopies(dentalCase), cancellationToken);
        events.Add("medit-test-print-forced");

        var logger = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));
        await logger.InfoAsync($"medit-test-download trackingCode={dentalCase.TrackingCode} folder=created", cancellationToken);
        // The order's ExternalOrderId is also returned in the result, so the preview can show
        // which order was accepted.
        await AcceptMeditOrderWithTokenAsync(apiClient, context, selectedCase.ExternalOrderId, cancellationToken);
        return new MeditFinalTestResult(currentUser, cases, dentalCase, folderResult, selectedCase.ExternalOrderId, events);
    }

    /// <summary>
    /// Builds the context in a fixed order: token, client ID, scope check, then group UUID. The
    /// group is looked up from the current user only when none is stored, and it is saved when the
    /// lookup finds one.
    /// </summary>
    private async Task<MeditApiAuthorizationContext> BuildMeditAuthorizationContextAsync(CancellationToken cancellationToken)
    {
        var accessToken = await GetUsablePlatformAccessTokenAsync(LabPlatform.Medit, cancellationToken);
        var clientId = GetPlatformClientId(LabPlatform.Medit);
        // Scopes are checked before the client ID. When both are wrong, the scope error is the one
        // reported.
        ValidateMeditScopesOrThrow(LabPlatform.Medit, GetPlatformScope(LabPlatform.Medit));
        if (string.IsNullOrWhiteSpace(clientId))
        {
            throw new InvalidOperationException(T(
                "Aucun client ID Medit enregistré. Ouvre \"Connexion à Medit\" puis enregistre les identifiants.",
                "No Medit client ID is saved. Open \"Medit connection\" and save credentials."));
        }

        var groupUuid = GetPlatformGroupUuid(LabPlatform.Medit);
        if (string.IsNullOrWhiteSpace(groupUuid))
        {
            using var httpClient = new HttpClient();
            var client = new MeditApiClient(httpClient, CreateMeditApiOptions());
            // The bare access token is passed here, because no context with a header value exists
            // yet.
            var currentUser = await client.GetCurrentUserAsync(accessToken, clientId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(currentUser.Group?.Uuid))
            {
                groupUuid = currentUser.Group.Uuid;
                SetPlatformGroupUuid(LabPlatform.Medit, groupUuid);
                _secretsStore.Save(_secrets);
            }
        }

        // Reached with a blank UUID when nothing was stored and the lookup returned no group.
        if (string.IsNullOrWhiteSpace(groupUuid))
        {
            throw new InvalidOperationException(T(
                "Connexion Medit valide, mais aucun laboratoire/groupe n'a été trouvé sur ce compte.",
                "Medit connection is valid, but no lab/group was found for this account."));
        }

        return MeditApiAuthorizationContext.FromAccessToken(accessToken, clientId, groupUuid);
    }

    /// <summary>
    /// Returns without checking when the platform is not Medit or the scope string is blank.
    /// Otherwise it splits the scopes on spaces, commas, semicolons, tabs and line breaks, and
    /// compares them ignoring case. For example, "a, B;c" gives {a, B, c}, so a required "b" counts
    /// as granted.
    /// </summary>
    private void ValidateMeditScopesOrThrow(LabPlatform platform, string scopes)
    {
        if (platform != LabPlatform.Medit || string.IsNullOrWhiteSpace(scopes))
        {
            return;
        }

        var grantedScopes = scopes
            .Split([' ', ',', ';', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missingScopes = RequiredMeditScopes
            .Where(scope => !grantedScopes.Contains(scope))
            .ToArray();
        if (missingScopes.Length == 0)
        {
            return;
        }

        // Lists every missing scope in one message rather than stopping at the first.
        throw new InvalidOperationException(T(
            "Autorisations Medit incomplètes. Scopes manquants: " + string.Join(", ", missingScopes) + ". Relance \"Connexion à Medit\" pour autoriser tous les accès requis.",
            "Incomplete Medit permissions. Missing scopes: " + string.Join(", ", missingScopes) + ". Re-run \"Medit connection\" to authorize all required access."));
    }

    /// <summary>
    /// Sends the accept request with a print count of 0. An unsuccessful response is raised as an
    /// exception carrying the server's message.
    /// </summary>
    private async Task AcceptMeditOrderWithTokenAsync(
        MeditApiClient apiClient,
        MeditApiAuthorizationContext context,
        string orderNumber,
        CancellationToken cancellationToken)
    {
        var printCount = 0;
        var request = new MeditAcceptOrderRequest(orderNumber, context.GroupUuid, printCount);
        var response = await apiClient.AcceptOrderWithTokenAsync(request, context.AuthorizationHeaderValue, context.ClientId, cancellationToken);
        if (!response.Success)
        {
            throw new InvalidOperationException(response.Message);
        }
    }

    private static bool IsFallbackMeditOrderId(string orderNumber)
    {
        return orderNumber.StartsWith("CASE-", StringComparison.OrdinalIgnoreCase);
    }
}
