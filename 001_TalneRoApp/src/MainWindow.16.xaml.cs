using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds every control the window's code refers to and attaches its handlers. Each call makes
    /// a fresh set of controls and reassigns the fields. Controls from an earlier call keep their
    /// handlers attached, so this is meant to run once per window. Handlers are attached here,
    /// before any control gets a value. Any later assignment of Text, IsChecked, SelectedDate or a
    /// selection from code therefore raises the same handlers a user edit would.
    /// </summary>
    private void CreateLayoutElements()
    {
        var logoImage = new Image();
        // Image has no Click event, so the press itself is the trigger. The cards and summary
        // tiles below react on release instead.
        logoImage.MouseLeftButtonDown += LogoImage_MouseLeftButtonDown;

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

        LicenseStatusTextBlock = new TextBlock();
        LicenseCustomerTextBlock = new TextBlock();
        LicenseExpiryTextBlock = new TextBlock();
        SidebarVersionTextBlock = new TextBlock();
        // Shares InstallUpdate_Click with InstallUpdateButton on the updates view, so the sidebar
        // button and the updates page run the same install path.
        SidebarUpdateButton = new Button();
        SidebarUpdateButton.Click += InstallUpdate_Click;

        DashboardView = new ScrollViewer();
        GreetingTextBlock = new TextBlock();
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
        MeditStatusDot = new Ellipse();
        MeditStatusTextBlock = new TextBlock();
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
        IteroPlatformCard = new Border();
        IteroPlatformCard.MouseLeftButtonUp += IteroPlatformCard_Click;
        IteroStatusDot = new Ellipse();
        IteroStatusTextBlock = new TextBlock();
        IteroFormatTextBlock = new TextBlock();

        DestinationPathTextBox = new TextBox();
        // TextChanged fires on every keystroke and on every assignment from code. Filling the box
        // from saved settings runs this handler too.
        DestinationPathTextBox.TextChanged += DestinationPathTextBox_TextChanged;
        var browseButton = new Button();
        browseButton.Click += BrowseButton_Click;
        TestDestinationButton = new Button();
        TestDestinationButton.Click += TestDestinationButton_Click;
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
        var viewErrorsButton = new Button();
        viewErrorsButton.Click += ViewErrorsButton_Click;
        StatusTitleTextBlock = new TextBlock();
        StatusSubtitleTextBlock = new TextBlock();
        RunDemoButton = new Button();
        RunDemoButton.Click += RunDemoButton_Click;
        StopButton = new Button();
        StopButton.Click += StopButton_Click;

        ActivityView = new ScrollViewer();
        ActivityTitleTextBlock = new TextBlock();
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
        ActivityListBox = new ListBox();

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
        StatisticsCustomPeriodPanel = new WrapPanel();
        // No handler is attached to the custom start and end boxes. Their text is only acted on
        // when applyCustomPeriodButton is clicked.
        StatisticsCustomStartTextBox = new TextBox();
        StatisticsCustomEndTextBox = new TextBox();
        var applyCustomPeriodButton = new Button();
        applyCustomPeriodButton.Click += ApplyStatisticsCustomPeriodButton_Click;
        StatisticsPeriodErrorTextBlock = new TextBlock();
        StatisticsPartialDataTextBlock = new TextBlock();
        StatisticsExportStatusTextBlock = new TextBlock();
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
        StatisticsAlertsItemsControl = new ItemsControl();
        StatisticsTrendItemsControl = new ItemsControl();
        StatisticsDentistEmptyTextBlock = new TextBlock();
        StatisticsDentistItemsControl = new ItemsControl();
        StatisticsDentistPanel = new Border();
        StatisticsDentistPanelTitleTextBlock = new TextBlock();
        StatisticsDentistPanelSummaryTextBlock = new TextBlock();
        var closeDentistPanelButton = new Button();
        closeDentistPanelButton.Click += CloseStatisticsDentistPanelButton_Click;
        StatisticsDentistAliasesTextBlock = new TextBlock();
        StatisticsDentistHistoryItemsControl = new ItemsControl();
        StatisticsDentistPlatformItemsControl = new ItemsControl();
        StatisticsPlatformDonutItemsControl = new ItemsControl();
        StatisticsPlatformEmptyTextBlock = new TextBlock();
        StatisticsPlatformRankingItemsControl = new ItemsControl();
        StatisticsDetailItemsControl = new ItemsControl();
        CaseVolumeTitleTextBlock = new TextBlock();
        CaseVolumeSubtitleTextBlock = new TextBlock();
        CaseVolumeItemsControl = new ItemsControl();
        PlatformShareTitleTextBlock = new TextBlock();
        PlatformShareSubtitleTextBlock = new TextBlock();
        PlatformShareItemsControl = new ItemsControl();
        PlatformShareLegendItemsControl = new ItemsControl();
        PlatformShareEmptyTextBlock = new TextBlock();
        TimeSavedTitleTextBlock = new TextBlock();
        TimeSavedTextBlock = new TextBlock();
        TimeSavedSubtitleTextBlock = new TextBlock();
        // The rename overlay has its own close and save buttons. Closing and saving go to
        // different handlers, so edits are kept only through the save path.
        StatisticsRenameOverlay = new Border();
        StatisticsDentistRenameItemsControl = new ItemsControl();
        StatisticsRenameSummaryTextBlock = new TextBlock();
        StatisticsRenameStatusTextBlock = new TextBlock();
        var closeDentistRenameButton = new Button();
        closeDentistRenameButton.Click += CloseStatisticsDentistRenameButton_Click;
        var saveDentistRenameButton = new Button();
        saveDentistRenameButton.Click += SaveStatisticsDentistRenameButton_Click;

        ErrorsView = new ScrollViewer();
        ErrorsTitleTextBlock = new TextBlock();
        CopyErrorsButton = new Button();
        CopyErrorsButton.Click += CopyErrorsButton_Click;
        AcknowledgeErrorsButton = new Button();
        AcknowledgeErrorsButton.Click += AcknowledgeErrorsButton_Click;
        ErrorsSearchLabelTextBlock = new TextBlock();
        ErrorsSearchTextBox = new TextBox();
        ErrorsSearchTextBox.TextChanged += ErrorsSearchTextBox_TextChanged;
        ErrorsEmptyState = new StackPanel();
        ErrorListBox = new ListBox();

        SettingsView = new ScrollViewer();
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
        PrintSheetIteroCheckBox = new CheckBox();
        PrintSheetIteroCheckBox.Checked += SettingsControl_Changed;
        PrintSheetIteroCheckBox.Unchecked += SettingsControl_Changed;
        // PrintCopiesTextBlock is a TextBlock, not an input, so the copy count can only change
        // through these two buttons.
        CopiesMinusButton = new Button();
        CopiesMinusButton.Click += CopiesMinusButton_Click;
        PrintCopiesTextBlock = new TextBlock();
        CopiesPlusButton = new Button();
        CopiesPlusButton.Click += CopiesPlusButton_Click;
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
        IteroStlCheckBox = new CheckBox();
        IteroStlCheckBox.Checked += SettingsControl_Changed;
        IteroStlCheckBox.Unchecked += SettingsControl_Changed;
        IteroPlyCheckBox = new CheckBox();
        IteroPlyCheckBox.Checked += SettingsControl_Changed;
        IteroPlyCheckBox.Unchecked += SettingsControl_Changed;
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
        IteroAutoAcceptCheckBox = new CheckBox();
        IteroAutoAcceptCheckBox.Checked += SettingsControl_Changed;
        IteroAutoAcceptCheckBox.Unchecked += SettingsControl_Changed;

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
        var iteroConnectionButton = new Button();
        iteroConnectionButton.Click += SettingsIteroConnectionButton_Click;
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
        DsCoreApiTestResultTextBlock = new TextBlock();
        MeditApiTestResultTextBlock = new TextBlock();

        var exportSupportReportButton = new Button();
        exportSupportReportButton.Click += ExportSupportReportButton_Click;
        SupportReportStatusTextBlock = new TextBlock();
        SettingsLicenseStatusTextBlock = new TextBlock();
        SettingsLicenseDetailTextBlock = new TextBlock();
        var changeLicenseButton = new Button();
        changeLicenseButton.Click += ChangeLicenseButton_Click;
        // The HWID box has no handler. Copying goes through CopyHwidButton.
        HwidTextBox = new TextBox();
        CopyHwidButton = new Button();
        CopyHwidButton.Click += CopyHwidButton_Click;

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
        CheckForUpdateButton = new Button();
        CheckForUpdateButton.Click += CheckForUpdate_Click;
        InstallUpdateButton = new Button();
        InstallUpdateButton.Click += InstallUpdate_Click;
        VersionHistoryPanel = new StackPanel();

        // The dev-space view and its login overlay are built together with the rest, so both exist
        // from the start whether or not the page is opened.
        DevSpaceView = new ScrollViewer();
        var exitDevSpaceButton = new Button();
        exitDevSpaceButton.Click += ExitDevSpaceButton_Click;
        RefreshDevSpaceButton = new Button();
        RefreshDevSpaceButton.Click += RefreshDevSpaceButton_Click;
        DevSpaceActiveLicensesTextBlock = new TextBlock();
        DevSpaceTotalLicensesTextBlock = new TextBlock();
        DevSpaceConnectedDevicesTextBlock = new TextBlock();
        DevSpaceTotalCasesTextBlock = new TextBlock();
        DevSpacePendingUpdateTextBlock = new TextBlock();
        DevSpacePendingUpdateNotesTextBlock = new TextBlock();
        DevSpaceDownloadTestButton = new Button();
        DevSpaceDownloadTestButton.Click += DevSpaceDownloadTestButton_Click;
        DevSpacePromoteButton = new Button();
        DevSpacePromoteButton.Click += DevSpacePromoteButton_Click;
        DevSpaceStatusTextBlock = new TextBlock();
        DevSpacePreviewFolderTextBlock = new TextBlock();
        DevSpaceLoadPreviewFolderButton = new Button();
        DevSpaceLoadPreviewFolderButton.Click += DevSpaceLoadPreviewFolderButton_Click;
        DevSpaceBrowsePreviewFolderButton = new Button();
        DevSpaceBrowsePreviewFolderButton.Click += DevSpaceBrowsePreviewFolderButton_Click;
        DevSpaceOpenPreviewFolderButton = new Button();
        DevSpaceOpenPreviewFolderButton.Click += DevSpaceOpenPreviewFolderButton_Click;
        DevSpacePreviewStatusTextBlock = new TextBlock();

        TicketView = new ScrollViewer();
        TicketTitleTextBlock = new TextBlock();
        TicketSubjectComboBox = new ComboBox();
        TicketDescriptionTextBox = new TextBox();
        TicketStatusTextBlock = new TextBlock();
        SendTicketButton = new Button();
        SendTicketButton.Click += SendTicketButton_Click;

        // Only the subscription title and the two buttons are created here. Neither button is
        // given a Click handler in this method.
        SubscriptionView = new ScrollViewer();
        SubscriptionTitleTextBlock = new TextBlock();
        SubscriptionPayButton = new Button();
        SubscriptionManageButton = new Button();

        AppToastNotification = new Border();
        AppToastTextBlock = new TextBlock();

        // The credentials overlay serves every platform. The Shining public-key panel, the API-key
        // panel and the Alliedstar session expander are created once and shared across platforms.
        PlatformCredentialsOverlay = new Border();
        var closePlatformCredentialsButton = new Button();
        closePlatformCredentialsButton.Click += ClosePlatformCredentialsButton_Click;
        PlatformCredentialsTitleTextBlock = new TextBlock();
        PlatformCredentialsHelperTextBlock = new TextBlock();
        PlatformClientIdLabelTextBlock = new TextBlock();
        PlatformClientIdTextBox = new TextBox();
        PlatformClientSecretLabelTextBlock = new TextBlock();
        // PasswordBox.Password is not a dependency property and cannot be bound, so secrets typed
        // here are read in code from each box.
        PlatformClientSecretPasswordBox = new PasswordBox();
        ShiningConnectionPublicKeyPanel = new StackPanel();
        ShiningConnectionPublicKeyPasswordBox = new PasswordBox();
        PlatformApiKeyPanel = new StackPanel();
        PlatformApiKeyPasswordBox = new PasswordBox();
        AlliedstarSessionPanel = new Expander();
        AlliedstarOpenIdTextBox = new TextBox();
        AlliedstarUnionIdTextBox = new TextBox();
        PlatformCredentialsErrorTextBlock = new TextBlock();
        PlatformCredentialsInfoTextBlock = new TextBlock();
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
        LicenseKeyTextBox = new TextBox();
        LicenseActivationErrorTextBlock = new TextBlock();
        var activateLicenseButton = new Button();
        activateLicenseButton.Click += ActivateLicenseButton_Click;

        DevSpaceLoginOverlay = new Border();
        DevSpaceLoginCloseButton = new Button();
        DevSpaceLoginCloseButton.Click += DevSpaceLoginCloseButton_Click;
        DevSpacePasswordBox = new PasswordBox();
        DevSpacePasswordBox.KeyDown += DevSpacePasswordBox_KeyDown;
        DevSpaceLoginErrorTextBlock = new TextBlock();
        DevSpaceLoginButton = new Button();
        DevSpaceLoginButton.Click += DevSpaceLoginButton_Click;
    }
}
