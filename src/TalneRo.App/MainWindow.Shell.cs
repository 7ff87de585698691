/*
 * Drives the main window's shell: which view panel is visible, the navigation buttons, the tray
 * icon, the UI language, the start-with-Windows entry and the loading of stored settings into
 * fields and controls. SetActiveView and UpdateNavigationState share _activeView and the licence
 * restriction check, so a gated view requested while restricted ends up as Subscription, and its
 * button is highlighted. The tray icon created by CreateTrayIcon is later given a new image by
 * RefreshTrayErrorBadge and new menu texts by RefreshTrayLanguage. RefreshTrayLanguage finds the
 * menu items by position, so it depends on the order in which CreateTrayIcon adds them.
 * ApplyLanguage runs a generic tree translation first and then the explicit refresh methods.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TalneRo.Core.Settings;
using Microsoft.Win32;
namespace TalneRo.App;

public partial class MainWindow
{
    /// <summary>
    /// Requests for a gated view are rewritten to Subscription before anything else happens, so
    /// _activeView never becomes a gated view while the restriction holds at call time.
    /// </summary>
    private void SetActiveView(AppView view)
    {
        if (CaseAccessGatedViews.Contains(view) && IsCaseAccessRestricted())
        {
            // Licence échue / en pause : l'accès aux cas est bloqué. L'utilisateur est redirigé
            // vers son abonnement. Un toast n'est affiché que lors d'une navigation effective
            // depuis une autre vue.
            if (view != _activeView)
            {
                ShowToast(T("Active ou régularise ta licence pour retrouver l'accès.", "Activate or settle your license to regain access."));
            }
            // The toast check compares the requested view with the current one. If the gated view
            // is already active, asking for it again moves to Subscription without a toast.
            view = AppView.Subscription;
        }

        // This test runs after any redirect. A gated Activity request that was turned into
        // Subscription therefore still closes the 3D preview.
        if (view is not AppView.Activity)
        {
            CloseActiveCase3DPreview();
        }

        _activeView = view;
        // Each AppView value shows its own panel and collapses the other nine. A new view needs
        // its own line here, or its panel keeps whatever visibility it had.
        DashboardView.Visibility = view is AppView.Dashboard ? Visibility.Visible : Visibility.Collapsed;
        ActivityView.Visibility = view is AppView.Activity ? Visibility.Visible : Visibility.Collapsed;
        StatisticsView.Visibility = view is AppView.Statistics ? Visibility.Visible : Visibility.Collapsed;
        ErrorsView.Visibility = view is AppView.Errors ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility = view is AppView.Settings ? Visibility.Visible : Visibility.Collapsed;
        AboutView.Visibility = view is AppView.About ? Visibility.Visible : Visibility.Collapsed;
        TicketView.Visibility = view is AppView.Ticket ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionView.Visibility = view is AppView.Subscription ? Visibility.Visible : Visibility.Collapsed;
        UpdatesView.Visibility = view is AppView.Updates ? Visibility.Visible : Visibility.Collapsed;
        DevSpaceView.Visibility = view is AppView.DevSpace ? Visibility.Visible : Visibility.Collapsed;

        // Opening the Errors view clears the unseen count and redraws the tray icon without a
        // badge. The > 0 test avoids rebuilding the icon when there is nothing to clear.
        if (view is AppView.Errors && _unseenErrorCount > 0)
        {
            _unseenErrorCount = 0;
            RefreshTrayErrorBadge();
        }

        // Runs last so the highlight follows the final view after any redirect.
        UpdateNavigationState();
    }

    private void UpdateNavigationState()
    {
        // Only this button is tested. The method returns early while the named controls do not
        // exist yet, which is the case before the XAML has been loaded.
        if (DashboardNavButton is null)
        {
            return;
        }

        // DevSpace has a panel but no button here. Settings, About, Ticket, Subscription and
        // Updates stay enabled while restricted, so the user can still reach the subscription
        // page.
        var restricted = IsCaseAccessRestricted();

        UpdateNavButton(DashboardNavButton, _activeView is AppView.Dashboard);
        UpdateNavButton(ActivityNavButton, _activeView is AppView.Activity);
        UpdateNavButton(StatisticsNavButton, _activeView is AppView.Statistics);
        UpdateNavButton(ErrorsNavButton, _activeView is AppView.Errors);
        UpdateNavButton(SettingsNavButton, _activeView is AppView.Settings);
        UpdateNavButton(AboutNavButton, _activeView is AppView.About);
        UpdateNavButton(TicketNavButton, _activeView is AppView.Ticket);
        UpdateNavButton(SubscriptionNavButton, _activeView is AppView.Subscription);
        UpdateNavButton(UpdatesNavButton, _activeView is AppView.Updates);

        // Cloisonnement de l'accès aux cas tant que la licence est échue / en pause.
        DashboardNavButton.IsEnabled = !restricted;
        ActivityNavButton.IsEnabled = !restricted;
        StatisticsNavButton.IsEnabled = !restricted;
        ErrorsNavButton.IsEnabled = !restricted;
    }

    private void UpdateNavButton(Button button, bool isSelected)
    {
        // A selected button takes the three resource brushes. An unselected one is transparent
        // with the secondary text brush. The resource keys must resolve to Brush values.
        button.Background = isSelected ? (Brush)Resources["NavSelectedBrush"] : Brushes.Transparent;
        button.Foreground = isSelected ? (Brush)Resources["BlueBrush"] : (Brush)Resources["TextSecondaryBrush"];
        button.BorderBrush = isSelected ? (Brush)Resources["BlueBrush"] : Brushes.Transparent;
    }

    private System.Windows.Forms.NotifyIcon CreateTrayIcon()
    {
        // A missing icon resource throws instead of leaving the tray without an icon.
        var iconStream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/TalneRo.ico", UriKind.Absolute))
            ?? throw new InvalidOperationException("Icone TalneRo introuvable.");

        // The icon is not disposed here. The NotifyIcon keeps it until RefreshTrayErrorBadge
        // replaces it and disposes the old one.
        var icon = new System.Drawing.Icon(iconStream.Stream);
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // These four items are added in a fixed order: open, destination folder, pause, exit.
        // RefreshTrayLanguage relabels them by index 0 to 3. The labels start in French and are
        // replaced when the language is applied.
        menu.Items.Add("Ouvrir TalneRo", null, (_, _) => ShowFromTray());
        menu.Items.Add("Ouvrir le dossier de destination", null, (_, _) => OpenDestinationFolderFromTray());
        menu.Items.Add("Mettre en pause 1h", null, (_, _) => PauseMonitoringForOneHour());
        menu.Items.Add("Quitter", null, (_, _) => ExitApplication());

        var trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = icon,
            Text = "TalneRo",
            Visible = true,
            ContextMenuStrip = menu
        };

        trayIcon.DoubleClick += (_, _) => ShowFromTray();
        // A balloon click first tries to open the activity item behind the last notification. The
        // window is shown only if that attempt returns false.
        trayIcon.BalloonTipClicked += (_, _) =>
        {
            if (!TryOpenActivityFromNotification(_lastNotifiedActivityItem))
            {
                ShowFromTray();
            }
        };
        return trayIcon;
    }

    /// <summary>
    /// The badge is a red circle 55% of the bitmap width, set in the bottom-right corner. For a
    /// 32-pixel bitmap that gives a 17.6-pixel circle starting at (14.4, 14.4), with 8.8-pixel bold
    /// text. A count of 0 or less returns an unbadged copy of the icon.
    /// </summary>
    private System.Drawing.Icon BuildTrayIcon(int badgeCount)
    {
        var iconStream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/TalneRo.ico", UriKind.Absolute))
            ?? throw new InvalidOperationException("Icone TalneRo introuvable.");

        // baseIcon and bitmap are disposed when the method returns, so the result has to be
        // created from them before then.
        using var baseIcon = new System.Drawing.Icon(iconStream.Stream);
        using var bitmap = baseIcon.ToBitmap();

        if (badgeCount > 0)
        {
            using var graphics = System.Drawing.Graphics.FromImage(bitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var badgeSize = bitmap.Width * 0.55f;
            var badgeRect = new System.Drawing.RectangleF(
                bitmap.Width - badgeSize,
                bitmap.Height - badgeSize,
                badgeSize,
                badgeSize);

            using var redBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(224, 49, 49));
            graphics.FillEllipse(redBrush, badgeRect);

            // Counts above 9 read "9+" so that two digits fit in the circle. For example, 12 shows
            // "9+" and 4 shows "4".
            var badgeText = badgeCount > 9 ? "9+" : badgeCount.ToString();
            using var font = new System.Drawing.Font("Segoe UI", badgeSize * 0.5f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var format = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            graphics.DrawString(badgeText, font, System.Drawing.Brushes.White, badgeRect, format);
        }

        // GetHicon creates a native icon handle. The icon made from it is cloned before the handle
        // is passed to DestroyIconHandle, so the returned object is the clone, not the wrapper
        // around hIcon.
        var hIcon = bitmap.GetHicon();
        var resultIcon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
        NativeMethods.DestroyIconHandle(hIcon);
        return resultIcon;
    }

    /// <summary>
    /// Requires _trayIcon to be set, since it has no null guard.
    /// </summary>
    private void RefreshTrayErrorBadge()
    {
        var newIcon = BuildTrayIcon(_unseenErrorCount);
        var previous = _trayIcon.Icon;
        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed icon.
        _trayIcon.Icon = newIcon;
        previous?.Dispose();
    }

    /// <summary>
    /// The window leaves the taskbar, but the tray icon stays visible, so double-click or "Open"
    /// can bring it back.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;
        _trayIcon.Visible = true;
        _trayIcon.Text = "TalneRo";
    }

    private void ShowFromTray()
    {
        // Taskbar presence is restored before Show, so the window comes back with its taskbar
        // button.
        ShowInTaskbar = true;
        Show();
        // Restores the window if it was minimized before it was hidden; a maximized one stays so.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        // Activate gives the restored window focus, which Show alone does not request.
        Activate();
    }

    /// <summary>
    /// Ramène la fenêtre au premier plan depuis la zone de notification.
    /// </summary>
    internal void BringToFront()
    {
        ShowFromTray();
    }

    private void ExitApplication()
    {
        // The flag is set before Close, so it is already true while the window processes the
        // close.
        _isExitRequested = true;
        Close();
    }

    private void OpenDestinationFolderFromTray()
    {
        // The path comes from the text box, so an edited but unsaved destination is what gets
        // opened. A blank or nonexistent path only shows a toast.
        var destinationPath = DestinationPathTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(destinationPath) || !Directory.Exists(destinationPath))
        {
            ShowToast(T("Dossier de destination introuvable.", "Destination folder not found."));
            return;
        }

        try
        {
            // With shell execute, a folder path opens in its default handler. Any exception from
            // the launch is turned into a toast.
            Process.Start(new ProcessStartInfo
            {
                FileName = destinationPath,
                UseShellExecute = true
            });
        }
        catch
        {
            ShowToast(T("Impossible d'ouvrir le dossier de destination.", "Could not open the destination folder."));
        }
    }

    /// <summary>
    /// Pausing stops monitoring now and schedules one automatic restart an hour later.
    /// </summary>
    private void PauseMonitoringForOneHour()
    {
        if (!_isRunning)
        {
            ShowToast(T("La surveillance est déjà arrêtée.", "Monitoring is already stopped."));
            return;
        }

        // Simulate pressing the stop button, so the button follows the standard behavior.
        StopButton_Click(this, new RoutedEventArgs());
        ShowToast(T("Surveillance mise en pause pour 1h.", "Monitoring paused for 1h."));

        // An earlier pause timer is stopped before being replaced. If the user pauses at 10:00,
        // restarts by hand at 10:20 and pauses again at 10:30, only the 11:30 resume fires.
        _pauseResumeTimer?.Stop();
        _pauseResumeTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromHours(1)
        };
        // The timer is stopped and cleared before monitoring restarts, so each pause resumes at
        // most once. The toast appears only after StartMonitoringAsync has completed.
        _pauseResumeTimer.Tick += async (_, _) =>
        {
            _pauseResumeTimer?.Stop();
            _pauseResumeTimer = null;
            await StartMonitoringAsync();
            ShowToast(T("Surveillance relancée automatiquement.", "Monitoring automatically resumed."));
        };
        _pauseResumeTimer.Start();
    }

    /// <summary>
    /// Only Hebrew switches the window to right-to-left. The targeted refreshes run after the tree
    /// walk, so their texts replace what the walk produced for the same controls.
    /// </summary>
    private void ApplyLanguage()
    {
        FlowDirection = _language == UiLanguage.Hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ApplyLanguageTo(this);
        RefreshViewLabels();
        RefreshActivityItemsLanguage();
        RefreshFolderPartLabels();
        RefreshTrayLanguage();
        UpdateLicenseUi();
        RefreshPlatformConnectionCards();
        RefreshRunButtonLabel();
    }

    private string GetTimeBasedGreeting()
    {
        // Uses local time. Hours 0–4 and 18–23 give the evening greeting, 5–11 morning and 12–17
        // afternoon. For example, 3 gives "Good evening" and 13 "Good afternoon".
        var hour = DateTime.Now.Hour;
        return hour switch
        {
            < 5 => T("Bonsoir", "Good evening"),
            < 12 => T("Bonjour", "Good morning"),
            < 18 => T("Bon après-midi", "Good afternoon"),
            _ => T("Bonsoir", "Good evening")
        };
    }

    private void RefreshViewLabels()
    {
        // The greeting is recomputed on each call, not continuously.
        GreetingTextBlock.Text = GetTimeBasedGreeting();
        DashboardNavButton.Content = T("Tableau de bord", "Dashboard");
        ReconnectAllButton.Content = T("Tout reconnecter", "Reconnect all");
        CaseVolumeTitleTextBlock.Text = T("Volume de cas", "Case volume");
        CaseVolumeSubtitleTextBlock.Text = T("7 derniers jours", "Last 7 days");
        RefreshCaseVolumeChart();
        RefreshPlatformShareChart();
        RefreshTimeSavedCard();
        RefreshDiskSpaceWarning();
        ActivityNavButton.Content = T("Activité", "Activity");
        StatisticsNavButton.Content = T("Statistiques", "Statistics");
        StatisticsTitleTextBlock.Text = T("Statistiques", "Statistics");
        ErrorsNavButton.Content = T("Erreurs", "Errors");
        SettingsNavButton.Content = T("Paramètres", "Settings");
        AboutNavButton.Content = T("À propos", "About");
        TicketNavButton.Content = T("Ticket", "Ticket");
        SubscriptionNavButton.Content = T("Abonnement", "Subscription");
        UpdatesNavButton.Content = T("Mises à jour", "Updates");
        UpdatesTitleTextBlock.Text = T("Mises à jour", "Updates");
        UpdatesSubtitleTextBlock.Text = T("Historique complet des versions d'TalneRo.", "Full version history of TalneRo.");
        ActivityTitleTextBlock.Text = T("Activité", "Activity");
        // Values stored in the window Resources under these keys replace the earlier entries, so
        // elements that look them up dynamically show the new language without being rebuilt.
        Resources["ActivityVisualizeLabel"] = T("Visualiser", "View");
        Resources["ActivitySheetLabel"] = T("Fiche", "Sheet");
        Resources["ActivityFolderLabel"] = T("Dossier", "Folder");
        Resources["ActivityFeedShareLabel"] = T("Lien public", "Public link");
        Resources["ActivityVisualizeToolTip"] = T("Ouvrir ou fermer la visualisation 3D", "Open or close the 3D view");
        Resources["ActivitySheetToolTip"] = T("Ouvrir la fiche de prescription PDF", "Open the PDF prescription sheet");
        Resources["ActivityFolderToolTip"] = T("Ouvrir le dossier du cas dans l'Explorateur Windows", "Open the case folder in Windows Explorer");
        Resources["ActivityFeedShareToolTip"] = T("Créer (ou copier) le lien public fixe qui liste tous les cas, consultable en ligne sans compte", "Create (or copy) the fixed public link listing all cases, viewable online with no account needed");
        ErrorsTitleTextBlock.Text = T("Erreurs", "Errors");
        ActivitySearchLabelTextBlock.Text = T("Rechercher", "Search");
        ErrorsSearchLabelTextBlock.Text = T("Rechercher", "Search");
        TicketTitleTextBlock.Text = T("Ticket", "Ticket");
        SubscriptionTitleTextBlock.Text = T("Abonnement", "Subscription");
        ClearActivityLogButton.Content = T("Vider le journal d'activité", "Clear activity log");
        AcknowledgeErrorsButton.Content = T("Vider le journal d'erreur", "Clear error log");
        SendTicketButton.Content = T("Envoyer", "Send");
        SubscriptionPayButton.Content = T("Payer avec Stripe", "Pay with Stripe");
        SubscriptionManageButton.Content = T("Gérer mon abonnement", "Manage my subscription");
        ChangelogTitleTextBlock.Text = T("Quoi de neuf", "What's new");
        // The subscription, changelog and version history sections are rebuilt after the labels,
        // so their content follows the current language.
        UpdateSubscriptionUi();
        PopulateChangelog();
        PopulateVersionHistory();
    }

    private void RefreshActivityItemsLanguage()
    {
        if (_activityItems.Count == 0)
        {
            return;
        }

        // Records are immutable here, so a translated item is a copy made with 'with' and written
        // back by index. Items whose title, detail and steps all come back unchanged keep their
        // existing instance.
        for (var i = 0; i < _activityItems.Count; i++)
        {
            var item = _activityItems[i];
            var title = TranslateActivityText(item.Title);
            var detail = TranslateActivityText(item.Detail);
            var steps = item.Steps.Select(TranslateActivityText).ToArray();

            // Steps are compared element by element with SequenceEqual, because the new array is
            // always a different instance from item.Steps.
            if (title != item.Title || detail != item.Detail || !steps.SequenceEqual(item.Steps))
            {
                _activityItems[i] = item with { Title = title, Detail = detail, Steps = steps };
            }
        }
    }

    /// <summary>
    /// Recurses into each child before translating that child, walking the whole logical tree.
    /// Elements that exist only inside templates are not in the logical tree and are skipped.
    /// </summary>
    private void ApplyLanguageTo(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject dependencyObject)
            {
                ApplyLanguageTo(dependencyObject);
            }

            // Only string content is translated. A Button or TabItem whose content is another
            // element is skipped here but still visited by the recursion above.
            switch (child)
            {
                // Les blocs liés à des données (bindings) ne doivent pas être traduits au load,
                // sinon ils figent la langue/les valeurs aux valeurs de design.
                case TextBlock { } textBlock when !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty):
                    textBlock.Text = Translate(textBlock.Text);
                    break;
                case Button { Content: string content } button when !BindingOperations.IsDataBound(button, ContentProperty):
                    button.Content = Translate(content);
                    break;
                case CheckBox { Content: string content } checkBox when !BindingOperations.IsDataBound(checkBox, ContentProperty):
                    checkBox.Content = Translate(content);
                    break;
                case ComboBoxItem { Content: string content } comboBoxItem when !BindingOperations.IsDataBound(comboBoxItem, ContentProperty):
                    comboBoxItem.Content = Translate(content);
                    break;
                case TabItem { Header: string header } tabItem when !BindingOperations.IsDataBound(tabItem, HeaderedContentControl.HeaderProperty):
                    tabItem.Header = Translate(header);
                    break;
            }
        }
    }

    private void RefreshTrayLanguage()
    {
        // The language can be applied before the tray icon exists, and this guard covers that
        // case.
        if (_trayIcon?.ContextMenuStrip is null)
        {
            return;
        }

        // The indices depend on the item order set in CreateTrayIcon.
        _trayIcon.ContextMenuStrip.Items[0].Text = T("Ouvrir TalneRo", "Open TalneRo");
        _trayIcon.ContextMenuStrip.Items[1].Text = T("Ouvrir le dossier de destination", "Open destination folder");
        _trayIcon.ContextMenuStrip.Items[2].Text = T("Mettre en pause 1h", "Pause for 1h");
        _trayIcon.ContextMenuStrip.Items[3].Text = T("Quitter", "Exit");
    }

    private void RefreshFolderPartLabels()
    {
        foreach (var folderPart in _folderParts)
        {
            // Each folder part stores both labels, so switching language only changes which one is
            // shown.
            folderPart.DisplayName = T(folderPart.FrenchLabel, folderPart.EnglishLabel);
        }
    }

    private void RefreshFolderPartOrderLabels()
    {
        for (var i = 0; i < _folderParts.Count; i++)
        {
            // Labels are 1-based positions in the current list, so three parts read "1", "2", "3".
            // This must run again after a reorder.
            _folderParts[i].OrderLabel = (i + 1).ToString();
        }
    }

    /// <summary>
    /// A missing Run key or value gives false. An entry that does not contain this executable's
    /// path, compared case-insensitively, also counts as off, so an entry pointing at another copy
    /// is not reported as enabled.
    /// </summary>
    private static bool IsStartWithWindowsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(GetWindowsRunRegistryPath(), false);
        return key?.GetValue("TalneRo") is string value &&
               value.Contains(GetExecutablePath(), StringComparison.OrdinalIgnoreCase);
    }

    private static void SetStartWithWindows(bool enabled)
    {
        // Opens the per-user Run key for writing and creates it if it is absent.
        using var key = Registry.CurrentUser.OpenSubKey(GetWindowsRunRegistryPath(), true)
            ?? Registry.CurrentUser.CreateSubKey(GetWindowsRunRegistryPath(), true);

        if (enabled)
        {
            // The path is quoted so a path with spaces starts correctly. The reader's Contains
            // check still matches the quoted form.
            key.SetValue("TalneRo", $"\"{GetExecutablePath()}\"");
            return;
        }

        // Disabling when no value exists is a no-op, not an error.
        key.DeleteValue("TalneRo", throwOnMissingValue: false);
    }

    private static string GetWindowsRunRegistryPath()
    {
        return @"Software\Microsoft\Windows\CurrentVersion\Run";
    }

    private static string GetExecutablePath()
    {
        // Falls back in turn to the process path, then the main module file, then an executable
        // name under the app's base directory.
        return Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? Path.Combine(AppContext.BaseDirectory, "TalneRo.App.exe");
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, which is SHA-256 over UTF-8 text. If MachineGuid cannot
    /// be read, the hash comes from the machine name, so renaming the machine changes the result.
    /// </summary>
    private static string GetMachineFingerprint()
    {
        try
        {
            // MachineGuid is preferred because it stays the same when the machine is renamed. Any
            // failure reading it falls through to the machine name. Changing the "TalneRo|"
            // prefix changes every fingerprint.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            if (key?.GetValue("MachineGuid") is string machineGuid && !string.IsNullOrWhiteSpace(machineGuid))
            {
                return Sha256Hex($"TalneRo|{machineGuid}");
            }
        }
        catch
        {
        }

        return Sha256Hex($"TalneRo|{Environment.MachineName}");
    }

    private static string Sha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Copies persisted settings into the license, connector and platform fields first, then sets
    /// the language, destination, option and theme controls.
    /// </summary>
    private void ApplyStoredSettings(UserSettings settings)
    {
        // Un point de terminaison enregistré qui correspond à un déploiement abandonné
        // retombe sur la valeur livrée avec le build.
        var endpointStale = string.Equals(
            settings.LicenseServerEndpoint,
            RetiredLicenseServerEndpoint,
            StringComparison.OrdinalIgnoreCase);

        _licenseKey = settings.LicenseKey;
        // When the stored endpoint is the retired one, the stored token is dropped as well, and
        // both come from environment variables. The endpoint can fall back to the default, but the
        // token can end up null.
        _licenseServerApiToken = string.IsNullOrWhiteSpace(settings.LicenseServerApiToken) || endpointStale
            ? Environment.GetEnvironmentVariable("TALNERO_LICENSE_SERVER_TOKEN")
            : settings.LicenseServerApiToken;
        _licenseServerEndpoint = string.IsNullOrWhiteSpace(settings.LicenseServerEndpoint) || endpointStale
            ? Environment.GetEnvironmentVariable("TALNERO_LICENSE_SERVER_ENDPOINT") ?? DefaultLicenseServerEndpoint
            : settings.LicenseServerEndpoint;
        // The HWID token and endpoint ignore staleness. They fall back to the environment only
        // when the stored value is blank.
        _hwidActivationServerApiToken = string.IsNullOrWhiteSpace(settings.HwidActivationServerApiToken)
            ? Environment.GetEnvironmentVariable("TALNERO_HWID_SERVER_TOKEN")
            : settings.HwidActivationServerApiToken;
        _hwidActivationServerEndpoint = string.IsNullOrWhiteSpace(settings.HwidActivationServerEndpoint)
            ? Environment.GetEnvironmentVariable("TALNERO_HWID_SERVER_ENDPOINT")
            : settings.HwidActivationServerEndpoint;
        _lastLicenseServerSuccessfulCheckUtc = settings.LastLicenseServerSuccessfulCheckUtc;
        _lastKnownServerExpiresOn = settings.LastKnownServerExpiresOn;
        _lastKnownServerStatus = settings.LastKnownServerStatus;
        _lastKnownServerLicenseId = settings.LastKnownServerLicenseId;
        _lastKnownServerHasStripeSubscription = settings.LastKnownServerHasStripeSubscription;
        _lastConnectorBootstrapSuccessfulCheckUtc = settings.LastConnectorBootstrapSuccessfulCheckUtc;
        // Copying into new dictionaries with OrdinalIgnoreCase makes platform lookups
        // case-insensitive and keeps later edits out of the settings object. Two stored keys that
        // differ only in case make the copy throw.
        _platformClientIds = new Dictionary<string, string>(settings.PlatformClientIds, StringComparer.OrdinalIgnoreCase);
        _platformMonitoringStartedAtUtc = new Dictionary<string, string>(settings.PlatformMonitoringStartedAtUtc, StringComparer.OrdinalIgnoreCase);
        _platformDisconnectedByUser = new Dictionary<string, bool>(settings.PlatformDisconnectedByUser, StringComparer.OrdinalIgnoreCase);
        _connectorBootstrap = TryDeserializeConnectorBootstrap(settings.ConnectorBootstrapJson);
        _lastSeenChangelogVersion = settings.LastSeenChangelogVersion;
        _activityFeedToken = settings.ActivityFeedToken;
        ApplyStoredStatisticsSettings(settings);
        // Unknown, empty or null language codes fall back to French.
        _language = settings.Language switch
        {
            "en" => UiLanguage.English,
            "es" => UiLanguage.Spanish,
            "de" => UiLanguage.German,
            "it" => UiLanguage.Italian,
            "zh" => UiLanguage.SimplifiedChinese,
            "he" => UiLanguage.Hebrew,
            "pt" => UiLanguage.Portuguese,
            "ru" => UiLanguage.Russian,
            _ => UiLanguage.French
        };
        // These indices must match the combo box item order, with French at 0.
        LanguageComboBox.SelectedIndex = _language switch
        {
            UiLanguage.English => 1,
            UiLanguage.Spanish => 2,
            UiLanguage.German => 3,
            UiLanguage.Italian => 4,
            UiLanguage.SimplifiedChinese => 5,
            UiLanguage.Hebrew => 6,
            UiLanguage.Portuguese => 7,
            UiLanguage.Russian => 8,
            _ => 0
        };
        DestinationPathTextBox.Text = string.IsNullOrWhiteSpace(settings.DestinationPath)
            ? GetDefaultDestinationPath()
            : settings.DestinationPath;
        RunInBackgroundCheckBox.IsChecked = settings.RunInBackground;
        // Read from the registry rather than from settings, so the box shows whether the Run entry
        // really points at this executable.
        StartWithWindowsCheckBox.IsChecked = IsStartWithWindowsEnabled();
        AutoStartMonitoringCheckBox.IsChecked = settings.AutoStartMonitoring;
        PrintCaseSheetCheckBox.IsChecked = settings.PrintCaseSheets;
        ModelingPlatformComboBox.SelectedIndex = settings.ModelingPlatform switch
        {
            ModelingPlatform.ThreeShape => 1,
            ModelingPlatform.Exocad => 2,
            ModelingPlatform.ThreeShapeAndExocad => 3,
            _ => 0
        };
        ApplyPrintCaseSheetPlatformSettings(settings);
        UseDentistFoldersCheckBox.IsChecked = settings.UseDentistSubfolders;
        // Zero or negative becomes 1, and anything above 10 is capped. For example, -3 gives 1 and
        // 25 gives 10.
        _printCopies = Math.Clamp(settings.PrintCopies <= 0 ? 1 : settings.PrintCopies, 1, 10);
        ApplyPlatformFormatSettings(settings);
        ApplyAutoAcceptSettings(settings);
        ApplyPlatformServiceStartSettings(settings);
        ApplyFolderPartSettings(settings);
        ThemeToggle.IsChecked = settings.IsDarkTheme;
        // The theme is applied last, once the controls it restyles already hold their values.
        ApplyTheme(settings.IsDarkTheme);
    }

    /// <summary>
    /// Reads the installer values from the machine-wide key and passes each, with a setter, to
    /// CopyIfMissingProperty. Using |= makes both calls run and returns true if either reported a
    /// change. A missing key or any exception gives false, even if the first copy already changed
    /// settings.
    /// </summary>
    private static bool EnsureInstallerLicenseServerSettings(UserSettings settings)
    {
        var changed = false;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(InstallerRegistryKeyPath, false);
            if (key is null)
            {
                return false;
            }

            var endpoint = key.GetValue("LicenseServerEndpoint") as string;
            var token = key.GetValue("LicenseServerApiToken") as string;
            changed |= CopyIfMissingProperty(settings.LicenseServerEndpoint, endpoint, value => settings.LicenseServerEndpoint = value);
            changed |= CopyIfMissingProperty(settings.LicenseServerApiToken, token, value => settings.LicenseServerApiToken = value);
            return changed;
        }
        catch
        {
            return false;
        }
    }
}
