/*
 * Fills blank stored credentials from a fallback set, handles window minimize and close so the app
 * can stay in the tray, and applies the light or dark theme to both the WPF resources and the
 * native title bar. Merging only fills gaps: a value already present in current is never replaced.
 * Closing either hides to the tray or tears down the notification window, the bridge and the tray
 * icon before the base close runs.
 */
using System.Windows;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    private static bool MergeInstalledSecrets(UserSecrets current, UserSecrets fallback)
    {
        // The non-short-circuiting |= makes every merge below run even after one has reported a
        // change. The result is true if any field or dictionary in current was filled.
        var changed = false;
        changed |= CopyIfMissingProperty(current.DsCoreClientSecretProtected, fallback.DsCoreClientSecretProtected, value => current.DsCoreClientSecretProtected = value);
        changed |= CopyIfMissingProperty(current.DsCoreRefreshTokenProtected, fallback.DsCoreRefreshTokenProtected, value => current.DsCoreRefreshTokenProtected = value);
        changed |= MergeDictionary(current.PlatformClientSecretsProtected, fallback.PlatformClientSecretsProtected);
        changed |= MergeDictionary(current.PlatformApiKeysProtected, fallback.PlatformApiKeysProtected);
        changed |= MergeDictionary(current.PlatformAccessTokensProtected, fallback.PlatformAccessTokensProtected);
        changed |= MergeDictionary(current.PlatformAccessTokenExpiresAtUtc, fallback.PlatformAccessTokenExpiresAtUtc);
        changed |= MergeDictionary(current.PlatformRefreshTokensProtected, fallback.PlatformRefreshTokensProtected);
        changed |= MergeDictionary(current.PlatformGroupUuids, fallback.PlatformGroupUuids);
        changed |= MergeDictionary(current.PlatformGrantedScopes, fallback.PlatformGrantedScopes);
        changed |= CopyIfMissingProperty(current.Shining3D.AppId, fallback.Shining3D.AppId, value => current.Shining3D.AppId = value);
        changed |= CopyIfMissingProperty(current.Shining3D.AppKeyProtected, fallback.Shining3D.AppKeyProtected, value => current.Shining3D.AppKeyProtected = value);
        changed |= CopyIfMissingProperty(current.Shining3D.ConnectionPublicKeyProtected, fallback.Shining3D.ConnectionPublicKeyProtected, value => current.Shining3D.ConnectionPublicKeyProtected = value);
        changed |= CopyIfMissingProperty(current.Shining3D.ConnectionTokenProtected, fallback.Shining3D.ConnectionTokenProtected, value => current.Shining3D.ConnectionTokenProtected = value);
        changed |= CopyIfMissingProperty(current.Shining3D.LabOrgCode, fallback.Shining3D.LabOrgCode, value => current.Shining3D.LabOrgCode = value);
        changed |= CopyIfMissingProperty(current.Shining3D.ApiBaseUrl, fallback.Shining3D.ApiBaseUrl, value => current.Shining3D.ApiBaseUrl = value);
        return changed;
    }

    /// <summary>
    /// A key already in current is kept even if its value is blank, and fallback entries with blank
    /// values are skipped. Key matching uses current's own comparer.
    /// </summary>
    private static bool MergeDictionary(IDictionary<string, string> current, IReadOnlyDictionary<string, string> fallback)
    {
        var changed = false;
        foreach (var entry in fallback)
        {
            if (!current.ContainsKey(entry.Key) && !string.IsNullOrWhiteSpace(entry.Value))
            {
                current[entry.Key] = entry.Value;
                changed = true;
            }
        }

        return changed;
    }

    private static bool CopyIfMissing(ref string current, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(fallback))
        {
            return false;
        }

        current = fallback;
        return true;
    }

    /// <summary>
    /// Properties cannot be passed by ref, so this version takes a setter instead. It only calls
    /// the setter when current is blank and fallback is not.
    /// </summary>
    private static bool CopyIfMissingProperty(string current, string fallback, Action<string> assign)
    {
        if (!string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(fallback))
        {
            return false;
        }

        assign(fallback);
        return true;
    }

    /// <summary>
    /// Returns the first value that isn't blank, trimmed. For example ("  ", " a ", "b") gives "a",
    /// and all-blank input gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && RunInBackgroundCheckBox?.IsChecked == true)
        {
            HideToTray();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing only hides to the tray when no exit was requested, the license is valid and run
        // in background is ticked. With an invalid license the window always closes for good.
        if (!_isExitRequested && _licenseStatus.IsValid && RunInBackgroundCheckBox?.IsChecked == true)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        CloseActiveCaseNotificationWindow();
        _shining3DMqttBridge.Stop();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        base.OnClosing(e);
    }

    private void ApplyTheme(bool isDark)
    {
        // The flag is set first so that later reads such as the support info see the new theme.
        // Each brush is swapped under its key in the window's resources.
        _isDarkTheme = isDark;
        Resources["WindowBackgroundBrush"] = BrushFrom(isDark ? "#202020" : "#F6F8FB");
        Resources["SidebarBrush"] = BrushFrom(isDark ? "#2B2B2B" : "#FFFFFF");
        Resources["CardBrush"] = BrushFrom(isDark ? "#2B2B2B" : "#FFFFFF");
        Resources["InputBrush"] = BrushFrom(isDark ? "#3A3A3A" : "#FFFFFF");
        Resources["BorderBrushSoft"] = BrushFrom(isDark ? "#3F3F3F" : "#DCE3EC");
        Resources["TextPrimaryBrush"] = BrushFrom(isDark ? "#F2F2F2" : "#142033");
        Resources["TextSecondaryBrush"] = BrushFrom(isDark ? "#B0B0B0" : "#627086");
        Resources["NavSelectedBrush"] = BrushFrom(isDark ? "#0F3550" : "#EAF2FF");
        UpdateNavigationState();
        ApplyNativeTitleBarTheme(isDark);
    }

    private void ApplyNativeTitleBarTheme(bool isDark)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The handle stays zero until the native window has been created. A call before that skips
        // the title bar and changes only the WPF brushes.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        NativeMethods.SetWindowDarkMode(handle, isDark);
        NativeMethods.SetWindowCaptionColor(handle, isDark ? "#202020" : "#FFFFFF");
        NativeMethods.SetWindowTextColor(handle, isDark ? "#F2F2F2" : "#142033");
    }

}
