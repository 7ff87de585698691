/*
 * Sets up the main window: field initializers give each store its file path, and the constructor
 * wires list views, timers and MQTT bridge events, then loads secrets, print rules, settings,
 * daily counter state and lifetime stats before drawing the first screen. Settings migration runs
 * once at load, and a change from either step saves both secrets and settings. License and update
 * checks start without being awaited, the daily counter timer starts, and monitoring may be
 * scheduled. The rest handles navigation, copying, clearing and exporting the activity and error
 * logs, license entry, stopping monitoring, the daily case counter (whose day changes at 00:01)
 * and polling for the billing return.
 */
using TalneRo.Core.DevSpace;
using TalneRo.Core.Folders;
using TalneRo.Infrastructure.Connectors.Shining3D;
using TalneRo.Core.Licensing;
using TalneRo.Core.Rules;
using TalneRo.Core.Updates;
using TalneRo.Infrastructure.OAuth;
using TalneRo.Infrastructure.Storage;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Diagnostics;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TalneRo.App;

/// <summary>
/// The main window. It has no XAML: CreateLayoutElements (MainWindow.LayoutBuilder.cs) builds its controls.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DevSpaceClient _devSpaceClient = new();
    /// <summary>
    /// Field initializers run before the constructor body, so every store is already bound to its
    /// file when the constructor calls Load on it.
    /// </summary>
    private readonly StatisticsCaseStore _statisticsCaseStore = new(GetStatisticsCasesFilePath());
    private readonly ObservableCollection<StatisticsDentistRenameRow> _statisticsDentistRenameRows = [];
    private readonly ObservableCollection<ActivityItem> _activityItems = [];
    private readonly ObservableCollection<string> _errorItems = [];
    private readonly TalneRoLicenseValidator _licenseValidator = new(null);
    private readonly LicenseServerValidationClient _licenseServerValidationClient = new();
    private readonly LicenseServerConnectorProvisioningClient _connectorProvisioningClient = new();
    private readonly LicenseServerBillingClient _billingClient = new();
    private readonly HwidActivationClient _hwidActivationClient = new();
    private readonly UpdateManifestClient _updateManifestClient = new();
    private readonly LocalOAuthCallbackListener _oauthCallbackListener = new();
    private readonly OAuthTokenExchangeClient _oauthTokenExchangeClient = new(new HttpClient());
    /// <summary>
    /// Keys compare case-insensitively, so two case keys that differ only in letter case count as
    /// one processed case.
    /// </summary>
    private readonly HashSet<string> _processedCaseKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bound to FolderPartsListBox in the constructor. Each entry has a French and an English
    /// label, like the T(fr, en) pairs elsewhere. Only DentistName starts with its flag set to
    /// false.
    /// </summary>
    private readonly ObservableCollection<FolderPartOption> _folderParts =
    [
        new(FolderNamePart.PatientName, "Patient", "Patient", true),
        new(FolderNamePart.Date, "Date", "Date", true),
        new(FolderNamePart.VisiblePlatformCode, "Code plateforme", "Platform code", true),
        new(FolderNamePart.DentistName, "Dentiste", "Dentist", false)
    ];

    private readonly UserSettingsStore _settingsStore = new(GetSettingsFilePath());
    private readonly UserSecretsStore _secretsStore = new(GetSecretsFilePath());
    private readonly CaseSheetPrintRulesStore _caseSheetPrintRulesStore = new(GetFileRulesPath());
    private readonly LocalHistoryStore _historyStore = new(GetHistoryFilePath());
    private readonly ProcessedCaseStore _processedCaseStore = new(GetProcessedCasesFilePath());
    private readonly CaseSheetPrintFailureStore _caseSheetPrintFailureStore = new(GetCaseSheetPrintFailuresFilePath());
    private readonly DailyCounterStateStore _dailyCounterStateStore = new(GetDailyCounterStateFilePath());
    private readonly LifetimeStatsStore _lifetimeStatsStore = new(GetLifetimeStatsFilePath());

    private LifetimeStats _lifetimeStats = new();
    /// <summary>
    /// Startup default that stands until a license check replaces it, so the app starts out
    /// unlicensed.
    /// </summary>
    private LicenseValidationResult _licenseStatus = LicenseValidationResult.Invalid("Aucune licence active.");
    private LicenseServerValidationResult _licenseServerStatus = LicenseServerValidationResult.Disabled();
    private UserSecrets _secrets = new();
    private CaseSheetPrintRules _caseSheetPrintRules = CaseSheetPrintRules.Default;
    /// <summary>
    /// These per-platform maps, like the failure counter below, compare keys case-insensitively.
    /// </summary>
    private Dictionary<string, string> _platformClientIds = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _platformMonitoringStartedAtUtc = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, bool> _platformDisconnectedByUser = new(StringComparer.OrdinalIgnoreCase);
    private int _printCopies = 1;
    /// <summary>
    /// Uses the same 00:01 boundary as the counter logic, so a window opened just after midnight
    /// still counts toward the previous day.
    /// </summary>
    private DateOnly _casesTodayDate = GetCurrentCounterDate(DateTime.Now);
    private readonly Dictionary<string, int> _alliedstarWebhookProcessingFailures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Shining3DMqttBridge _shining3DMqttBridge = new();
    private readonly List<RecentCaseSignature> _recentCaseSignatures = [];

    public MainWindow()
    {
        // Must run first, because every later line reads or writes controls that it creates.
        InitializeComponent();
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/TalneRo.ico", UriKind.Absolute));
        _trayIcon = CreateTrayIcon();
        ActivityListBox.ItemsSource = _activityItems;
        ErrorListBox.ItemsSource = _errorItems;
        // Sorting, grouping and filtering act on the default view only. The underlying collection
        // keeps insertion order, which is why copy and CSV export read _activityItems directly,
        // and export sorts it again itself.
        var activitySource = CollectionViewSource.GetDefaultView(_activityItems);
        activitySource.SortDescriptions.Add(new SortDescription(nameof(ActivityItem.TimestampUtc), ListSortDirection.Descending));
        activitySource.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ActivityItem.DateLabel)));
        activitySource.Filter = FilterActivityItem;
        var errorSource = CollectionViewSource.GetDefaultView(_errorItems);
        errorSource.Filter = FilterErrorItem;
        FolderPartsListBox.ItemsSource = _folderParts;
        // Created and hooked up here but not started; starting is left to the monitoring start
        // path, and StopButton_Click stops it.
        _monitoringTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _monitoringTimer.Tick += MonitoringTimer_Tick;
        // Started at the end of the constructor, after the stored counter state has been applied.
        _dailyCounterTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _dailyCounterTimer.Tick += DailyCounterTimer_Tick;
        // Handlers are attached before anything can start the bridge, so no message or state
        // change arrives unhandled.
        _shining3DMqttBridge.MessageReceived += HandleShining3DMqttMessageAsync;
        _shining3DMqttBridge.ConnectionStateChanged += HandleShining3DMqttConnectionStateChanged;
        _shining3DMqttBridge.DiagnosticMessage += HandleShining3DMqttDiagnosticMessage;
        // Secrets load before settings because the import step below may change _secrets, which is
        // saved together with the settings.
        _secrets = _secretsStore.Load();
        LoadPersistedDevSpaceSession();
        _caseSheetPrintRules = _caseSheetPrintRulesStore.Load();
        var storedSettings = _settingsStore.Load();
        // The non-short-circuit | makes both migration steps run even when the first one already
        // reports a change. If either one returns true, both files are written back.
        if (EnsureInstalledAppDataImported(ref storedSettings) | EnsureInstallerLicenseServerSettings(storedSettings))
        {
            _secretsStore.Save(_secrets);
            _settingsStore.Save(storedSettings);
        }
        ApplyStoredSettings(storedSettings);
        // Applied after the settings because it receives storedSettings as well.
        ApplyStoredDailyCounterState(_dailyCounterStateStore.Load(), storedSettings);
        _lifetimeStats = _lifetimeStatsStore.Load();
        InitializeStatistics();
        InitializeLocalHistory();
        HwidTextBox.Text = GetMotherboardHwid();
        SetActiveView(AppView.Dashboard);
        // Set only after settings, counters, history and the first view are in place, and just
        // before the language and refresh calls that follow.
        _isWindowReady = true;
        ApplyLanguage();
        RefreshFolderPartLabels();
        RefreshFolderPartOrderLabels();
        RefreshErrorEmptyState();
        RefreshPlatformConnectionCards();
        RefreshCaseVolumeChart();
        RefreshPlatformShareChart();
        RefreshTimeSavedCard();
        RefreshDiskSpaceWarning();
        UpdateSettingsPreview();
        CheckForNewChangelog();
        // Both checks are started and their tasks discarded. The constructor does not wait for
        // them, and their exceptions are not observed here.
        _ = RunStartupLicenseChecksAsync();
        _ = CheckForUpdateAsync();

        _dailyCounterTimer.Start();
        ScheduleAutoStartMonitoringIfEnabled();
        Activated += MainWindow_Activated;
    }

    /// <summary>
    /// The native window handle exists from this point on, so the title bar theme can be applied
    /// here but not in the constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyNativeTitleBarTheme(_isDarkTheme);
    }

    private void NavDashboard_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Dashboard);

    private void NavActivity_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Activity);

    private void NavStatistics_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Statistics);

    private void NavErrors_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Errors);

    private void NavSettings_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Settings);

    private void NavAbout_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.About);

    /// <summary>
    /// Shell execution opens the URL with its default handler. A failure goes to the error list
    /// with an HH:mm prefix instead of being thrown.
    /// </summary>
    private void DownloadUserAgreementButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(UserAgreementUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AddErrorMessage($"{DateTime.Now:HH:mm} - Contrat d'utilisation - {ex.Message}");
        }
    }

    private void NavTicket_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Ticket);

    private void NavSubscription_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Subscription);

    private void NavUpdates_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Updates);

    private void ViewErrorsButton_Click(object sender, RoutedEventArgs e) => SetActiveView(AppView.Errors);

    private void CasesTodaySummaryCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => SetActiveView(AppView.Activity);

    private void ErrorsSummaryCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => SetActiveView(AppView.Errors);

    /// <summary>
    /// Entries are separated by a blank line in collection order, ignoring the view's sort and
    /// filter. When the log is empty, a placeholder sentence is still copied.
    /// </summary>
    private void CopyActivityButton_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(_activityItems.Count == 0
            ? T("Aucune activité à copier.", "No activity to copy.")
            : string.Join(Environment.NewLine + Environment.NewLine, _activityItems.Select(item => item.ClipboardText)));
        SetStatus(T("Copie effectuée", "Copied"), T("L'activité a été copiée dans le presse-papiers.", "Activity was copied to the clipboard."));
    }

    /// <summary>
    /// Clears both the in-memory list and the persisted activity entries, so the entries do not
    /// return on the next start.
    /// </summary>
    private void ClearActivityLogButton_Click(object sender, RoutedEventArgs e)
    {
        _activityItems.Clear();
        _historyStore.RemoveByKind(LocalHistoryKind.Activity);
        SetStatus(T("Journal d'activité vidé", "Activity log cleared"), T("Le journal d'activité a été vidé.", "The activity log was cleared."));
    }

    /// <summary>
    /// Cancelling the dialog returns without writing anything. Any failure while building or
    /// writing the file is logged to the error list.
    /// </summary>
    private void ExportActivityCsvButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".csv",
            FileName = $"TalneRo-activite-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            Filter = "Fichier CSV (*.csv)|*.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Title = T("Exporter l'activité en CSV", "Export activity as CSV")
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Header labels follow the current language, so column names differ between French and
            // English exports.
            var lines = new List<string>
            {
                string.Join(',',
                    EscapeCsvField(T("Date", "Date")),
                    EscapeCsvField(T("Heure", "Time")),
                    EscapeCsvField(T("Plateforme", "Platform")),
                    EscapeCsvField(T("Date de livraison", "Delivery date")),
                    EscapeCsvField(T("Titre", "Title")),
                    EscapeCsvField(T("Détail", "Detail")))
            };

            // Rows are sorted newest first like the view but are not filtered, so items hidden by
            // FilterActivityItem are exported too. The date comes from TimestampUtc converted to
            // local time, while the time column uses the item's stored Time text. A missing
            // DeliveryOn gives an empty field.
            lines.AddRange(_activityItems
                .OrderByDescending(item => item.TimestampUtc)
                .Select(item => string.Join(',',
                    EscapeCsvField(item.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd")),
                    EscapeCsvField(item.Time),
                    EscapeCsvField(item.Platform),
                    EscapeCsvField(item.DeliveryOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty),
                    EscapeCsvField(item.Title),
                    EscapeCsvField(item.Detail))));

            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllLines(dialog.FileName, lines, Encoding.UTF8);
            SetStatus(T("Export effectué", "Export completed"), T("L'activité a été exportée en CSV.", "Activity was exported as CSV."));
        }
        catch (Exception exception)
        {
            AddErrorMessage($"{DateTime.Now:HH:mm} - TalneRo - {T("Export CSV impossible : ", "CSV export failed: ")}{exception.Message}");
        }
    }

    /// <summary>
    /// Each value stays on one line: CRLF and LF become spaces, while a lone CR is kept. Quoting is
    /// added only when a comma or double quote is present, and inner quotes are doubled, so a,"b"
    /// becomes "a,""b""". The value must not be null.
    /// </summary>
    private static string EscapeCsvField(string value)
    {
        var normalized = value.Replace("\r\n", " ").Replace('\n', ' ');
        if (!normalized.Contains(',') && !normalized.Contains('"'))
        {
            return normalized;
        }

        return $"\"{normalized.Replace("\"", "\"\"")}\"";
    }

    /// <summary>
    /// Errors are joined one per line. An empty list still copies a placeholder sentence.
    /// </summary>
    private void CopyErrorsButton_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(_errorItems.Count == 0
            ? T("Aucune erreur détectée.", "No error detected.")
            : string.Join(Environment.NewLine, _errorItems));
        SetStatus(T("Copie effectuée", "Copied"), T("Les erreurs ont été copiées dans le presse-papiers.", "Errors were copied to the clipboard."));
    }

    /// <summary>
    /// Resets the visible count, the unseen counter, the tray badge and the persisted errors
    /// together. The unseen count is zeroed before the badge refresh, so the badge reads zero.
    /// </summary>
    private void AcknowledgeErrorsButton_Click(object sender, RoutedEventArgs e)
    {
        _errorItems.Clear();
        ErrorCountTextBlock.Text = "0";
        RefreshErrorEmptyState();
        _unseenErrorCount = 0;
        RefreshTrayErrorBadge();
        _historyStore.RemoveByKind(LocalHistoryKind.Error);
        SetStatus(T("Journal d'erreur vide", "Error log cleared"), T("Le journal d'erreur a ete vide.", "The error log was cleared."));
    }

    /// <summary>
    /// The await and the zip creation sit inside the try, so a failure in either one shows up in
    /// the status text and error list instead of escaping this async void handler.
    /// </summary>
    private async void ExportSupportReportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".zip",
            FileName = $"TalneRo-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = "Fichier ZIP (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Title = T("Exporter un rapport support", "Export support report")
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var destination = dialog.FileName;
            var appDataPath = GetApplicationDataPath();
            var historyPath = GetHistoryFilePath();
            // Logs are read from the Log folder under the application data directory.
            var logsPath = System.IO.Path.Combine(GetApplicationDataPath(), "Log");
            var supportInfo = await BuildSupportInfoAsync();
            SupportReportExporter.CreateReport(destination, appDataPath, historyPath, logsPath, supportInfo);

            SupportReportStatusTextBlock.Foreground = (System.Windows.Media.Brush)Resources["GreenBrush"];
            SupportReportStatusTextBlock.Text = T("Rapport support créé.", "Support report created.");
        }
        catch (Exception exception)
        {
            SupportReportStatusTextBlock.Foreground = (System.Windows.Media.Brush)Resources["RedBrush"];
            SupportReportStatusTextBlock.Text = T("Export support impossible : ", "Support export failed: ") + exception.Message;
            AddErrorMessage($"{DateTime.Now:HH:mm} - Support - {exception.Message}");
        }
    }

    /// <summary>
    /// The number has one-second resolution, so two tickets made within the same second get the
    /// same number.
    /// </summary>
    private static string GenerateTicketNumber()
    {
        return $"TCK-{DateTime.Now:yyyyMMdd-HHmmss}";
    }

    private void ShowTicketSentToast(string ticketNumber)
    {
        ShowToast(T(
            "Ticket " + ticketNumber + " envoyé",
            "Ticket " + ticketNumber + " sent"
        ));
    }

    /// <summary>
    /// Any running toast timer is stopped first, so a new message replaces the old one and gets a
    /// full second. The tick handler hides the toast and clears the field so the next call starts
    /// fresh.
    /// </summary>
    private void ShowToast(string message)
    {
        _toastTimer?.Stop();
        AppToastTextBlock.Text = message;
        AppToastNotification.Visibility = Visibility.Visible;
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _toastTimer.Tick += (_, _) =>
        {
            AppToastNotification.Visibility = Visibility.Collapsed;
            _toastTimer?.Stop();
            _toastTimer = null;
        };
        _toastTimer.Start();
    }

    /// <summary>
    /// Sends the ticket as JSON with the property names shown and a round-trip (O) UTC timestamp.
    /// Each call makes its own HttpClient with a 10-second timeout. A non-success status throws
    /// InvalidOperationException with the numeric code, and network errors or timeouts from
    /// PostAsync propagate to the caller.
    /// </summary>
    private static async Task ArchiveSupportTicketAsync(string ticketNumber, string subject, string description, string customerName)
    {
        var payload = new
        {
            ticketNumber,
            subject,
            description,
            customerName,
            createdAtUtc = DateTimeOffset.UtcNow.ToString("O")
        };
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var response = await httpClient.PostAsync(SupportTicketArchiveUrl, content);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Le serveur de tickets a répondu {(int)response.StatusCode}.");
        }
    }

    /// <summary>
    /// The trimmed key is first checked locally against the machine fingerprint. If that fails, the
    /// message is shown and no state changes.
    /// </summary>
    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyTextBox.Text.Trim();
        var status = _licenseValidator.Validate(key, GetMachineFingerprint(), null, true);
        if (!status.IsValid)
        {
            LicenseActivationErrorTextBlock.Text = status.Message;
            return;
        }

        // Key and status are stored before the server refresh, because that refresh works from the
        // current license state.
        _licenseKey = key;
        _licenseStatus = status;

        await RefreshLicenseStateAsync(true, false);

        // The overlay closes and settings are saved only when the local license and the server
        // status both allow use. Otherwise the overlay stays open, and the new key stays in memory
        // but is not saved.
        if (_licenseStatus.IsValid && _licenseServerStatus.AllowsUse)
        {
            LicenseKeyTextBox.Text = string.Empty;
            LicenseActivationErrorTextBlock.Text = string.Empty;
            LicenseOverlay.Visibility = Visibility.Collapsed;
            SaveCurrentSettings();
        }
    }

    /// <summary>
    /// Reopens the overlay with its close button shown, so the user can leave without entering a
    /// key.
    /// </summary>
    private void ChangeLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        LicenseKeyTextBox.Text = string.Empty;
        LicenseActivationErrorTextBlock.Text = string.Empty;
        LicenseOverlayCloseButton.Visibility = Visibility.Visible;
        LicenseOverlayMessageTextBlock.Text = T(
            "Saisis la nouvelle clé de licence fournie avec TalneRo.",
            "Enter the new license key provided with TalneRo."
        );
        LicenseOverlay.Visibility = Visibility.Visible;
        LicenseKeyTextBox.Focus();
    }

    /// <summary>
    /// If case access is still restricted after closing, the user is sent to the Subscription view.
    /// </summary>
    private void CloseLicenseOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        LicenseKeyTextBox.Text = string.Empty;
        LicenseActivationErrorTextBlock.Text = string.Empty;
        LicenseOverlay.Visibility = Visibility.Collapsed;
        if (IsCaseAccessRestricted())
        {
            SetActiveView(AppView.Subscription);
        }
    }

    private async void StartMonitoringButton_Click(object sender, RoutedEventArgs e)
    {
        await StartMonitoringAsync();
    }

    /// <summary>
    /// Only monitoring stops: the timer and MQTT bridge halt, while the window and tray stay
    /// active.
    /// </summary>
    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        _isRunning = false;
        _monitoringTimer.Stop();
        _shining3DMqttBridge.Stop();
        StartMonitoringButton.IsEnabled = true;
        RefreshRunButtonLabel();
        StopButton.IsEnabled = false;
        SetStatus(T("Surveillance arrêtée", "Monitoring stopped"), T("TalneRo reste lancé.", "TalneRo is still running."));
    }

    /// <summary>
    /// The counter is rolled over before the count is checked, so a call with zero still resets it
    /// after midnight. Counts of zero or less are ignored.
    /// </summary>
    private void IncrementCasesToday(int successCount)
    {
        EnsureCasesTodayCounterIsCurrent();
        if (successCount <= 0)
        {
            return;
        }

        _casesToday += successCount;
        RefreshCasesTodayCounter();
        SaveDailyCounterState();
    }

    /// <summary>
    /// persist is false when the caller will save the state itself. On the same day, only the
    /// display is refreshed.
    /// </summary>
    private void EnsureCasesTodayCounterIsCurrent(bool persist = true)
    {
        var currentDate = GetCurrentCounterDate(DateTime.Now);
        if (_casesTodayDate == currentDate)
        {
            RefreshCasesTodayCounter();
            return;
        }

        _casesTodayDate = currentDate;
        _casesToday = 0;
        RefreshCasesTodayCounter();
        if (persist)
        {
            SaveDailyCounterState();
        }
    }

    private void SaveDailyCounterState()
    {
        try
        {
            _dailyCounterStateStore.Save(new DailyCounterState
            {
                CasesToday = _casesToday,
                CounterDate = _casesTodayDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            });
        }
        catch (Exception ex)
        {
            AddErrorMessage($"{DateTime.Now:HH:mm} - Compteur - {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing while the text block does not exist.
    /// </summary>
    private void RefreshCasesTodayCounter()
    {
        if (CasesTodayTextBlock is not null)
        {
            CasesTodayTextBlock.Text = _casesToday.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A counting day starts at 00:01 local time. For example, 00:00:30 still counts as the
    /// previous day, while 00:01:00 counts as the new day.
    /// </summary>
    private static DateOnly GetCurrentCounterDate(DateTime localNow)
    {
        var boundary = localNow.Date.AddMinutes(1);
        return DateOnly.FromDateTime(localNow < boundary ? localNow.Date.AddDays(-1) : localNow.Date);
    }

    /// <summary>
    /// Can be called more than once. Unhooking the handler and clearing the field lets a later poll
    /// start a new timer.
    /// </summary>
    private void StopBillingReturnPolling()
    {
        if (_billingReturnPollTimer is null)
        {
            return;
        }

        _billingReturnPollTimer.Stop();
        _billingReturnPollTimer.Tick -= BillingReturnPollTimer_Tick;
        _billingReturnPollTimer = null;
    }

    /// <summary>
    /// The attempt count goes up before the limit check, so with a maximum of N, N refreshes run
    /// and tick N+1 only stops the timer. Polling also ends on the first refresh where the server
    /// allows use.
    /// </summary>
    private async void BillingReturnPollTimer_Tick(object sender, EventArgs e)
    {
        _billingReturnPollAttempts++;
        if (_billingReturnPollAttempts > MaxBillingReturnPollAttempts)
        {
            StopBillingReturnPolling();
            return;
        }

        await RefreshLicenseStateAsync(false, true);
        if (_licenseServerStatus.AllowsUse)
        {
            _isAwaitingBillingReturn = false;
            StopBillingReturnPolling();
            ShowToast(T("Paiement confirmé, abonnement activé", "Payment confirmed, subscription activated"));
        }
    }

    /// <summary>
    /// Does nothing until the subscription view exists. After that, the view model is refreshed
    /// from both license results.
    /// </summary>
    private void UpdateSubscriptionUi()
    {
        if (SubscriptionView is null)
        {
            return;
        }

        SubscriptionViewModel.Refresh(_licenseStatus, _licenseServerStatus);
    }
}
