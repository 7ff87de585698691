/*
 * Event handlers of the statistics view of the main window. Most of them change shared window
 * state, such as the selected dentist, the snapshot, the loaded print rules or the rules file
 * time, and then call RefreshStatisticsUi to redraw. The rename overlay must be opened before it
 * is saved. Opening records the file time of file-rules.json, and the save hands that time back to
 * the rules store. A successful save then records the new time for the next save. The CSV export
 * reads only the dentists of the current snapshot and does nothing when there is none.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalneRo.Core.Statistics;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Highlights the period button whose Tag names the current period kind.
    /// </summary>
    private void SetStatisticsPeriodButtonStates()
    {
        foreach (var button in new[] { Statistics7DaysButton, Statistics30DaysButton, Statistics90DaysButton, StatisticsYearButton, StatisticsCustomButton })
        {
            // The Tag is compared ordinally with the enum member name, so each button's Tag must
            // spell its period kind exactly, case included, or no button is highlighted.
            UpdateNavButton(button, button.Tag is string tag && tag == _statisticsPeriodKind.ToString());
        }
    }

    private void StatisticsDentistSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshStatisticsUi();
    }

    /// <summary>
    /// An invalid period only shows its error; the saved dates and the figures stay as they were.
    /// </summary>
    private void ApplyStatisticsCustomPeriodButton_Click(object sender, RoutedEventArgs e)
    {
        // The parsed period is discarded; the call only decides whether saving and refreshing go
        // ahead.
        if (!TryReadStatisticsPeriod(out _))
        {
            return;
        }

        SaveCurrentSettings();
        RefreshStatisticsUi();
    }

    /// <summary>
    /// Opens the detail panel of the dentist row that was clicked.
    /// </summary>
    private void StatisticsDentistRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks whose element carries no StatisticsDentistItem as DataContext are ignored.
        if ((sender as FrameworkElement)?.DataContext is not StatisticsDentistItem dentist)
        {
            return;
        }

        // Only the dentist's name is kept as the selection, not the item itself.
        _selectedStatisticsDentist = dentist.Name;
        RefreshStatisticsUi();
    }

    private void CloseStatisticsDentistPanelButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedStatisticsDentist = null;
        // The panel is hidden directly here, with no refresh of the figures.
        StatisticsDentistPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rereads file-rules.json, so the save compares against the file as it is now, and lists each
    /// detected dentist name once with its current rule.
    /// </summary>
    private void OpenStatisticsDentistRenameButton_Click(object sender, RoutedEventArgs e)
    {
        _caseSheetPrintRules = _caseSheetPrintRulesStore.Load();
        _statisticsRulesLastWriteTimeUtc = _caseSheetPrintRulesStore.GetLastWriteTimeUtc();
        // This refresh runs before the rows are built, so the snapshot read below is the one taken
        // after the rules were reloaded.
        RefreshStatisticsUi();

        var mappings = _caseSheetPrintRules.DentistFolderRules.ExplicitMappings;
        _statisticsDentistRenameRows.Clear();
        // Aliases from every dentist are pooled, and blank ones dropped. Duplicates are merged by
        // their normalised form, ignoring case, with the first one seen kept. The rest are sorted
        // by the current culture; with no snapshot the list is empty.
        foreach (var detectedName in (_statisticsSnapshot?.Dentists ?? [])
                     .SelectMany(dentist => dentist.Aliases)
                     .Where(alias => !string.IsNullOrWhiteSpace(alias))
                     .DistinctBy(DentistAliasResolver.Normalize, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(alias => alias, StringComparer.CurrentCultureIgnoreCase))
        {
            // Disabled mappings are skipped and the last enabled match wins. With two enabled
            // rules mapping "Dr A" to "X" and then to "Y", the row shows "Y".
            var existingRule = mappings.LastOrDefault(mapping =>
                mapping.Enabled && string.Equals(DentistAliasResolver.Normalize(mapping.From), DentistAliasResolver.Normalize(detectedName), StringComparison.OrdinalIgnoreCase))?.To;
            // The editable name starts as the current rule's target, or the detected name when
            // there is none. ExistingRule stays null in that case, which the save uses to tell new
            // rules from removals.
            _statisticsDentistRenameRows.Add(new StatisticsDentistRenameRow(detectedName, existingRule ?? detectedName, existingRule));
        }

        StatisticsRenameSummaryTextBlock.Text = T(
            $"{_statisticsDentistRenameRows.Count} nom(s) de dentiste détecté(s)",
            $"{_statisticsDentistRenameRows.Count} detected dentist name(s)");
        StatisticsRenameStatusTextBlock.Text = string.Empty;
        StatisticsRenameOverlay.Visibility = Visibility.Visible;
    }

    private void CloseStatisticsDentistRenameButton_Click(object sender, RoutedEventArgs e)
    {
        StatisticsRenameOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Saves the rows whose name was edited. A name emptied or set back to the detected one removes
    /// its rule. The overlay stays open with the error when the save fails.
    /// </summary>
    private void SaveStatisticsDentistRenameButton_Click(object sender, RoutedEventArgs e)
    {
        // A row is skipped when its trimmed name equals its starting value ordinally. A null name
        // never matches, so it goes on to the next test. An empty name, or one equal to the
        // detected name after normalising and ignoring case, becomes a removal if a rule exists
        // and is otherwise dropped. For example, detected "dr martin" with no rule and a typed "Dr
        // Martin" yields no change. Any other name is saved untrimmed as the new target.
        var changes = _statisticsDentistRenameRows
            .Where(row => !string.Equals(row.CustomName?.Trim(), row.ExistingRule ?? row.DetectedName, StringComparison.Ordinal))
            .Select(row => string.IsNullOrWhiteSpace(row.CustomName)
                           || string.Equals(DentistAliasResolver.Normalize(row.CustomName), DentistAliasResolver.Normalize(row.DetectedName), StringComparison.OrdinalIgnoreCase)
                ? row.ExistingRule is null ? null : new DentistMappingChange(row.DetectedName, string.Empty, Remove: true)
                : new DentistMappingChange(row.DetectedName, row.CustomName))
            .OfType<DentistMappingChange>()
            .ToArray();

        // The file time recorded when the overlay opened, or at the last successful save, goes
        // with the changes.
        var result = _caseSheetPrintRulesStore.SaveDentistMappings(changes, _statisticsRulesLastWriteTimeUtc);
        if (!result.Success)
        {
            StatisticsRenameStatusTextBlock.Foreground = (System.Windows.Media.Brush)Resources["RedBrush"];
            StatisticsRenameStatusTextBlock.Text = result.ErrorMessage;
            return;
        }

        // The returned rules and file time replace the cached ones, so the next save is checked
        // against this write.
        _caseSheetPrintRules = result.Rules!;
        _statisticsRulesLastWriteTimeUtc = result.LastWriteTimeUtc;
        StatisticsRenameOverlay.Visibility = Visibility.Collapsed;
        RefreshStatisticsUi();
        ShowToast(T("Renommage enregistré", "Renaming saved"));
    }

    /// <summary>
    /// Writes the dentist table of the current period, as shown, to a CSV file the user picks.
    /// </summary>
    private void ExportStatisticsCsvButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a snapshot there is nothing to export and no message is shown.
        if (_statisticsSnapshot is null)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".csv",
            FileName = $"TalneRo-statistiques-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            Filter = "Fichier CSV (*.csv)|*.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Title = T("Exporter les statistiques en CSV", "Export statistics as CSV")
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Only the header row is translated; the data rows keep their raw values.
            var lines = new List<string>
            {
                string.Join(',',
                    EscapeCsvField(T("Dentiste", "Dentist")),
                    EscapeCsvField(T("Alias", "Aliases")),
                    EscapeCsvField(T("Cas", "Cases")),
                    EscapeCsvField(T("Moyenne par semaine", "Average per week")),
                    EscapeCsvField(T("Moyenne par mois", "Average per month")),
                    EscapeCsvField(T("Dernier cas", "Last case")),
                    EscapeCsvField(T("Plateforme principale", "Main platform")),
                    EscapeCsvField(T("Évolution (%)", "Change (%)")))
            };
            // Numbers and dates use the invariant culture, so the decimal point is always "."
            // whatever the UI language. "0.#" keeps one decimal, so 3.0 becomes "3" and 2.26
            // becomes "2.3". Only the text fields go through EscapeCsvField. A missing change
            // percent leaves its cell empty.
            lines.AddRange(_statisticsSnapshot.Dentists.Select(dentist => string.Join(',',
                EscapeCsvField(dentist.Name),
                EscapeCsvField(string.Join(" | ", dentist.Aliases)),
                dentist.Cases.ToString(CultureInfo.InvariantCulture),
                dentist.AveragePerWeek.ToString("0.#", CultureInfo.InvariantCulture),
                dentist.AveragePerMonth.ToString("0.#", CultureInfo.InvariantCulture),
                dentist.LastCaseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                EscapeCsvField(dentist.PrimaryPlatform ?? string.Empty),
                dentist.CasesChangePercent?.ToString("0.#", CultureInfo.InvariantCulture) ?? string.Empty)));

            // Encoding.UTF8 makes File.WriteAllLines write a byte-order mark before the first
            // line.
            File.WriteAllLines(dialog.FileName, lines, Encoding.UTF8);
            StatisticsExportStatusTextBlock.Text = T("Statistiques exportées en CSV.", "Statistics exported as CSV.");
        }
        catch (Exception exception)
        {
            // Any failure, in building the lines or in writing the file, is shown in the status
            // text and also logged with the current time.
            StatisticsExportStatusTextBlock.Text = T("Export CSV impossible : ", "CSV export failed: ") + exception.Message;
            AddErrorMessage($"{DateTime.Now:HH:mm} - TalneRo - {T("Export CSV impossible : ", "CSV export failed: ")}{exception.Message}");
        }
    }
}
