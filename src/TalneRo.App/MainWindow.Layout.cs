/*
 * Builds the main window in code rather than in compiled XAML. The fields hold the named controls,
 * and InitializeComponent seeds the window's shared brushes and styles before CreateLayoutElements
 * assigns those fields. Small builder helpers each configure an element and return it, so calls
 * nest into a tree: Stack, Row, Card, Overlay and View. Colours are attached through resource
 * references rather than fixed brushes, so changing a resource entry later restyles every element
 * that uses that key. List item templates come either from XAML strings parsed at run time (Items,
 * ParseMarkup) or from FrameworkElementFactory trees (Factory, BoundText, ActivityItemButton).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalneRo.App;

public partial class MainWindow
{
    // Assigned by CreateLayoutElements, which InitializeComponent calls first thing, like the
    // fields the XAML compiler generates for named elements.
#nullable disable
    private Button DashboardNavButton, ActivityNavButton, StatisticsNavButton, ErrorsNavButton,
        TicketNavButton, SubscriptionNavButton, SettingsNavButton, UpdatesNavButton, AboutNavButton,
        SidebarUpdateButton, ReconnectAllButton, TestDestinationButton, StartMonitoringButton, StopButton,
        CopyActivityButton, ExportActivityCsvButton, ClearActivityLogButton, ShareActivityFeedButton,
        Statistics7DaysButton, Statistics30DaysButton, Statistics90DaysButton, StatisticsYearButton,
        StatisticsCustomButton, CopyErrorsButton, AcknowledgeErrorsButton, CopiesMinusButton,
        CopiesPlusButton, TestDsCoreApiButton, TestDsCoreOrderDetailsButton, TestDsCoreDownloadButton,
        TestDsCorePrintButton, TestDsCoreAcceptButton, TestMeditFinalButton, TestMeditConnectionButton,
        TestMeditOrdersButton, TestMeditDownloadButton, TestMeditAcceptButton, CopyHwidButton,
        CheckForUpdateButton, InstallUpdateButton, RefreshDevSpaceButton, DevSpaceDownloadTestButton,
        DevSpacePromoteButton, DevSpaceLoadPreviewFolderButton, DevSpaceBrowsePreviewFolderButton,
        DevSpaceOpenPreviewFolderButton, SendTicketButton, SubscriptionPayButton, SubscriptionManageButton,
        SavePlatformCredentialsButton, SaveAndConnectPlatformButton, LicenseOverlayCloseButton,
        DevSpaceLoginCloseButton, DevSpaceLoginButton;
    /// <summary>
    /// Text targets the window's code writes statuses, counts and labels into after the layout is
    /// built.
    /// </summary>
    private TextBlock LicenseStatusTextBlock, LicenseCustomerTextBlock, LicenseExpiryTextBlock,
        SidebarVersionTextBlock, GreetingTextBlock, MeditStatusTextBlock, MeditFormatTextBlock,
        DsCoreStatusTextBlock, DsCoreFormatTextBlock, ShiningStatusTextBlock, ShiningFormatTextBlock,
        DexisStatusTextBlock, DexisFormatTextBlock, AlliedstarStatusTextBlock, AlliedstarFormatTextBlock,
        LowDiskSpaceWarningTextBlock, CasesTodayTextBlock, LastUpdateTextBlock, ErrorCountTextBlock,
        StatusTitleTextBlock, StatusSubtitleTextBlock, ActivityTitleTextBlock, ActivitySearchLabelTextBlock,
        StatisticsTitleTextBlock, StatisticsPeriodSummaryTextBlock, StatisticsPeriodErrorTextBlock,
        StatisticsPartialDataTextBlock, StatisticsExportStatusTextBlock, StatisticsTotalValueTextBlock,
        StatisticsTotalComparisonTextBlock, StatisticsTodayValueTextBlock, Statistics7DaysValueTextBlock,
        Statistics30DaysValueTextBlock, StatisticsAverageDayValueTextBlock,
        StatisticsAverageWeekValueTextBlock, StatisticsActiveDentistsValueTextBlock,
        StatisticsDominantPlatformValueTextBlock, StatisticsTopDentistValueTextBlock,
        StatisticsAlertsEmptyTextBlock, StatisticsDentistEmptyTextBlock,
        StatisticsDentistPanelTitleTextBlock, StatisticsDentistPanelSummaryTextBlock,
        StatisticsDentistAliasesTextBlock, StatisticsPlatformEmptyTextBlock, CaseVolumeTitleTextBlock,
        CaseVolumeSubtitleTextBlock, PlatformShareTitleTextBlock, PlatformShareSubtitleTextBlock,
        PlatformShareEmptyTextBlock, TimeSavedTitleTextBlock, TimeSavedTextBlock, TimeSavedSubtitleTextBlock,
        StatisticsRenameSummaryTextBlock, StatisticsRenameStatusTextBlock, ErrorsTitleTextBlock,
        ErrorsSearchLabelTextBlock, PrintCopiesTextBlock, FolderRulePreviewTextBlock,
        DsCoreApiTestResultTextBlock, MeditApiTestResultTextBlock, SupportReportStatusTextBlock,
        SettingsLicenseStatusTextBlock, SettingsLicenseDetailTextBlock, ChangelogTitleTextBlock,
        ChangelogVersionTextBlock, UpdatesTitleTextBlock, UpdatesSubtitleTextBlock, UpdateStatusTextBlock,
        DevSpaceActiveLicensesTextBlock, DevSpaceTotalLicensesTextBlock, DevSpaceConnectedDevicesTextBlock,
        DevSpaceTotalCasesTextBlock, DevSpacePendingUpdateTextBlock, DevSpacePendingUpdateNotesTextBlock,
        DevSpaceStatusTextBlock, DevSpacePreviewFolderTextBlock, DevSpacePreviewStatusTextBlock,
        TicketTitleTextBlock, TicketStatusTextBlock, SubscriptionTitleTextBlock, AppToastTextBlock,
        PlatformCredentialsTitleTextBlock, PlatformCredentialsHelperTextBlock,
        PlatformClientIdLabelTextBlock, PlatformClientSecretLabelTextBlock,
        PlatformCredentialsErrorTextBlock, PlatformCredentialsInfoTextBlock, LicenseOverlayMessageTextBlock,
        LicenseActivationErrorTextBlock, DevSpaceLoginErrorTextBlock;
    /// <summary>
    /// Each page is one of these ScrollViewers, except StatisticsView, which is declared separately
    /// as a Grid.
    /// </summary>
    private ScrollViewer DashboardView, ActivityView, ErrorsView, SettingsView, AboutView, UpdatesView,
        DevSpaceView, TicketView, SubscriptionView;
    private ToggleButton ThemeToggle;
    private Border MeditPlatformCard, DsCorePlatformCard, ShiningPlatformCard, DexisPlatformCard,
        AlliedstarPlatformCard, LowDiskSpaceWarningCard, CasesTodaySummaryCard, ErrorsSummaryCard,
        StatisticsDentistPanel, StatisticsRenameOverlay, AppToastNotification, PlatformCredentialsOverlay,
        LicenseOverlay, DevSpaceLoginOverlay;
    private Ellipse MeditStatusDot, DsCoreStatusDot, ShiningStatusDot, DexisStatusDot, AlliedstarStatusDot;
    private TextBox DestinationPathTextBox, ActivitySearchTextBox, StatisticsDentistSearchTextBox,
        StatisticsCustomStartTextBox, StatisticsCustomEndTextBox, ErrorsSearchTextBox, HwidTextBox,
        TicketDescriptionTextBox, PlatformClientIdTextBox, AlliedstarOpenIdTextBox, AlliedstarUnionIdTextBox,
        LicenseKeyTextBox;
    private ListBox ActivityListBox, ErrorListBox, FolderPartsListBox;
    private Grid StatisticsView;
    private WrapPanel StatisticsCustomPeriodPanel;
    private ItemsControl StatisticsAlertsItemsControl, StatisticsTrendItemsControl,
        StatisticsDentistItemsControl, StatisticsDentistHistoryItemsControl,
        StatisticsDentistPlatformItemsControl, StatisticsPlatformDonutItemsControl,
        StatisticsPlatformRankingItemsControl, StatisticsDetailItemsControl, CaseVolumeItemsControl,
        PlatformShareItemsControl, PlatformShareLegendItemsControl, StatisticsDentistRenameItemsControl;
    private StackPanel ErrorsEmptyState, ChangelogEntriesPanel, VersionHistoryPanel,
        ShiningConnectionPublicKeyPanel, PlatformApiKeyPanel;
    private ComboBox LanguageComboBox, ModelingPlatformComboBox, TicketSubjectComboBox;
    private CheckBox RunInBackgroundCheckBox, StartWithWindowsCheckBox, AutoStartMonitoringCheckBox,
        PrintCaseSheetCheckBox, PrintSheetDsCoreCheckBox, PrintSheetMeditCheckBox, PrintSheetShiningCheckBox,
        PrintSheetDexisCheckBox, PrintSheetAlliedstarCheckBox, UseDentistFoldersCheckBox, MeditStlCheckBox,
        MeditPlyCheckBox, DsCoreStlCheckBox, DsCorePlyCheckBox, DsCoreExocadCheckBox, ShiningStlCheckBox,
        ShiningPlyCheckBox, ShiningExocadCheckBox, ShiningThreeShapePlyCheckBox, DexisStlCheckBox,
        DexisPlyCheckBox, DexisXOrderCheckBox, DexisDentalProjectCheckBox, DexisObjCheckBox,
        AlliedstarStlCheckBox, AlliedstarPlyCheckBox, MeditAutoAcceptCheckBox, DsCoreAutoAcceptCheckBox,
        ShiningAutoAcceptCheckBox, DexisAutoAcceptCheckBox, AlliedstarAutoAcceptCheckBox,
        SilentHistoricalCaseAcceptanceCheckBox;
    private DatePicker MeditServiceStartDatePicker, DsCoreServiceStartDatePicker,
        ShiningServiceStartDatePicker, DexisServiceStartDatePicker, AlliedstarServiceStartDatePicker;
    private PasswordBox PlatformClientSecretPasswordBox, ShiningConnectionPublicKeyPasswordBox,
        PlatformApiKeyPasswordBox, DevSpacePasswordBox;
    private Expander AlliedstarSessionPanel;
#nullable restore

    /// <summary>
    /// Seeds the brushes and styles the window's code reads by key, then builds and places the
    /// controls. The theme brushes start light; ApplyStoredSettings applies the saved theme.
    /// </summary>
    public void InitializeComponent()
    {
        Title = "TalneRo";
        Width = 1280;
        Height = 820;
        MinWidth = 980;
        MinHeight = 640;
        ApplyTheme(false);
        Resources["GreenBrush"] = BrushFrom("#2EA44F");
        Resources["RedBrush"] = BrushFrom("#F85149");
        Resources["OrangeBrush"] = BrushFrom("#D9822B");
        Resources["BlueBrush"] = BrushFrom("#2F80ED");
        Resources["MutedForegroundBrush"] = BrushFrom("#8E8E93");
        Resources["MutedText"] = ThemedStyle(typeof(TextBlock), (TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        // Implicit styles: inputs and labelled boxes follow the theme brushes like the text does.
        Resources[typeof(TextBox)] = ThemedStyle(typeof(TextBox), (ForegroundProperty, "TextPrimaryBrush"), (BackgroundProperty, "InputBrush"));
        Resources[typeof(PasswordBox)] = ThemedStyle(typeof(PasswordBox), (ForegroundProperty, "TextPrimaryBrush"), (BackgroundProperty, "InputBrush"));
        Resources[typeof(CheckBox)] = ThemedStyle(typeof(CheckBox), (ForegroundProperty, "TextPrimaryBrush"));
        Resources[typeof(Expander)] = ThemedStyle(typeof(Expander), (ForegroundProperty, "TextPrimaryBrush"));
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        CreateLayoutElements();
        SubscriptionView.DataContext = SubscriptionViewModel;
    }

    /// <summary>
    /// Each setter holds a DynamicResourceExtension instead of a resolved brush, so the style keeps
    /// following its key. Replacing Resources["TextPrimaryBrush"] later restyles every control
    /// using the style without rebuilding it. For example, ThemedStyle(typeof(CheckBox),
    /// (ForegroundProperty, "TextPrimaryBrush")) produces a style with one setter.
    /// </summary>
    private static Style ThemedStyle(Type targetType, params (DependencyProperty Property, string ResourceKey)[] setters)
    {
        var style = new Style(targetType);
        foreach (var (property, resourceKey) in setters)
        {
            style.Setters.Add(new Setter(property, new DynamicResourceExtension(resourceKey)));
        }

        return style;
    }

    /// <summary>
    /// Stack stacks its children vertically, and Row flows them left to right and wraps them. Both
    /// apply the spaced gap rule of AddChildren.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children) => AddChildren(new StackPanel(), children, spaced: true);

    private static WrapPanel Row(params UIElement[] children) => AddChildren(new WrapPanel(), children, spaced: true);

    /// <summary>
    /// With spaced, children that have no margin of their own get a small gap to their right and
    /// below.
    /// </summary>
    private static TPanel AddChildren<TPanel>(TPanel panel, UIElement[] children, bool spaced = false) where TPanel : Panel
    {
        // Children are added in array order, which is also their visual order in both panel types.
        foreach (var child in children)
        {
            // A default Thickness means zero on all four sides. Elements already given a margin
            // keep it, and so do cards, whose 0,0,12,12 margin is set before they reach a panel.
            // An element deliberately set to Thickness(0) cannot be told apart from an unset one,
            // so it also gets the gap. A UIElement that is not a FrameworkElement gets no gap.
            if (spaced && child is FrameworkElement element && element.Margin == default)
            {
                // The gap goes only on the right and bottom, so the first child still lines up
                // with the panel's top-left edge.
                element.Margin = new Thickness(0, 0, 8, 8);
            }

            // A WPF element can have only one logical parent, so each element passed here must not
            // already sit in another panel.
            panel.Children.Add(child);
        }

        // Returning the typed panel lets the call be used directly as an argument to another
        // builder.
        return panel;
    }

    /// <summary>
    /// An explicit Width with the default Stretch alignment would centre the element in a vertical
    /// StackPanel. Left alignment keeps it flush with the other rows.
    /// </summary>
    private static TElement Sized<TElement>(TElement element, double width) where TElement : FrameworkElement
    {
        element.Width = width;
        element.HorizontalAlignment = HorizontalAlignment.Left;
        return element;
    }

    /// <summary>
    /// fontWeight is nullable because FontWeights.Normal is not a compile-time constant and so
    /// cannot be a default parameter value. No foreground is set, so the text inherits the window's
    /// TextPrimaryBrush reference.
    /// </summary>
    private static TextBlock Caption(string text, double fontSize = 13, FontWeight? fontWeight = null)
        => new() { Text = text, FontSize = fontSize, FontWeight = fontWeight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Gives an existing control its static (French) text; ApplyLanguageTo translates it later.
    /// </summary>
    private static TControl Labeled<TControl>(TControl control, object content, object? tag = null) where TControl : ContentControl
    {
        // Tag is always overwritten, so omitting tag clears any Tag the control already had.
        control.Content = content;
        control.Tag = tag;
        return control;
    }

    /// <summary>
    /// Unlike Caption, Styled configures an existing TextBlock (one of the fields) in place.
    /// Without foregroundKey the foreground is left inherited; with one, it follows that resource
    /// key.
    /// </summary>
    private static TextBlock Styled(TextBlock textBlock, double fontSize, FontWeight? fontWeight = null, string? foregroundKey = null)
    {
        textBlock.FontSize = fontSize;
        textBlock.FontWeight = fontWeight ?? FontWeights.Normal;
        textBlock.TextWrapping = TextWrapping.Wrap;
        if (foregroundKey is not null)
        {
            textBlock.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
        }

        return textBlock;
    }

    /// <summary>
    /// Creates a new Border and styles it as a card.
    /// </summary>
    private static Border Card(params UIElement[] children) => Card(new Border(), children);

    /// <summary>
    /// The card's nonzero margin means a spaced parent panel leaves it alone, so cards sit 12 apart
    /// instead of 8.
    /// </summary>
    private static Border Card(Border card, params UIElement[] children)
    {
        // Children go into a spaced Stack, so uncustomised children inside a card also get the
        // 8-pixel gap.
        card.Child = Stack(children);
        card.Padding = new Thickness(14);
        card.Margin = new Thickness(0, 0, 12, 12);
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(8);
        // These are references, not lookups: the key is resolved whenever it exists, and it is
        // re-resolved when the theme replaces it.
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrushSoft");
        return card;
    }

    /// <summary>
    /// A collapsed layer over the whole window (or view) that centres a card on a dimmed
    /// background; the window's code shows and hides it through Visibility.
    /// </summary>
    private static Border Overlay(Border overlay, params UIElement[] children)
    {
        // The inner card is a normal Card, capped at 480 wide and centred in the dimmed layer.
        var card = Card(children);
        card.Width = 480;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        overlay.Child = card;
        // Alpha 0x80 is 128 of 255, roughly half-opaque black. A non-null background also makes
        // the whole layer hit-testable, so clicks do not reach the controls beneath it.
        overlay.Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
        // Starts collapsed, so a freshly built overlay takes no space and receives no input until
        // the window's code shows it.
        overlay.Visibility = Visibility.Collapsed;
        // This only takes effect when the overlay is placed in a Grid. At column 0 it then covers
        // two columns.
        Grid.SetColumnSpan(overlay, 2);
        return overlay;
    }

    /// <summary>
    /// Wraps a page's sections in a spaced Stack with 24 pixels of padding. The vertical scroll bar
    /// appears only when the content is taller than the window. The horizontal bar keeps the
    /// ScrollViewer default (disabled), so content is measured to the available width and wraps.
    /// </summary>
    private static ScrollViewer View(ScrollViewer view, params UIElement[] children)
    {
        view.Content = Stack(children);
        view.Padding = new Thickness(24);
        view.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        return view;
    }

    /// <summary>
    /// itemTemplate and itemsPanel are inner markup only; ParseMarkup supplies the root element and
    /// namespaces. For example, "&lt;TextBlock Text='{Binding Name}'/&gt;" becomes a DataTemplate
    /// whose root element is that TextBlock. A markup error throws while the layout is being built.
    /// </summary>
    private static TItems Items<TItems>(TItems itemsControl, string itemTemplate, string? itemsPanel = null) where TItems : ItemsControl
    {
        itemsControl.ItemTemplate = (DataTemplate)ParseMarkup("DataTemplate", itemTemplate);
        // With no itemsPanel, the control keeps its default items panel.
        if (itemsPanel is not null)
        {
            itemsControl.ItemsPanel = (ItemsPanelTemplate)ParseMarkup("ItemsPanelTemplate", itemsPanel);
        }

        return itemsControl;
    }

    /// <summary>
    /// Declares the WPF default namespace, the x: prefix, and c: for TalneRo.App.Converters in the
    /// TalneRo assembly. Template strings can therefore use elements like c:SomeConverter, but any
    /// other prefix fails to parse. Loose markup cannot wire event handlers, which is why
    /// ActivityItemButton uses a factory instead.
    /// </summary>
    private static object ParseMarkup(string root, string content) => XamlReader.Parse(
        $"<{root} xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
        "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
        $"xmlns:c='clr-namespace:TalneRo.App.Converters;assembly=TalneRo'>{content}</{root}>");

    /// <summary>
    /// Builds a FrameworkElementFactory tree, with children appended in argument order. These
    /// factories describe template content that WPF instantiates once per item.
    /// </summary>
    private static FrameworkElementFactory Factory(Type type, params FrameworkElementFactory[] children)
    {
        var factory = new FrameworkElementFactory(type);
        foreach (var child in children)
        {
            factory.AppendChild(child);
        }

        return factory;
    }

    /// <summary>
    /// The binding path resolves against each item's DataContext. The 8,2 margin separates fields
    /// placed side by side or stacked.
    /// </summary>
    private static FrameworkElementFactory BoundText(string path, string? styleKey = null)
    {
        var factory = Factory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new Binding(path));
        factory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        factory.SetValue(MarginProperty, new Thickness(0, 0, 8, 2));
        if (styleKey is not null)
        {
            // A reference to a key such as "MutedText" gives the secondary text colour. If the key
            // is missing, the TextBlock keeps its default style.
            factory.SetResourceReference(StyleProperty, styleKey);
        }

        return factory;
    }

    /// <summary>
    /// The Sheet and Folder buttons of an activity item: label and tooltip follow the resource
    /// keys RefreshViewLabels writes, and they are enabled only for items with a case folder.
    /// </summary>
    private static FrameworkElementFactory ActivityItemButton(string resourceKey, RoutedEventHandler click)
    {
        // Each generated button is a separate instance per list item, configured by this factory.
        var button = Factory(typeof(Button));
        // For a key K, the label reads resource K + "Label" and the tooltip reads K + "ToolTip".
        // Rewriting those resources relabels every existing button at once.
        button.SetResourceReference(ContentProperty, resourceKey + "Label");
        button.SetResourceReference(ToolTipProperty, resourceKey + "ToolTip");
        button.SetBinding(IsEnabledProperty, new Binding(nameof(ActivityItem.HasCaseFolder)));
        button.SetValue(MarginProperty, new Thickness(0, 6, 8, 0));
        button.SetValue(PaddingProperty, new Thickness(10, 2, 10, 2));
        // The same delegate is attached to every generated button. The sender is the clicked
        // button, whose DataContext is its item, so one handler can serve the whole list.
        button.AddHandler(ButtonBase.ClickEvent, click);
        return button;
    }
}
