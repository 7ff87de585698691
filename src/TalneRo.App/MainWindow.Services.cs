/*
 * Drives the DS Core connector test buttons on the main window: listing requested orders, reading
 * the first order's detail, a test download, printing the latest test PDF, and a final test that
 * downloads, prints and then accepts an order. Each handler disables the connector test buttons,
 * shows a muted progress line, runs under its own timeout, then paints the result text green or
 * red and re-enables the buttons in a finally block. API authorization failures go through
 * HandleExpiredDsCoreSession, which drops the stored DS Core tokens, saves the secrets and flags
 * the platform for reconnection. Listing and detail calls retry once after a token refresh on 401
 * or 403, and listing also retries once with a "Bearer " prefix.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Net.Http;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors.DsCore;
using TalneRo.Infrastructure.Connectors.DsCore;
using System.Text.Json;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lists requested orders under a 30-second limit. A count of zero gives the "no order visible"
    /// message; otherwise the count is shown and the numbered preview is appended.
    /// </summary>
    private async void TestDsCoreApiButton_Click(object sender, RoutedEventArgs e)
    {
        // Turned off before any await so another connector test cannot start while this one runs;
        // the finally block turns them back on whatever the outcome.
        SetConnectorTestButtonsEnabled(false);
        DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        DsCoreApiTestResultTextBlock.Text = T("Test DS Core en cours...", "Testing DS Core...");

        try
        {
            // When the 30 seconds run out, the token cancels the request and surfaces as the
            // OperationCanceledException caught below; the source is disposed when the try block
            // exits.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var result = await ListDsCoreRequestedOrdersAsync(timeout.Token);
            var message = result.Orders.Count == 0
                ? T("DS Core API OK : aucune commande demandée visible pour ce compte.", "DS Core API OK: no requested order visible for this account.")
                : T($"DS Core API OK : {result.Orders.Count} commande(s) demandée(s) visible(s).", $"DS Core API OK: {result.Orders.Count} visible requested order(s).");

            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            DsCoreApiTestResultTextBlock.Text = message + BuildDsCoreSafeOrderPreview(result);
        }
        catch (DsCoreApiException ex) when (IsAuthorizationError(ex))
        {
            // The filtered catch has to come before the general DsCoreApiException catch, or
            // expired sessions would only show a status code and the stored tokens would stay in
            // place.
            HandleExpiredDsCoreSession();
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = BuildDsCoreExpiredSessionMessage();
        }
        catch (DsCoreApiException ex)
        {
            // Any other API failure shows the numeric HTTP status code followed by the reason
            // phrase.
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T(
                $"Test DS Core échoué : {(int)ex.StatusCode} {ex.ReasonPhrase}",
                $"DS Core test failed: {(int)ex.StatusCode} {ex.ReasonPhrase}");
        }
        catch (OperationCanceledException)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test DS Core interrompu : délai dépassé.", "DS Core test interrupted: timeout.");
        }
        catch (Exception ex)
        {
            // Anything not handled above shows its raw exception message after the localized
            // prefix.
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test DS Core impossible : ", "DS Core test failed: ") + ex.Message;
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Same flow as the listing test, but it fetches the full record of the first requested order
    /// and shows only counts and presence flags from it.
    /// </summary>
    private async void TestDsCoreOrderDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        SetConnectorTestButtonsEnabled(false);
        DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        DsCoreApiTestResultTextBlock.Text = T("Test du détail DS Core en cours...", "Testing DS Core order details...");

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Lists first and then fetches detail. An empty list throws InvalidOperationException,
            // which lands in the general catch.
            var firstOrder = await TestDsCoreFirstOrderDetailAsync(timeout.Token);

            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            DsCoreApiTestResultTextBlock.Text = BuildDsCoreSafeOrderDetailPreview(firstOrder);
        }
        catch (DsCoreApiException ex) when (IsAuthorizationError(ex))
        {
            HandleExpiredDsCoreSession();
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = BuildDsCoreExpiredSessionMessage();
        }
        catch (DsCoreApiException ex)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T(
                $"Test détail DS Core échoué : {(int)ex.StatusCode} {ex.ReasonPhrase}",
                $"DS Core detail test failed: {(int)ex.StatusCode} {ex.ReasonPhrase}");
        }
        catch (OperationCanceledException)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test détail DS Core interrompu : délai dépassé.", "DS Core detail test interrupted: timeout.");
        }
        catch (Exception ex)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test détail DS Core impossible : ", "DS Core detail test failed: ") + ex.Message;
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Has a five-minute limit, longer than the 30 seconds for listing, because this path saves the
    /// case files to a local folder.
    /// </summary>
    private async void TestDsCoreDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        SetConnectorTestButtonsEnabled(false);
        DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        DsCoreApiTestResultTextBlock.Text = T("Téléchargement test DS Core en cours...", "Testing DS Core download...");

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var result = await TestDsCoreFirstRequestedDownloadAsync(timeout.Token);

            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            DsCoreApiTestResultTextBlock.Text = BuildDsCoreDownloadTestPreview(result);
        }
        catch (DsCoreApiException ex) when (IsAuthorizationError(ex))
        {
            HandleExpiredDsCoreSession();
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = BuildDsCoreExpiredSessionMessage();
        }
        catch (DsCoreApiException ex)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T(
                $"Test téléchargement DS Core échoué : {(int)ex.StatusCode} {ex.ReasonPhrase}",
                $"DS Core download test failed: {(int)ex.StatusCode} {ex.ReasonPhrase}");
        }
        catch (OperationCanceledException)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test téléchargement DS Core interrompu : délai dépassé.", "DS Core download test interrupted: timeout.");
        }
        catch (Exception ex)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test téléchargement DS Core impossible : ", "DS Core download test failed: ") + ex.Message;
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Works only on local files, so it has no DsCoreApiException catch. When no test PDF is found,
    /// the InvalidOperationException tells the user to run the download test first and is reported
    /// through the general catch.
    /// </summary>
    private async void TestDsCorePrintButton_Click(object sender, RoutedEventArgs e)
    {
        SetConnectorTestButtonsEnabled(false);
        DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        DsCoreApiTestResultTextBlock.Text = T("Impression test DS Core en cours...", "Testing DS Core print...");

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var pdfPath = FindLatestDsCoreTestPdfPath();
            if (pdfPath is null)
            {
                throw new InvalidOperationException(T(
                    "Aucune fiche PDF DS Core test trouvée. Lance d'abord \"Tester téléchargement DS Core\".",
                    "No DS Core test PDF found. Run \"Test DS Core download\" first."));
            }

            // Uses the window-wide _printCopies count, which is echoed in the success text.
            await CreateCaseSheetPrinter().PrintAsync(pdfPath, _printCopies, timeout.Token);

            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            DsCoreApiTestResultTextBlock.Text =
                T("Impression test DS Core envoyée.", "DS Core test print sent.") + Environment.NewLine +
                "PDF: " + pdfPath + Environment.NewLine +
                $"{T("Copies", "Copies")}: {_printCopies}";
        }
        catch (OperationCanceledException)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test impression DS Core interrompu : délai dépassé.", "DS Core print test interrupted: timeout.");
        }
        catch (Exception ex)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test impression DS Core impossible : ", "DS Core print test failed: ") + ex.Message;
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// The seven-minute limit covers download, print and accept together under one token. The steps
    /// run in this order, so an order is accepted only after its sheet has printed without
    /// throwing.
    /// </summary>
    private async void TestDsCoreAcceptButton_Click(object sender, RoutedEventArgs e)
    {
        SetConnectorTestButtonsEnabled(false);
        DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["MutedForegroundBrush"];
        DsCoreApiTestResultTextBlock.Text = T("Test final DS Core en cours : téléchargement, impression, puis acceptation...", "Final DS Core test running: download, print, then accept...");

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(7));
            var result = await TestDsCoreFirstRequestedDownloadAsync(timeout.Token);
            var pdfPath = result.FolderResult.PdfPath;
            // A missing or blank PDF path stops the flow here, before the print and accept steps,
            // so the order is left unaccepted.
            if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            {
                throw new InvalidOperationException(T(
                    "La fiche PDF du cas téléchargé est introuvable. La commande n'a pas été acceptée.",
                    "The downloaded case PDF was not found. The order was not accepted."));
            }

            // The copy count comes from the downloaded case through GetCaseSheetPrintCopies, not
            // from _printCopies as in the print-only test.
            await CreateCaseSheetPrinter().PrintAsync(pdfPath, GetCaseSheetPrintCopies(result.DentalCase), timeout.Token);

            // ExternalOrderId is preferred and LocalCaseCode is the fallback. The null-forgiving
            // operators below assume at least one of them is set.
            var orderId = result.DentalCase.ExternalOrderId ?? result.DentalCase.LocalCaseCode;
            await AcceptDsCoreOrderWithTokenAsync(orderId!, timeout.Token);

            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["GreenBrush"];
            DsCoreApiTestResultTextBlock.Text = BuildDsCoreFinalTestPreview(result, pdfPath, orderId!);
        }
        catch (DsCoreApiException ex) when (IsAuthorizationError(ex))
        {
            HandleExpiredDsCoreSession();
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = BuildDsCoreExpiredSessionMessage();
        }
        catch (DsCoreApiException ex)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T(
                $"Test final DS Core échoué : {(int)ex.StatusCode} {ex.ReasonPhrase}",
                $"Final DS Core test failed: {(int)ex.StatusCode} {ex.ReasonPhrase}");
        }
        catch (OperationCanceledException)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test final DS Core interrompu : délai dépassé.", "Final DS Core test interrupted: timeout.");
        }
        catch (Exception ex)
        {
            DsCoreApiTestResultTextBlock.Foreground = (Brush)Resources["RedBrush"];
            DsCoreApiTestResultTextBlock.Text = T("Test final DS Core impossible : ", "Final DS Core test failed: ") + ex.Message;
        }
        finally
        {
            SetConnectorTestButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Recognises a missing-token failure only by its message text, in French or English and
    /// ignoring case. Changing the wording of those messages elsewhere breaks this match.
    /// </summary>
    private static bool IsMissingDsCoreAuthorization(InvalidOperationException exception)
    {
        return exception.Message.Contains("token DS Core valide", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("valid DS Core token", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the InnerException chain and returns true at the first DsCoreApiException that
    /// IsAuthorizationError accepts. For example, an InvalidOperationException wrapping a 401
    /// DsCoreApiException returns true; a chain with no such exception ends at null and returns
    /// false.
    /// </summary>
    private static bool IsWrappedDsCoreAuthorizationFailure(Exception exception)
    {
        Exception? current = exception;
        while (current is not null)
        {
            if (current is DsCoreApiException api && IsAuthorizationError(api))
            {
                return true;
            }

            current = current.InnerException;
        }

        return false;
    }

    /// <summary>
    /// The reconnect flag is read before it is set, so the tray notification appears only when the
    /// platform moves from connected to reconnect-required. Repeated failures after that stay
    /// silent. Tokens are cleared and the secrets saved before the flag is set.
    /// </summary>
    private void HandleExpiredDsCoreSession()
    {
        const LabPlatform platform = LabPlatform.DsCore;
        var wasReconnectRequired = IsPlatformReconnectRequired(platform);
        ClearPlatformTokens(platform);
        _secretsStore.Save(_secrets);
        MarkPlatformReconnectRequired(platform);

        if (!wasReconnectRequired)
        {
            ShowPlatformReconnectTrayNotification(
                T("DS Core deconnecte", "DS Core disconnected"),
                T("La session DS Core a expire. Reconnexion necessaire.", "The DS Core session expired. Reconnect required."));
        }
    }

    /// <summary>
    /// Tells the user how to re-authorize and that the saved credentials are kept; only the token
    /// is cleared.
    /// </summary>
    private string BuildDsCoreExpiredSessionMessage()
    {
        return T(
            "Session DS Core expiree ou refusee. Clique sur la carte DS Core indiquee \"Reconnexion necessaire\", puis sur \"Enregistrer et connecter\" pour relancer l'autorisation. Les identifiants restent enregistres.",
            "DS Core session expired or was rejected. Click the DS Core card marked \"Reconnect required\", then \"Save and connect\" to authorize again. Credentials remain saved.");
    }

    /// <summary>
    /// Returns an empty string when there are no orders, so the handler's message stands alone.
    /// Otherwise it lists at most the first ten orders with code, state and date, and no patient
    /// fields. For example, an order with a blank ReadableId, Id "abc", state "REQUESTED" and no
    /// UpdatedAt gives "1. abc | REQUESTED | " followed by its creation date.
    /// </summary>
    private string BuildDsCoreSafeOrderPreview(DsCoreListOrdersResult result)
    {
        if (result.Orders.Count == 0)
        {
            return string.Empty;
        }

        var lines = result.Orders
            .Take(10)
            .Select((order, index) =>
            {
                // A blank ReadableId falls back to Id, and a blank state is shown as "-".
                var label = string.IsNullOrWhiteSpace(order.ReadableId) ? order.Id : order.ReadableId;
                var state = string.IsNullOrWhiteSpace(order.State) ? "-" : order.State;
                // UpdatedAt is shown in local time with hours and minutes. Without it, only the
                // CreatedAt date is shown.
                var date = order.UpdatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                    ?? order.CreatedAt.ToString("dd/MM/yyyy");
                // Select's index starts at zero, so one is added to number the lines from 1.
                return $"{index + 1}. {label} | {state} | {date}";
            });

        return Environment.NewLine + T("Aperçu des commandes demandées, sans données patient :", "Preview of requested orders, without patient data:") + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Parses the order's raw JSON and reports only array sizes and whether some objects are
    /// present, never their contents. Invalid JSON throws from Parse and is reported by the
    /// caller's general catch. The document is disposed on return.
    /// </summary>
    private string BuildDsCoreSafeOrderDetailPreview(DsCoreOrderSummary order)
    {
        using var document = JsonDocument.Parse(order.RawPayload);
        var root = document.RootElement;
        var label = string.IsNullOrWhiteSpace(order.ReadableId) ? order.Id : order.ReadableId;
        var state = string.IsNullOrWhiteSpace(order.State) ? "-" : order.State;
        // CountJsonArray and HasObject read named top-level properties of the root, so files,
        // items, externalFiles and the patient, user, account and performingLab entries are looked
        // up there.
        var fileCount = CountJsonArray(root, "files");
        var itemCount = CountJsonArray(root, "items");
        var externalFileCount = CountJsonArray(root, "externalFiles");
        var hasPatient = HasObject(root, "patient");
        var hasUser = HasObject(root, "user");
        var hasAccount = HasObject(root, "account");
        var hasPerformingLab = HasObject(root, "performingLab");
        // EnumerateObject is valid only on an object, so a root of any other kind reports zero
        // top-level fields.
        var topLevelProperties = root.ValueKind == JsonValueKind.Object
            ? root.EnumerateObject().Count()
            : 0;

        return T("Détail DS Core OK pour la première commande demandée visible.", "DS Core detail OK for the first visible requested order.") + Environment.NewLine +
            T("Résumé sans données patient :", "Summary without patient data:") + Environment.NewLine +
            "Code: " + label + Environment.NewLine +
            "Status: " + state + Environment.NewLine +
            "Date: " + (order.UpdatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? order.CreatedAt.ToString("dd/MM/yyyy")) + Environment.NewLine +
            $"Files: {fileCount}" + Environment.NewLine +
            $"External files: {externalFileCount}" + Environment.NewLine +
            $"Items: {itemCount}" + Environment.NewLine +
            "Patient field: " + FormatBoolean(hasPatient) + Environment.NewLine +
            "User field: " + FormatBoolean(hasUser) + Environment.NewLine +
            "Account field: " + FormatBoolean(hasAccount) + Environment.NewLine +
            "Performing lab field: " + FormatBoolean(hasPerformingLab) + Environment.NewLine +
            $"Top-level fields: {topLevelProperties}";
    }

    /// <summary>
    /// Summarises the download as numbered steps. The STL, PLY and Exocad flags come from the
    /// download settings, and the three other format options are fixed to false for DS Core.
    /// </summary>
    private string BuildDsCoreDownloadTestPreview(DsCoreDownloadTestResult result)
    {
        var dentalCase = result.DentalCase;
        var folder = result.FolderResult;
        var formats = CreateFormatLabel(
            result.DownloadSettings.DownloadStl,
            result.DownloadSettings.DownloadPly,
            result.DownloadSettings.DownloadExocad,
            false,
            false,
            false,
            "exocad");

        // The PDF step reports yes or no only from whether PdfPath is null; it does not check that
        // the file exists.
        return T("Téléchargement test DS Core OK. La commande n'a pas été modifiée côté DS Core.", "DS Core test download OK. The order was not changed in DS Core.") + Environment.NewLine +
            T("Étapes testées :", "Tested steps:") + Environment.NewLine +
            "1. " + T("Commande demandée trouvée", "Requested order found") + " : " + dentalCase.TrackingCode + Environment.NewLine +
            "2. " + T("Détail commande lu", "Order details read") + " : OK" + Environment.NewLine +
            "3. " + T("Fiche PDF", "PDF case sheet") + " : " + (folder.PdfPath is null ? T("non", "no") : T("oui", "yes")) + Environment.NewLine +
            "4. " + T("Formats demandés", "Requested formats") + " : " + formats + Environment.NewLine +
            $"5. {T("Fichiers 3D enregistrés", "3D files saved")} : {folder.ScanFileCount}" + Environment.NewLine +
            $"6. {T("Fichiers source enregistrés", "Source files saved")} : {folder.SourceFileCount}" + Environment.NewLine +
            T("Dossier test", "Test folder") + " : " + folder.CaseFolderPath;
    }

    /// <summary>
    /// Reports the downloaded file count, the printed PDF path, the accepted tracking code and the
    /// order ID that was sent to the accept call.
    /// </summary>
    private string BuildDsCoreFinalTestPreview(DsCoreDownloadTestResult result, string pdfPath, string orderId)
    {
        var dentalCase = result.DentalCase;
        var folder = result.FolderResult;

        return T("Test final DS Core OK. Téléchargement, impression et acceptation terminés.", "Final DS Core test OK. Download, print and accept completed.") + Environment.NewLine +
            $"1. {T("Fichiers téléchargés", "Files downloaded")} : {folder.ScanFileCount}" + Environment.NewLine +
            "2. " + T("Fiche imprimée", "Case sheet printed") + " : " + pdfPath + Environment.NewLine +
            "3. " + T("Commande acceptée", "Order accepted") + " : " + dentalCase.TrackingCode + Environment.NewLine +
            "Order ID: " + orderId + Environment.NewLine +
            T("Dossier", "Folder") + " : " + folder.CaseFolderPath;
    }

    /// <summary>
    /// Builds options from the resolved base URL each time, so a changed endpoint override is
    /// picked up on the next call.
    /// </summary>
    private static DsCoreApiOptions CreateDsCoreApiOptions()
    {
        return new DsCoreApiOptions(ResolveDsCoreApiBaseUrl());
    }

    /// <summary>
    /// An override is used only when it is non-blank and parses as an absolute URI; anything else
    /// falls back to the built-in default without an error. Trailing slashes are trimmed, so an
    /// override ending in "/" is returned without it.
    /// </summary>
    private static string ResolveDsCoreApiBaseUrl()
    {
        var overrideSettings = GetPlatformEndpointOverride(LabPlatform.DsCore);
        if (!string.IsNullOrWhiteSpace(overrideSettings?.ApiBaseUrl)
            && Uri.TryCreate(overrideSettings.ApiBaseUrl, UriKind.Absolute, out var overrideUri))
        {
            return overrideUri.ToString().TrimEnd('/');
        }

        return DsCoreOAuthDefaults.ApiBaseUrl;
    }
    /// <summary>
    /// Gets a usable token and lists orders. On a 401 or 403 it attempts a single refresh. If the
    /// refresh fails or leaves no token, the original exception is rethrown; a second failure with
    /// the new token propagates as is.
    /// </summary>
    private async Task<DsCoreListOrdersResult> ListDsCoreRequestedOrdersAsync(CancellationToken cancellationToken, DateTimeOffset? updatedAfter = null)
    {
        var accessToken = await GetUsablePlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken);

        try
        {
            return await ListDsCoreOrdersWithTokenAsync(accessToken, updatedAfter, cancellationToken);
        }
        catch (DsCoreApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            if (!await TryRefreshPlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken))
            {
                throw;
            }

            var refreshedToken = GetPlatformAccessToken(LabPlatform.DsCore);
            if (string.IsNullOrWhiteSpace(refreshedToken))
            {
                throw;
            }

            return await ListDsCoreOrdersWithTokenAsync(refreshedToken, updatedAfter, cancellationToken);
        }
    }

    /// <summary>
    /// Creates a new HttpClient for each call and disposes it when the call returns. It requests 50
    /// orders, filtered to the REQUESTED state and limited to the listed fields.
    /// </summary>
    private static async Task<DsCoreListOrdersResult> ListDsCoreOrdersWithTokenAsync(string accessToken, DateTimeOffset? updatedAfter, CancellationToken cancellationToken)
    {
        using var httpClient = new HttpClient();
        var apiClient = new DsCoreApiClient(httpClient, CreateDsCoreApiOptions());

        try
        {
            // The first attempt sends the token as stored. If it is rejected with 401 or 403 and
            // lacks a "Bearer " prefix, the second call adds one, so both raw and prefixed tokens
            // work; a token that already has the prefix is not retried.
            return await apiClient.ListOrdersAsync(accessToken, new DsCoreListOrdersRequest(
                50,
                null,
                BuildDsCoreRequestedOrderFilter(updatedAfter),
                "name,readable_id,state,patient,user,account,create_time,update_time"), cancellationToken);
        }
        catch (DsCoreApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
            && !accessToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return await apiClient.ListOrdersAsync("Bearer " + accessToken, new DsCoreListOrdersRequest(
                50,
                null,
                BuildDsCoreRequestedOrderFilter(updatedAfter),
                "name,readable_id,state,patient,user,account,create_time,update_time"), cancellationToken);
        }
    }

    /// <summary>
    /// Always limits the listing to REQUESTED orders. When updatedAfter is given, it adds an
    /// update_time lower bound, so a caller can list only orders changed since a given point.
    /// </summary>
    private static string BuildDsCoreRequestedOrderFilter(DateTimeOffset? updatedAfter)
    {
        const string requestedOnly = "state = \"REQUESTED\"";
        if (!updatedAfter.HasValue)
        {
            return requestedOnly;
        }

        // The value is converted to UTC and written in round-trip "O" format with invariant
        // culture, so a time of 10:00 at +02:00 is written with T08:00:00.0000000Z whatever the
        // user's regional settings.
        var formatted = updatedAfter.Value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
        return $"{requestedOnly} AND update_time >= \"{formatted}\"";
    }

    /// <summary>
    /// Takes the first order from the requested listing, which may already have refreshed the
    /// token, then fetches that order's full record with the same single refresh-and-retry on 401
    /// or 403.
    /// </summary>
    private async Task<DsCoreOrderSummary> TestDsCoreFirstOrderDetailAsync(CancellationToken cancellationToken)
    {
        var result = await ListDsCoreRequestedOrdersAsync(cancellationToken);
        var firstOrder = result.Orders.FirstOrDefault() ?? throw new InvalidOperationException(T("Aucune commande DS Core demandée visible pour tester le détail.", "No requested DS Core order visible to test details."));
        // The token is fetched again after listing rather than reused, so a token refreshed during
        // listing is the one sent for the detail request.
        var accessToken = await GetUsablePlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken);

        try
        {
            return await GetDsCoreOrderWithTokenAsync(accessToken, firstOrder.Id, cancellationToken);
        }
        catch (DsCoreApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            if (!await TryRefreshPlatformAccessTokenAsync(LabPlatform.DsCore, cancellationToken))
            {
                throw;
            }

            // Re-reads the stored token after a successful refresh. A blank value rethrows the
            // original authorization error instead of retrying with an empty token.
            var refreshedToken = GetPlatformAccessToken(LabPlatform.DsCore);
            if (string.IsNullOrWhiteSpace(refreshedToken))
            {
                throw;
            }

            return await GetDsCoreOrderWithTokenAsync(refreshedToken, firstOrder.Id, cancellationToken);
        }
    }
}
