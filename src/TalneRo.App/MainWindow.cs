/*
 * Handles the main window's settings controls, the destination folder and the drag-and-drop
 * ordering of folder parts, and it feeds the activity feed, the error list and the dashboard cards
 * from local stores. Most settings handlers follow one pattern: they change a field or control,
 * call UpdateSettingsPreview where the preview depends on it, and then call SaveCurrentSettings.
 * Several handlers return early until _isWindowReady is set. At startup, InitializeLocalHistory
 * purges the stores before loading them, so the feed, the error list and the processed-key set see
 * only retained data. New cases go through AddCaseActivity and MarkCaseProcessed. The chart
 * methods read back from _processedCaseStore.
 */
using TalneRo.Core.Cases;
using TalneRo.Infrastructure.Logging;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using InputMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using InputMouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a folder picker. It starts at the typed folder when that folder exists, and otherwise
    /// at the default destination. Only an OK result writes the chosen path back and saves it.
    /// </summary>
    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // The using declaration disposes the dialog when the handler returns.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choisir le dossier de destination TalneRo",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(DestinationPathTextBox.Text)
                ? DestinationPathTextBox.Text
                : GetDefaultDestinationPath()
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            DestinationPathTextBox.Text = dialog.SelectedPath;
            SaveCurrentSettings();
        }
    }

    /// <summary>
    /// The button stays disabled while the async check runs, so two checks cannot overlap. The
    /// finally block re-enables it even if the analysis or the test throws.
    /// </summary>
    private async void TestDestinationButton_Click(object sender, RoutedEventArgs e)
    {
        string destination = DestinationPathTextBox.Text.Trim();
        // A blank or whitespace-only path stops here with a toast, before any disk access.
        if (string.IsNullOrWhiteSpace(destination))
        {
            ShowToast(T("Choisis d'abord un dossier de destination.", "Choose a destination folder first."));
            return;
        }

        TestDestinationButton.IsEnabled = false;
        try
        {
            // The path is analyzed before the write test. The result is used only when the folder
            // is accessible, to suggest a network path instead of a mapped drive.
            DestinationPathAnalysis analysis = AnalyzeDestinationPath(destination);
            // The folder check is given a 10-second limit.
            DestinationFolderCheckResult result = await TestDestinationFolderAsync(destination, TimeSpan.FromSeconds(10));
            if (result.IsAccessible)
            {
                ShowToast(T("Dossier accessible en écriture.", "Folder is accessible and writable."));
                // The advice is added only when a mapped drive has a known UNC equivalent. It goes
                // to the error list even though the folder itself works.
                if (analysis.UsesMappedDrive && analysis.UncEquivalent is not null)
                {
                    AddErrorMessage($"{DateTime.Now:HH:mm} - TalneRo - {T("Le dossier utilise un lecteur mappé. Chemin réseau direct recommandé : ", "The folder uses a mapped drive. Recommended direct network path: ")}{analysis.UncEquivalent}");
                }
            }
            else
            {
                ShowToast(T("Dossier inaccessible : ", "Folder not accessible: ") + result.ErrorMessage);
                AddErrorMessage($"{DateTime.Now:HH:mm} - TalneRo - {T("Dossier inaccessible : ", "Folder not accessible: ")}{result.ErrorMessage}");
            }
        }
        finally
        {
            TestDestinationButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Checking the toggle applies the dark theme and persists the choice. Unchecking applies the
    /// light theme the same way.
    /// </summary>
    private void ThemeToggle_Checked(object sender, RoutedEventArgs e)
    {
        ApplyTheme(isDark: true);
        SaveCurrentSettings();
    }

    private void ThemeToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        ApplyTheme(isDark: false);
        SaveCurrentSettings();
    }

    /// <summary>
    /// Saves on every text change, so typing a path saves once per keystroke.
    /// </summary>
    private void DestinationPathTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        SaveCurrentSettings();
    }

    private void SettingsControl_Changed(object sender, RoutedEventArgs e)
    {
        // Until the window is ready, events raised while controls are being filled in change
        // nothing and save nothing.
        if (!_isWindowReady)
        {
            return;
        }

        // Each combo index maps to a fixed language, so this order must match the order of the
        // combo items. Any other index, including 0 or -1 for no selection, falls back to French.
        // Example: index 3 gives German.
        _language = LanguageComboBox.SelectedIndex switch
        {
            1 => UiLanguage.English,
            2 => UiLanguage.Spanish,
            3 => UiLanguage.German,
            4 => UiLanguage.Italian,
            5 => UiLanguage.SimplifiedChinese,
            6 => UiLanguage.Hebrew,
            7 => UiLanguage.Portuguese,
            8 => UiLanguage.Russian,
            _ => UiLanguage.French
        };

        // The language is applied before the preview is rebuilt and the settings are saved.
        ApplyLanguage();
        UpdateSettingsPreview();
        SaveCurrentSettings();
    }

    /// <summary>
    /// If changing the startup setting throws, the checkbox is reset to the state read back from
    /// Windows. The error is logged and settings are not saved.
    /// </summary>
    private void StartWithWindowsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isWindowReady)
        {
            return;
        }

        try
        {
            SetStartWithWindows(StartWithWindowsCheckBox.IsChecked == true);
            SaveCurrentSettings();
        }
        catch (Exception ex)
        {
            StartWithWindowsCheckBox.IsChecked = IsStartWithWindowsEnabled();
            AddErrorMessage($"{DateTime.Now:HH:mm} - Windows - {ex.Message}");
        }
    }

    private void CopiesMinusButton_Click(object sender, RoutedEventArgs e)
    {
        // The copy count stays between 1 and 10. A click at a bound does nothing and saves
        // nothing. Example: at 1, minus is ignored.
        if (_printCopies <= 1)
        {
            return;
        }

        _printCopies--;
        UpdateSettingsPreview();
        SaveCurrentSettings();
    }

    private void CopiesPlusButton_Click(object sender, RoutedEventArgs e)
    {
        // At 10, further clicks on plus are ignored.
        if (_printCopies >= 10)
        {
            return;
        }

        _printCopies++;
        UpdateSettingsPreview();
        SaveCurrentSettings();
    }

    private void FolderPartCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isWindowReady)
        {
            return;
        }

        UpdateSettingsPreview();
        SaveCurrentSettings();
    }

    private void FolderPartsListBox_PreviewMouseLeftButtonDown(object sender, InputMouseButtonEventArgs e)
    {
        // Records where the press happened, in the same coordinate space that MouseMove uses
        // later. This lets small movements be told apart from drags.
        _dragStartPoint = e.GetPosition(null);
    }

    private void FolderPartsListBox_MouseMove(object sender, InputMouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point position = e.GetPosition(null);
        // A drag starts only when the pointer has moved past the system minimum drag distance on
        // at least one axis. Example: with a threshold of 4, a 3-pixel move on both axes stays a
        // click.
        if (Math.Abs(position.X - _dragStartPoint.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStartPoint.Y) <= SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Walks up from the element under the pointer to its ListBoxItem. Presses on empty list
        // space or on non-option items start no drag.
        var source = FindAncestor<System.Windows.Controls.ListBoxItem>((DependencyObject)e.OriginalSource);
        if (source?.DataContext is not FolderPartOption option)
        {
            return;
        }

        // The payload is the FolderPartOption itself, which the Drop handler reads back by type.
        System.Windows.DragDrop.DoDragDrop(FolderPartsListBox, option, System.Windows.DragDropEffects.Move);
    }

    /// <summary>
    /// Moves the dragged option to the position of the item it was dropped on. Drops outside any
    /// item, foreign data, and drops onto the item's own position are ignored.
    /// </summary>
    private void FolderPartsListBox_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetData(typeof(FolderPartOption)) is not FolderPartOption dropped)
        {
            return;
        }

        var targetItem = FindAncestor<System.Windows.Controls.ListBoxItem>((DependencyObject)e.OriginalSource);
        if (targetItem?.DataContext is not FolderPartOption target)
        {
            return;
        }

        int oldIndex = _folderParts.IndexOf(dropped);
        int newIndex = _folderParts.IndexOf(target);
        // An index of -1 means the option is no longer in _folderParts. A move to the same index
        // would change nothing.
        if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex)
        {
            return;
        }

        _folderParts.Move(oldIndex, newIndex);
        // Order labels are refreshed after the move so the displayed positions match the new order
        // before it is previewed and saved.
        RefreshFolderPartOrderLabels();
        UpdateSettingsPreview();
        SaveCurrentSettings();
    }

    private void InitializeLocalHistory()
    {
        // Each store is purged before it is read. Print failures use the same retention as
        // processed cases.
        _historyStore.PurgeOlderThan(UserVisibleHistoryRetention);
        _processedCaseStore.PurgeOlderThan(ProcessedCaseRetention);
        _caseSheetPrintFailureStore.PurgeOlderThan(ProcessedCaseRetention);
        // Loading recent keys into _processedCaseKeys lets MarkCaseProcessed recognize cases that
        // were already handled in earlier runs.
        foreach (string key in _processedCaseStore.LoadRecent(ProcessedCaseRetention))
        {
            _processedCaseKeys.Add(key);
        }
        // Technical logs live in the "Log" folder under the application data path and have their
        // own retention.
        TechnicalLogWriter.PurgeOlderThan(Path.Combine(GetApplicationDataPath(), "Log"), TechnicalLogRetention);
        IReadOnlyList<LocalHistoryEntry> recentEntries = _historyStore.LoadRecent(UserVisibleHistoryRetention, 1000);

        foreach (LocalHistoryEntry entry in recentEntries)
        {
            if (entry.Kind == LocalHistoryKind.Activity)
            {
                // Items are rebuilt from history with a local-time date label and a normalized
                // detail. When a stored dentist or patient name is blank, it is recovered by
                // parsing the "dentist - patient - code" detail.
                _activityItems.Add(new ActivityItem(entry.TimestampUtc, FormatActivityDateLabel(entry.TimestampUtc.ToLocalTime().DateTime), entry.Time, entry.Platform, entry.Title, NormalizeActivityDetail(entry.Platform, entry.Detail), entry.Steps)
                {
                    CaseFolderPath = entry.CaseFolderPath,
                    DentistName = string.IsNullOrWhiteSpace(entry.DentistName) ? ExtractDentistNameFromActivityDetail(entry.Detail) : entry.DentistName,
                    PatientName = string.IsNullOrWhiteSpace(entry.PatientName) ? ExtractPatientNameFromActivityDetail(entry.Detail) : entry.PatientName,
                    DeliveryOn = entry.DeliveryOn
                });
            }
            else if (!string.IsNullOrWhiteSpace(entry.Message))
            {
                // Entries that are not activities only contribute their non-blank message to the
                // error list.
                _errorItems.Add(entry.Message);
            }
        }

        ErrorCountTextBlock.Text = _errorItems.Count.ToString();
        RefreshCasesTodayFromHistory(recentEntries);
    }

    /// <summary>
    /// The daily counter covers a window that starts one minute after midnight of the counter date
    /// and lasts 24 hours. Example: for day D, the window runs from D 00:01 up to, but not
    /// including, D+1 00:01.
    /// </summary>
    private void RefreshCasesTodayFromHistory(IReadOnlyList<LocalHistoryEntry> recentEntries)
    {
        DateOnly currentDate = GetCurrentCounterDate(DateTime.Now);
        DateTime counterStartLocal = currentDate.ToDateTime(TimeOnly.MinValue).AddMinutes(1);
        DateTime counterEndLocal = counterStartLocal.AddDays(1);

        // On a date change, the in-memory counter is reset before the recount.
        if (_casesTodayDate != currentDate)
        {
            _casesTodayDate = currentDate;
            _casesToday = 0;
        }

        // Activities are counted once per platform, title and detail, compared without case, so
        // repeated entries for the same order count as one.
        int computed = recentEntries
            .Where(entry => entry.Kind == LocalHistoryKind.Activity)
            .Where(entry =>
            {
                DateTime localTimestamp = entry.TimestampUtc.ToLocalTime().DateTime;
                return localTimestamp >= counterStartLocal && localTimestamp < counterEndLocal;
            })
            .Select(entry => $"{entry.Platform}|{entry.Title}|{entry.Detail}")
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        // The stored count only ever increases here. A recount that comes out smaller, for example
        // after entries were purged, leaves the saved value as it is.
        if (computed > _casesToday)
        {
            _casesToday = computed;
            SaveDailyCounterState();
        }

        RefreshCasesTodayCounter();
    }

    /// <summary>
    /// Records a newly handled case. It builds a "dentist - patient - code" detail, puts the item
    /// at the top of the feed, and appends it to history. Then it runs the cross-platform duplicate
    /// check, updates lifetime stats and shows the tray notification, in that order.
    /// </summary>
    private void AddCaseActivity(DentalCase dentalCase, IReadOnlyList<string> steps, string? caseFolderPath = null)
    {
        var displayTrackingCode = FormatTrackingCode(dentalCase.TrackingCode);

        var platform = dentalCase.Platform.DisplayName();
        var detail = NormalizeActivityDetail(
            platform,
            $"{dentalCase.DentistName} - {dentalCase.PatientName} - {displayTrackingCode}");
        var title = T($"Commande {displayTrackingCode}", $"Order {displayTrackingCode}");
        var item = new ActivityItem(DateTimeOffset.UtcNow, FormatActivityDateLabel(DateTime.Now), DateTime.Now.ToString("HH:mm"), platform, title, detail, steps)
        {
            CaseFolderPath = caseFolderPath,
            DentistName = dentalCase.DentistName,
            PatientName = dentalCase.PatientName,
            DeliveryOn = dentalCase.DeliveryOn
        };
        // Index 0 keeps the feed newest first.
        _activityItems.Insert(0, item);
        SyncNewCaseToActivityFeed(item);
        _historyStore.Append(new LocalHistoryEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Kind = LocalHistoryKind.Activity,
            Time = item.Time,
            Platform = item.Platform,
            Title = item.Title,
            Detail = item.Detail,
            Steps = item.Steps.ToList(),
            CaseFolderPath = caseFolderPath,
            DentistName = dentalCase.DentistName,
            PatientName = dentalCase.PatientName,
            DeliveryOn = dentalCase.DeliveryOn
        });
        CheckForDuplicateCaseAcrossPlatforms(dentalCase);
        RegisterLifetimeCaseProcessed();
        ShowNewCaseTrayNotification(dentalCase, displayTrackingCode, item);
    }

    /// <summary>
    /// Flags a possible duplicate only when the same normalized patient name arrived from a
    /// different platform within DuplicateCaseDetectionWindow. Repeats from the same platform are
    /// not flagged. Example: "Dupont " via Medit, then "DUPONT" via Dexis inside the window,
    /// produces a warning.
    /// </summary>
    private void CheckForDuplicateCaseAcrossPlatforms(DentalCase dentalCase)
    {
        string normalizedPatient = NormalizeForDuplicateComparison(dentalCase.PatientName);
        // Cases with a blank patient name are neither checked nor remembered.
        if (string.IsNullOrEmpty(normalizedPatient))
        {
            return;
        }

        DateTimeOffset cutoffUtc = DateTimeOffset.UtcNow - DuplicateCaseDetectionWindow;
        // Expired signatures are dropped first, so only arrivals inside the window can match.
        _recentCaseSignatures.RemoveAll(signature => signature.SeenAtUtc < cutoffUtc);

        RecentCaseSignature? duplicate = _recentCaseSignatures.FirstOrDefault(signature =>
            signature.Platform != dentalCase.Platform && signature.NormalizedPatientName == normalizedPatient);

        if (duplicate is not null)
        {
            AddErrorMessage($"{DateTime.Now:HH:mm} - {T($"Doublon possible : {dentalCase.PatientName} est deja arrive via {duplicate.Platform.DisplayName()} et maintenant via {dentalCase.Platform.DisplayName()}. Verifiez qu'il ne s'agit pas d'un envoi en double.", $"Possible duplicate: {dentalCase.PatientName} already arrived via {duplicate.Platform.DisplayName()} and now via {dentalCase.Platform.DisplayName()}. Check that this isn't a duplicate submission.")}");
        }

        // The current case is recorded after the check, including when it was flagged, so later
        // arrivals are compared with it.
        _recentCaseSignatures.Add(new RecentCaseSignature(normalizedPatient, dentalCase.Platform, DateTimeOffset.UtcNow));
    }

    private static string NormalizeForDuplicateComparison(string? value)
    {
        // Trimming and uppercasing with the invariant culture make "dupont " and "DUPONT" compare
        // equal. Null or whitespace becomes empty.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
    }

    private void RegisterLifetimeCaseProcessed()
    {
        _lifetimeStats.TotalCasesProcessed++;

        // Picks the highest threshold that has been reached but not yet announced, so at most one
        // toast appears per call. DefaultIfEmpty(0) keeps Max from throwing when no threshold
        // qualifies.
        int reachedMilestone = CaseMilestoneThresholds
            .Where(threshold => _lifetimeStats.TotalCasesProcessed >= threshold && _lifetimeStats.LastMilestoneAnnounced < threshold)
            .DefaultIfEmpty(0)
            .Max();

        if (reachedMilestone > 0)
        {
            _lifetimeStats.LastMilestoneAnnounced = reachedMilestone;
            ShowToast("🎉 " + reachedMilestone.ToString(CultureInfo.InvariantCulture) + T("e cas traite par TalneRo au total !", "th case processed by TalneRo in total!"));
        }

        // The lifetime stats are saved on every call, whether or not a milestone was reached.
        _lifetimeStatsStore.Save(_lifetimeStats);
    }

    private static string NormalizeActivityDetail(string platform, string? detail)
    {
        // Only Medit details are rewritten; other platforms pass through unchanged, with null
        // becoming empty.
        if (string.IsNullOrWhiteSpace(detail) || !string.Equals(platform, LabPlatform.Medit.DisplayName(), StringComparison.OrdinalIgnoreCase))
        {
            return detail ?? string.Empty;
        }

        // For a Medit detail, the last " - " segment is dropped when it starts with "Cloner" and
        // the text before it contains clone markers. Example: "A - B - Cloner x" returns "A - B"
        // when "A - B" has a marker.
        int lastSeparator = detail.LastIndexOf(" - ", StringComparison.Ordinal);
        // A value of 0 or less means the separator is missing or sits at the very start. Either
        // way the detail is kept as is.
        if (lastSeparator <= 0)
        {
            return detail;
        }

        string prefix = detail[..lastSeparator];
        string suffix = detail[(lastSeparator + 3)..].Trim();
        if (CountMeditCloneMarkers(prefix) > 0 && suffix.StartsWith("Cloner", StringComparison.OrdinalIgnoreCase))
        {
            return prefix;
        }

        return detail;
    }

    /// <summary>
    /// Returns the trimmed text before the first " - ". Example: "Dr A - B - 123" gives "Dr A". A
    /// missing separator or a blank result gives null.
    /// </summary>
    private static string? ExtractDentistNameFromActivityDetail(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        int firstSeparator = detail.IndexOf(" - ", StringComparison.Ordinal);
        if (firstSeparator <= 0)
        {
            return null;
        }

        string candidate = detail[..firstSeparator].Trim();
        return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
    }

    /// <summary>
    /// Returns the trimmed text between the first and second " - ". Example: "Dr A - B - 123" gives
    /// "B". With only one separator, the result is null.
    /// </summary>
    private static string? ExtractPatientNameFromActivityDetail(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        int separator = detail.IndexOf(" - ", StringComparison.Ordinal);
        if (separator <= 0)
        {
            return null;
        }

        string afterDentist = detail[(separator + 3)..];
        int secondSeparator = afterDentist.IndexOf(" - ", StringComparison.Ordinal);
        if (secondSeparator <= 0)
        {
            return null;
        }

        string candidate = afterDentist[..secondSeparator].Trim();
        return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
    }

    /// <summary>
    /// Drops the last segment only when the title ends with it, as a tracking code repeated in the
    /// title would be. Example: title "Order 123" with detail "Dr A - B - 123" gives "Dr A · B".
    /// Otherwise the detail is returned unchanged.
    /// </summary>
    private static string BuildActivityDisplayDetail(string title, string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return detail ?? string.Empty;
        }

        int lastSeparator = detail.LastIndexOf(" - ", StringComparison.Ordinal);
        if (lastSeparator <= 0)
        {
            return detail;
        }

        string trackingCode = detail[(lastSeparator + 3)..].Trim();
        if (string.IsNullOrEmpty(trackingCode) || string.IsNullOrWhiteSpace(title) || !title.EndsWith(trackingCode, StringComparison.OrdinalIgnoreCase))
        {
            return detail;
        }

        string prefix = detail[..lastSeparator];
        int firstSeparator = prefix.IndexOf(" - ", StringComparison.Ordinal);
        if (firstSeparator <= 0)
        {
            return prefix;
        }

        // First " - " is typically "Dentiste - Patient": surface it with the middle dot.
        return string.Concat(prefix.AsSpan(0, firstSeparator), " · ", prefix.AsSpan(firstSeparator + 3));
    }

    /// <summary>
    /// Logs a non-case event to the feed and to history. It touches no duplicate check, counter,
    /// statistics or case-name fields.
    /// </summary>
    private void AddSystemActivity(string platform, string title, string detail, IReadOnlyList<string> steps)
    {
        var item = new ActivityItem(DateTimeOffset.UtcNow, FormatActivityDateLabel(DateTime.Now), DateTime.Now.ToString("HH:mm"), platform, title, detail, steps);
        _activityItems.Insert(0, item);
        _historyStore.Append(new LocalHistoryEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Kind = LocalHistoryKind.Activity,
            Time = item.Time,
            Platform = item.Platform,
            Title = item.Title,
            Detail = item.Detail,
            Steps = item.Steps.ToList()
        });
    }

    /// <summary>
    /// Blank keys are ignored.
    /// </summary>
    private void MarkCaseProcessed(string caseKey, DentalCase? dentalCase = null)
    {
        if (string.IsNullOrWhiteSpace(caseKey))
        {
            return;
        }

        // Add returns false for a key that is already known. In that case the store, the
        // statistics and the charts are not touched again, which keeps each case from being
        // counted twice.
        if (_processedCaseKeys.Add(caseKey))
        {
            _processedCaseStore.Append(caseKey);
            if (dentalCase is not null)
            {
                // Statistics are recorded only when the case itself is supplied. The key alone is
                // still stored.
                RecordStatisticsCase(caseKey, dentalCase);
            }
            RefreshCaseVolumeChart();
            RefreshPlatformShareChart();
            RefreshStatisticsUi();
            RefreshDiskSpaceWarning();
        }
    }

    /// <summary>
    /// Builds a seven-bar chart ending today. Bar height is scaled to the busiest day, up to 90,
    /// with a minimum of 4. Example: with a busiest day of 6, a day with 3 gets 45, and an empty
    /// day gets 4.
    /// </summary>
    private void RefreshCaseVolumeChart()
    {
        if (CaseVolumeItemsControl is null)
        {
            return;
        }

        // Entries are grouped by local calendar date. Entries from before the oldest of the seven
        // days fall outside the array and are ignored.
        IReadOnlyList<ProcessedCaseEntry> entries = _processedCaseStore.LoadRecentEntries(TimeSpan.FromDays(7));
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        Dictionary<DateOnly, int> countsByDay = entries
            .GroupBy(entry => DateOnly.FromDateTime(entry.TimestampUtc.ToLocalTime().Date))
            .ToDictionary(group => group.Key, group => group.Count());

        DateOnly[] days = Enumerable.Range(0, 7)
            .Select(offset => today.AddDays(-6 + offset))
            .ToArray();

        // Taking at least 1 avoids division by zero when the whole week is empty.
        int maxCount = Math.Max(1, days.Max(day => countsByDay.GetValueOrDefault(day)));
        CaseVolumeDayPoint[] points = days
            .Select(day =>
            {
                int count = countsByDay.GetValueOrDefault(day);
                double height = count == 0 ? 4d : Math.Max(4d, (double)count / maxCount * 90d);
                string dayLabel = GetShortDayLabel(day.DayOfWeek);
                return new CaseVolumeDayPoint(
                    dayLabel,
                    count.ToString(CultureInfo.InvariantCulture),
                    height,
                    $"{day:dd/MM} — {count} {T("cas", "cases")}");
            })
            .ToArray();

        CaseVolumeItemsControl.ItemsSource = points;
    }

    /// <summary>
    /// Builds a pie of processed cases per platform over the last seven days. Slices run from
    /// largest to smallest, starting at the top and going clockwise. Example: 3 Medit and 1 Dexis
    /// give a 270° slice at 75% and then a 90° slice at 25%.
    /// </summary>
    private void RefreshPlatformShareChart()
    {
        if (PlatformShareItemsControl is null)
        {
            return;
        }

        IReadOnlyList<ProcessedCaseEntry> entries = _processedCaseStore.LoadRecentEntries(TimeSpan.FromDays(7));
        Dictionary<LabPlatform, int> countsByPlatform = new();
        foreach (ProcessedCaseEntry entry in entries)
        {
            // The platform code is the part of the key before the first '|'. Keys whose code
            // cannot be parsed are left out of the chart.
            string platformPart = entry.Key.Split('|', 2)[0];
            if (LabPlatformExtensions.TryParseCode(platformPart, out LabPlatform platform))
            {
                countsByPlatform[platform] = countsByPlatform.GetValueOrDefault(platform) + 1;
            }
        }

        int total = countsByPlatform.Values.Sum();
        // When nothing can be counted, the pie and the legend are cleared and the empty-state text
        // is shown.
        if (total == 0)
        {
            PlatformShareItemsControl.ItemsSource = null;
            PlatformShareLegendItemsControl.ItemsSource = null;
            PlatformShareEmptyTextBlock.Visibility = Visibility.Visible;
            return;
        }

        PlatformShareEmptyTextBlock.Visibility = Visibility.Collapsed;

        // A center of (70, 70) with radius 70 fills a 140 by 140 area.
        Point center = new(70d, 70d);
        double startAngle = 0;
        List<PlatformShareSlice> slices = new();
        foreach (var pair in countsByPlatform.OrderByDescending(pair => pair.Value))
        {
            var share = (double)pair.Value / total;
            var sweepAngle = share * 360.0;
            var geometry = BuildPieSliceGeometry(center, 70d, startAngle, sweepAngle);
            // Each percentage is rounded on its own, so the labels may not add up to exactly 100%.
            string percentLabel = $"{Math.Round(share * 100):0}%";
            string platformName = pair.Key.DisplayName();
            slices.Add(new PlatformShareSlice(
                platformName,
                $"— {percentLabel} ({pair.Value} {T("cas", "cases")})",
                $"{platformName} — {percentLabel} ({pair.Value} {T("cas", "cases")})",
                GetPlatformShareBrush(pair.Key),
                geometry));
            startAngle += sweepAngle;
        }

        PlatformShareItemsControl.ItemsSource = slices;
        PlatformShareLegendItemsControl.ItemsSource = slices;
    }

    private static Geometry BuildPieSliceGeometry(Point center, double radius, double startAngleDegrees, double sweepAngleDegrees)
    {
        if (sweepAngleDegrees >= 359.999)
        {
            // Full circle: emit a closed ellipse rather than an arc segment that
            // would otherwise collapse start/end points onto each other.
            return new EllipseGeometry(center, radius, radius);
        }

        Point startPoint = PointOnCircle(center, radius, startAngleDegrees);
        Point endPoint = PointOnCircle(center, radius, startAngleDegrees + sweepAngleDegrees);
        // The large-arc flag is needed for slices over 180°. Without it, ArcSegment would draw the
        // shorter arc between the same two points.
        bool isLargeArc = sweepAngleDegrees > 180;

        // The figure goes from the center, out to the start point, along the arc to the end point,
        // and back to the center.
        var figure = new PathFigure
        {
            StartPoint = center,
            IsClosed = true
        };
        figure.Segments.Add(new LineSegment(startPoint, isStroked: true));
        figure.Segments.Add(new ArcSegment(
            endPoint,
            new Size(radius, radius),
            rotationAngle: 0,
            isLargeArc: isLargeArc,
            sweepDirection: SweepDirection.Clockwise,
            isStroked: true));
        figure.Segments.Add(new LineSegment(center, isStroked: true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private static Point PointOnCircle(Point center, double radius, double angleDegrees)
    {
        // 0° is at the top and angles grow clockwise.
        double radians = (Math.PI / 180.0) * (angleDegrees - 90.0);
        // Example: an angle of 0 becomes -90° in radians, which gives (center.X, center.Y -
        // radius), the top point, because WPF y values grow downward. An angle of 90 gives the
        // rightmost point.
        return new Point(
            center.X + radius * Math.Cos(radians),
            center.Y + radius * Math.Sin(radians));
    }

    private static Brush GetPlatformShareBrush(LabPlatform platform)
    {
        // Each known platform gets a fixed color, and any other platform gets the default gray.
        return platform switch
        {
            LabPlatform.Medit => BrushFrom("#4C8DFF"),
            LabPlatform.DsCore => BrushFrom("#34C759"),
            LabPlatform.Shining3D => BrushFrom("#FF9F0A"),
            LabPlatform.Dexis => BrushFrom("#AF52DE"),
            LabPlatform.Alliedstar => BrushFrom("#5AC8FA"),
            _ => BrushFrom("#8E8E93")
        };
    }

    /// <summary>
    /// Estimates time saved this month as the number of processed cases since the first day of the
    /// current local month times EstimatedManualMinutesPerCase. Loading 31 days of entries covers
    /// even the longest month.
    /// </summary>
    private void RefreshTimeSavedCard()
    {
        if (TimeSavedTextBlock is null)
        {
            return;
        }

        DateTime now = DateTime.Now;
        DateTime monthStartLocal = new(now.Year, now.Month, 1);
        IReadOnlyList<ProcessedCaseEntry> entries = _processedCaseStore.LoadRecentEntries(TimeSpan.FromDays(31));
        int casesThisMonth = entries.Count(entry => entry.TimestampUtc.ToLocalTime().DateTime >= monthStartLocal);

        int totalMinutes = casesThisMonth * EstimatedManualMinutesPerCase;
        // Example: 135 total minutes gives 2 hours and 15 minutes. Totals under 60 are shown in
        // minutes only.
        int hours = totalMinutes / 60;
        int minutes = totalMinutes % 60;

        TimeSavedTextBlock.Text = hours > 0
            ? T($"≈{hours} h {minutes:00}", $"≈{hours}h {minutes:00}m")
            : T($"≈{minutes} min", $"≈{minutes}m");
    }
}
