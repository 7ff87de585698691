/*
 * Builds the main window's whole control tree in code. The method first creates every control the
 * window's other members use, keeping most in fields and a few in locals, and attaches each event
 * handler. It then arranges the controls into a sidebar, a stack of page views and a set of
 * overlays, and makes that tree the window's Content. Three local functions give the repeated
 * platform cards, key-figure cards and per-platform settings blocks one shape each. Item lists get
 * their templates either from XAML strings, whose binding paths are only checked at run time, or
 * from element factories built with nameof, whose property names the compiler checks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalneRo.App.ViewModels;
using TalneRo.Core.Statistics;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds every control the window's code refers to and attaches its handlers. Each call makes
    /// a fresh set of controls and reassigns the fields. Controls from an earlier call keep their
    /// handlers attached, so this is meant to run once per window. Handlers are attached here,
    /// before any control gets a value. Any later assignment of Text, IsChecked, SelectedDate or a
    /// selection from code therefore raises the same handlers a user edit would. The controls are
    /// then placed in the window, which takes them as its content.
    /// </summary>
    private void CreateLayoutElements()
    {
        // The logo lives only in this local. Its image source and 48-pixel height are set during
        // placement, and it ends up first in the sidebar stack.
        var logoImage = new Image();
        // Image has no Click event, so the press itself is the trigger. The cards and summary
        // tiles below react on release instead.
        logoImage.MouseLeftButtonDown += LogoImage_MouseLeftButtonDown;

        // Each of the nine navigation buttons gets its own handler. The sidebar order is not this
        // creation order but the order of the navButtons array built during placement, so
        // reordering the sidebar means editing that array.
        DashboardNavButton = new Button();
        DashboardNavButton.Click += NavDashboard_Click;
        ActivityNavButton = new Button();
        ActivityNavButton.Click += NavActivity_Click;
        StatisticsNavButton = new Button();
        StatisticsNavButton.Click += NavStatistics_Click;
        ErrorsNavButton = new Button();
        ErrorsNavButton.Click += NavErrors_Click;
        TicketNavButton = new Button();
        TicketNavButton.Click += NavTicket_Click;
        SubscriptionNavButton = new Button();
        SubscriptionNavButton.Click += NavSubscription_Click;
        SettingsNavButton = new Button();
        SettingsNavButton.Click += NavSettings_Click;
        UpdatesNavButton = new Button();
        UpdatesNavButton.Click += NavUpdates_Click;
        AboutNavButton = new Button();
        AboutNavButton.Click += NavAbout_Click;

        // These four text blocks only display license and version state. No handler is attached,
        // and their font sizes and secondary brush are applied when the sidebar is stacked.
        LicenseStatusTextBlock = new TextBlock();
        LicenseCustomerTextBlock = new TextBlock();
        LicenseExpiryTextBlock = new TextBlock();
        SidebarVersionTextBlock = new TextBlock();
        // Shares InstallUpdate_Click with InstallUpdateButton on the updates view, so the sidebar
        // button and the updates page run the same install path.
        SidebarUpdateButton = new Button();
        SidebarUpdateButton.Click += InstallUpdate_Click;

        // DashboardView, like most views, is a ScrollViewer, so each page has its own scroll area
        // inside the shared views cell.
        DashboardView = new ScrollViewer();
        GreetingTextBlock = new TextBlock();
        // ReconnectAllButton is placed bare in the dashboard header row, without going through
        // Labeled like the theme toggle next to it.
        ReconnectAllButton = new Button();
        ReconnectAllButton.Click += ReconnectAllButton_Click;
        // Checked and Unchecked go to separate handlers, so each direction of the theme switch has
        // its own code path. Setting IsChecked from code fires them too.
        ThemeToggle = new ToggleButton();
        ThemeToggle.Checked += ThemeToggle_Checked;
        ThemeToggle.Unchecked += ThemeToggle_Unchecked;

        // Border has no Click event, so MouseLeftButtonUp serves as one. Because the release is
        // what counts, a press that starts elsewhere and ends over the card also triggers it.
        MeditPlatformCard = new Border();
        MeditPlatformCard.MouseLeftButtonUp += MeditPlatformCard_Click;
        // PlatformCard sizes each status dot to 10 by 10. No Fill is assigned to the dots in this
        // method.
        MeditStatusDot = new Ellipse();
        MeditStatusTextBlock = new TextBlock();
        // Each card's format text block is drawn at size 12 in the secondary text brush by
        // PlatformCard, under the status text.
        MeditFormatTextBlock = new TextBlock();
        DsCorePlatformCard = new Border();
        DsCorePlatformCard.MouseLeftButtonUp += DsCorePlatformCard_Click;
        DsCoreStatusDot = new Ellipse();
        DsCoreStatusTextBlock = new TextBlock();
        DsCoreFormatTextBlock = new TextBlock();
        ShiningPlatformCard = new Border();
        ShiningPlatformCard.MouseLeftButtonUp += ShiningPlatformCard_Click;
        ShiningStatusDot = new Ellipse();
        ShiningStatusTextBlock = new TextBlock();
        ShiningFormatTextBlock = new TextBlock();
        DexisPlatformCard = new Border();
        DexisPlatformCard.MouseLeftButtonUp += DexisPlatformCard_Click;
        DexisStatusDot = new Ellipse();
        DexisStatusTextBlock = new TextBlock();
        DexisFormatTextBlock = new TextBlock();
        AlliedstarPlatformCard = new Border();
        AlliedstarPlatformCard.MouseLeftButtonUp += AlliedstarPlatformCard_Click;
        AlliedstarStatusDot = new Ellipse();
        AlliedstarStatusTextBlock = new TextBlock();
        AlliedstarFormatTextBlock = new TextBlock();

        // The destination box is sized to 420 in the dashboard's destination card, next to the
        // browse and test buttons.
        DestinationPathTextBox = new TextBox();
        // TextChanged fires on every keystroke and on every assignment from code. Filling the box
        // from saved settings runs this handler too.
        DestinationPathTextBox.TextChanged += DestinationPathTextBox_TextChanged;
        // browseButton is only a local, so after this method nothing but its Click handler and the
        // layout refers to it.
        var browseButton = new Button();
        browseButton.Click += BrowseButton_Click;
        TestDestinationButton = new Button();
        TestDestinationButton.Click += TestDestinationButton_Click;
        // During placement the low-disk warning card takes its text block as Child, a padding of
        // 10, a one-pixel border and the OrangeBrush resource as border colour. This method leaves
        // its Visibility at the default.
        LowDiskSpaceWarningCard = new Border();
        LowDiskSpaceWarningTextBlock = new TextBlock();
        // The summary cards act as shortcuts through the same release-based click as the platform
        // cards.
        CasesTodaySummaryCard = new Border();
        CasesTodaySummaryCard.MouseLeftButtonUp += CasesTodaySummaryCard_Click;
        CasesTodayTextBlock = new TextBlock();
        LastUpdateTextBlock = new TextBlock();
        ErrorsSummaryCard = new Border();
        ErrorsSummaryCard.MouseLeftButtonUp += ErrorsSummaryCard_Click;
        ErrorCountTextBlock = new TextBlock();
        // viewErrorsButton sits inside ErrorsSummaryCard, which has its own MouseLeftButtonUp
        // handler. A Button marks the release it turns into a Click as handled, and the card's
        // handler is attached without handledEventsToo. Pressing the button therefore runs
        // ViewErrorsButton_Click and not ErrorsSummaryCard_Click as well.
        var viewErrorsButton = new Button();
        viewErrorsButton.Click += ViewErrorsButton_Click;
        StatusTitleTextBlock = new TextBlock();
        StatusSubtitleTextBlock = new TextBlock();
        // Start and Stop share the status card's row. StopButton gets its caption through Labeled,
        // while StartMonitoringButton is placed bare.
        StartMonitoringButton = new Button();
        StartMonitoringButton.Click += StartMonitoringButton_Click;
        StopButton = new Button();
        StopButton.Click += StopButton_Click;

        // ActivityView holds the title row, the search row and ActivityListBox. The list's item
        // template, group header and stretch alignment are set during placement.
        ActivityView = new ScrollViewer();
        ActivityTitleTextBlock = new TextBlock();
        // The copy and CSV buttons are captioned through Labeled. ClearActivityLogButton is placed
        // bare, and ShareActivityFeedButton takes its Content and ToolTip from dynamic resources.
        CopyActivityButton = new Button();
        CopyActivityButton.Click += CopyActivityButton_Click;
        ExportActivityCsvButton = new Button();
        ExportActivityCsvButton.Click += ExportActivityCsvButton_Click;
        ClearActivityLogButton = new Button();
        ClearActivityLogButton.Click += ClearActivityLogButton_Click;
        ShareActivityFeedButton = new Button();
        ShareActivityFeedButton.Click += ShareActivityFeedButton_Click;
        ActivitySearchLabelTextBlock = new TextBlock();
        ActivitySearchTextBox = new TextBox();
        // Runs on each character typed, so the activity filter is recomputed per keystroke rather
        // than on commit.
        ActivitySearchTextBox.TextChanged += ActivitySearchTextBox_TextChanged;
        // ActivityListBox gets no handler here. What its rows do comes from the template buttons
        // and the expander wired during placement.
        ActivityListBox = new ListBox();

        // Unlike the other views, StatisticsView is a Grid and not a ScrollViewer. The scrolling
        // page is its first child and the rename overlay its second, so the overlay shares the
        // cell and covers the page instead of scrolling with it.
        StatisticsView = new Grid();
        StatisticsTitleTextBlock = new TextBlock();
        StatisticsPeriodSummaryTextBlock = new TextBlock();
        // All five period buttons share one handler. It can only tell them apart by the sender, so
        // renaming or replacing one of these fields has to be matched there.
        Statistics7DaysButton = new Button();
        Statistics7DaysButton.Click += StatisticsPeriodButton_Click;
        Statistics30DaysButton = new Button();
        Statistics30DaysButton.Click += StatisticsPeriodButton_Click;
        Statistics90DaysButton = new Button();
        Statistics90DaysButton.Click += StatisticsPeriodButton_Click;
        StatisticsYearButton = new Button();
        StatisticsYearButton.Click += StatisticsPeriodButton_Click;
        StatisticsCustomButton = new Button();
        StatisticsCustomButton.Click += StatisticsPeriodButton_Click;
        // Like the activity search, this filters on every keystroke.
        StatisticsDentistSearchTextBox = new TextBox();
        StatisticsDentistSearchTextBox.TextChanged += StatisticsDentistSearchTextBox_TextChanged;
        var openDentistRenameButton = new Button();
        openDentistRenameButton.Click += OpenStatisticsDentistRenameButton_Click;
        var exportStatisticsCsvButton = new Button();
        exportStatisticsCsvButton.Click += ExportStatisticsCsvButton_Click;
        // The custom period panel is a WrapPanel, filled during placement with the two date boxes,
        // their captions and applyCustomPeriodButton. At narrow widths these wrap onto more lines.
        StatisticsCustomPeriodPanel = new WrapPanel();
        // No handler is attached to the custom start and end boxes. Their text is only acted on
        // when applyCustomPeriodButton is clicked.
        StatisticsCustomStartTextBox = new TextBox();
        StatisticsCustomEndTextBox = new TextBox();
        var applyCustomPeriodButton = new Button();
        applyCustomPeriodButton.Click += ApplyStatisticsCustomPeriodButton_Click;
        // The period error text is styled with RedBrush and the partial-data text with OrangeBrush
        // when the statistics page is stacked. The export status text keeps default styling.
        StatisticsPeriodErrorTextBlock = new TextBlock();
        StatisticsPartialDataTextBlock = new TextBlock();
        StatisticsExportStatusTextBlock = new TextBlock();
        // StatisticsTotalComparisonTextBlock shares one Kpi card with the total and is shown under
        // it. Every other value text block below gets a card of its own.
        StatisticsTotalValueTextBlock = new TextBlock();
        StatisticsTotalComparisonTextBlock = new TextBlock();
        StatisticsTodayValueTextBlock = new TextBlock();
        Statistics7DaysValueTextBlock = new TextBlock();
        Statistics30DaysValueTextBlock = new TextBlock();
        StatisticsAverageDayValueTextBlock = new TextBlock();
        StatisticsAverageWeekValueTextBlock = new TextBlock();
        StatisticsActiveDentistsValueTextBlock = new TextBlock();
        StatisticsDominantPlatformValueTextBlock = new TextBlock();
        StatisticsTopDentistValueTextBlock = new TextBlock();
        StatisticsAlertsEmptyTextBlock = new TextBlock();
        // These ItemsControls get their item templates from XAML strings during placement. Those
        // strings bind by property name at run time, so a renamed view-model property breaks a
        // binding silently instead of failing to compile.
        StatisticsAlertsItemsControl = new ItemsControl();
        StatisticsTrendItemsControl = new ItemsControl();
        StatisticsDentistEmptyTextBlock = new TextBlock();
        StatisticsDentistItemsControl = new ItemsControl();
        // StatisticsDentistPanel starts collapsed and is handed to Card as the panel's Border, so
        // showing the panel means changing this field's Visibility.
        StatisticsDentistPanel = new Border();
        StatisticsDentistPanelTitleTextBlock = new TextBlock();
        StatisticsDentistPanelSummaryTextBlock = new TextBlock();
        var closeDentistPanelButton = new Button();
        // closeDentistPanelButton is a local placed in the dentist panel's title row. Its handler
        // is separate from the one on the rename overlay's close button.
        closeDentistPanelButton.Click += CloseStatisticsDentistPanelButton_Click;
        StatisticsDentistAliasesTextBlock = new TextBlock();
        StatisticsDentistHistoryItemsControl = new ItemsControl();
        StatisticsDentistPlatformItemsControl = new ItemsControl();
        StatisticsPlatformDonutItemsControl = new ItemsControl();
        StatisticsPlatformEmptyTextBlock = new TextBlock();
        StatisticsPlatformRankingItemsControl = new ItemsControl();
        StatisticsDetailItemsControl = new ItemsControl();
        // The case-volume and platform-share blocks are placed on the dashboard, not on the
        // statistics page, even though they are created in this group.
        CaseVolumeTitleTextBlock = new TextBlock();
        CaseVolumeSubtitleTextBlock = new TextBlock();
        CaseVolumeItemsControl = new ItemsControl();
        PlatformShareTitleTextBlock = new TextBlock();
        PlatformShareSubtitleTextBlock = new TextBlock();
        PlatformShareItemsControl = new ItemsControl();
        PlatformShareLegendItemsControl = new ItemsControl();
        PlatformShareEmptyTextBlock = new TextBlock();
        // The time-saved title and subtitle get fixed texts during placement. TimeSavedTextBlock
        // is given no text in this method.
        TimeSavedTitleTextBlock = new TextBlock();
        TimeSavedTextBlock = new TextBlock();
        TimeSavedSubtitleTextBlock = new TextBlock();
        // The rename overlay has its own close and save buttons. Closing and saving go to
        // different handlers, so edits are kept only through the save path.
        StatisticsRenameOverlay = new Border();
        // The rename list is placed inside a ScrollViewer with a MaxHeight of 420 in the overlay,
        // so a long list of dentists scrolls within the overlay.
        StatisticsDentistRenameItemsControl = new ItemsControl();
        StatisticsRenameSummaryTextBlock = new TextBlock();
        StatisticsRenameStatusTextBlock = new TextBlock();
        var closeDentistRenameButton = new Button();
        closeDentistRenameButton.Click += CloseStatisticsDentistRenameButton_Click;
        var saveDentistRenameButton = new Button();
        saveDentistRenameButton.Click += SaveStatisticsDentistRenameButton_Click;

        // ErrorsView stacks the empty-state panel and ErrorListBox together. Both are always in
        // the tree, and this method sets the Visibility of neither.
        ErrorsView = new ScrollViewer();
        ErrorsTitleTextBlock = new TextBlock();
        CopyErrorsButton = new Button();
        CopyErrorsButton.Click += CopyErrorsButton_Click;
        // AcknowledgeErrorsButton is placed bare, without Labeled, unlike CopyErrorsButton.
        AcknowledgeErrorsButton = new Button();
        AcknowledgeErrorsButton.Click += AcknowledgeErrorsButton_Click;
        ErrorsSearchLabelTextBlock = new TextBlock();
        ErrorsSearchTextBox = new TextBox();
        // As with the activity search, each keystroke re-runs this handler.
        ErrorsSearchTextBox.TextChanged += ErrorsSearchTextBox_TextChanged;
        ErrorsEmptyState = new StackPanel();
        ErrorListBox = new ListBox();

        SettingsView = new ScrollViewer();
        // The language items are plain strings added during placement, after this handler is
        // attached, so SelectedItem is the language name string itself.
        LanguageComboBox = new ComboBox();
        // SettingsControl_Changed is attached to SelectionChanged as well as to Checked and
        // Unchecked. Its signature must therefore take RoutedEventArgs, the common base of
        // SelectionChangedEventArgs and the checkbox arguments.
        LanguageComboBox.SelectionChanged += SettingsControl_Changed;
        // Both directions are wired so that ticking and unticking reach the handler. Indeterminate
        // is not subscribed, which is enough while IsThreeState keeps its default of false.
        RunInBackgroundCheckBox = new CheckBox();
        RunInBackgroundCheckBox.Checked += SettingsControl_Changed;
        RunInBackgroundCheckBox.Unchecked += SettingsControl_Changed;
        StartWithWindowsCheckBox = new CheckBox();
        // Start-with-Windows has its own handler instead of the shared settings one, so its
        // changes take a separate path from the other options.
        StartWithWindowsCheckBox.Checked += StartWithWindowsCheckBox_Changed;
        StartWithWindowsCheckBox.Unchecked += StartWithWindowsCheckBox_Changed;
        AutoStartMonitoringCheckBox = new CheckBox();
        AutoStartMonitoringCheckBox.Checked += SettingsControl_Changed;
        AutoStartMonitoringCheckBox.Unchecked += SettingsControl_Changed;
        // The overall print switch and the per-platform print boxes all feed the same handler. How
        // they combine is decided there, not by the wiring.
        PrintCaseSheetCheckBox = new CheckBox();
        PrintCaseSheetCheckBox.Checked += SettingsControl_Changed;
        PrintCaseSheetCheckBox.Unchecked += SettingsControl_Changed;
        PrintSheetDsCoreCheckBox = new CheckBox();
        PrintSheetDsCoreCheckBox.Checked += SettingsControl_Changed;
        PrintSheetDsCoreCheckBox.Unchecked += SettingsControl_Changed;
        PrintSheetMeditCheckBox = new CheckBox();
        PrintSheetMeditCheckBox.Checked += SettingsControl_Changed;
        PrintSheetMeditCheckBox.Unchecked += SettingsControl_Changed;
        PrintSheetShiningCheckBox = new CheckBox();
        PrintSheetShiningCheckBox.Checked += SettingsControl_Changed;
        PrintSheetShiningCheckBox.Unchecked += SettingsControl_Changed;
        PrintSheetDexisCheckBox = new CheckBox();
        PrintSheetDexisCheckBox.Checked += SettingsControl_Changed;
        PrintSheetDexisCheckBox.Unchecked += SettingsControl_Changed;
        PrintSheetAlliedstarCheckBox = new CheckBox();
        PrintSheetAlliedstarCheckBox.Checked += SettingsControl_Changed;
        PrintSheetAlliedstarCheckBox.Unchecked += SettingsControl_Changed;
        // PrintCopiesTextBlock is a TextBlock, not an input, so the copy count can only change
        // through these two buttons.
        CopiesMinusButton = new Button();
        CopiesMinusButton.Click += CopiesMinusButton_Click;
        PrintCopiesTextBlock = new TextBlock();
        CopiesPlusButton = new Button();
        CopiesPlusButton.Click += CopiesPlusButton_Click;
        // The dentist-folder switch goes to the shared handler. The folder-name parts below it use
        // their own template checkboxes, which call FolderPartCheckBox_Changed instead.
        UseDentistFoldersCheckBox = new CheckBox();
        UseDentistFoldersCheckBox.Checked += SettingsControl_Changed;
        UseDentistFoldersCheckBox.Unchecked += SettingsControl_Changed;
        // The three events together make up drag-to-reorder. The press is taken from the Preview
        // event because ListBoxItem marks MouseLeftButtonDown handled for selection, so the
        // bubbling event would not arrive. MouseMove decides when a drag begins. Drop is only
        // raised while AllowDrop is true on the list.
        FolderPartsListBox = new ListBox();
        FolderPartsListBox.PreviewMouseLeftButtonDown += FolderPartsListBox_PreviewMouseLeftButtonDown;
        FolderPartsListBox.MouseMove += FolderPartsListBox_MouseMove;
        FolderPartsListBox.Drop += FolderPartsListBox_Drop;
        // FolderRulePreviewTextBlock has no handler and sits last in the folder card, under the
        // parts list.
        FolderRulePreviewTextBlock = new TextBlock();

        // One box per platform and file format, all routed to the shared settings handler. Adding
        // a format means adding a box here with both Checked and Unchecked wired.
        MeditStlCheckBox = new CheckBox();
        MeditStlCheckBox.Checked += SettingsControl_Changed;
        MeditStlCheckBox.Unchecked += SettingsControl_Changed;
        MeditPlyCheckBox = new CheckBox();
        MeditPlyCheckBox.Checked += SettingsControl_Changed;
        MeditPlyCheckBox.Unchecked += SettingsControl_Changed;
        DsCoreStlCheckBox = new CheckBox();
        DsCoreStlCheckBox.Checked += SettingsControl_Changed;
        DsCoreStlCheckBox.Unchecked += SettingsControl_Changed;
        DsCorePlyCheckBox = new CheckBox();
        DsCorePlyCheckBox.Checked += SettingsControl_Changed;
        DsCorePlyCheckBox.Unchecked += SettingsControl_Changed;
        DsCoreExocadCheckBox = new CheckBox();
        DsCoreExocadCheckBox.Checked += SettingsControl_Changed;
        DsCoreExocadCheckBox.Unchecked += SettingsControl_Changed;
        ShiningStlCheckBox = new CheckBox();
        ShiningStlCheckBox.Checked += SettingsControl_Changed;
        ShiningStlCheckBox.Unchecked += SettingsControl_Changed;
        ShiningPlyCheckBox = new CheckBox();
        ShiningPlyCheckBox.Checked += SettingsControl_Changed;
        ShiningPlyCheckBox.Unchecked += SettingsControl_Changed;
        ShiningExocadCheckBox = new CheckBox();
        ShiningExocadCheckBox.Checked += SettingsControl_Changed;
        ShiningExocadCheckBox.Unchecked += SettingsControl_Changed;
        ShiningThreeShapePlyCheckBox = new CheckBox();
        ShiningThreeShapePlyCheckBox.Checked += SettingsControl_Changed;
        ShiningThreeShapePlyCheckBox.Unchecked += SettingsControl_Changed;
        DexisStlCheckBox = new CheckBox();
        DexisStlCheckBox.Checked += SettingsControl_Changed;
        DexisStlCheckBox.Unchecked += SettingsControl_Changed;
        DexisPlyCheckBox = new CheckBox();
        DexisPlyCheckBox.Checked += SettingsControl_Changed;
        DexisPlyCheckBox.Unchecked += SettingsControl_Changed;
        DexisXOrderCheckBox = new CheckBox();
        DexisXOrderCheckBox.Checked += SettingsControl_Changed;
        DexisXOrderCheckBox.Unchecked += SettingsControl_Changed;
        DexisDentalProjectCheckBox = new CheckBox();
        DexisDentalProjectCheckBox.Checked += SettingsControl_Changed;
        DexisDentalProjectCheckBox.Unchecked += SettingsControl_Changed;
        DexisObjCheckBox = new CheckBox();
        DexisObjCheckBox.Checked += SettingsControl_Changed;
        DexisObjCheckBox.Unchecked += SettingsControl_Changed;
        AlliedstarStlCheckBox = new CheckBox();
        AlliedstarStlCheckBox.Checked += SettingsControl_Changed;
        AlliedstarStlCheckBox.Unchecked += SettingsControl_Changed;
        AlliedstarPlyCheckBox = new CheckBox();
        AlliedstarPlyCheckBox.Checked += SettingsControl_Changed;
        AlliedstarPlyCheckBox.Unchecked += SettingsControl_Changed;
        // The modeling combo is filled with four fixed entries during placement, and its selection
        // goes to the shared handler like the checkboxes.
        ModelingPlatformComboBox = new ComboBox();
        ModelingPlatformComboBox.SelectionChanged += SettingsControl_Changed;

        // Auto-accept is chosen per platform. Each box sends its change to the shared settings
        // handler like the format boxes.
        MeditAutoAcceptCheckBox = new CheckBox();
        MeditAutoAcceptCheckBox.Checked += SettingsControl_Changed;
        MeditAutoAcceptCheckBox.Unchecked += SettingsControl_Changed;
        DsCoreAutoAcceptCheckBox = new CheckBox();
        DsCoreAutoAcceptCheckBox.Checked += SettingsControl_Changed;
        DsCoreAutoAcceptCheckBox.Unchecked += SettingsControl_Changed;
        ShiningAutoAcceptCheckBox = new CheckBox();
        ShiningAutoAcceptCheckBox.Checked += SettingsControl_Changed;
        ShiningAutoAcceptCheckBox.Unchecked += SettingsControl_Changed;
        DexisAutoAcceptCheckBox = new CheckBox();
        DexisAutoAcceptCheckBox.Checked += SettingsControl_Changed;
        DexisAutoAcceptCheckBox.Unchecked += SettingsControl_Changed;
        AlliedstarAutoAcceptCheckBox = new CheckBox();
        AlliedstarAutoAcceptCheckBox.Checked += SettingsControl_Changed;
        AlliedstarAutoAcceptCheckBox.Unchecked += SettingsControl_Changed;

        // These buttons are kept only as locals. Nothing but the handler each one is given ties it
        // to a platform.
        var meditConnectionButton = new Button();
        meditConnectionButton.Click += SettingsMeditConnectionButton_Click;
        var meditDisconnectButton = new Button();
        meditDisconnectButton.Click += SettingsMeditDisconnectButton_Click;
        var dsCoreConnectionButton = new Button();
        dsCoreConnectionButton.Click += SettingsDsCoreConnectionButton_Click;
        var dsCoreDisconnectButton = new Button();
        dsCoreDisconnectButton.Click += SettingsDsCoreDisconnectButton_Click;
        var shiningConnectionButton = new Button();
        shiningConnectionButton.Click += SettingsShiningConnectionButton_Click;
        var shiningDisconnectButton = new Button();
        shiningDisconnectButton.Click += SettingsShiningDisconnectButton_Click;
        var dexisConnectionButton = new Button();
        dexisConnectionButton.Click += SettingsDexisConnectionButton_Click;
        var dexisDisconnectButton = new Button();
        dexisDisconnectButton.Click += SettingsDexisDisconnectButton_Click;
        var alliedstarConnectionButton = new Button();
        alliedstarConnectionButton.Click += SettingsAlliedstarConnectionButton_Click;
        var alliedstarDisconnectButton = new Button();
        alliedstarDisconnectButton.Click += SettingsAlliedstarDisconnectButton_Click;

        // All five date pickers share one handler, which must work out the platform from the
        // sender. SelectedDateChanged also fires when a date is set from code, for example while
        // loading settings.
        MeditServiceStartDatePicker = new DatePicker();
        MeditServiceStartDatePicker.SelectedDateChanged += PlatformServiceStartDatePicker_SelectedDateChanged;
        DsCoreServiceStartDatePicker = new DatePicker();
        DsCoreServiceStartDatePicker.SelectedDateChanged += PlatformServiceStartDatePicker_SelectedDateChanged;
        ShiningServiceStartDatePicker = new DatePicker();
        ShiningServiceStartDatePicker.SelectedDateChanged += PlatformServiceStartDatePicker_SelectedDateChanged;
        DexisServiceStartDatePicker = new DatePicker();
        DexisServiceStartDatePicker.SelectedDateChanged += PlatformServiceStartDatePicker_SelectedDateChanged;
        AlliedstarServiceStartDatePicker = new DatePicker();
        AlliedstarServiceStartDatePicker.SelectedDateChanged += PlatformServiceStartDatePicker_SelectedDateChanged;
        // This box is placed last in the platforms card, under the modeling software row.
        SilentHistoricalCaseAcceptanceCheckBox = new CheckBox();
        // Click, not Checked or Unchecked, is used here. Click is raised by user interaction,
        // while setting IsChecked from code does not raise it, so loading the saved value cannot
        // start this handler.
        SilentHistoricalCaseAcceptanceCheckBox.Click += SilentHistoricalCaseAcceptanceCheckBox_Click;

        // Each test button has its own handler. Results are shown in the two text blocks created
        // after them, one for each API.
        TestDsCoreApiButton = new Button();
        TestDsCoreApiButton.Click += TestDsCoreApiButton_Click;
        TestDsCoreOrderDetailsButton = new Button();
        TestDsCoreOrderDetailsButton.Click += TestDsCoreOrderDetailsButton_Click;
        TestDsCoreDownloadButton = new Button();
        TestDsCoreDownloadButton.Click += TestDsCoreDownloadButton_Click;
        TestDsCorePrintButton = new Button();
        TestDsCorePrintButton.Click += TestDsCorePrintButton_Click;
        TestDsCoreAcceptButton = new Button();
        TestDsCoreAcceptButton.Click += TestDsCoreAcceptButton_Click;
        TestMeditFinalButton = new Button();
        TestMeditFinalButton.Click += TestMeditFinalButton_Click;
        TestMeditConnectionButton = new Button();
        TestMeditConnectionButton.Click += TestMeditConnectionButton_Click;
        TestMeditOrdersButton = new Button();
        TestMeditOrdersButton.Click += TestMeditOrdersButton_Click;
        TestMeditDownloadButton = new Button();
        TestMeditDownloadButton.Click += TestMeditDownloadButton_Click;
        TestMeditAcceptButton = new Button();
        TestMeditAcceptButton.Click += TestMeditAcceptButton_Click;
        // Each result text block is placed directly under its platform's row of test buttons in
        // the API test card.
        DsCoreApiTestResultTextBlock = new TextBlock();
        MeditApiTestResultTextBlock = new TextBlock();

        // The support report button is a local. Its status text sits under it in the license card.
        var exportSupportReportButton = new Button();
        exportSupportReportButton.Click += ExportSupportReportButton_Click;
        SupportReportStatusTextBlock = new TextBlock();
        // These two text blocks show license state on the settings page, separately from the three
        // sidebar license text blocks.
        SettingsLicenseStatusTextBlock = new TextBlock();
        SettingsLicenseDetailTextBlock = new TextBlock();
        var changeLicenseButton = new Button();
        changeLicenseButton.Click += ChangeLicenseButton_Click;
        // The HWID box has no handler. Copying goes through CopyHwidButton.
        HwidTextBox = new TextBox();
        CopyHwidButton = new Button();
        CopyHwidButton.Click += CopyHwidButton_Click;

        // AboutView holds the agreement download button and a changelog card.
        // ChangelogEntriesPanel starts as an empty StackPanel.
        AboutView = new ScrollViewer();
        var downloadUserAgreementButton = new Button();
        downloadUserAgreementButton.Click += DownloadUserAgreementButton_Click;
        ChangelogTitleTextBlock = new TextBlock();
        ChangelogVersionTextBlock = new TextBlock();
        ChangelogEntriesPanel = new StackPanel();

        UpdatesView = new ScrollViewer();
        UpdatesTitleTextBlock = new TextBlock();
        UpdatesSubtitleTextBlock = new TextBlock();
        UpdateStatusTextBlock = new TextBlock();
        // CheckForUpdateButton and InstallUpdateButton share one row inside the update status
        // card.
        CheckForUpdateButton = new Button();
        CheckForUpdateButton.Click += CheckForUpdate_Click;
        InstallUpdateButton = new Button();
        InstallUpdateButton.Click += InstallUpdate_Click;
        // VersionHistoryPanel starts empty and is placed last on the updates page, after the
        // status card.
        VersionHistoryPanel = new StackPanel();

        // The dev-space view and its login overlay are built together with the rest, so both exist
        // from the start whether or not the page is opened.
        DevSpaceView = new ScrollViewer();
        // exitDevSpaceButton is a local, placed in the dev-space header row next to the refresh
        // button.
        var exitDevSpaceButton = new Button();
        exitDevSpaceButton.Click += ExitDevSpaceButton_Click;
        RefreshDevSpaceButton = new Button();
        RefreshDevSpaceButton.Click += RefreshDevSpaceButton_Click;
        // Each dev-space count text block gets a Kpi card with a single value, so values[1..]
        // inside Kpi is empty for all four.
        DevSpaceActiveLicensesTextBlock = new TextBlock();
        DevSpaceTotalLicensesTextBlock = new TextBlock();
        DevSpaceConnectedDevicesTextBlock = new TextBlock();
        DevSpaceTotalCasesTextBlock = new TextBlock();
        DevSpacePendingUpdateTextBlock = new TextBlock();
        DevSpacePendingUpdateNotesTextBlock = new TextBlock();
        // The download-test and promote buttons share a row in the pending-version card, with
        // DevSpaceStatusTextBlock under them.
        DevSpaceDownloadTestButton = new Button();
        DevSpaceDownloadTestButton.Click += DevSpaceDownloadTestButton_Click;
        DevSpacePromoteButton = new Button();
        DevSpacePromoteButton.Click += DevSpacePromoteButton_Click;
        DevSpaceStatusTextBlock = new TextBlock();
        // The preview card shows the folder text, then a row with the load, browse and open
        // buttons, then DevSpacePreviewStatusTextBlock.
        DevSpacePreviewFolderTextBlock = new TextBlock();
        DevSpaceLoadPreviewFolderButton = new Button();
        DevSpaceLoadPreviewFolderButton.Click += DevSpaceLoadPreviewFolderButton_Click;
        DevSpaceBrowsePreviewFolderButton = new Button();
        DevSpaceBrowsePreviewFolderButton.Click += DevSpaceBrowsePreviewFolderButton_Click;
        DevSpaceOpenPreviewFolderButton = new Button();
        DevSpaceOpenPreviewFolderButton.Click += DevSpaceOpenPreviewFolderButton_Click;
        DevSpacePreviewStatusTextBlock = new TextBlock();

        // The ticket subject combo has no SelectionChanged handler, so choosing a subject, or the
        // SelectedIndex set during placement, runs no code by itself.
        TicketView = new ScrollViewer();
        TicketTitleTextBlock = new TextBlock();
        TicketSubjectComboBox = new ComboBox();
        TicketDescriptionTextBox = new TextBox();
        TicketStatusTextBlock = new TextBlock();
        // SendTicketButton is placed bare in its own Row inside the ticket card.
        SendTicketButton = new Button();
        SendTicketButton.Click += SendTicketButton_Click;

        // Only the subscription title and the two buttons are created here. Neither button is
        // given a Click handler in this method.
        SubscriptionView = new ScrollViewer();
        SubscriptionTitleTextBlock = new TextBlock();
        SubscriptionPayButton = new Button();
        SubscriptionManageButton = new Button();

        // The toast is a Border whose only child is AppToastTextBlock. It is styled, collapsed and
        // made click-through during placement, then added as the last child of the window grid.
        AppToastNotification = new Border();
        AppToastTextBlock = new TextBlock();

        // The credentials overlay serves every platform. The Shining public-key panel, the API-key
        // panel and the Alliedstar session expander are created once and shared across platforms.
        PlatformCredentialsOverlay = new Border();
        // The close button is a local placed in the overlay's title row.
        var closePlatformCredentialsButton = new Button();
        closePlatformCredentialsButton.Click += ClosePlatformCredentialsButton_Click;
        PlatformCredentialsTitleTextBlock = new TextBlock();
        PlatformCredentialsHelperTextBlock = new TextBlock();
        PlatformClientIdLabelTextBlock = new TextBlock();
        // PlatformClientIdTextBox is a plain TextBox, so unlike the secret boxes its text could be
        // bound. Here it is neither bound nor wired.
        PlatformClientIdTextBox = new TextBox();
        PlatformClientSecretLabelTextBlock = new TextBlock();
        // PasswordBox.Password is not a dependency property and cannot be bound, so secrets typed
        // here are read in code from each box.
        PlatformClientSecretPasswordBox = new PasswordBox();
        // The public-key and API-key panels each hold a caption and one PasswordBox. They are
        // filled during placement and stacked in the credentials overlay between the client secret
        // and the session expander.
        ShiningConnectionPublicKeyPanel = new StackPanel();
        ShiningConnectionPublicKeyPasswordBox = new PasswordBox();
        PlatformApiKeyPanel = new StackPanel();
        PlatformApiKeyPasswordBox = new PasswordBox();
        // The session Expander gets a plain header and an OpenID and UnionID stack as Content
        // during placement. IsExpanded is not set, so it starts collapsed.
        AlliedstarSessionPanel = new Expander();
        AlliedstarOpenIdTextBox = new TextBox();
        AlliedstarUnionIdTextBox = new TextBox();
        // The error text is styled with RedBrush when the overlay is built. The info text keeps
        // default styling.
        PlatformCredentialsErrorTextBlock = new TextBlock();
        PlatformCredentialsInfoTextBlock = new TextBlock();
        // The two save buttons share a row, and only SavePlatformCredentialsButton gets a caption
        // through Labeled.
        SavePlatformCredentialsButton = new Button();
        SavePlatformCredentialsButton.Click += SavePlatformCredentialsButton_Click;
        SaveAndConnectPlatformButton = new Button();
        SaveAndConnectPlatformButton.Click += SaveAndConnectPlatformButton_Click;

        // LicenseOverlayCloseButton is kept in a field, unlike most close buttons here, so code
        // outside this method can reach it after construction.
        LicenseOverlay = new Border();
        LicenseOverlayCloseButton = new Button();
        LicenseOverlayCloseButton.Click += CloseLicenseOverlayButton_Click;
        LicenseOverlayMessageTextBlock = new TextBlock();
        // LicenseKeyTextBox has no handler. The key is acted on only when activateLicenseButton is
        // clicked.
        LicenseKeyTextBox = new TextBox();
        LicenseActivationErrorTextBlock = new TextBlock();
        var activateLicenseButton = new Button();
        activateLicenseButton.Click += ActivateLicenseButton_Click;

        // The dev-space login overlay is the last overlay added before the toast, so when several
        // overlays are visible it draws above the other two.
        DevSpaceLoginOverlay = new Border();
        DevSpaceLoginCloseButton = new Button();
        DevSpaceLoginCloseButton.Click += DevSpaceLoginCloseButton_Click;
        DevSpacePasswordBox = new PasswordBox();
        // Besides the login button's Click, the password box sends its key presses to
        // DevSpacePasswordBox_KeyDown, so the handler can act on keys typed in the box without the
        // button being used.
        DevSpacePasswordBox.KeyDown += DevSpacePasswordBox_KeyDown;
        DevSpaceLoginErrorTextBlock = new TextBlock();
        DevSpaceLoginButton = new Button();
        DevSpaceLoginButton.Click += DevSpaceLoginButton_Click;

        // Placement: a sidebar with the navigation, the views stacked in one cell (SetActiveView
        // shows one at a time) and the overlays above everything. Static texts are French;
        // ApplyLanguageTo translates them with the rest of the window.
        Border PlatformCard(Border card, Ellipse statusDot, string name, TextBlock status, TextBlock format)
        {
            // A 10 by 10 dot next to a size-15 semi-bold name forms the card's first row. The
            // chained assignment sets Height first and then gives Width the same value.
            statusDot.Width = statusDot.Height = 10;
            // Every platform card gets the same fixed width of 210, so the five cards line up
            // whatever their status and format texts say.
            card.Width = 210;
            // The Border field, which already carries its click handler, is passed as Card's first
            // argument, the same overload used for the summary cards and the dentist panel. The
            // card's rows are the dot-and-name row, the status text and the styled format text.
            return Card(card, Row(statusDot, Caption(name, 15, FontWeights.SemiBold)), status, Styled(format, 12, foregroundKey: "TextSecondaryBrush"));
        }

        // Kpi always styles values[0] as the large size-24 figure and appends the rest unstyled.
        // For Kpi("Cas sur la période", Total, Comparison), Total becomes the big number and
        // Comparison follows as the last row. A call with no value would throw
        // IndexOutOfRangeException on values[0].
        Border Kpi(string caption, params TextBlock[] values)
            => Card([Styled(Caption(caption), 12, foregroundKey: "TextSecondaryBrush"), Styled(values[0], 24, FontWeights.SemiBold), .. values[1..]]);

        // PlatformSettings lays out one platform as four rows. These are the name with the connect
        // and disconnect buttons, a formats caption followed by every format box in argument
        // order, the auto-accept box, and the service start date picker. Adding a format only
        // needs another Labeled CheckBox at the call site.
        Border PlatformSettings(string name, Button connect, Button disconnect, CheckBox autoAccept, DatePicker serviceStart, params CheckBox[] formats)
            => Card(
                Row(Caption(name, 15, FontWeights.SemiBold), Labeled(connect, "Connexion"), Labeled(disconnect, "Déconnecter")),
                Row([Caption("Formats :"), .. formats]),
                Labeled(autoAccept, "Accepter automatiquement les nouveaux cas"),
                Row(Caption("Début du service"), serviceStart));

        // The pack URI points into the application's own resources. The image is fixed at 48
        // pixels high, and its width follows from the bitmap's aspect ratio under the default
        // uniform stretch.
        logoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo-talnero.png", UriKind.Absolute));
        logoImage.Height = 48;
        // This array sets the sidebar order of the navigation buttons, because it is spread into
        // the sidebar stack right after the logo.
        Button[] navButtons = [DashboardNavButton, ActivityNavButton, StatisticsNavButton, ErrorsNavButton, TicketNavButton, SubscriptionNavButton, SettingsNavButton, UpdatesNavButton, AboutNavButton];
        foreach (var navButton in navButtons)
        {
            // Every nav button gets the same content alignment, padding and border width. Only the
            // left edge gets a border width of 3 pixels, and no BorderBrush is assigned here.
            navButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            navButton.Padding = new Thickness(12, 8, 12, 8);
            navButton.BorderThickness = new Thickness(3, 0, 0, 0);
        }

        // With Width 230 and Padding 16 on each side, the sidebar's stack has 198 pixels of width.
        // The window grid's first column is Auto, so it takes the sidebar's full 230.
        var sidebar = new Border
        {
            Width = 230,
            Padding = new Thickness(16),
            Child = Stack([logoImage, .. navButtons, Styled(LicenseStatusTextBlock, 13, FontWeights.SemiBold),
                Styled(LicenseCustomerTextBlock, 12, foregroundKey: "TextSecondaryBrush"), Styled(LicenseExpiryTextBlock, 12, foregroundKey: "TextSecondaryBrush"),
                Styled(SidebarVersionTextBlock, 12, foregroundKey: "TextSecondaryBrush"), Labeled(SidebarUpdateButton, "Installer la mise à jour")])
        };
        // This is a resource reference rather than a fixed brush, so replacing SidebarBrush in the
        // resources recolours the sidebar at run time.
        sidebar.SetResourceReference(Border.BackgroundProperty, "SidebarBrush");
        // Both install buttons start collapsed in one chained assignment. This happens before
        // InstallUpdateButton is placed, and placing it leaves that Visibility unchanged.
        SidebarUpdateButton.Visibility = InstallUpdateButton.Visibility = Visibility.Collapsed;

        // These texts are assigned after all handlers are wired, but a TextBlock raises no change
        // event, so nothing runs.
        TimeSavedTitleTextBlock.Text = "Temps gagné ce mois";
        TimeSavedSubtitleTextBlock.Text = "Estimation : 3 minutes par cas";
        PlatformShareTitleTextBlock.Text = "Répartition par plateforme";
        PlatformShareSubtitleTextBlock.Text = "7 derniers jours";
        PlatformShareEmptyTextBlock.Text = "Aucun cas sur les 7 derniers jours.";
        // The warning card wraps its text block with a padding of 10 and a one-pixel border. The
        // OrangeBrush reference keeps the border colour tied to the current resources.
        LowDiskSpaceWarningCard.Child = LowDiskSpaceWarningTextBlock;
        LowDiskSpaceWarningCard.Padding = new Thickness(10);
        LowDiskSpaceWarningCard.BorderThickness = new Thickness(1);
        LowDiskSpaceWarningCard.SetResourceReference(Border.BorderBrushProperty, "OrangeBrush");
        // The dashboard's parts are passed in argument order: header row, monitoring status card,
        // the five platform cards, the three summary cards, the destination card and the chart
        // row. Case-volume bars bind CountLabel, BarHeight, DayLabel and TooltipText in a 130-high
        // horizontal panel, each bar aligned to the bottom. The platform share draws one Path per
        // item from Geometry and Color inside a single 140 by 140 Grid, so all slices share one
        // cell and overlap into one shape.
        View(DashboardView,
            Row(Styled(GreetingTextBlock, 24, FontWeights.SemiBold), ReconnectAllButton, Labeled(ThemeToggle, "Mode sombre")),
            Card(Styled(StatusTitleTextBlock, 16, FontWeights.SemiBold), StatusSubtitleTextBlock, Row(StartMonitoringButton, Labeled(StopButton, "Arrêter"))),
            Row(PlatformCard(MeditPlatformCard, MeditStatusDot, "Medit", MeditStatusTextBlock, MeditFormatTextBlock),
                PlatformCard(DsCorePlatformCard, DsCoreStatusDot, "DS Core", DsCoreStatusTextBlock, DsCoreFormatTextBlock),
                PlatformCard(ShiningPlatformCard, ShiningStatusDot, "Shining 3D", ShiningStatusTextBlock, ShiningFormatTextBlock),
                PlatformCard(DexisPlatformCard, DexisStatusDot, "Dexis", DexisStatusTextBlock, DexisFormatTextBlock),
                PlatformCard(AlliedstarPlatformCard, AlliedstarStatusDot, "Alliedstar", AlliedstarStatusTextBlock, AlliedstarFormatTextBlock)),
            Row(Card(CasesTodaySummaryCard, Caption("Cas aujourd'hui"), Styled(CasesTodayTextBlock, 28, FontWeights.SemiBold), Styled(LastUpdateTextBlock, 12, foregroundKey: "TextSecondaryBrush")),
                Card(ErrorsSummaryCard, Caption("Erreurs"), Styled(ErrorCountTextBlock, 28, FontWeights.SemiBold), Labeled(viewErrorsButton, "Voir les erreurs")),
                Card(TimeSavedTitleTextBlock, Styled(TimeSavedTextBlock, 28, FontWeights.SemiBold), Styled(TimeSavedSubtitleTextBlock, 12, foregroundKey: "TextSecondaryBrush"))),
            Card(Caption("Dossier de destination", 15, FontWeights.SemiBold),
                Row(Sized(DestinationPathTextBox, 420), Labeled(browseButton, "Parcourir..."), Labeled(TestDestinationButton, "Tester")),
                LowDiskSpaceWarningCard),
            Row(Card(Styled(CaseVolumeTitleTextBlock, 15, FontWeights.SemiBold), Styled(CaseVolumeSubtitleTextBlock, 12, foregroundKey: "TextSecondaryBrush"),
                    Items(CaseVolumeItemsControl,
                        "<StackPanel Width='44' VerticalAlignment='Bottom' ToolTip='{Binding TooltipText}'><TextBlock Text='{Binding CountLabel}' HorizontalAlignment='Center'/>" +
                        "<Rectangle Width='24' Height='{Binding BarHeight}' RadiusX='3' RadiusY='3' Fill='{DynamicResource BlueBrush}'/><TextBlock Text='{Binding DayLabel}' HorizontalAlignment='Center'/></StackPanel>",
                        "<StackPanel Orientation='Horizontal' Height='130'/>")),
                Card(Styled(PlatformShareTitleTextBlock, 15, FontWeights.SemiBold), Styled(PlatformShareSubtitleTextBlock, 12, foregroundKey: "TextSecondaryBrush"), PlatformShareEmptyTextBlock,
                    Row(Items(PlatformShareItemsControl, "<Path Data='{Binding Geometry}' Fill='{Binding Color}' ToolTip='{Binding TooltipText}'/>", "<Grid Width='140' Height='140'/>"),
                        Items(PlatformShareLegendItemsControl,
                            "<StackPanel Orientation='Horizontal'><Ellipse Width='10' Height='10' Margin='0,0,6,0' Fill='{Binding Color}'/>" +
                            "<TextBlock Text='{Binding Platform}' FontWeight='SemiBold' Margin='0,0,4,0'/><TextBlock Text='{Binding SummaryLabel}'/></StackPanel>")))));

        // These are dynamic resource references, so the caption and tool tip change when the
        // resources are swapped. A key that is not found leaves the property unset without an
        // error.
        ShareActivityFeedButton.SetResourceReference(ContentProperty, "ActivityFeedShareLabel");
        ShareActivityFeedButton.SetResourceReference(ToolTipProperty, "ActivityFeedShareToolTip");
        // The activity row template is built from element factories, and nameof on ActivityItem
        // properties makes a renamed property a compile error here, unlike the string templates
        // used elsewhere. The header row shows the time in muted text, then the platform and the
        // title.
        var activityHeader = Factory(typeof(WrapPanel), BoundText(nameof(ActivityItem.Time), "MutedText"), BoundText(nameof(ActivityItem.Platform)), BoundText(nameof(ActivityItem.Title)));
        var activitySteps = Factory(typeof(ItemsControl));
        // Each row's nested ItemsControl lists that item's Steps, drawn in the secondary text
        // brush.
        activitySteps.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ActivityItem.Steps)));
        activitySteps.SetResourceReference(ForegroundProperty, "TextSecondaryBrush");
        var previewHost = Factory(typeof(ContentControl));
        // The height is written as 420.0 because a factory's SetValue checks the value against the
        // property's double type, and the integer 420 would be rejected.
        previewHost.SetValue(HeightProperty, 420.0);
        // The Expander is the 3D view toggle; its ContentControl receives the preview.
        var previewExpander = Factory(typeof(Expander), previewHost);
        previewExpander.SetResourceReference(HeaderedContentControl.HeaderProperty, "ActivityVisualizeLabel");
        previewExpander.SetResourceReference(ToolTipProperty, "ActivityVisualizeToolTip");
        // Binding IsEnabled to HasCaseFolder gives rows without a case folder a disabled expander
        // that cannot be opened.
        previewExpander.SetBinding(IsEnabledProperty, new Binding(nameof(ActivityItem.HasCaseFolder)));
        // AddHandler is used because a factory has no CLR events. Each generated row's expander
        // then reports Expanded and Collapsed for its own item, which the handler can reach
        // through the sender's DataContext.
        previewExpander.AddHandler(Expander.ExpandedEvent, new RoutedEventHandler(ActivityPreviewExpander_Expanded));
        previewExpander.AddHandler(Expander.CollapsedEvent, new RoutedEventHandler(ActivityPreviewExpander_Collapsed));
        // A DataTemplate with a VisualTree builds a fresh copy of this factory tree for every
        // item, so each activity row gets its own expander, buttons and steps list.
        ActivityListBox.ItemTemplate = new DataTemplate
        {
            VisualTree = Factory(typeof(StackPanel), activityHeader, BoundText(nameof(ActivityItem.DisplayDetail)), activitySteps,
                Factory(typeof(WrapPanel), ActivityItemButton("ActivitySheet", ActivitySheetButton_Click), ActivityItemButton("ActivityFolder", ActivityFolderButton_Click)),
                previewExpander)
        };
        // The group header binds Name, the name of each group in the list's collection view, and
        // it appears only when that view is grouped. The cast throws if the parsed markup is not a
        // DataTemplate.
        ActivityListBox.GroupStyle.Add(new GroupStyle { HeaderTemplate = (DataTemplate)ParseMarkup("DataTemplate", "<TextBlock Text='{Binding Name}' FontWeight='SemiBold' Margin='0,12,0,4'/>") });
        // Stretch lets each row template take the full list width instead of sizing to its
        // content.
        ActivityListBox.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The search label and a 320-wide search box sit in a row under the title row, and the
        // list comes last.
        View(ActivityView,
            Row(Styled(ActivityTitleTextBlock, 22, FontWeights.SemiBold), Labeled(CopyActivityButton, "Copier"), Labeled(ExportActivityCsvButton, "Exporter en CSV"), ClearActivityLogButton, ShareActivityFeedButton),
            Row(ActivitySearchLabelTextBlock, Sized(ActivitySearchTextBox, 320)),
            ActivityListBox);

        // These three empty-state messages are fixed here. Each sits directly above its list in
        // the statistics cards.
        StatisticsAlertsEmptyTextBlock.Text = "Aucune alerte sur la période.";
        StatisticsDentistEmptyTextBlock.Text = "Aucun dentiste sur la période.";
        StatisticsPlatformEmptyTextBlock.Text = "Aucune plateforme sur la période.";
        // The dentist detail panel starts hidden. It is embedded in the page as a card between the
        // dentist table and the platform row.
        StatisticsDentistPanel.Visibility = Visibility.Collapsed;
        // The dentist rows come from markup, so their item containers carry the click that opens the panel.
        var dentistRowStyle = new Style(typeof(ContentPresenter));
        // The EventSetter attaches StatisticsDentistRow_Click to each generated ContentPresenter
        // on mouse release. The row Grid's Transparent background makes the gaps between cells
        // hit-testable, so a click anywhere on the row reaches it.
        dentistRowStyle.Setters.Add(new EventSetter(MouseLeftButtonUpEvent, new MouseButtonEventHandler(StatisticsDentistRow_Click)));
        StatisticsDentistItemsControl.ItemContainerStyle = dentistRowStyle;
        // One column string serves the header Grid and every row Grid, which keeps the eight
        // columns aligned. Six columns are fixed, 60+80+80+100+80+80 = 480 pixels, and the rest is
        // split 2:1 between name and platform. At 780 pixels wide, 300 remain, giving 200 to the
        // name and 100 to the platform.
        const string dentistColumns = "<Grid.ColumnDefinitions><ColumnDefinition Width='2*'/><ColumnDefinition Width='60'/><ColumnDefinition Width='80'/>" +
            "<ColumnDefinition Width='80'/><ColumnDefinition Width='100'/><ColumnDefinition Width='*'/><ColumnDefinition Width='80'/><ColumnDefinition Width='80'/></Grid.ColumnDefinitions>";
        // The period buttons pass the StatisticsPeriodKind member name as a third argument to
        // Labeled, through nameof, so renaming a member is caught at compile time. The trend
        // template draws two bars per item, PreviousHeight in BorderBrushSoft and CurrentHeight in
        // BlueBrush, bottom-aligned in a 180-high horizontal panel. Alert borders and status text
        // both bind Color.
        var statisticsContent = Stack(
            Row(Styled(StatisticsTitleTextBlock, 22, FontWeights.SemiBold), Labeled(openDentistRenameButton, "Renommer les dentistes"), Labeled(exportStatisticsCsvButton, "Exporter en CSV")),
            Styled(StatisticsPeriodSummaryTextBlock, 12, foregroundKey: "TextSecondaryBrush"),
            Row(Labeled(Statistics7DaysButton, "7 jours", nameof(StatisticsPeriodKind.Last7Days)),
                Labeled(Statistics30DaysButton, "30 jours", nameof(StatisticsPeriodKind.Last30Days)),
                Labeled(Statistics90DaysButton, "90 jours", nameof(StatisticsPeriodKind.Last90Days)),
                Labeled(StatisticsYearButton, "Année en cours", nameof(StatisticsPeriodKind.CurrentYear)),
                Labeled(StatisticsCustomButton, "Personnalisée", nameof(StatisticsPeriodKind.Custom))),
            AddChildren(StatisticsCustomPeriodPanel, [Caption("Du (JJ/MM/AAAA)"), Sized(StatisticsCustomStartTextBox, 110), Caption("au"), Sized(StatisticsCustomEndTextBox, 110),
                Labeled(applyCustomPeriodButton, "Appliquer")], spaced: true),
            Styled(StatisticsPeriodErrorTextBlock, 13, foregroundKey: "RedBrush"),
            Styled(StatisticsPartialDataTextBlock, 12, foregroundKey: "OrangeBrush"),
            StatisticsExportStatusTextBlock,
            Row(Kpi("Cas sur la période", StatisticsTotalValueTextBlock, StatisticsTotalComparisonTextBlock), Kpi("Aujourd'hui", StatisticsTodayValueTextBlock),
                Kpi("7 derniers jours", Statistics7DaysValueTextBlock), Kpi("30 derniers jours", Statistics30DaysValueTextBlock),
                Kpi("Moyenne par jour", StatisticsAverageDayValueTextBlock), Kpi("Moyenne par semaine", StatisticsAverageWeekValueTextBlock),
                Kpi("Dentistes actifs", StatisticsActiveDentistsValueTextBlock), Kpi("Plateforme dominante", StatisticsDominantPlatformValueTextBlock),
                Kpi("Dentiste le plus actif", StatisticsTopDentistValueTextBlock)),
            Card(Caption("Tendance", 15, FontWeights.SemiBold),
                Items(StatisticsTrendItemsControl,
                    "<StackPanel Margin='0,0,6,0' VerticalAlignment='Bottom' ToolTip='{Binding Tooltip}'><StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>" +
                    "<Rectangle Width='10' VerticalAlignment='Bottom' Height='{Binding PreviousHeight}' Fill='{DynamicResource BorderBrushSoft}'/>" +
                    "<Rectangle Width='10' VerticalAlignment='Bottom' Height='{Binding CurrentHeight}' Fill='{DynamicResource BlueBrush}'/></StackPanel>" +
                    "<TextBlock Text='{Binding Label}' TextAlignment='Center' FontSize='11'/></StackPanel>",
                    "<StackPanel Orientation='Horizontal' Height='180'/>")),
            Card(Caption("Alertes", 15, FontWeights.SemiBold), StatisticsAlertsEmptyTextBlock,
                Items(StatisticsAlertsItemsControl,
                    "<Border BorderBrush='{Binding Color}' BorderThickness='3,0,0,0' Padding='8,4' Margin='0,0,0,6'><StackPanel>" +
                    "<TextBlock Text='{Binding Status}' Foreground='{Binding Color}' FontWeight='SemiBold'/><TextBlock Text='{Binding Text}' TextWrapping='Wrap'/></StackPanel></Border>")),
            Card(Caption("Dentistes", 15, FontWeights.SemiBold), Row(Caption("Rechercher"), Sized(StatisticsDentistSearchTextBox, 260)),
                (UIElement)ParseMarkup("Grid", dentistColumns + "<TextBlock Text='Dentiste'/><TextBlock Grid.Column='1' Text='Cas'/><TextBlock Grid.Column='2' Text='Moy./sem.'/>" +
                    "<TextBlock Grid.Column='3' Text='Moy./mois'/><TextBlock Grid.Column='4' Text='Dernier cas'/><TextBlock Grid.Column='5' Text='Plateforme'/>" +
                    "<TextBlock Grid.Column='6' Text='Évolution'/><TextBlock Grid.Column='7' Text='Statut'/>"),
                StatisticsDentistEmptyTextBlock,
                Items(StatisticsDentistItemsControl,
                    "<Grid Margin='0,4' Background='Transparent'>" + dentistColumns + "<StackPanel><TextBlock Text='{Binding Name}' FontWeight='SemiBold'/><TextBlock Text='{Binding Aliases}' FontSize='11'/></StackPanel>" +
                    "<TextBlock Grid.Column='1' Text='{Binding Cases}'/><TextBlock Grid.Column='2' Text='{Binding AverageWeek}'/><TextBlock Grid.Column='3' Text='{Binding AverageMonth}'/>" +
                    "<TextBlock Grid.Column='4' Text='{Binding LastCase}'/><TextBlock Grid.Column='5' Text='{Binding Platform}'/><TextBlock Grid.Column='6' Text='{Binding Trend}'/>" +
                    "<TextBlock Grid.Column='7' Text='{Binding Status}' Foreground='{Binding StatusColor}'/></Grid>")),
            Card(StatisticsDentistPanel,
                Row(Styled(StatisticsDentistPanelTitleTextBlock, 16, FontWeights.SemiBold), Labeled(closeDentistPanelButton, "Fermer")),
                StatisticsDentistPanelSummaryTextBlock,
                Caption("Alias"), StatisticsDentistAliasesTextBlock,
                Caption("Historique"), StatisticsDentistHistoryItemsControl,
                Caption("Plateformes"),
                Items(StatisticsDentistPlatformItemsControl, "<StackPanel Orientation='Horizontal'><TextBlock Text='{Binding Name}' Width='160'/><TextBlock Text='{Binding Cases}'/></StackPanel>")),
            Row(Card(Caption("Plateformes", 15, FontWeights.SemiBold), StatisticsPlatformEmptyTextBlock,
                    Items(StatisticsPlatformDonutItemsControl, "<Path Data='{Binding Geometry}' Fill='{Binding Color}' ToolTip='{Binding Name}'/>", "<Grid Width='144' Height='144'/>")),
                Card(Caption("Classement", 15, FontWeights.SemiBold),
                    Items(StatisticsPlatformRankingItemsControl,
                        "<StackPanel Orientation='Horizontal'><TextBlock Text='{Binding Rank}' Width='24'/><TextBlock Text='{Binding Name}' Width='130' FontWeight='SemiBold'/>" +
                        "<TextBlock Text='{Binding CasesLabel}' Width='80'/><TextBlock Text='{Binding Share}'/></StackPanel>")),
                Card(Caption("Détails", 15, FontWeights.SemiBold),
                    Items(StatisticsDetailItemsControl, "<StackPanel Orientation='Horizontal'><TextBlock Text='{Binding Label}' Width='200'/><TextBlock Text='{Binding Value}' FontWeight='SemiBold'/></StackPanel>"))));
        // The overlay is added after the scroll viewer, and in a Grid later children draw over
        // earlier ones in the same cell, so the rename overlay covers the page. Its TextBox binds
        // CustomName with UpdateSourceTrigger=PropertyChanged. Each keystroke reaches the item
        // without waiting for the box to lose focus, so the save handler sees the last typed text.
        AddChildren(StatisticsView, [
            new ScrollViewer { Content = statisticsContent, Padding = new Thickness(24), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Overlay(StatisticsRenameOverlay,
                Row(Caption("Renommer les dentistes", 18, FontWeights.SemiBold), Labeled(closeDentistRenameButton, "Fermer")),
                StatisticsRenameSummaryTextBlock,
                new ScrollViewer
                {
                    MaxHeight = 420,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = Items(StatisticsDentistRenameItemsControl,
                        "<StackPanel Orientation='Horizontal' Margin='0,0,0,6'><TextBlock Text='{Binding DetectedName}' Width='150' VerticalAlignment='Center'/>" +
                        "<TextBlock Text='{Binding ExistingRuleDisplay}' Width='110' VerticalAlignment='Center'/>" +
                        "<TextBox Text='{Binding CustomName, UpdateSourceTrigger=PropertyChanged}' Width='170'/></StackPanel>")
                },
                StatisticsRenameStatusTextBlock,
                Labeled(saveDentistRenameButton, "Enregistrer"))]);

        // The errors page puts the empty-state panel and ErrorListBox one after the other under
        // the search row.
        View(ErrorsView,
            Row(Styled(ErrorsTitleTextBlock, 22, FontWeights.SemiBold), Labeled(CopyErrorsButton, "Copier"), AcknowledgeErrorsButton),
            Row(ErrorsSearchLabelTextBlock, Sized(ErrorsSearchTextBox, 320)),
            AddChildren(ErrorsEmptyState, [Caption("Aucune erreur", 15, FontWeights.SemiBold), Caption("Tout fonctionne normalement.")]),
            ErrorListBox);

        // The languages are plain strings, each written in its own language. SelectedItem is that
        // string, and SelectedIndex follows this order.
        foreach (var language in new[] { "Français", "English", "Español", "Deutsch", "Italiano", "中文", "עברית", "Português", "Русский" })
        {
            LanguageComboBox.Items.Add(language);
        }

        // Same order as ReadModelingPlatform's indexes.
        foreach (var modelingPlatform in new[] { "Aucun", "3Shape", "Exocad", "3Shape + Exocad" })
        {
            ModelingPlatformComboBox.Items.Add(modelingPlatform);
        }

        // The FolderPartOption rows use a factory CheckBox whose IsChecked is bound to IsSelected.
        // That property binds two-way by default, so ticking a box writes straight back to the
        // option.
        var folderPartCheckBox = Factory(typeof(CheckBox));
        folderPartCheckBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(FolderPartOption.IsSelected)));
        folderPartCheckBox.SetBinding(ContentProperty, new Binding(nameof(FolderPartOption.DisplayName)));
        // Checked and Unchecked fire on any change of IsChecked, not only on user clicks. That
        // includes a change pushed from IsSelected through the binding.
        folderPartCheckBox.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(FolderPartCheckBox_Changed));
        folderPartCheckBox.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(FolderPartCheckBox_Changed));
        // Each folder-part row shows OrderLabel in muted text before the checkbox.
        FolderPartsListBox.ItemTemplate = new DataTemplate { VisualTree = Factory(typeof(WrapPanel), BoundText(nameof(FolderPartOption.OrderLabel), "MutedText"), folderPartCheckBox) };
        FolderPartsListBox.AllowDrop = true;
        // Read-only still allows selecting and copying the text by hand, while edits are refused.
        HwidTextBox.IsReadOnly = true;
        // The per-platform print boxes are laid out in a different order from their creation,
        // because layout order comes only from these arguments. The copies row shows
        // PrintCopiesTextBlock between the two step buttons, labelled with a minus sign and a plus
        // sign. FolderPartsListBox is sized to 420 under the ordering hint.
        View(SettingsView,
            Caption("Paramètres", 22, FontWeights.SemiBold),
            Card(Caption("Général", 15, FontWeights.SemiBold),
                Row(Caption("Langue"), Sized(LanguageComboBox, 180)),
                Labeled(RunInBackgroundCheckBox, "Continuer en arrière-plan à la fermeture de la fenêtre"),
                Labeled(StartWithWindowsCheckBox, "Lancer TalneRo au démarrage de Windows"),
                Labeled(AutoStartMonitoringCheckBox, "Démarrer la surveillance au lancement")),
            Card(Caption("Impression", 15, FontWeights.SemiBold),
                Labeled(PrintCaseSheetCheckBox, "Imprimer la fiche de chaque cas"),
                Row(Labeled(PrintSheetMeditCheckBox, "Medit"), Labeled(PrintSheetDsCoreCheckBox, "DS Core"), Labeled(PrintSheetShiningCheckBox, "Shining 3D"),
                    Labeled(PrintSheetDexisCheckBox, "Dexis"), Labeled(PrintSheetAlliedstarCheckBox, "Alliedstar")),
                Row(Caption("Copies"), Labeled(CopiesMinusButton, "−"), PrintCopiesTextBlock, Labeled(CopiesPlusButton, "+"))),
            Card(Caption("Dossiers", 15, FontWeights.SemiBold),
                Labeled(UseDentistFoldersCheckBox, "Ranger les cas dans un sous-dossier par dentiste"),
                Caption("Nom du dossier : coche les éléments et glisse-les pour les ordonner."),
                Sized(FolderPartsListBox, 420),
                FolderRulePreviewTextBlock),
            Card(Caption("Plateformes", 15, FontWeights.SemiBold),
                PlatformSettings("Medit", meditConnectionButton, meditDisconnectButton, MeditAutoAcceptCheckBox, MeditServiceStartDatePicker,
                    Labeled(MeditStlCheckBox, "STL"), Labeled(MeditPlyCheckBox, "PLY")),
                PlatformSettings("DS Core", dsCoreConnectionButton, dsCoreDisconnectButton, DsCoreAutoAcceptCheckBox, DsCoreServiceStartDatePicker,
                    Labeled(DsCoreStlCheckBox, "STL"), Labeled(DsCorePlyCheckBox, "PLY"), Labeled(DsCoreExocadCheckBox, "exocad")),
                PlatformSettings("Shining 3D", shiningConnectionButton, shiningDisconnectButton, ShiningAutoAcceptCheckBox, ShiningServiceStartDatePicker,
                    Labeled(ShiningStlCheckBox, "STL"), Labeled(ShiningPlyCheckBox, "PLY"), Labeled(ShiningExocadCheckBox, "exocad"), Labeled(ShiningThreeShapePlyCheckBox, "PLY 3Shape")),
                PlatformSettings("Dexis", dexisConnectionButton, dexisDisconnectButton, DexisAutoAcceptCheckBox, DexisServiceStartDatePicker,
                    Labeled(DexisStlCheckBox, "STL"), Labeled(DexisPlyCheckBox, "PLY"), Labeled(DexisXOrderCheckBox, "XORDER"), Labeled(DexisDentalProjectCheckBox, "dentalProject"), Labeled(DexisObjCheckBox, "OBJ")),
                PlatformSettings("Alliedstar", alliedstarConnectionButton, alliedstarDisconnectButton, AlliedstarAutoAcceptCheckBox, AlliedstarServiceStartDatePicker,
                    Labeled(AlliedstarStlCheckBox, "STL"), Labeled(AlliedstarPlyCheckBox, "PLY")),
                Row(Caption("Logiciel de modélisation"), Sized(ModelingPlatformComboBox, 180)),
                Labeled(SilentHistoricalCaseAcceptanceCheckBox, "Accepter sans notification les cas antérieurs au début du service")),
            Card(Caption("Tests des API", 15, FontWeights.SemiBold),
                Row(Caption("DS Core"), Labeled(TestDsCoreApiButton, "Connexion"), Labeled(TestDsCoreOrderDetailsButton, "Détails d'une commande"),
                    Labeled(TestDsCoreDownloadButton, "Téléchargement"), Labeled(TestDsCorePrintButton, "Impression"), Labeled(TestDsCoreAcceptButton, "Acceptation")),
                DsCoreApiTestResultTextBlock,
                Row(Caption("Medit"), Labeled(TestMeditConnectionButton, "Connexion"), Labeled(TestMeditOrdersButton, "Commandes"),
                    Labeled(TestMeditDownloadButton, "Téléchargement"), Labeled(TestMeditAcceptButton, "Acceptation"), Labeled(TestMeditFinalButton, "Test complet")),
                MeditApiTestResultTextBlock),
            Card(Caption("Licence et support", 15, FontWeights.SemiBold),
                Styled(SettingsLicenseStatusTextBlock, 13, FontWeights.SemiBold), SettingsLicenseDetailTextBlock,
                Row(Labeled(changeLicenseButton, "Changer de licence"), Labeled(exportSupportReportButton, "Exporter un rapport pour le support")),
                SupportReportStatusTextBlock,
                Caption("Identifiant de la machine (HWID)"),
                Row(Sized(HwidTextBox, 360), Labeled(CopyHwidButton, "Copier"))));

        // The About page stacks its title, the agreement download button and the changelog card,
        // with the version text styled at 12 in the secondary brush.
        View(AboutView,
            Caption("À propos", 22, FontWeights.SemiBold),
            Labeled(downloadUserAgreementButton, "Télécharger le contrat d'utilisation"),
            Card(Styled(ChangelogTitleTextBlock, 16, FontWeights.SemiBold), Styled(ChangelogVersionTextBlock, 12, foregroundKey: "TextSecondaryBrush"), ChangelogEntriesPanel));

        // The update status text and both buttons sit in one card, and VersionHistoryPanel follows
        // that card.
        View(UpdatesView,
            Styled(UpdatesTitleTextBlock, 22, FontWeights.SemiBold),
            Styled(UpdatesSubtitleTextBlock, 13, foregroundKey: "TextSecondaryBrush"),
            Card(UpdateStatusTextBlock, Row(Labeled(CheckForUpdateButton, "Rechercher une mise à jour"), Labeled(InstallUpdateButton, "Installer la mise à jour"))),
            VersionHistoryPanel);

        // Each dev-space Kpi receives a single text block, so those cards hold only the caption
        // and the large figure.
        View(DevSpaceView,
            Row(Caption("Espace développeur", 22, FontWeights.SemiBold), Labeled(RefreshDevSpaceButton, "Actualiser"), Labeled(exitDevSpaceButton, "Quitter l'espace développeur")),
            Row(Kpi("Licences actives", DevSpaceActiveLicensesTextBlock), Kpi("Licences au total", DevSpaceTotalLicensesTextBlock),
                Kpi("Appareils connectés", DevSpaceConnectedDevicesTextBlock), Kpi("Cas traités", DevSpaceTotalCasesTextBlock)),
            Card(Caption("Version en attente", 15, FontWeights.SemiBold), DevSpacePendingUpdateTextBlock, DevSpacePendingUpdateNotesTextBlock,
                Row(Labeled(DevSpaceDownloadTestButton, "Télécharger pour tester"), Labeled(DevSpacePromoteButton, "Publier")), DevSpaceStatusTextBlock),
            Card(Caption("Aperçu STL / PLY", 15, FontWeights.SemiBold), DevSpacePreviewFolderTextBlock,
                Row(Labeled(DevSpaceLoadPreviewFolderButton, "Charger l'aperçu"), Labeled(DevSpaceBrowsePreviewFolderButton, "Choisir un dossier..."),
                    Labeled(DevSpaceOpenPreviewFolderButton, "Ouvrir le dossier")),
                DevSpacePreviewStatusTextBlock));

        // Subjects are wrapped in ComboBoxItem, unlike the plain strings of the language and
        // modeling combos. SelectedItem is therefore the ComboBoxItem, and the subject text is in
        // its Content.
        foreach (var subject in new[] { "Problème technique", "Question", "Licence et abonnement", "Suggestion" })
        {
            TicketSubjectComboBox.Items.Add(new ComboBoxItem { Content = subject });
        }

        // The first subject is preselected. This combo has no selection handler, so setting the
        // index has no side effects.
        TicketSubjectComboBox.SelectedIndex = 0;
        // AcceptsReturn makes Enter insert a line break in the description. With wrapping on and a
        // fixed height of 180, the box keeps its size as the text grows.
        TicketDescriptionTextBox.AcceptsReturn = true;
        TicketDescriptionTextBox.TextWrapping = TextWrapping.Wrap;
        TicketDescriptionTextBox.Height = 180;
        // The subject combo is sized to 320. The description box is not passed through Sized.
        View(TicketView,
            Styled(TicketTitleTextBlock, 22, FontWeights.SemiBold),
            Card(Caption("Sujet"), Sized(TicketSubjectComboBox, 320), Caption("Description"), TicketDescriptionTextBox, Row(SendTicketButton), TicketStatusTextBlock));

        // Bindings of the subscription view read SubscriptionViewModel, the view's DataContext.
        SubscriptionPayButton.SetBinding(ButtonBase.CommandProperty, nameof(SubscriptionViewModel.PayCommand));
        // The string overload of SetBinding binds to that path on the DataContext. IsEnabled is
        // bound alongside Command, and a command's CanExecute also feeds a button's enabled state,
        // so the button is enabled only when both allow it.
        SubscriptionPayButton.SetBinding(IsEnabledProperty, nameof(SubscriptionViewModel.IsPayButtonEnabled));
        SubscriptionManageButton.SetBinding(ButtonBase.CommandProperty, nameof(SubscriptionViewModel.ManageCommand));
        SubscriptionManageButton.SetBinding(IsEnabledProperty, nameof(SubscriptionViewModel.IsManageButtonEnabled));
        // BooleanToVisibilityConverter maps true to Visible and false to Collapsed, so a hidden
        // manage button takes no space in the row.
        SubscriptionManageButton.SetBinding(VisibilityProperty, new Binding(nameof(SubscriptionViewModel.IsManageButtonVisible)) { Converter = new BooleanToVisibilityConverter() });
        // ParseMarkup has to provide the x and c prefixes used here, x for x:Key and c for the
        // converter's namespace. The progress bar is two grid columns whose widths both come from
        // ProgressPercent through the same converter, the second with
        // ConverterParameter=Remainder, so one number sizes both parts. Each activation row binds
        // DisconnectCommand on the activation item itself, not on the page's view model.
        View(SubscriptionView,
            Styled(SubscriptionTitleTextBlock, 22, FontWeights.SemiBold),
            Card((UIElement)ParseMarkup("StackPanel",
                    "<StackPanel.Resources><BooleanToVisibilityConverter x:Key='visible'/><c:PercentToGridLengthConverter x:Key='percent'/></StackPanel.Resources>" +
                    "<TextBlock Text='{Binding PlanText}' FontSize='18' FontWeight='SemiBold'/><TextBlock Text='{Binding StatusBadgeText}' FontWeight='SemiBold' Foreground='{DynamicResource BlueBrush}'/>" +
                    "<TextBlock Text='{Binding CustomerText}' TextWrapping='Wrap' Visibility='{Binding IsCustomerTextVisible, Converter={StaticResource visible}}'/>" +
                    "<TextBlock Text='{Binding ExpiryText}'/><TextBlock Text='{Binding DaysRemainingText}'/>" +
                    "<Grid Height='8' Margin='0,8'><Grid.ColumnDefinitions><ColumnDefinition Width='{Binding ProgressPercent, Converter={StaticResource percent}}'/>" +
                    "<ColumnDefinition Width='{Binding ProgressPercent, Converter={StaticResource percent}, ConverterParameter=Remainder}'/></Grid.ColumnDefinitions>" +
                    "<Border Background='{DynamicResource BlueBrush}'/><Border Grid.Column='1' Background='{DynamicResource BorderBrushSoft}'/></Grid>" +
                    "<TextBlock Text='{Binding UsageText}' Visibility='{Binding IsUsageVisible, Converter={StaticResource visible}}'/>" +
                    "<Button Content='Passer au palier supérieur' HorizontalAlignment='Left' Margin='0,8,0,0' Command='{Binding UpgradeCommand}' Visibility='{Binding IsUpgradeButtonVisible, Converter={StaticResource visible}}'/>" +
                    "<ItemsControl Margin='0,8,0,0' ItemsSource='{Binding Activations}' Visibility='{Binding IsActivationsVisible, Converter={StaticResource visible}}'><ItemsControl.ItemTemplate><DataTemplate>" +
                    "<StackPanel Orientation='Horizontal' Margin='0,4,0,0'><TextBlock Text='{Binding DisplayName}' Width='200' FontWeight='SemiBold'/><TextBlock Text='{Binding ApplicationCode}' Width='100'/>" +
                    "<TextBlock Text='{Binding LastSeenText}' Width='130'/><Button Content='Déconnecter' Command='{Binding DisconnectCommand}'/></StackPanel>" +
                    "</DataTemplate></ItemsControl.ItemTemplate></ItemsControl>"),
                Row(SubscriptionPayButton, SubscriptionManageButton)));

        // The Expander header is a fixed string.
        AlliedstarSessionPanel.Header = "Session Alliedstar";
        AlliedstarSessionPanel.Content = Stack(Caption("OpenID"), AlliedstarOpenIdTextBox, Caption("UnionID"), AlliedstarUnionIdTextBox);
        // The toast background is a fixed ARGB brush, not a resource, so it keeps its colour when
        // the theme changes, and the text is fixed white as well. IsHitTestVisible false lets
        // clicks pass through the toast to the controls beneath it.
        AppToastNotification.Child = AppToastTextBlock;
        AppToastNotification.Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x14, 0x20, 0x33));
        AppToastNotification.Padding = new Thickness(16, 10, 16, 10);
        AppToastNotification.Margin = new Thickness(24);
        AppToastNotification.CornerRadius = new CornerRadius(8);
        AppToastNotification.HorizontalAlignment = HorizontalAlignment.Center;
        AppToastNotification.VerticalAlignment = VerticalAlignment.Bottom;
        AppToastNotification.IsHitTestVisible = false;
        AppToastNotification.Visibility = Visibility.Collapsed;
        AppToastTextBlock.Foreground = Brushes.White;
        // A span of 2 makes the toast centre across the sidebar and view columns together, not
        // just across the views.
        Grid.SetColumnSpan(AppToastNotification, 2);

        // All ten views go into one Grid cell, stacked in this order, and the dev-space view is
        // among them from the start.
        var views = AddChildren(new Grid(), [DashboardView, ActivityView, StatisticsView, ErrorsView, SettingsView, AboutView, TicketView, SubscriptionView, UpdatesView, DevSpaceView]);
        // Column 1 is the star-sized column, which takes all the width the Auto sidebar column
        // leaves.
        Grid.SetColumn(views, 1);
        // Child order sets the drawing order here. The sidebar and views come first, then the
        // credentials, license and dev-space login overlays, and the toast last, so a visible
        // toast is drawn above any open overlay. Setting Content replaces whatever the window held
        // before.
        Content = AddChildren(new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } }, [
            sidebar,
            views,
            Overlay(PlatformCredentialsOverlay,
                Row(Styled(PlatformCredentialsTitleTextBlock, 18, FontWeights.SemiBold), Labeled(closePlatformCredentialsButton, "Fermer")),
                Styled(PlatformCredentialsHelperTextBlock, 12, foregroundKey: "TextSecondaryBrush"),
                PlatformClientIdLabelTextBlock, PlatformClientIdTextBox,
                PlatformClientSecretLabelTextBlock, PlatformClientSecretPasswordBox,
                AddChildren(ShiningConnectionPublicKeyPanel, [Caption("Clé publique de connexion"), ShiningConnectionPublicKeyPasswordBox]),
                AddChildren(PlatformApiKeyPanel, [Caption("Clé API"), PlatformApiKeyPasswordBox]),
                AlliedstarSessionPanel,
                Styled(PlatformCredentialsErrorTextBlock, 13, foregroundKey: "RedBrush"),
                PlatformCredentialsInfoTextBlock,
                Row(Labeled(SavePlatformCredentialsButton, "Enregistrer"), SaveAndConnectPlatformButton)),
            Overlay(LicenseOverlay,
                Row(Caption("Activation de la licence", 18, FontWeights.SemiBold), Labeled(LicenseOverlayCloseButton, "Fermer")),
                LicenseOverlayMessageTextBlock, LicenseKeyTextBox,
                Styled(LicenseActivationErrorTextBlock, 13, foregroundKey: "RedBrush"),
                Labeled(activateLicenseButton, "Activer")),
            Overlay(DevSpaceLoginOverlay,
                Row(Caption("Espace développeur", 18, FontWeights.SemiBold), Labeled(DevSpaceLoginCloseButton, "Fermer")),
                Caption("Mot de passe"), DevSpacePasswordBox,
                Styled(DevSpaceLoginErrorTextBlock, 13, foregroundKey: "RedBrush"),
                Labeled(DevSpaceLoginButton, "Se connecter")),
            AppToastNotification]);
    }
}
