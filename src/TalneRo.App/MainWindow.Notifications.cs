/*
 * Handles the main window's user-facing notices and status: low-disk warnings, new-case popups
 * with a tray balloon as fallback, the error list, print-failure retry counting and license state
 * refresh. Every error goes through AddErrorMessage, which puts it at the top of the error list,
 * raises the unseen count and tray badge, and appends a local history entry. Popups share two
 * fields, the single active window and its 10-second DispatcherTimer, and
 * CloseActiveCaseNotificationWindow clears both before a new popup takes them. License refresh is
 * guarded against re-entry and checks the key locally first, then against the server, before it
 * updates the UI and may force the subscription view. The rest holds list filters, small
 * formatting helpers, and the merge of settings and secrets from an installed application data
 * folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalneRo.App.Printing;
using TalneRo.Core.Cases;
using TalneRo.Core.Licensing;
using TalneRo.Infrastructure.Logging;

namespace TalneRo.App;

public partial class MainWindow
{
    /// <summary>
    /// Re-evaluates the destination path typed in the text box on each call, showing or hiding the
    /// low-disk card, and adds an error entry at most once per cooldown period.
    /// </summary>
    private void RefreshDiskSpaceWarning()
    {
        // Returns early while the card element is still null, so calls made before the visual tree
        // exists do nothing.
        if (LowDiskSpaceWarningCard is null) return;

        var destination = DestinationPathTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(destination))
        {
            LowDiskSpaceWarningCard.Visibility = Visibility.Collapsed;
            return;
        }

        // Walks up parent folders until one exists, so a destination not yet created still
        // measures the drive it would live on; for example C:\Cases\Lab\New with only C:\Cases
        // present probes C:\Cases. GetDirectoryName returns null at a root, which ends the loop.
        var probePath = destination;
        while (!string.IsNullOrWhiteSpace(probePath) && !Directory.Exists(probePath))
        {
            probePath = Path.GetDirectoryName(probePath);
        }

        // When no ancestor exists, probePath ends null and the raw destination is probed instead;
        // a null result (size unknown) hides the card just as enough free space would.
        var freeBytes = NativeMethods.TryGetAvailableFreeBytes(probePath ?? destination);
        if (!freeBytes.HasValue || freeBytes.Value >= LowDiskSpaceThresholdBytes)
        {
            LowDiskSpaceWarningCard.Visibility = Visibility.Collapsed;
            return;
        }

        // Uses binary units, so 5,368,709,120 free bytes shows as 5.0 with one decimal.
        var freeGb = freeBytes.Value / 1024d / 1024d / 1024d;
        LowDiskSpaceWarningTextBlock.Text = T(
            $"Espace disque faible sur le dossier de destination : {freeGb:0.0} Go restants. Le telechargement des prochains cas pourrait echouer.",
            $"Low disk space on the destination folder: {freeGb:0.0} GB remaining. Downloading upcoming cases could fail.");
        LowDiskSpaceWarningCard.Visibility = Visibility.Visible;

        // The card is refreshed on every call, but the error entry is throttled: the timestamp is
        // only stored when a message is actually added, so calls within
        // LowDiskSpaceNotificationCooldown of the last message add nothing.
        var now = DateTimeOffset.UtcNow;
        if (_lastLowDiskSpaceNotificationUtc is { } last && now - last < LowDiskSpaceNotificationCooldown)
        {
            return;
        }

        _lastLowDiskSpaceNotificationUtc = now;
        AddErrorMessage(string.Concat($"{DateTime.Now:HH:mm} - TalneRo - ", T(
            $"Espace disque faible sur le dossier de destination ({freeGb:0.0} Go restants).",
            $"Low disk space on the destination folder ({freeGb:0.0} GB remaining).")));
    }

    /// <summary>
    /// Maps each DayOfWeek to a short label picked by T from the French and English pair; any value
    /// outside the seven members yields an empty string.
    /// </summary>
    private string GetShortDayLabel(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Monday => T("Lun", "Mon"),
            DayOfWeek.Tuesday => T("Mar", "Tue"),
            DayOfWeek.Wednesday => T("Mer", "Wed"),
            DayOfWeek.Thursday => T("Jeu", "Thu"),
            DayOfWeek.Friday => T("Ven", "Fri"),
            DayOfWeek.Saturday => T("Sam", "Sat"),
            DayOfWeek.Sunday => T("Dim", "Sun"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Reads every manifest.json under the destination root, recursively, and returns true at the
    /// first one whose platform display name and externalOrderId both match, case-insensitively.
    /// Every call rereads all manifests, so its cost grows with the number of case folders.
    /// </summary>
    private static bool IsCaseAlreadyDownloaded(string destinationRoot, LabPlatform platform, string externalOrderId)
    {
        // Blank inputs or a missing root mean "not downloaded" rather than an error.
        if (string.IsNullOrWhiteSpace(destinationRoot) ||
            string.IsNullOrWhiteSpace(externalOrderId) ||
            !Directory.Exists(destinationRoot))
        {
            return false;
        }

        try
        {
            foreach (var manifestPath in Directory.EnumerateFiles(destinationRoot, "manifest.json", SearchOption.AllDirectories))
            {
                // A manifest that cannot be read or parsed is skipped so that later files are
                // still checked; the outer catch turns an enumeration failure partway through the
                // tree into false.
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
                    var root = document.RootElement;
                    var rootPlatform = ReadManifestString(root, "platform");
                    var rootOrderId = ReadManifestString(root, "externalOrderId");
                    if (string.Equals(rootPlatform, platform.DisplayName(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(rootOrderId, externalOrderId, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Returns text only when the element is an object and the property holds a JSON string; a
    /// number, null or missing property gives null, which never equals the non-blank values it is
    /// compared with.
    /// </summary>
    private static string? ReadManifestString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Stores the item before anything is shown, then plays a sound, tries the popup and falls back
    /// to a balloon; each step has its own catch, so a notification failure never reaches the
    /// caller.
    /// </summary>
    private void ShowNewCaseTrayNotification(
        DentalCase dentalCase,
        string trackingCode,
        ActivityItem activityItem)
    {
        _lastNotifiedActivityItem = activityItem;
        var title = T("Nouveau cas detecte", "New case detected");
        var detail = $"{dentalCase.Platform.DisplayName()} - {trackingCode}";

        try
        {
            SystemSounds.Exclamation.Play();
        }
        catch
        {
        }

        try
        {
            // Returning on success means the balloon appears only when building or showing the
            // popup threw.
            ShowNewCasePopupNotification(title, detail, activityItem);
            return;
        }
        catch
        {
        }

        try
        {
            _trayIcon.BalloonTipTitle = title;
            _trayIcon.BalloonTipText = detail;
            _trayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            _trayIcon.ShowBalloonTip(10000);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps at most one popup: the previous window and its timer are closed before this one is
    /// built and stored.
    /// </summary>
    private void ShowNewCasePopupNotification(string title, string detail, ActivityItem? activityItem = null)
    {
        CloseActiveCaseNotificationWindow();

        var popupWindow = BuildCaseNotificationWindow(title, detail, activityItem);
        _activeCaseNotificationWindow = popupWindow;
        // Positions the popup once it has loaded, at the bottom-right of the work area with a 16
        // px margin, but never closer than 8 px to the top-left; with a 1920x1040 work area this
        // gives Left 1564 and Top 940.
        popupWindow.Loaded += (_, _) =>
        {
            var workArea = SystemParameters.WorkArea;
            popupWindow.Left = Math.Max(workArea.Left + 8, workArea.Right - popupWindow.Width - 16);
            popupWindow.Top = Math.Max(workArea.Top + 8, workArea.Bottom - popupWindow.Height - 16);
        };
        // Clears the field only if it still points at this window, so an older popup that closes
        // late cannot erase a newer popup's reference.
        popupWindow.Closed += (_, _) =>
        {
            if (ReferenceEquals(_activeCaseNotificationWindow, popupWindow))
            {
                _activeCaseNotificationWindow = null;
            }
        };

        popupWindow.Show();

        // The timer is created after Show; its first tick calls CloseActiveCaseNotificationWindow,
        // which stops and drops the timer, so it fires at most once.
        _caseNotificationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        _caseNotificationTimer.Tick += (_, _) => CloseActiveCaseNotificationWindow();
        _caseNotificationTimer.Start();
    }

    /// <summary>
    /// Builds a borderless, transparent, topmost 340x84 window holding the logo and two lines of
    /// text. Colours follow _isDarkTheme as it is when the window is built, and ShowActivated false
    /// keeps the window from taking focus.
    /// </summary>
    private Window BuildCaseNotificationWindow(string title, string detail, ActivityItem? activityItem)
    {
        var backgroundBrush = _isDarkTheme ? BrushFrom("#0B1D33") : BrushFrom("#FFFFFF");
        var borderBrush = _isDarkTheme ? BrushFrom("#2A4A77") : BrushFrom("#DCE3EC");
        var titleBrush = _isDarkTheme ? BrushFrom("#FFFFFF") : BrushFrom("#0F1728");
        var detailBrush = _isDarkTheme ? BrushFrom("#D7E6FF") : BrushFrom("#4A5C76");
        var logoUri = new Uri("pack://application:,,,/Assets/logo-talnero.png", UriKind.Absolute);

        var logoImage = new System.Windows.Controls.Image
        {
            Width = 34,
            Height = 34,
            Source = new System.Windows.Media.Imaging.BitmapImage(logoUri),
            Stretch = Stretch.Uniform,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 10, 0)
        };

        var titleTextBlock = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = titleBrush
        };

        var detailTextBlock = new TextBlock
        {
            Text = detail,
            FontSize = 12,
            Foreground = detailBrush,
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var textPanel = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Children =
            {
                titleTextBlock,
                detailTextBlock
            }
        };

        var contentPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                logoImage,
                textPanel
            }
        };

        var border = new Border
        {
            Background = backgroundBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = contentPanel
        };

        var window = new Window
        {
            Width = 340,
            Height = 84,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            ShowActivated = false,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Content = border
        };

        // The same handler is attached to both the window and the border, so a click anywhere
        // opens the activity item; with a null item the click does nothing.
        MouseButtonEventHandler openAction = (_, _) => TryOpenActivityFromNotification(activityItem);

        window.MouseLeftButtonUp += openAction;
        border.MouseLeftButtonUp += openAction;

        return window;
    }

    /// <summary>
    /// Returns true as soon as the work is queued, not when it finishes. Loaded priority lets
    /// ShowFromTray and the view switch settle before the list selects and scrolls to the item.
    /// </summary>
    private bool TryOpenActivityFromNotification(ActivityItem? activityItem)
    {
        if (activityItem is null)
        {
            return false;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            ShowFromTray();
            // Vide le filtre pour garantir que le cas cible est visible.
            ActivitySearchTextBox.Text = string.Empty;
            SetActiveView(AppView.Activity);
            ActivityListBox.SelectedItem = activityItem;
            ActivityListBox.ScrollIntoView(activityItem);
        }),
        DispatcherPriority.Loaded);

        return true;
    }

    /// <summary>
    /// Opens an existing folder through the shell. The path is trimmed and made absolute; if
    /// GetFullPath throws, the trimmed text is used. The result is false for a blank path, a
    /// missing folder or a launch that throws.
    /// </summary>
    private bool TryOpenCaseFolder(string? caseFolderPath)
    {
        if (string.IsNullOrWhiteSpace(caseFolderPath))
        {
            return false;
        }

        var normalizedPath = caseFolderPath.Trim();
        try
        {
            normalizedPath = Path.GetFullPath(normalizedPath);
        }
        catch
        {
        }

        if (!Directory.Exists(normalizedPath))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = normalizedPath,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Safe to call repeatedly: it stops and drops the timer, then clears the window field before
    /// Close, so the Closed handler's reference check finds nothing left to clear. Exceptions from
    /// Close are ignored.
    /// </summary>
    private void CloseActiveCaseNotificationWindow()
    {
        _caseNotificationTimer?.Stop();
        _caseNotificationTimer = null;

        var popupWindow = _activeCaseNotificationWindow;
        if (popupWindow is null)
        {
            return;
        }

        _activeCaseNotificationWindow = null;

        try
        {
            popupWindow.Close();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Produces lines such as "14:05 - text" in 24-hour time.
    /// </summary>
    private static string FormatActivityStep(DateTime timestamp, string text)
    {
        return $"{timestamp:HH:mm} - {text}";
    }

    /// <summary>
    /// Formats a French weekday name followed by dd/MM and capitalises only the first letter, so
    /// "lundi" becomes "Lundi".
    /// </summary>
    private static string FormatActivityDateLabel(DateTime timestamp)
    {
        var culture = CultureInfo.GetCultureInfo("fr-FR");
        var baseLabel = timestamp.ToString("dddd dd/MM", culture);
        // The length check protects destination[0] inside the callback; string.Create fills the
        // new string directly from the span copy.
        return baseLabel.Length == 0
            ? string.Empty
            : string.Create(baseLabel.Length, baseLabel, static (destination, source) =>
            {
                source.AsSpan().CopyTo(destination);
                destination[0] = char.ToUpper(destination[0], CultureInfo.GetCultureInfo("fr-FR"));
            });
    }

    /// <summary>
    /// A blank code becomes the placeholder "commande"; a code longer than 12 characters is cut to
    /// its first 12 plus "...", so ABCDEFGHIJKLMNO becomes ABCDEFGHIJKL....
    /// </summary>
    private static string FormatTrackingCode(string? trackingCode)
    {
        if (string.IsNullOrWhiteSpace(trackingCode))
        {
            return "commande";
        }

        var normalized = trackingCode.Trim();
        return normalized.Length <= 12
            ? normalized
            : normalized[..12] + "...";
    }

    /// <summary>
    /// The base count is raised to at least 1, rule extras are added, and the sum is clamped to
    /// 1..10; for example _printCopies 0 with 2 extras gives 3, and 8 with 4 extras gives 10.
    /// </summary>
    private int GetCaseSheetPrintCopies(DentalCase dentalCase)
    {
        var baseCopies = Math.Max(1, _printCopies);
        var caseRuleCopies = _caseSheetPrintRules.ComputeAdditionalCopies(dentalCase);
        return Math.Clamp(baseCopies + caseRuleCopies, 1, 10);
    }

    private WindowsPdfPrinter CreateCaseSheetPrinter()
    {
        return new WindowsPdfPrinter();
    }

    private void AddPrintError(DentalCase dentalCase, Exception exception)
    {
        AddErrorMessage($"{DateTime.Now:HH:mm} - {dentalCase.Platform.DisplayName()} - {dentalCase.TrackingCode} - {T("impression impossible", "printing failed")} : {exception.Message}");
    }

    /// <summary>
    /// Returns false for any exception other than CaseSheetPrintException so the caller handles it
    /// normally. Otherwise it counts the failure per caseKey, reports and logs it, and returns
    /// true; below the limit the case stays unprocessed so the next cycle retries the same order.
    /// </summary>
    private async Task<bool> HandleCaseSheetPrintFailureAsync(
        string caseKey,
        DentalCase dentalCase,
        Exception exception,
        TechnicalLogWriter logWriter,
        CancellationToken cancellationToken)
    {
        if (exception is not CaseSheetPrintException)
        {
            return false;
        }

        var attemptNumber = _caseSheetPrintFailureStore.RegisterFailure(caseKey);
        // With a limit of 3, attempts 1 and 2 keep retrying and attempt 3 stops automatic
        // printing.
        var automaticPrintingStopped = attemptNumber >= MaximumCaseSheetPrintAttempts;
        var message = automaticPrintingStopped
            ? T(
                "Impression automatique arretee apres 3 echecs. La fiche est telechargee : imprime-la manuellement et verifie la commande sur la plateforme.",
                "Automatic printing stopped after 3 failures. The case sheet was downloaded: print it manually and check the order on the platform.")
            : T(
                $"Echec d'impression ({attemptNumber}/{MaximumCaseSheetPrintAttempts}). TalneRo reessaiera cette meme commande au prochain cycle.",
                $"Printing failed ({attemptNumber}/{MaximumCaseSheetPrintAttempts}). TalneRo will retry this same order on the next cycle.");

        AddErrorMessage($"{DateTime.Now:HH:mm} - {dentalCase.Platform.DisplayName()} - {dentalCase.TrackingCode} - {message}");
        // Writes key=value pairs for searching the technical log; the cancellation token is passed
        // only to this write.
        await logWriter.ErrorAsync(
            $"case-sheet-print-failed platform={dentalCase.Platform} trackingCode={dentalCase.TrackingCode} caseKey={caseKey} attempt={attemptNumber} maxAttempts={MaximumCaseSheetPrintAttempts} automaticPrintingStopped={automaticPrintingStopped}",
            exception,
            cancellationToken);

        if (!automaticPrintingStopped)
        {
            return true;
        }

        AddCaseActivity(dentalCase, [FormatActivityStep(DateTime.Now, T(
            "Fiche telechargee - impression automatique arretee apres 3 echecs",
            "Case sheet downloaded - automatic printing stopped after 3 failures"))]);
        // Marking the case processed after recording the activity is what ends retries for an
        // order that keeps failing.
        MarkCaseProcessed(caseKey, dentalCase);
        return true;
    }

    private void AddError(DentalCase dentalCase, Exception exception)
    {
        AddErrorMessage($"{DateTime.Now:HH:mm} - {dentalCase.Platform.DisplayName()} - {dentalCase.TrackingCode} - {exception.Message}");
    }

    /// <summary>
    /// Puts the newest message at index 0. Each call also raises the unseen counter behind the tray
    /// badge and stores the message in history with a UTC timestamp and a local HH:mm time.
    /// </summary>
    private void AddErrorMessage(string message)
    {
        _errorItems.Insert(0, message);

        ErrorCountTextBlock.Text = _errorItems.Count.ToString();
        RefreshErrorEmptyState();
        _unseenErrorCount += 1;
        RefreshTrayErrorBadge();
        _historyStore.Append(new LocalHistoryEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Kind = LocalHistoryKind.Error,
            Time = DateTime.Now.ToString("HH:mm"),
            Message = message
        });
    }

    /// <summary>
    /// Always resets the title colour to green; SetAttentionStatus relies on calling this first and
    /// then overriding the colour with red.
    /// </summary>
    private void SetStatus(string title, string subtitle)
    {
        StatusTitleTextBlock.Text = title;
        StatusSubtitleTextBlock.Text = subtitle;
        StatusTitleTextBlock.Foreground = (Brush)Resources["GreenBrush"];
    }

    private void SetAttentionStatus(string title, string subtitle)
    {
        SetStatus(title, subtitle);
        StatusTitleTextBlock.Foreground = (Brush)Resources["RedBrush"];
    }

    private void RefreshRunButtonLabel()
    {
        if (StartMonitoringButton is null)
        {
            return;
        }

        // Returns early while the button is still null; otherwise the label follows _isRunning.
        StartMonitoringButton.Content = _isRunning ? T("Lancé", "Started") : T("Lancer", "Start");
    }

    /// <summary>
    /// Use is allowed only when the local check and the server status both allow it. If a refresh
    /// is already running, the guarded call returns at once and the answer comes from the current
    /// fields.
    /// </summary>
    private async Task<bool> EnsureLicenseIsValidAsync()
    {
        await RefreshLicenseStateAsync(showOverlayWhenInvalid: true);
        return _licenseStatus.IsValid && _licenseServerStatus.AllowsUse;
    }

    /// <summary>
    /// The flag makes an overlapping call return immediately, and the finally block resets it even
    /// on an early return or an exception.
    /// </summary>
    private async Task RefreshLicenseStateAsync(bool showOverlayWhenInvalid, bool forceServerCheck = false)
    {
        if (_isRefreshingLicenseState)
        {
            return;
        }

        _isRefreshingLicenseState = true;
        try
        {
        // The bypass sets both statuses and updates the UI, skipping the server check and all view
        // changes.
        if (IsDevelopmentLicenseBypassEnabled())
        {
            _licenseStatus = CreateDevelopmentLicenseValidationResult();
            _licenseServerStatus = LicenseServerValidationResult.Disabled();
            UpdateLicenseUi();
            return;
        }

        _licenseStatus = _licenseValidator.Validate(_licenseKey, GetMachineFingerprint());
        // If the key fails only because of its expiry, the expiry-free result is kept and a server
        // check is forced, so the server decides whether the key may still be used.
        if (!_licenseStatus.IsValid)
        {
            var expiredButOtherwiseValid = _licenseValidator.Validate(_licenseKey, GetMachineFingerprint(), validateExpiry: false);
            if (expiredButOtherwiseValid.IsValid)
            {
                _licenseStatus = expiredButOtherwiseValid;
                forceServerCheck = true;
            }
        }
        // Only a locally valid key with a payload goes to the server; in every other case the
        // server status is set to Disabled.
        if (_licenseStatus.IsValid && _licenseStatus.Payload is not null)
        {
            _licenseServerStatus = await ValidateLicenseAgainstServerAsync(_licenseStatus.Payload, forceServerCheck);
            if (_licenseServerStatus.AllowsUse)
            {
                await TryRefreshConnectorBootstrapAsync(_licenseStatus.Payload);
                // The telemetry task is started but not awaited, so the refresh does not wait for
                // it.
                _ = ReportCaseCountTelemetryIfDueAsync(_licenseStatus.Payload.LicenseId);
            }
        }
        else
        {
            _licenseServerStatus = LicenseServerValidationResult.Disabled();
        }

        UpdateLicenseUi();

        // Lifts a forced restriction once access is allowed again, and returns to the dashboard
        // only if the user is still on the subscription view.
        if (!IsCaseAccessRestricted() && _licenseRestrictedViewForced)
        {
            _licenseRestrictedViewForced = false;
            if (_activeView == AppView.Subscription)
            {
                SetActiveView(AppView.Dashboard);
            }
        }

        // A locally valid key that the server reports as expired or revoked opens the subscription
        // view with the key-entry overlay hidden, and returns before the overlay branch below.
        if (_licenseStatus.IsValid &&
            _licenseServerStatus.Status is LicenseServerValidationStatus.Expired or LicenseServerValidationStatus.Revoked &&
            showOverlayWhenInvalid)
        {
            LicenseOverlay.Visibility = Visibility.Collapsed;
            SetActiveView(AppView.Subscription);
            _licenseRestrictedViewForced = true;
            return;
        }

        // Any other restriction shows the key-entry overlay; its error text comes from the local
        // status when that failed, and from the server status otherwise.
        if (IsCaseAccessRestricted() && showOverlayWhenInvalid)
        {
            SetActiveView(AppView.Subscription);
            _licenseRestrictedViewForced = true;
            LicenseOverlayCloseButton.Visibility = Visibility.Visible;
            LicenseOverlayMessageTextBlock.Text = T("Saisis la clé de licence fournie avec TalneRo.", "Enter the license key provided with TalneRo.");
            LicenseActivationErrorTextBlock.Text = !_licenseStatus.IsValid ? _licenseStatus.Message : _licenseServerStatus.Message;
            LicenseOverlay.Visibility = Visibility.Visible;
        }
        }
        finally
        {
            _isRefreshingLicenseState = false;
        }
    }

    /// <summary>
    /// Returns early while the status text is null. The server's expiry date is preferred over the
    /// one in the payload.
    /// </summary>
    private void UpdateLicenseUi()
    {
        if (LicenseStatusTextBlock is null)
        {
            return;
        }

        UpdateSubscriptionUi();
        UpdateNavigationState();

        if (_licenseStatus.IsValid && _licenseStatus.Payload is not null && _licenseServerStatus.AllowsUse)
        {
            var payload = _licenseStatus.Payload;
            var licenseExpiresOn = _licenseServerStatus.ExpiresOn ?? payload.ExpiresOn;
            LicenseStatusTextBlock.Text = T("Licence active", "Active license");
            LicenseCustomerTextBlock.Text = payload.CustomerName;
            LicenseExpiryTextBlock.Text = $"{T("Valide jusqu'au", "Valid until")} {licenseExpiresOn:dd/MM/yyyy}";
            SettingsLicenseStatusTextBlock.Text = T("Licence active", "Active license");
            SettingsLicenseDetailTextBlock.Text = BuildLicenseDetailText(payload, _licenseServerStatus);
            return;
        }

        LicenseStatusTextBlock.Text = T("Licence à activer", "License required");
        LicenseCustomerTextBlock.Text = T("Activation requise", "Activation required");
        LicenseExpiryTextBlock.Text = "-";
        // Separates a key that is locally valid but blocked by the server ("verify") from one that
        // is not activated, and shows the matching status message.
        SettingsLicenseStatusTextBlock.Text = _licenseStatus.IsValid ? T("Licence a verifier", "License requires verification") : T("Licence non activée", "License not activated");
        SettingsLicenseDetailTextBlock.Text = _licenseStatus.IsValid ? _licenseServerStatus.Message : _licenseStatus.Message;
    }

    /// <summary>
    /// Empty search text shows every item; otherwise it keeps ActivityItems whose ClipboardText
    /// contains the text, ignoring case, and hides any other object.
    /// </summary>
    private bool FilterActivityItem(object item)
    {
        if (string.IsNullOrWhiteSpace(ActivitySearchTextBox.Text))
        {
            return true;
        }

        return item is ActivityItem activityItem &&
               activityItem.ClipboardText.Contains(ActivitySearchTextBox.Text, StringComparison.OrdinalIgnoreCase);
    }

    private bool FilterErrorItem(object item)
    {
        if (string.IsNullOrWhiteSpace(ErrorsSearchTextBox.Text))
        {
            return true;
        }

        return item is string errorMessage &&
               errorMessage.Contains(ErrorsSearchTextBox.Text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Refreshing the default view runs the filter again for every item after each keystroke.
    /// </summary>
    private void ActivitySearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        System.Windows.Data.CollectionViewSource.GetDefaultView(_activityItems).Refresh();
    }

    private void ErrorsSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        System.Windows.Data.CollectionViewSource.GetDefaultView(_errorItems).Refresh();
    }

    /// <summary>
    /// Switches between the empty placeholder and the list; it does nothing while either element is
    /// null.
    /// </summary>
    private void RefreshErrorEmptyState()
    {
        if (ErrorsEmptyState is null || ErrorListBox is null)
        {
            return;
        }

        var hasErrors = _errorItems.Count > 0;
        ErrorsEmptyState.Visibility = hasErrors ? Visibility.Collapsed : Visibility.Visible;
        ErrorListBox.Visibility = hasErrors ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Opens credentials for only the first platform needing reconnection, checked in a fixed
    /// order, so each click handles one platform.
    /// </summary>
    private void ReconnectAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsPlatformReconnectRequired(LabPlatform.Medit))
        {
            OpenPlatformCredentials(LabPlatform.Medit);
            return;
        }

        if (IsPlatformReconnectRequired(LabPlatform.DsCore))
        {
            OpenPlatformCredentials(LabPlatform.DsCore);
            return;
        }

        if (IsPlatformReconnectRequired(LabPlatform.Dexis))
        {
            OpenPlatformCredentials(LabPlatform.Dexis);
        }
    }

    /// <summary>
    /// A secret counts as present only if it unprotects to non-blank text.
    /// </summary>
    private static bool HasReadableSecret(string protectedValue)
    {
        return !string.IsNullOrWhiteSpace(WindowsSecretProtector.Unprotect(protectedValue));
    }

    /// <summary>
    /// A null dictionary, a missing key and a blank value all give null.
    /// </summary>
    private static string? TryGetDictionaryValue(IReadOnlyDictionary<string, string> values, string key)
    {
        return values is not null &&
               values.TryGetValue(key, out var value) &&
               !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    /// <summary>
    /// The out values start as new defaults, so callers get usable objects even on false. It
    /// returns false only when the path is blank; otherwise it loads both fixed file names.
    /// </summary>
    private static bool TryLoadCodexWorkspaceFallbackSettings(out UserSecrets secrets, out UserSettings settings)
    {
        secrets = new UserSecrets();
        settings = new UserSettings();

        var fallbackDataPath = GetCodexWorkspaceApplicationDataPath();
        if (string.IsNullOrWhiteSpace(fallbackDataPath))
        {
            return false;
        }

        var secretsPath = Path.Combine(fallbackDataPath, "secrets.json");
        var settingsPath = Path.Combine(fallbackDataPath, "settings.json");
        secrets = new UserSecretsStore(secretsPath).Load();
        settings = new UserSettingsStore(settingsPath).Load();
        return true;
    }

    /// <summary>
    /// Merges the installed data into storedSettings and _secrets in place. Both merges always run
    /// because each is computed before the OR, and the result is true when either changed
    /// something.
    /// </summary>
    private bool EnsureInstalledAppDataImported(ref UserSettings storedSettings)
    {
        if (!TryLoadInstalledAppFallbackSettings(out var installedSecrets, out var installedSettings))
        {
            return false;
        }

        var settingsChanged = MergeInstalledSettings(storedSettings, installedSettings);
        var secretsChanged = MergeInstalledSecrets(_secrets, installedSecrets);
        return settingsChanged || secretsChanged;
    }

    /// <summary>
    /// Returns false when the path is blank or neither file exists; if just one file exists, both
    /// stores are still loaded.
    /// </summary>
    private static bool TryLoadInstalledAppFallbackSettings(out UserSecrets secrets, out UserSettings settings)
    {
        secrets = new UserSecrets();
        settings = new UserSettings();

        var installedDataPath = GetInstalledApplicationDataPath();
        if (string.IsNullOrWhiteSpace(installedDataPath))
        {
            return false;
        }

        var installedSecretsPath = Path.Combine(installedDataPath, "secrets.json");
        var installedSettingsPath = Path.Combine(installedDataPath, "settings.json");
        if (!File.Exists(installedSecretsPath) && !File.Exists(installedSettingsPath))
        {
            return false;
        }

        secrets = new UserSecretsStore(installedSecretsPath).Load();
        settings = new UserSettingsStore(installedSettingsPath).Load();
        return true;
    }

    /// <summary>
    /// Passes each field with a setter on current to CopyIfMissingProperty; the |= operator lets
    /// every call run and stays true once any reports a change.
    /// </summary>
    private static bool MergeInstalledSettings(UserSettings current, UserSettings fallback)
    {
        var changed = false;
        changed |= CopyIfMissingProperty(current.LicenseKey, fallback.LicenseKey, value => current.LicenseKey = value);
        changed |= CopyIfMissingProperty(current.LicenseServerApiToken, fallback.LicenseServerApiToken, value => current.LicenseServerApiToken = value);
        changed |= CopyIfMissingProperty(current.LicenseServerEndpoint, fallback.LicenseServerEndpoint, value => current.LicenseServerEndpoint = value);
        changed |= CopyIfMissingProperty(current.DestinationPath, fallback.DestinationPath, value => current.DestinationPath = value);

        // Adds only client ids whose key is absent from current and whose fallback value is not
        // blank; existing keys are kept, even when their value is blank.
        foreach (var item in fallback.PlatformClientIds)
        {
            if (!current.PlatformClientIds.ContainsKey(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
            {
                current.PlatformClientIds[item.Key] = item.Value;
                changed = true;
            }
        }

        return changed;
    }
}
