/*
 * Provides the row and option models that MainWindow binds its statistics, dentist rename, folder
 * naming and activity views to. The records hold fixed display data that arrives already formatted
 * as strings and brushes. The two mutable classes raise PropertyChanged only when a setter
 * receives a different value, so bound controls refresh without redundant notifications.
 * ActivityItem computes its display detail and clipboard text from its own fields each time they
 * are read.
 */
using TalneRo.Core.Folders;
using System.ComponentModel;
using System.Windows.Media;

namespace TalneRo.App;

public partial class MainWindow
{
    private sealed record StatisticsPlatformSlice(string Name, Brush Color, Geometry Geometry);

    private sealed record StatisticsDentistItem(
        string Name,
        string Aliases,
        int Cases,
        string AverageWeek,
        string AverageMonth,
        string LastCase,
        string Platform,
        string Trend,
        string Status,
        Brush StatusColor);

    private sealed record StatisticsDentistPlatformItem(string Name, int Cases);

    private sealed record StatisticsDetailItem(string Label, string Value);

    /// <summary>
    /// Holds one editable rename entry. The detected name is fixed, while CustomName starts at the
    /// constructor value and holds the user's edit.
    /// </summary>
    private sealed class StatisticsDentistRenameRow : INotifyPropertyChanged
    {
        private string _customName;

        public StatisticsDentistRenameRow(string detectedName, string customName, string? existingRule)
        {
            DetectedName = detectedName;
            _customName = customName;
            ExistingRule = existingRule;
        }

        public string DetectedName { get; }

        public string? ExistingRule { get; }

        /// <summary>
        /// Shows a dash when there is no rule, so a null rule still appears as visible text.
        /// </summary>
        public string ExistingRuleDisplay => ExistingRule ?? "—";

        public string CustomName
        {
            get => _customName;
            set
            {
                // Returning early on an equal value skips PropertyChanged, so assigning the same
                // text again does not refresh the bindings.
                if (_customName == value)
                {
                    return;
                }

                _customName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomName)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Represents one selectable folder-name part. It keeps both language labels so a caller can
    /// swap DisplayName without rebuilding the option.
    /// </summary>
    private sealed class FolderPartOption : INotifyPropertyChanged
    {
        private string _displayName;
        private bool _isSelected;
        /// <summary>
        /// Starts empty rather than null, so bindings show nothing until a position label is
        /// assigned.
        /// </summary>
        private string _orderLabel = string.Empty;

        public FolderPartOption(FolderNamePart part, string frenchLabel, string englishLabel, bool isSelected)
        {
            Part = part;
            FrenchLabel = frenchLabel;
            EnglishLabel = englishLabel;
            // DisplayName begins with the French label until a caller assigns another one.
            _displayName = frenchLabel;
            _isSelected = isSelected;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public FolderNamePart Part { get; }

        public string FrenchLabel { get; }

        public string EnglishLabel { get; }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (_displayName == value)
                {
                    return;
                }

                _displayName = value;
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public string OrderLabel
        {
            get => _orderLabel;
            set
            {
                if (_orderLabel == value)
                {
                    return;
                }

                _orderLabel = value;
                OnPropertyChanged(nameof(OrderLabel));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private sealed record ActivityItem(
        DateTimeOffset TimestampUtc,
        string DateLabel,
        string Time,
        string Platform,
        string Title,
        string Detail,
        IReadOnlyList<string> Steps)
    {
        /// <summary>
        /// The optional case metadata stays null unless it is set with an object initializer.
        /// </summary>
        public string? CaseFolderPath { get; init; }

        public string? DentistName { get; init; }

        public string? PatientName { get; init; }

        public DateOnly? DeliveryOn { get; init; }

        /// <summary>
        /// Whitespace-only paths count as absent, so a CaseFolderPath of "  " reports no folder.
        /// </summary>
        public bool HasCaseFolder => !string.IsNullOrWhiteSpace(CaseFolderPath);

        /// <summary>
        /// Recomputed on every read from Title and Detail through BuildActivityDisplayDetail.
        /// </summary>
        public string DisplayDetail => BuildActivityDisplayDetail(Title, Detail);

        /// <summary>
        /// For example, DateLabel "Mon", Time "09:15", Platform "X", Title "T", Detail "D" and
        /// Steps ["a","b"] give "Mon 09:15 - X - T", then "D", "a" and "b" on separate lines. With
        /// no steps, the text ends in a newline after Detail.
        /// </summary>
        public string ClipboardText =>
            $"{DateLabel} {Time} - {Platform} - {Title}{Environment.NewLine}{Detail}{Environment.NewLine}{string.Join(Environment.NewLine, Steps)}";
    }
}
