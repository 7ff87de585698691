/*
 * Gathers several main-window jobs: choosing UI text in the current language, running the licence
 * and hardware-ID activation checks at startup, showing the changelog, testing destination
 * folders, and driving the statistics tab. Localised text goes through T, which picks the French
 * or English argument, or looks up the French text in ExtraLanguageTranslations for the other
 * languages and falls back to English. Translate and TranslateActivityText turn text that is
 * already displayed into the current language. Startup refreshes the licence, may retry once after
 * a delay, then runs the activation check, which can shut the application down. Statistics are set
 * up once from stored and migrated records, then rebuilt from the period that
 * TryReadStatisticsPeriod checks.
 */
using System.ComponentModel;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using WpfOrientation = System.Windows.Controls.Orientation;
using TalneRo.Infrastructure.Statistics;
using TalneRo.Core.Cases;
using TalneRo.Core.Statistics;
using TalneRo.Core.Licensing;

namespace TalneRo.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Required by the INotifyPropertyChanged interface the window declares, so WPF bindings can
    /// subscribe to property changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Opens a preview of the mesh files found directly in the folder, sorted by file name. Every
    /// failure path only writes a status message and returns without throwing.
    /// </summary>
    private void LoadStlPlyPreviewFromFolder(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            DevSpacePreviewStatusTextBlock.Text = T("Dossier introuvable.", "Folder not found.");
            return;
        }

        List<string> meshFilePaths;
        try
        {
            // TopDirectoryOnly keeps the scan shallow, and MeshFileLoader.IsSupported decides
            // which paths count. Sorting ignores case, so "b.ply" comes after "A.stl".
            meshFilePaths = Directory.GetFiles(folderPath, "*", SearchOption.TopDirectoryOnly)
                .Where(MeshFileLoader.IsSupported)
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // Any exception during enumeration, such as denied access or an I/O error, is reported
            // as an unreadable folder instead of being propagated.
            DevSpacePreviewStatusTextBlock.Text = T("Impossible de lire ce dossier.", "Could not read this folder.");
            return;
        }

        if (meshFilePaths.Count == 0)
        {
            DevSpacePreviewStatusTextBlock.Text = T($"Aucun fichier .stl/.ply trouvé dans ce dossier.", $"No .stl/.ply file found in this folder.");
            return;
        }

        DevSpacePreviewStatusTextBlock.Text = T($"{meshFilePaths.Count} fichier(s) chargé(s) depuis {folderPath} : {string.Join(", ", meshFilePaths.Select(Path.GetFileName))}", $"{meshFilePaths.Count} file(s) loaded from {folderPath}: {string.Join(", ", meshFilePaths.Select(Path.GetFileName))}");
        // Owner = this keeps the preview above the main window and closes it together with the
        // owner. Show instead of ShowDialog leaves the main window usable, and the current theme
        // flag is passed so the preview matches it.
        var previewWindow = new Stl3DPreviewWindow(T("Test aperçu 3D", "3D preview test"), folderPath, meshFilePaths, _isDarkTheme)
        {
            Owner = this
        };
        previewWindow.Show();
    }

    private Uri? GetLicenseServerBaseUri()
    {
        if (string.IsNullOrWhiteSpace(_licenseServerEndpoint)
            || !Uri.TryCreate(_licenseServerEndpoint, UriKind.Absolute, out var licenseEndpointUri))
        {
            return null;
        }

        return new Uri(licenseEndpointUri.GetLeftPart(UriPartial.Authority));
    }

    private void CopyHwidButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies whatever the text box currently shows, so the box must already hold the computed
        // ID.
        System.Windows.Clipboard.SetText(HwidTextBox.Text);
        ShowToast(T("HWID copié dans le presse-papiers", "HWID copied to clipboard"));
    }

    /// <summary>
    /// Builds a hardware ID by hashing the first usable baseboard serial number that WMI reports,
    /// prefixed with a fixed label. If the query throws, or every serial is blank or a placeholder,
    /// it hashes the machine fingerprint instead of failing.
    /// </summary>
    private static string GetMotherboardHwid()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            using var collection = searcher.Get();
            foreach (var managementObject in collection)
            {
                // Each ManagementObject is disposed as soon as it has been inspected, including
                // the one whose serial ends up being returned.
                using (managementObject)
                {
                    var serialNumber = managementObject["SerialNumber"] as string;
                    // Serials that are empty or contain "None" or "To be filled" (in any case) are
                    // skipped as placeholders. A kept serial is trimmed first, so " ABC123 " and
                    // "ABC123" give the same ID.
                    if (!string.IsNullOrWhiteSpace(serialNumber)
                        && !serialNumber.Contains("None", StringComparison.OrdinalIgnoreCase)
                        && !serialNumber.Contains("To be filled", StringComparison.OrdinalIgnoreCase))
                    {
                        // The prefix is part of the hashed input, so changing it changes every ID
                        // already issued.
                        return Sha256Hex("TalneRo-HWID|" + serialNumber.Trim());
                    }
                }
            }
        }
        catch
        {
        }

        // Reached when the WMI query throws or no serial passes the filter. The same prefix is
        // used, so both sources give hashes of the same form.
        return Sha256Hex("TalneRo-HWID|" + GetMachineFingerprint());
    }

    private async Task RunStartupLicenseChecksAsync()
    {
        // Order matters here: CheckHwidActivationAsync reads the licence ID from
        // _licenseStatus.Payload, so the licence state must be refreshed first.
        await RefreshLicenseStateAsync(showOverlayWhenInvalid: true, forceServerCheck: false);

        // Retry once after a short delay when the license server cannot be reached
        // at first launch (transient network issue, server just starting…) so a
        // perfectly valid licence is not flagged as invalid for that single run.
        if (_licenseServerStatus.Status == LicenseServerValidationStatus.Unreachable)
        {
            // Only one retry is made, after four seconds and with forceServerCheck set. If the
            // server is still unreachable, the second result stands.
            await Task.Delay(TimeSpan.FromSeconds(4));
            await RefreshLicenseStateAsync(showOverlayWhenInvalid: true, forceServerCheck: true);
        }

        // Runs whatever the licence outcome was; the method itself returns early when there is no
        // payload or licence ID.
        await CheckHwidActivationAsync();
    }

    /// <summary>
    /// Sends the licence ID, this machine's hardware ID, the application code and the machine name
    /// to the activation endpoint. It does nothing when the endpoint is blank or not an absolute
    /// URI, or when there is no payload or licence ID. A null result or a success lets startup
    /// continue; only an explicit failure shows the blocking message and shuts the application
    /// down.
    /// </summary>
    private async Task CheckHwidActivationAsync()
    {
        if (string.IsNullOrWhiteSpace(_hwidActivationServerEndpoint)
            || _licenseStatus.Payload is not { } payload
            || string.IsNullOrWhiteSpace(payload.LicenseId)
            || !Uri.TryCreate(_hwidActivationServerEndpoint, UriKind.Absolute, out var activationEndpointUri))
        {
            return;
        }

        // A missing API token is sent as an empty string, never as null.
        var result = await _hwidActivationClient.ActivateAsync(
            activationEndpointUri,
            _hwidActivationServerApiToken ?? string.Empty,
            payload.LicenseId,
            GetMotherboardHwid(),
            LicenseApplicationCode,
            Environment.MachineName);

        if (result is null || result.Success)
        {
            return;
        }

        ShowHwidActivationBlockedMessage(result);
        // The message box above is modal, so the user reads the explanation before the application
        // exits.
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Lists every occupied activation slot, one per line as "- name — product code", using the
    /// HWID when the machine name is blank. With no entries, the list part is empty and only the
    /// slot count remains in the message.
    /// </summary>
    private void ShowHwidActivationBlockedMessage(HwidActivationResult result)
    {
        // A null activation list is treated as empty, so the formatting below needs no null
        // checks.
        var activations = result.Activations ?? new List<HwidActivationEntry>();
        var activationList = activations.Count == 0
            ? string.Empty
            : Environment.NewLine + Environment.NewLine + string.Join(
                Environment.NewLine,
                activations.Select(a => "- " + (string.IsNullOrWhiteSpace(a.MachineName) ? a.Hwid : a.MachineName) + " — " + a.ProductCode));

        System.Windows.MessageBox.Show(
            T(
                $"Cette licence utilise déjà ses {result.MaxTokens} emplacement(s) d'activation disponibles :{activationList}\n\nPour utiliser TalneRo sur cet ordinateur, libère l'un des emplacements ci-dessus (contacte le support ou désinstalle sur l'un des postes listés), puis relance l'application.",
                $"This license already uses all {result.MaxTokens} available activation slot(s):{activationList}\n\nTo use TalneRo on this computer, free up one of the slots above (contact support or uninstall from one of the listed machines), then restart the application."),
            T("Licence déjà activée sur d'autres appareils", "License already activated on other devices"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Maps text that is already in any supported language to the current UI language. It takes the
    /// first TranslationPairs entry whose French, English or, when the French key has extra
    /// translations, one of the seven other forms equals the text exactly. Text that matches no
    /// pair is returned unchanged.
    /// </summary>
    private string Translate(string text)
    {
        foreach (var (french, english) in TranslationPairs)
        {
            var hasExtraTranslations = ExtraLanguageTranslations.TryGetValue(french, out var extra);
            // True when the text differs from every known form of this pair, so the scan moves on.
            // Pairs without extra translations are compared only on French and English.
            if (text != french && text != english
                && (!hasExtraTranslations || (text != extra.Spanish && text != extra.German && text != extra.Italian && text != extra.SimplifiedChinese && text != extra.Hebrew && text != extra.Portuguese && text != extra.Russian)))
            {
                continue;
            }

            // Languages missing from the extra dictionary fall back to English, and an unlisted
            // language value falls back to French, the same way as in T.
            return _language switch
            {
                UiLanguage.French => french,
                UiLanguage.English => english,
                UiLanguage.Spanish => hasExtraTranslations ? extra.Spanish : english,
                UiLanguage.German => hasExtraTranslations ? extra.German : english,
                UiLanguage.Italian => hasExtraTranslations ? extra.Italian : english,
                UiLanguage.SimplifiedChinese => hasExtraTranslations ? extra.SimplifiedChinese : english,
                UiLanguage.Hebrew => hasExtraTranslations ? extra.Hebrew : english,
                UiLanguage.Portuguese => hasExtraTranslations ? extra.Portuguese : english,
                UiLanguage.Russian => hasExtraTranslations ? extra.Russian : english,
                _ => french
            };
        }

        return text;
    }

    /// <summary>
    /// Returns the French or English argument directly. For the other seven languages, the French
    /// string is the lookup key, so it must match the dictionary key exactly. With Spanish selected
    /// and no entry for "Dossier introuvable.", "Folder not found." is shown.
    /// </summary>
    private string T(string french, string english)
    {
        return _language switch
        {
            UiLanguage.French => french,
            UiLanguage.English => english,
            UiLanguage.Spanish => ExtraLanguageTranslations.TryGetValue(french, out var spanish) ? spanish.Spanish : english,
            UiLanguage.German => ExtraLanguageTranslations.TryGetValue(french, out var german) ? german.German : english,
            UiLanguage.Italian => ExtraLanguageTranslations.TryGetValue(french, out var italian) ? italian.Italian : english,
            UiLanguage.SimplifiedChinese => ExtraLanguageTranslations.TryGetValue(french, out var chinese) ? chinese.SimplifiedChinese : english,
            UiLanguage.Hebrew => ExtraLanguageTranslations.TryGetValue(french, out var hebrew) ? hebrew.Hebrew : english,
            UiLanguage.Portuguese => ExtraLanguageTranslations.TryGetValue(french, out var portuguese) ? portuguese.Portuguese : english,
            UiLanguage.Russian => ExtraLanguageTranslations.TryGetValue(french, out var russian) ? russian.Russian : english,
            _ => french
        };
    }

    /// <summary>
    /// Version history entries carry all nine languages themselves, so there is no dictionary
    /// lookup and no English fallback here.
    /// </summary>
    private string T(VersionHistoryEntry entry)
    {
        return _language switch
        {
            UiLanguage.French => entry.French,
            UiLanguage.English => entry.English,
            UiLanguage.Spanish => entry.Spanish,
            UiLanguage.German => entry.German,
            UiLanguage.Italian => entry.Italian,
            UiLanguage.SimplifiedChinese => entry.SimplifiedChinese,
            UiLanguage.Hebrew => entry.Hebrew,
            UiLanguage.Portuguese => entry.Portuguese,
            UiLanguage.Russian => entry.Russian,
            _ => entry.French
        };
    }

    /// <summary>
    /// Rewrites every embedded occurrence of a known phrase, in any language, into the current
    /// language, so a line written in one language can be shown in another. Pairs are applied in
    /// the order ActivityTranslationPairsByLength yields them. That order matters, because once a
    /// shorter phrase inside a longer one has been replaced, the longer phrase no longer matches.
    /// </summary>
    private string TranslateActivityText(string text)
    {
        // Null, empty or whitespace-only text is returned as it is.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        var translated = text;
        foreach (var (french, english) in ActivityTranslationPairsByLength)
        {
            var hasExtraTranslations = ExtraLanguageTranslations.TryGetValue(french, out var extra);
            // Without extra translations, every other language form falls back to the English
            // text. Repeated English sources are then simply replaced again, with no further
            // effect.
            var spanish = hasExtraTranslations ? extra.Spanish : english;
            var german = hasExtraTranslations ? extra.German : english;
            var italian = hasExtraTranslations ? extra.Italian : english;
            var simplifiedChinese = hasExtraTranslations ? extra.SimplifiedChinese : english;
            var hebrew = hasExtraTranslations ? extra.Hebrew : english;
            var portuguese = hasExtraTranslations ? extra.Portuguese : english;
            var russian = hasExtraTranslations ? extra.Russian : english;

            var targetText = _language switch
            {
                UiLanguage.French => french,
                UiLanguage.English => english,
                UiLanguage.Spanish => spanish,
                UiLanguage.German => german,
                UiLanguage.Italian => italian,
                UiLanguage.SimplifiedChinese => simplifiedChinese,
                UiLanguage.Hebrew => hebrew,
                UiLanguage.Portuguese => portuguese,
                UiLanguage.Russian => russian,
                _ => french
            };

            // Every form except the target itself is replaced, using ordinal, case-sensitive
            // matching. In English mode, for example, both the French and the Spanish form of a
            // phrase become the English form wherever they appear.
            foreach (var sourceText in new[] { french, english, spanish, german, italian, simplifiedChinese, hebrew, portuguese, russian })
            {
                if (string.Equals(sourceText, targetText, StringComparison.Ordinal))
                {
                    continue;
                }

                translated = translated.Replace(sourceText, targetText, StringComparison.Ordinal);
            }
        }

        return translated;
    }

    /// <summary>
    /// Shows the current version in the sidebar and in the changelog header, then rebuilds the list
    /// with the five newest history entries. Clearing first means repeated calls do not duplicate
    /// entries.
    /// </summary>
    private void PopulateChangelog()
    {
        SidebarVersionTextBlock.Text = $"Version {AppVersion}";
        ChangelogVersionTextBlock.Text = $"Version {AppVersion}";
        ChangelogEntriesPanel.Children.Clear();

        // Reverse is applied before Take(5), so with twelve stored entries the last five are
        // shown, with the last stored entry at the top.
        foreach (var item in VersionHistory.AsEnumerable().Reverse().Take(5))
        {
            ChangelogEntriesPanel.Children.Add(new TextBlock
            {
                Text = "• " + T(item),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
    }

    /// <summary>
    /// Rebuilds the whole history list with one bordered block per entry. Each block holds a header
    /// with the version and date, followed by the localised description.
    /// </summary>
    private void PopulateVersionHistory()
    {
        VersionHistoryPanel.Children.Clear();

        // Newest entry first.
        foreach (var item in VersionHistory.AsEnumerable().Reverse())
        {
            var entryPanel = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 14, 0, 14)
            };
            // SetResourceReference binds the brush dynamically, so the border and text colours
            // follow a theme resource change without rebuilding the panel.
            entryPanel.SetResourceReference(Border.BorderBrushProperty, "BorderBrushSoft");

            var content = new StackPanel();
            var headerPanel = new StackPanel { Orientation = WpfOrientation.Horizontal };
            headerPanel.Children.Add(new TextBlock
            {
                Text = T("Version " + item.Version, "Version " + item.Version),
                FontWeight = FontWeights.SemiBold,
                FontSize = 15
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = item.Date,
                Style = (Style)Resources["MutedText"],
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            var descriptionTextBlock = new TextBlock
            {
                Text = T(item),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            descriptionTextBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            content.Children.Add(headerPanel);
            content.Children.Add(descriptionTextBlock);
            entryPanel.Child = content;
            VersionHistoryPanel.Children.Add(entryPanel);
        }
    }

    private void CheckForNewChangelog()
    {
        // First launch after installing: no notification (everything is new to the user).
        // Afterwards, only when the application version actually changes.
        if (string.Equals(_lastSeenChangelogVersion, AppVersion, StringComparison.Ordinal))
        {
            return;
        }

        // Worked out before the stored version is overwritten; a blank saved value marks a first
        // install.
        var isFirstInstall = string.IsNullOrWhiteSpace(_lastSeenChangelogVersion);
        _lastSeenChangelogVersion = AppVersion;
        // Saved straight away, so the toast appears once per version change and not on every
        // launch.
        SaveCurrentSettings();

        if (!isFirstInstall)
        {
            ShowToast(T("Nouveautés disponibles dans l'onglet À propos", "New updates available in the About tab"));
        }
    }

    /// <summary>
    /// Runs the write probe on a thread-pool thread and waits no longer than the given timeout. On
    /// timeout it returns a failure while the probe keeps running in the background, and that
    /// probe's result is never observed.
    /// </summary>
    private async Task<DestinationFolderCheckResult> TestDestinationFolderAsync(string path, TimeSpan timeout)
    {
        var probeTask = Task.Run(() => TestDestinationFolderCore(path));
        var completedTask = await Task.WhenAny(probeTask, Task.Delay(timeout));
        if (completedTask != probeTask)
        {
            // The probe is still hanging (e.g. an unreachable network share). We
            // abandon it and move on.
            return new DestinationFolderCheckResult(false, T("Délai dépassé, le dossier ne répond pas.", "Timed out, the folder is not responding."));
        }

        // Awaiting the finished task yields its result, or rethrows any exception that
        // TestDestinationFolderCore does not turn into a result itself.
        return await probeTask;
    }

    /// <summary>
    /// Checks that the folder can be created if missing and written to, by writing and then
    /// deleting a temporary file. The GUID in the name keeps concurrent probes from clashing with
    /// each other or with existing files. Only IOException and UnauthorizedAccessException become
    /// failure results carrying the exception message; other exceptions propagate.
    /// </summary>
    private static DestinationFolderCheckResult TestDestinationFolderCore(string path)
    {
        try
        {
            Directory.CreateDirectory(path);

            var probePath = Path.Combine(path, $".talnero-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probePath, "test");
            File.Delete(probePath);
            return new DestinationFolderCheckResult(true, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DestinationFolderCheckResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Makes up to three attempts to create the folder, waiting 0, 2 and 5 seconds before them,
    /// which is seven seconds in total before the last one. It returns on the first success.
    /// Cancellation is only observed during the waits, where Task.Delay throws.
    /// </summary>
    private static async Task EnsureDestinationFolderReadyWithRetryAsync(string destinationRoot, CancellationToken cancellationToken)
    {
        // Retries the directory creation with increasing backoff to handle transient
        // network blips.
        var retryDelays = new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5) };
        Exception? lastException = null;
        foreach (var delay in retryDelays)
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken);
            }

            try
            {
                Directory.CreateDirectory(destinationRoot);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastException = ex;
            }
        }

        // Cannot be null here: the loop only finishes without returning when every attempt has
        // caught an exception, and the last one is rethrown.
        throw lastException!;
    }

    /// <summary>
    /// Sets the first flag for a path beginning with two backslashes, or for a drive letter that
    /// resolves to a UNC path. Only the drive-letter case also sets the second flag and carries the
    /// resolved UNC path. Blank paths, paths without a leading drive root and drives that do not
    /// resolve give false, false and null.
    /// </summary>
    private static DestinationPathAnalysis AnalyzeDestinationPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new DestinationPathAnalysis(false, false, null);
        }

        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return new DestinationPathAnalysis(true, false, null);
        }

        // Requires a letter, a colon and a backslash at the start, so "D:\Cases" captures "D" and
        // the lookup gets "D:", while "D:Cases" and relative paths do not match.
        var driveMatch = Regex.Match(path, @"^([A-Za-z]):\\");
        if (!driveMatch.Success)
        {
            return new DestinationPathAnalysis(false, false, null);
        }

        var uncPath = NativeNetworkMethods.TryGetUncPathForDriveLetter(driveMatch.Groups[1].Value + ":");
        if (uncPath is null)
        {
            return new DestinationPathAnalysis(false, false, null);
        }

        return new DestinationPathAnalysis(true, true, uncPath);
    }

    /// <summary>
    /// Reads AllowInsecureGuestAuth from the LanmanWorkstation parameters key in HKLM. It returns
    /// true for an integer value of 1 and false for any other integer. It returns null when the key
    /// or value is absent, the value is not an integer, or reading is denied.
    /// </summary>
    private static bool? IsInsecureGuestAuthEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters");
            var value = key?.GetValue("AllowInsecureGuestAuth");
            return value is int intValue ? intValue == 1 : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sets up the statistics tab. It migrates legacy history, purges records older than 24 months
    /// and notes the print-rules file timestamp. It then restores the custom period that
    /// ApplyStoredStatisticsSettings parsed, or a default, and renders the tab.
    /// </summary>
    private void InitializeStatistics()
    {
        var retentionStart = DateTimeOffset.UtcNow.AddMonths(-24);

        // Legacy production-history entries are handed to the statistics store
        // as partial data for migration.
        var legacyCandidates = _processedCaseStore
            .LoadRecentEntries(LegacyStatisticsMigrationLookback)
            .Select(entry => new StatisticsCaseRecord(
                entry.TimestampUtc,
                entry.Key,
                TryReadLegacyPlatform(entry.Key),
                null,
                null,
                true));
        // Legacy records carry only the time, the key and a platform read from the key; dentist
        // and tooth count are null and the last flag is true. Live records from
        // RecordStatisticsCase pass false for that flag. The Select is deferred and runs when
        // MigrateLegacy enumerates it.
        _statisticsCaseStore.MigrateLegacy(legacyCandidates);
        // Purging after migration means migrated records older than the 24-month window are
        // removed too.
        _statisticsCaseStore.Purge(retentionStart);
        _statisticsRulesLastWriteTimeUtc = _caseSheetPrintRulesStore.GetLastWriteTimeUtc();

        var today = DateOnly.FromDateTime(DateTime.Today);
        var customStart = _statisticsCustomStartDate ?? today.AddDays(-6);
        var customEnd = _statisticsCustomEndDate ?? today;
        // A stored period is discarded when it starts more than 24 months back, ends after today,
        // or ends before it starts. It is then reset to seven days including today, running from
        // today minus six days to today.
        if (customStart < today.AddMonths(-24) || customEnd > today || customEnd < customStart)
        {
            customStart = today.AddDays(-6);
            customEnd = today;
        }

        // Written as dd/MM/yyyy with the invariant culture, which is one of the two formats
        // TryParseStatisticsDate reads back.
        StatisticsCustomStartTextBox.Text = customStart.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        StatisticsCustomEndTextBox.Text = customEnd.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        StatisticsDentistRenameItemsControl.ItemsSource = _statisticsDentistRenameRows;
        SetStatisticsPeriodButtonStates();
        RefreshStatisticsUi();
    }

    /// <summary>
    /// The period kind is only replaced when the stored name parses (case ignored); otherwise the
    /// current value stays. Custom dates must be exact yyyy-MM-dd and become null in every other
    /// case.
    /// </summary>
    private void ApplyStoredStatisticsSettings(UserSettings settings)
    {
        if (Enum.TryParse<StatisticsPeriodKind>(settings.StatisticsPeriodKind, ignoreCase: true, out var periodKind))
        {
            _statisticsPeriodKind = periodKind;
        }

        _statisticsCustomStartDate = DateOnly.TryParseExact(
            settings.StatisticsCustomStartDate,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var startDate)
                ? startDate
                : null;
        _statisticsCustomEndDate = DateOnly.TryParseExact(
            settings.StatisticsCustomEndDate,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var endDate)
                ? endDate
                : null;
    }

    /// <summary>
    /// Appends one live record for a processed case, with the current UTC time, the platform
    /// display name, the dentist name and the tooth count. If counting throws, the count stays null
    /// and the record is still written.
    /// </summary>
    private void RecordStatisticsCase(string caseKey, DentalCase dentalCase)
    {
        int? numberOfTeeth = null;
        try
        {
            numberOfTeeth = new CaseToothCounter().TryCountTeeth(dentalCase);
        }
        catch
        {
            // Teeth counting is a best-effort statistic; never fail processing for it.
        }

        _statisticsCaseStore.Append(new StatisticsCaseRecord(
            DateTimeOffset.UtcNow,
            caseKey,
            LabPlatformExtensions.DisplayName(dentalCase.Platform),
            dentalCase.DentistName,
            numberOfTeeth,
            false));
    }

    /// <summary>
    /// Rebuilds the whole statistics tab from the records of the last 24 months. It returns without
    /// changes while the start box is still null, or when the period is invalid; in that case
    /// TryReadStatisticsPeriod has already shown the error.
    /// </summary>
    private void RefreshStatisticsUi()
    {
        if (StatisticsCustomStartTextBox is null || !TryReadStatisticsPeriod(out var period))
        {
            return;
        }

        var trackedCases = _statisticsCaseStore.Load(DateTimeOffset.UtcNow.AddMonths(-24));
        // The snapshot is stored in _statisticsSnapshot before the refresh calls at the end, which
        // take no snapshot argument.
        _statisticsSnapshot = StatisticsEngine.Build(
            trackedCases,
            period,
            _caseSheetPrintRules.DentistFolderRules.ExplicitMappings,
            DateOnly.FromDateTime(DateTime.Today));
        var kpis = _statisticsSnapshot.Kpis;

        // Counts use the invariant culture. The averages use the current culture and "0.#", so
        // 2.34 shows as 2.3 (2,3 where a comma is the decimal separator) and 4.0 shows as 4.
        StatisticsTotalValueTextBlock.Text = kpis.TotalCases.ToString(CultureInfo.InvariantCulture);
        StatisticsTodayValueTextBlock.Text = kpis.TodayCases.ToString(CultureInfo.InvariantCulture);
        Statistics7DaysValueTextBlock.Text = kpis.Last7DaysCases.ToString(CultureInfo.InvariantCulture);
        Statistics30DaysValueTextBlock.Text = kpis.Last30DaysCases.ToString(CultureInfo.InvariantCulture);
        StatisticsAverageDayValueTextBlock.Text = kpis.AveragePerDay.ToString("0.#", CultureInfo.CurrentCulture);
        StatisticsAverageWeekValueTextBlock.Text = kpis.AveragePerWeek.ToString("0.#", CultureInfo.CurrentCulture);
        StatisticsActiveDentistsValueTextBlock.Text = kpis.ActiveDentists.ToString(CultureInfo.InvariantCulture);
        // A null dominant platform or most active dentist is shown as a dash.
        StatisticsDominantPlatformValueTextBlock.Text = kpis.DominantPlatform ?? "—";
        StatisticsTopDentistValueTextBlock.Text = kpis.MostActiveDentist ?? "—";
        StatisticsTotalComparisonTextBlock.Text = FormatStatisticsChange(_statisticsSnapshot.Totals.CasesChangePercent);
        // The French summary shows dates as dd/MM/yyyy and the English one as yyyy-MM-dd.
        StatisticsPeriodSummaryTextBlock.Text = T(
            $"Du {period.Start:dd/MM/yyyy} au {period.End:dd/MM/yyyy} · comparaison automatique avec la période précédente",
            $"From {period.Start:yyyy-MM-dd} to {period.End:yyyy-MM-dd} · automatic comparison with the previous period");
        StatisticsPartialDataTextBlock.Text = T(
            "Historique migré inclus comme données partielles : les anciens volumes ne permettent pas d'identifier les dentistes.",
            "Migrated history is included as partial data: earlier volumes cannot identify dentists.");
        // The partial-data note is always filled in, but only shown when the snapshot reports
        // partial data.
        StatisticsPartialDataTextBlock.Visibility = _statisticsSnapshot.ContainsPartialData ? Visibility.Visible : Visibility.Collapsed;

        RefreshStatisticsTrend();
        RefreshStatisticsAlerts();
        RefreshStatisticsDentistTable();
        RefreshStatisticsPlatforms();
        // The detail and selected-dentist panels also receive the raw records and the period.
        RefreshStatisticsDetails(trackedCases, period);
        RefreshSelectedDentistPanel(trackedCases, period);
    }

    /// <summary>
    /// Shows the custom date panel only for the Custom kind, and clears any earlier error on each
    /// call. Other kinds are built from today and always succeed. A custom period needs two
    /// parsable dates in order, no earlier than 24 months before today and no later than today.
    /// </summary>
    private bool TryReadStatisticsPeriod(out TalneRo.Core.Statistics.StatisticsPeriod period)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        StatisticsCustomPeriodPanel.Visibility = _statisticsPeriodKind == TalneRo.Core.Statistics.StatisticsPeriodKind.Custom
            ? Visibility.Visible
            : Visibility.Collapsed;
        StatisticsPeriodErrorTextBlock.Text = string.Empty;

        if (_statisticsPeriodKind != TalneRo.Core.Statistics.StatisticsPeriodKind.Custom)
        {
            period = TalneRo.Core.Statistics.StatisticsPeriod.Create(_statisticsPeriodKind, today);
            return true;
        }

        if (!TryParseStatisticsDate(StatisticsCustomStartTextBox.Text, out var start)
            || !TryParseStatisticsDate(StatisticsCustomEndTextBox.Text, out var end)
            || end < start)
        {
            StatisticsPeriodErrorTextBlock.Text = T(
                "Saisis une période valide au format JJ/MM/AAAA.",
                "Enter a valid period using DD/MM/YYYY.");
            // null! only satisfies the out parameter; callers must use period only when true is
            // returned.
            period = null!;
            return false;
        }

        // Uses the same 24-month window as the stored records. A single-day period, where start
        // equals end, is accepted.
        if (start < today.AddMonths(-24) || end > today)
        {
            StatisticsPeriodErrorTextBlock.Text = T(
                "La période doit rester dans les 24 derniers mois et ne pas dépasser aujourd'hui.",
                "The period must stay within the last 24 months and cannot end in the future.");
            period = null!;
            return false;
        }

        period = new TalneRo.Core.Statistics.StatisticsPeriod(start, end);
        return true;
    }

    /// <summary>
    /// Accepts dd/MM/yyyy or yyyy-MM-dd after trimming. Null text makes parsing return false rather
    /// than throw.
    /// </summary>
    private static bool TryParseStatisticsDate(string? text, out DateOnly date)
    {
        return DateOnly.TryParseExact(
            text?.Trim(),
            new[] { "dd/MM/yyyy", "yyyy-MM-dd" },
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);
    }

    /// <summary>
    /// Turns a date typed by the user into yyyy-MM-dd for the settings, the only format
    /// ApplyStoredStatisticsSettings accepts. Text that does not parse is stored as null.
    /// </summary>
    private static string? GetStatisticsCustomDateSetting(string? text)
    {
        return TryParseStatisticsDate(text, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }
}
