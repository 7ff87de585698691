using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using TalneRo.App.ViewModels;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created on first use, so the subscription view binds to one instance for the window's life.
    /// </summary>
    public SubscriptionViewModel SubscriptionViewModel => _subscriptionViewModel ??= new SubscriptionViewModel(
        _billingClient,
        T,
        ShowToast,
        AddErrorMessage,
        GetLicenseServerBaseUri,
        () => _licenseServerApiToken,
        GetMachineFingerprint,
        LicenseApplicationCode,
        StartBillingReturnPolling);

    private static SolidColorBrush BrushFrom(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// The nearest element of type T at or above the start, through the visual tree and, for text
    /// elements, the logical tree. Null when there is none.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null and not T)
        {
            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return current as T;
    }

    /// <summary>
    /// Once a payment page was opened, the licence is checked every 15 seconds until the server
    /// allows use or the attempts run out.
    /// </summary>
    private void StartBillingReturnPolling()
    {
        StopBillingReturnPolling();
        _isAwaitingBillingReturn = true;
        _billingReturnPollAttempts = 0;
        _billingReturnPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _billingReturnPollTimer.Tick += BillingReturnPollTimer_Tick;
        _billingReturnPollTimer.Start();
    }

    /// <summary>
    /// Coming back to the window after a payment page checks the licence at once instead of
    /// waiting for the next poll.
    /// </summary>
    private async void MainWindow_Activated(object? sender, EventArgs e)
    {
        if (_isAwaitingBillingReturn)
        {
            await RefreshLicenseStateAsync(false, true);
        }
    }

    /// <summary>
    /// Opening an activity's 3D view closes the one already open. The view shows the .stl/.ply
    /// files of the case folder, subfolders included.
    /// </summary>
    private void ActivityPreviewExpander_Expanded(object sender, RoutedEventArgs e)
    {
        if (sender is not Expander { Content: ContentControl host, DataContext: ActivityItem item } expander
            || ReferenceEquals(expander, _activeCasePreviewExpander))
        {
            return;
        }

        CloseActiveCase3DPreview();
        var meshFilePaths = item.HasCaseFolder && Directory.Exists(item.CaseFolderPath)
            ? Directory.GetFiles(item.CaseFolderPath!, "*", SearchOption.AllDirectories)
                .Where(MeshFileLoader.IsSupported)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : [];
        if (meshFilePaths.Length == 0)
        {
            expander.IsExpanded = false;
            ShowToast(T("Aucun fichier .stl/.ply dans le dossier du cas.", "No .stl/.ply file in the case folder."));
            return;
        }

        host.Content = new Stl3DPreviewControl(meshFilePaths, _isDarkTheme);
        _activeCasePreviewHost = host;
        _activeCasePreviewExpander = expander;
    }

    private void ActivityPreviewExpander_Collapsed(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, _activeCasePreviewExpander))
        {
            CloseActiveCase3DPreview();
        }
    }

    /// <summary>
    /// Removing the preview control unloads it, which stops a load still running.
    /// </summary>
    private void CloseActiveCase3DPreview()
    {
        var host = _activeCasePreviewHost;
        var expander = _activeCasePreviewExpander;
        // Cleared first, so the Collapsed event raised below finds nothing left to close.
        _activeCasePreviewHost = null;
        _activeCasePreviewExpander = null;
        if (host is not null)
        {
            host.Content = null;
        }

        if (expander is not null)
        {
            expander.IsExpanded = false;
        }
    }

    /// <summary>
    /// Opens the first PDF of the case folder, in name order, with the default viewer.
    /// </summary>
    private void ActivitySheetButton_Click(object sender, RoutedEventArgs e)
    {
        var item = (sender as FrameworkElement)?.DataContext as ActivityItem;
        var pdfPath = item is { HasCaseFolder: true } && Directory.Exists(item.CaseFolderPath)
            ? Directory.GetFiles(item.CaseFolderPath!, "*.pdf", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault()
            : null;
        if (pdfPath is null)
        {
            ShowToast(T("Fiche PDF introuvable.", "PDF sheet not found."));
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = pdfPath, UseShellExecute = true });
        }
        catch
        {
            ShowToast(T("Impossible d'ouvrir la fiche PDF.", "Could not open the PDF sheet."));
        }
    }

    private void ActivityFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryOpenCaseFolder(((sender as FrameworkElement)?.DataContext as ActivityItem)?.CaseFolderPath))
        {
            ShowToast(T("Dossier du cas introuvable.", "Case folder not found."));
        }
    }
}
