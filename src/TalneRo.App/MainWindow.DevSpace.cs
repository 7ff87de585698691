/*
 * Assembles Shining3D credentials from layered sources, copies missing values into the user's
 * secrets, and runs a hidden developer space reached by triple-clicking the logo. Lookups take the
 * first non-empty value in a fixed order: current secrets, then the workspace fallback settings,
 * then developer secret files under ".secrets" in the project root. The import methods only fill
 * fields that are empty locally, back off when the local AppId disagrees, and return whether
 * _secrets changed. The developer space keeps a session token and its expiry, stored encrypted in
 * the secrets store. That session gates fleet statistics, testing a pending update and promoting
 * it through the license server.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using TalneRo.Core.Cases;
using TalneRo.Infrastructure.Connectors.Shining3D;
using WinForms = System.Windows.Forms;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false with a null context when HasShining3DLocalAppIdConflict reports a conflict or
    /// when a required value is missing. Otherwise each value is the first non-empty one in its
    /// list, so a current setting always wins over fallback and developer sources. With
    /// requireAppKey false, a missing key becomes an empty string in the credentials.
    /// </summary>
    private bool TryBuildMergedShining3DAuthorizationContext(out Shining3DAuthorizationContext? context, bool requireAppKey)
    {
        // Both loaders' return values are ignored, and their outputs are read below regardless of
        // success, as the lowest-priority candidates.
        TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out var fallbackSettings);
        TryLoadShining3DDeveloperSecrets(out var developerAppId, out var developerProtectedAppKey);
        if (HasShining3DLocalAppIdConflict())
        {
            context = null;
            return false;
        }

        var shining3DKey = PlatformKey(LabPlatform.Shining3D);
        var appId = FirstNonEmpty(
            GetPlatformClientId(LabPlatform.Shining3D),
            _secrets.Shining3D.AppId,
            TryGetDictionaryValue(fallbackSettings.PlatformClientIds, shining3DKey),
            fallbackSecrets.Shining3D.AppId,
            developerAppId);
        var appKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(_secrets.PlatformClientSecretsProtected, shining3DKey)),
            GetPlatformClientSecret(LabPlatform.Shining3D),
            WindowsSecretProtector.Unprotect(fallbackSecrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(fallbackSecrets.PlatformClientSecretsProtected, shining3DKey)),
            WindowsSecretProtector.Unprotect(developerProtectedAppKey));
        var connectionToken = FirstNonEmpty(
            GetShining3DConnectionTokenFromSecrets(_secrets),
            GetShining3DConnectionTokenFromSecrets(fallbackSecrets),
            TryGetShining3DConnectionTokenFromDeveloperSecrets());
        var labOrgCode = FirstNonEmpty(
            _secrets.Shining3D.LabOrgCode,
            TryGetDictionaryValue(_secrets.PlatformGroupUuids, shining3DKey),
            fallbackSecrets.Shining3D.LabOrgCode,
            TryGetDictionaryValue(fallbackSecrets.PlatformGroupUuids, shining3DKey));
        // The Shining3D entry of PlatformGrantedScopes is read as a base URL source, and
        // Shining3DDefaultApiBaseUrl is the last resort when every stored value is blank.
        var apiBaseUrl = FirstNonEmpty(
            _secrets.Shining3D.ApiBaseUrl,
            TryGetDictionaryValue(_secrets.PlatformGrantedScopes, shining3DKey),
            fallbackSecrets.Shining3D.ApiBaseUrl,
            TryGetDictionaryValue(fallbackSecrets.PlatformGrantedScopes, shining3DKey),
            Shining3DDefaultApiBaseUrl);

        // App ID, connection token and lab org code are always required; the app key is required
        // only when the caller asks for it.
        if (string.IsNullOrWhiteSpace(appId) ||
            (requireAppKey && string.IsNullOrWhiteSpace(appKey)) ||
            string.IsNullOrWhiteSpace(connectionToken) ||
            string.IsNullOrWhiteSpace(labOrgCode))
        {
            context = null;
            return false;
        }

        // Username, password and agent are left empty and baseUrl is null. The API address travels
        // separately in ApiBaseUrl.
        context = new Shining3DAuthorizationContext(
            new Shining3DCredentials(
                appId: appId,
                appKey: appKey ?? string.Empty,
                username: string.Empty,
                password: string.Empty,
                agent: string.Empty,
                baseUrl: null),
            ConnectionToken: connectionToken,
            LabOrgCode: labOrgCode,
            ApiBaseUrl: apiBaseUrl);
        return true;
    }

    /// <summary>
    /// Builds a context from a single secrets object checked against an expected client ID map. It
    /// fails straight away when both the stored AppId and the map's AppId are set and differ,
    /// ignoring case. When both are present the map's value is used.
    /// </summary>
    private static bool TryBuildShining3DAuthorizationContextFrom(
        UserSecrets secrets,
        IReadOnlyDictionary<string, string> platformClientIds,
        out Shining3DAuthorizationContext? context,
        bool requireAppKey = true)
    {
        var shining3DKey = PlatformKey(LabPlatform.Shining3D);
        var shining = secrets.Shining3D;
        var expectedAppId = TryGetDictionaryValue(platformClientIds, shining3DKey);
        if (!string.IsNullOrWhiteSpace(shining?.AppId) &&
            !string.IsNullOrWhiteSpace(expectedAppId) &&
            !string.Equals(shining.AppId, expectedAppId, StringComparison.OrdinalIgnoreCase))
        {
            context = null;
            return false;
        }

        var appId = FirstNonEmpty(
            expectedAppId,
            shining?.AppId);
        var appKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(shining?.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(secrets.PlatformClientSecretsProtected, shining3DKey)));
        // Only the connection token from this secrets object is used here; there is no fallback
        // source, unlike the merged variant.
        var connectionToken = GetShining3DConnectionTokenFromSecrets(secrets);
        var labOrgCode = FirstNonEmpty(
            shining?.LabOrgCode,
            TryGetDictionaryValue(secrets.PlatformGroupUuids, shining3DKey));
        var apiBaseUrl = FirstNonEmpty(
            shining?.ApiBaseUrl,
            TryGetDictionaryValue(secrets.PlatformGrantedScopes, shining3DKey),
            Shining3DDefaultApiBaseUrl);

        if (string.IsNullOrWhiteSpace(appId) ||
            (requireAppKey && string.IsNullOrWhiteSpace(appKey)) ||
            string.IsNullOrWhiteSpace(connectionToken) ||
            string.IsNullOrWhiteSpace(labOrgCode))
        {
            context = null;
            return false;
        }

        context = new Shining3DAuthorizationContext(
            new Shining3DCredentials(
                appId: appId,
                appKey: appKey ?? string.Empty,
                username: string.Empty,
                password: string.Empty,
                agent: string.Empty,
                baseUrl: null),
            ConnectionToken: connectionToken,
            LabOrgCode: labOrgCode,
            ApiBaseUrl: apiBaseUrl);
        return true;
    }

    /// <summary>
    /// The non-short-circuiting |= means the developer key import always runs, even when the
    /// workspace import already changed something.
    /// </summary>
    private bool EnsureShining3DConnectionTokenImportedFromFallback()
    {
        var changed = false;
        if (TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out _))
        {
            changed |= EnsureShining3DSecretsImportedFromWorkspaceFallback(fallbackSecrets);
        }

        changed |= EnsureShining3DAppKeyImportedFromDeveloperSecrets();

        return changed;
    }

    /// <summary>
    /// Copies Shining3D values from the workspace fallback into _secrets. It returns false when the
    /// fallback is entirely empty or lacks any of the protected key, connection token or lab org
    /// code, since all three are needed. It also returns false on an AppId conflict. Otherwise each
    /// local field is filled only where it is blank, and an existing local value is never
    /// overwritten.
    /// </summary>
    private bool EnsureShining3DSecretsImportedFromWorkspaceFallback(UserSecrets fallbackSecrets)
    {
        var changed = false;
        var shining3DKey = PlatformKey(LabPlatform.Shining3D);
        var fallback = fallbackSecrets.Shining3D;
        var fallbackAppKeyProtected = FirstNonEmpty(
            fallback.AppKeyProtected,
            TryGetDictionaryValue(fallbackSecrets.PlatformClientSecretsProtected, shining3DKey));
        var fallbackAppKey = WindowsSecretProtector.Unprotect(fallbackAppKeyProtected);
        var fallbackConnectionPublicKey = WindowsSecretProtector.Unprotect(fallback.ConnectionPublicKeyProtected);
        var fallbackConnectionToken = TryGetReadableProtectedShining3DConnectionToken(fallbackSecrets);
        if (string.IsNullOrWhiteSpace(fallback.AppId) &&
            string.IsNullOrWhiteSpace(fallbackAppKey) &&
            string.IsNullOrWhiteSpace(fallbackConnectionPublicKey) &&
            string.IsNullOrWhiteSpace(fallbackConnectionToken) &&
            string.IsNullOrWhiteSpace(fallback.LabOrgCode))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(fallbackAppKeyProtected) ||
            string.IsNullOrWhiteSpace(fallbackConnectionToken) ||
            string.IsNullOrWhiteSpace(fallback.LabOrgCode))
        {
            return false;
        }
        // A conflict means both AppIds are set and differ, ignoring case, unless the local AppId
        // equals the fallback's unprotected app key by ordinal comparison.
        var localAppId = GetLocalShining3DAppId();
        if (!string.IsNullOrWhiteSpace(localAppId) &&
            !string.IsNullOrWhiteSpace(fallback.AppId) &&
            !string.Equals(localAppId, fallback.AppId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(localAppId, fallbackAppKey, StringComparison.Ordinal))
        {
            return false;
        }

        var currentAppKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(_secrets.PlatformClientSecretsProtected, shining3DKey)),
            GetPlatformClientSecret(LabPlatform.Shining3D));
        // Past the check above, a differing fallback AppId can only arrive here when the local
        // AppId is blank or equals the fallback key. In that case the fallback AppId replaces it
        // in both places where it is stored.
        if (!string.IsNullOrWhiteSpace(fallback.AppId) &&
            !string.Equals(localAppId, fallback.AppId, StringComparison.OrdinalIgnoreCase))
        {
            _secrets.Shining3D.AppId = fallback.AppId;
            SetPlatformClientId(LabPlatform.Shining3D, fallback.AppId);
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(currentAppKey) && !string.IsNullOrWhiteSpace(fallbackAppKeyProtected))
        {
            // The key is copied in its protected form without being re-encrypted, and written to
            // both locations that the readers check.
            _secrets.Shining3D.AppKeyProtected = fallbackAppKeyProtected;
            _secrets.PlatformClientSecretsProtected[shining3DKey] = fallbackAppKeyProtected;
            changed = true;
        }

        // Each remaining field is copied only when the local value is blank, as checked after
        // unprotecting where the field is stored protected.
        if (string.IsNullOrWhiteSpace(WindowsSecretProtector.Unprotect(_secrets.Shining3D.ConnectionPublicKeyProtected)) &&
            !string.IsNullOrWhiteSpace(fallback.ConnectionPublicKeyProtected))
        {
            _secrets.Shining3D.ConnectionPublicKeyProtected = fallback.ConnectionPublicKeyProtected;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(WindowsSecretProtector.Unprotect(_secrets.Shining3D.ConnectionTokenProtected)) &&
            !string.IsNullOrWhiteSpace(fallbackConnectionToken))
        {
            _secrets.Shining3D.ConnectionTokenProtected = fallbackConnectionToken;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(_secrets.Shining3D.LabOrgCode) &&
            !string.IsNullOrWhiteSpace(fallback.LabOrgCode))
        {
            _secrets.Shining3D.LabOrgCode = fallback.LabOrgCode;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(_secrets.Shining3D.ApiBaseUrl) &&
            !string.IsNullOrWhiteSpace(fallback.ApiBaseUrl))
        {
            _secrets.Shining3D.ApiBaseUrl = fallback.ApiBaseUrl;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Takes the connection token from the developer token file only when no token exists locally
    /// and the developer AppId does not conflict with the local one. The file's "domain" value
    /// fills the API base URL only if that is still blank.
    /// </summary>
    private bool EnsureShining3DConnectionTokenImportedFromDeveloperSecrets()
    {
        var current = WindowsSecretProtector.Unprotect(_secrets.Shining3D.ConnectionTokenProtected);
        if (!string.IsNullOrWhiteSpace(current))
        {
            return false;
        }

        var localAppId = GetLocalShining3DAppId();
        TryLoadShining3DDeveloperSecrets(out var developerAppId, out _);
        if (!string.IsNullOrWhiteSpace(localAppId) &&
            !string.IsNullOrWhiteSpace(developerAppId) &&
            !string.Equals(localAppId, developerAppId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TryLoadShining3DDeveloperConnectionToken(out var protectedConnectionToken, out var domain) ||
            string.IsNullOrWhiteSpace(WindowsSecretProtector.Unprotect(protectedConnectionToken)))
        {
            return false;
        }

        _secrets.Shining3D.ConnectionTokenProtected = protectedConnectionToken;
        if (string.IsNullOrWhiteSpace(_secrets.Shining3D.ApiBaseUrl) && !string.IsNullOrWhiteSpace(domain))
        {
            _secrets.Shining3D.ApiBaseUrl = domain;
        }

        return true;
    }

    /// <summary>
    /// Imports the app key from the developer secret files only when no key is stored locally, the
    /// developer key decrypts to a non-blank value, and the AppIds do not conflict.
    /// </summary>
    private bool EnsureShining3DAppKeyImportedFromDeveloperSecrets()
    {
        var shining3DKey = PlatformKey(LabPlatform.Shining3D);
        var currentAppKey = FirstNonEmpty(
            WindowsSecretProtector.Unprotect(_secrets.Shining3D.AppKeyProtected),
            WindowsSecretProtector.Unprotect(TryGetDictionaryValue(_secrets.PlatformClientSecretsProtected, shining3DKey)));
        if (!string.IsNullOrWhiteSpace(currentAppKey))
        {
            return false;
        }

        if (!TryLoadShining3DDeveloperSecrets(out var developerAppId, out var protectedAppKey))
        {
            return false;
        }

        var unprotectedDeveloperKey = WindowsSecretProtector.Unprotect(protectedAppKey);
        if (string.IsNullOrWhiteSpace(unprotectedDeveloperKey))
        {
            return false;
        }

        var localAppId = GetLocalShining3DAppId();
        if (!string.IsNullOrWhiteSpace(localAppId) &&
            !string.IsNullOrWhiteSpace(developerAppId) &&
            !string.Equals(localAppId, developerAppId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(localAppId, unprotectedDeveloperKey, StringComparison.Ordinal))
        {
            // This repo-local AppKey can pair with one registered AppId only. Keep it only
            // when the local machine is clearly missing its AppId or uses the known AppId.
            return false;
        }

        // The developer AppId replaces the local one when they differ. By the check above, that
        // can only happen when the local AppId is blank or equals the developer key.
        if (!string.IsNullOrWhiteSpace(developerAppId) &&
            !string.Equals(localAppId, developerAppId, StringComparison.OrdinalIgnoreCase))
        {
            _secrets.Shining3D.AppId = developerAppId;
            SetPlatformClientId(LabPlatform.Shining3D, developerAppId);
        }

        // Both storage locations receive the key in protected form, so every reader that checks
        // either one finds it.
        _secrets.Shining3D.AppKeyProtected = protectedAppKey;
        _secrets.PlatformClientSecretsProtected[shining3DKey] = protectedAppKey;
        return true;
    }

    /// <summary>
    /// Convenience overload that discards the connection public key.
    /// </summary>
    private static bool TryLoadShining3DDeveloperSecrets(out string? appId, out string? protectedAppKey)
        => TryLoadShining3DDeveloperSecrets(out appId, out protectedAppKey, out _);

    /// <summary>
    /// Both the config file and the secrets file must exist under ".secrets" in the project root.
    /// Success means a non-blank protected appKey was read; the appId may still come back null. Any
    /// read or parse error returns false.
    /// </summary>
    private static bool TryLoadShining3DDeveloperSecrets(
        out string? appId,
        out string? protectedAppKey,
        out string? protectedConnectionPublicKey)
    {
        appId = null;
        protectedAppKey = null;
        protectedConnectionPublicKey = null;

        var projectRoot = GetCodexWorkspaceProjectRoot();
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            return false;
        }

        var configPath = System.IO.Path.Combine(projectRoot, ".secrets", "shining3d.config.json");
        var secretsPath = System.IO.Path.Combine(projectRoot, ".secrets", "shining3d.secrets.dpapi.json");
        if (!File.Exists(configPath) || !File.Exists(secretsPath))
        {
            return false;
        }

        try
        {
            using var configDocument = JsonDocument.Parse(File.ReadAllText(configPath));
            using var secretsDocument = JsonDocument.Parse(File.ReadAllText(secretsPath));
            appId = ReadJsonString(configDocument.RootElement, "appId");
            protectedAppKey = ReadJsonString(secretsDocument.RootElement, "appKey");
            protectedConnectionPublicKey = ReadJsonString(secretsDocument.RootElement, "connectionPublicKey");
            return !string.IsNullOrWhiteSpace(protectedAppKey);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the protected connection token and its "domain" from a separate developer file, and
    /// succeeds only when the token is non-blank. A missing file or a parse error returns false.
    /// </summary>
    private static bool TryLoadShining3DDeveloperConnectionToken(out string? protectedConnectionToken, out string? apiBaseUrl)
    {
        protectedConnectionToken = null;
        apiBaseUrl = null;

        var projectRoot = GetCodexWorkspaceProjectRoot();
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            return false;
        }

        var connectionTokenPath = System.IO.Path.Combine(projectRoot, ".secrets", "shining3d.connection-token.dpapi.json");
        if (!File.Exists(connectionTokenPath))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(connectionTokenPath));
            protectedConnectionToken = ReadJsonString(document.RootElement, "connectionToken");
            apiBaseUrl = ReadJsonString(document.RootElement, "domain");
            return !string.IsNullOrWhiteSpace(protectedConnectionToken);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The property is evaluated on every read, so a session lapses on its own once the expiry
    /// passes, with no timer or event involved.
    /// </summary>
    private bool HasValidDevSpaceSession => !string.IsNullOrWhiteSpace(_devSpaceSessionToken) && _devSpaceSessionExpiresAtUtc is { } exp && exp > DateTimeOffset.UtcNow;

    /// <summary>
    /// Restores the session only when the stored token decrypts to a non-blank value and its expiry
    /// is still in the future. Expired stored values are left in _secrets as they are.
    /// </summary>
    private void LoadPersistedDevSpaceSession()
    {
        var token = WindowsSecretProtector.Unprotect(_secrets.DevSpaceSessionTokenProtected);
        if (string.IsNullOrWhiteSpace(token) || _secrets.DevSpaceSessionExpiresAtUtc is not { } exp || exp <= DateTimeOffset.UtcNow)
        {
            return;
        }

        _devSpaceSessionToken = token;
        _devSpaceSessionExpiresAtUtc = exp;
    }

    private void SavePersistedDevSpaceSession()
    {
        // A blank token is stored as null rather than encrypted. The whole secrets object is
        // saved, including any other pending changes.
        _secrets.DevSpaceSessionTokenProtected = string.IsNullOrWhiteSpace(_devSpaceSessionToken) ? null : WindowsSecretProtector.Protect(_devSpaceSessionToken);
        _secrets.DevSpaceSessionExpiresAtUtc = _devSpaceSessionExpiresAtUtc;
        _secretsStore.Save(_secrets);
    }

    /// <summary>
    /// Clears the session both in memory and on disk, so a restart cannot restore it.
    /// </summary>
    private void ClearPersistedDevSpaceSession()
    {
        _devSpaceSessionToken = null;
        _devSpaceSessionExpiresAtUtc = null;
        _secrets.DevSpaceSessionTokenProtected = null;
        _secrets.DevSpaceSessionExpiresAtUtc = null;
        _secretsStore.Save(_secrets);
    }

    private async void LogoImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a triple click opens the developer space; single and double clicks are ignored.
        if (e.ClickCount != 3)
        {
            return;
        }

        // A still-valid session skips the password prompt entirely.
        if (HasValidDevSpaceSession)
        {
            SetActiveView(AppView.DevSpace);
            await RefreshDevSpaceDataAsync();
            return;
        }

        // The overlay always opens with the password and error text cleared.
        DevSpaceLoginErrorTextBlock.Text = string.Empty;
        DevSpacePasswordBox.Password = string.Empty;
        DevSpaceLoginOverlay.Visibility = Visibility.Visible;
        DevSpacePasswordBox.Focus();
    }

    private void DevSpaceLoginCloseButton_Click(object sender, RoutedEventArgs e)
    {
        DevSpaceLoginOverlay.Visibility = Visibility.Collapsed;
        DevSpacePasswordBox.Password = string.Empty;
        DevSpaceLoginErrorTextBlock.Text = string.Empty;
    }

    private async void DevSpacePasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await TryDevSpaceLoginAsync();
        }
    }

    private async void DevSpaceLoginButton_Click(object sender, RoutedEventArgs e)
    {
        await TryDevSpaceLoginAsync();
    }

    /// <summary>
    /// Requires a configured license server, and a blank password is ignored without any message.
    /// The button is disabled for the duration and re-enabled in finally. On success the session is
    /// persisted before the view switches and the data is refreshed.
    /// </summary>
    private async Task TryDevSpaceLoginAsync()
    {
        var licenseServerBaseUri = GetLicenseServerBaseUri();
        if (licenseServerBaseUri is null)
        {
            DevSpaceLoginErrorTextBlock.Text = T("Serveur de licence non configuré.", "License server not configured.");
            return;
        }

        var password = DevSpacePasswordBox.Password;
        if (string.IsNullOrWhiteSpace(password))
        {
            return;
        }

        DevSpaceLoginButton.IsEnabled = false;
        DevSpaceLoginErrorTextBlock.Text = string.Empty;
        try
        {
            var loginUri = new Uri(licenseServerBaseUri, "/api/admin/auth/login");
            var result = await _devSpaceClient.LoginAsync(loginUri, password);
            if (!result.Succeeded)
            {
                // A failed login shows the server's message when it provides one, otherwise a
                // generic text, and keeps the overlay open.
                DevSpaceLoginErrorTextBlock.Text = result.ErrorMessage ?? T("Connexion impossible.", "Could not connect.");
                return;
            }

            _devSpaceSessionToken = result.SessionToken;
            _devSpaceSessionExpiresAtUtc = result.ExpiresAtUtc;
            SavePersistedDevSpaceSession();
            DevSpacePasswordBox.Password = string.Empty;
            DevSpaceLoginOverlay.Visibility = Visibility.Collapsed;
            SetActiveView(AppView.DevSpace);
            await RefreshDevSpaceDataAsync();
        }
        finally
        {
            DevSpaceLoginButton.IsEnabled = true;
        }
    }

    private void ExitDevSpaceButton_Click(object sender, RoutedEventArgs e)
    {
        SetActiveView(AppView.Dashboard);
    }

    private async void RefreshDevSpaceButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDevSpaceDataAsync();
    }

    /// <summary>
    /// The preview folder hint is always updated first. Without a server or a valid session the
    /// login overlay reopens and nothing is fetched.
    /// </summary>
    private async Task RefreshDevSpaceDataAsync()
    {
        DevSpacePreviewFolderTextBlock.Text = T("Prêt à l'emploi avec des fichiers d'exemple intégrés. Pour tester tes propres fichiers .stl/.ply, dépose-les dans : " + GetStlPlyPreviewSamplesPath(), "Ready to use with built-in sample files. To test your own .stl/.ply files, drop them into: " + GetStlPlyPreviewSamplesPath());

        var licenseServerBaseUri = GetLicenseServerBaseUri();
        if (licenseServerBaseUri is null || !HasValidDevSpaceSession)
        {
            DevSpaceStatusTextBlock.Text = T("Session expirée, reconnecte-toi.", "Session expired, log back in.");
            DevSpaceLoginOverlay.Visibility = Visibility.Visible;
            return;
        }

        RefreshDevSpaceButton.IsEnabled = false;
        try
        {
            var fleetStatsUri = new Uri(licenseServerBaseUri, "/api/admin/dev/fleet-stats");
            var pendingUpdateUri = new Uri(licenseServerBaseUri, "/api/admin/dev/pending-update");
            // Both requests start before either is awaited, so they run concurrently.
            var fleetStatsTask = _devSpaceClient.GetFleetStatsAsync(fleetStatsUri, _devSpaceSessionToken);
            var pendingUpdateTask = _devSpaceClient.GetPendingUpdateAsync(pendingUpdateUri, _devSpaceSessionToken);
            await Task.WhenAll(fleetStatsTask, pendingUpdateTask);

            // Both tasks have already completed through WhenAll, so reading Result does not block.
            var stats = fleetStatsTask.Result;
            // Both results being null is treated as a rejected session: it is cleared from disk
            // and the user must log in again. When only one is null, the statistics keep their
            // previous values and the pending update is set to null.
            if (stats is null && pendingUpdateTask.Result is null)
            {
                ClearPersistedDevSpaceSession();
                DevSpaceStatusTextBlock.Text = T("Session expirée, reconnecte-toi.", "Session expired, log back in.");
                DevSpaceLoginOverlay.Visibility = Visibility.Visible;
                return;
            }

            if (stats is not null)
            {
                DevSpaceActiveLicensesTextBlock.Text = stats.ActiveLicenses.ToString();
                DevSpaceTotalLicensesTextBlock.Text = stats.TotalLicenses.ToString();
                DevSpaceConnectedDevicesTextBlock.Text = stats.ConnectedDevices.ToString();
                DevSpaceTotalCasesTextBlock.Text = stats.TotalCasesProcessedAllTime.ToString();
            }

            _devSpacePendingUpdate = pendingUpdateTask.Result;

            RefreshDevSpacePendingUpdateUi();
        }
        finally
        {
            RefreshDevSpaceButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows one of three states: no pending version, staged but not promoted, or promoted. A
    /// promoted version is also labelled already installed when it matches AppVersion, ignoring
    /// case.
    /// </summary>
    private void RefreshDevSpacePendingUpdateUi()
    {
        if (_devSpacePendingUpdate is null)
        {
            DevSpacePendingUpdateTextBlock.Text = T("Aucune version en attente.", "No pending version.");
            DevSpacePendingUpdateNotesTextBlock.Text = string.Empty;
            DevSpaceDownloadTestButton.IsEnabled = false;
            DevSpacePromoteButton.IsEnabled = false;
            return;
        }

        var pending = _devSpacePendingUpdate;
        var stagedAt = pending.StagedAtUtc.ToLocalTime();
        var isInstalled = string.Equals(pending.Version, AppVersion, StringComparison.OrdinalIgnoreCase);

        DevSpacePendingUpdateTextBlock.Text = pending.PromotedAtUtc.HasValue
            ? (isInstalled
                ? T(
                    "Version " + pending.Version + " - deployee le " + pending.PromotedAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " (deja installee sur ce poste).",
                    "Version " + pending.Version + " - deployed on " + pending.PromotedAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " (already installed on this machine).")
                : T(
                    "Version " + pending.Version + " - deployee le " + pending.PromotedAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + ".",
                    "Version " + pending.Version + " - deployed on " + pending.PromotedAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + "."))
            : T(
                "Version " + pending.Version + " - stagee le " + stagedAt.ToString("dd/MM/yyyy HH:mm") + ", pas encore visible des clients.",
                "Version " + pending.Version + " - staged on " + stagedAt.ToString("dd/MM/yyyy HH:mm") + ", not yet visible to clients.");
        DevSpacePendingUpdateNotesTextBlock.Text = pending.Notes ?? string.Empty;

        // Test download is offered unless this machine already runs that version, and promotion
        // only while the version is not yet promoted.
        DevSpaceDownloadTestButton.IsEnabled = !isInstalled;
        DevSpacePromoteButton.IsEnabled = !pending.PromotedAtUtc.HasValue;
    }

    /// <summary>
    /// Shares the _isDevSpaceBusy guard with promotion so the two actions cannot overlap. The
    /// installer comes from the release URL plus the pending file name and passes the same
    /// signature check as a normal update. It is started without the "/S" argument, and the app
    /// keeps running.
    /// </summary>
    private async void DevSpaceDownloadTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isDevSpaceBusy || _devSpacePendingUpdate is null)
        {
            return;
        }

        _isDevSpaceBusy = true;
        DevSpaceDownloadTestButton.IsEnabled = false;
        DevSpaceStatusTextBlock.Text = T("Téléchargement en cours...", "Downloading...");
        try
        {
            var url = "https://update.talnero.example/releases/" + _devSpacePendingUpdate.InstallerFileName;
            var tempPath = await DownloadUpdateInstallerAsync(url);
            // Pas de SHA256 publié pour la version en attente : le téléchargement vérifie la signature de l'installateur.
            Process.Start(new ProcessStartInfo { FileName = tempPath, UseShellExecute = true, Verb = "runas" });
            DevSpaceStatusTextBlock.Text = T("Installateur lancé pour test.", "Installer launched for testing.");
        }
        catch (Exception ex)
        {
            DevSpaceStatusTextBlock.Text = T("Échec du téléchargement : ", "Download failed: ") + ex.Message;
        }
        finally
        {
            _isDevSpaceBusy = false;
            DevSpaceDownloadTestButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks for confirmation before checking the server configuration. On success the data is
    /// refreshed, which updates _devSpacePendingUpdate before the finally block reads it.
    /// </summary>
    private async void DevSpacePromoteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isDevSpaceBusy || _devSpacePendingUpdate is null || !HasValidDevSpaceSession)
        {
            return;
        }

        var confirm = MessageBox.Show(this, T("Rendre la version " + _devSpacePendingUpdate.Version + " visible pour tous les clients maintenant ?", "Make version " + _devSpacePendingUpdate.Version + " visible to all customers now?"), T("Confirmer le déploiement", "Confirm deployment"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var licenseServerBaseUri = GetLicenseServerBaseUri();
        if (licenseServerBaseUri is null)
        {
            return;
        }

        _isDevSpaceBusy = true;
        DevSpacePromoteButton.IsEnabled = false;
        DevSpaceStatusTextBlock.Text = T("Déploiement en cours...", "Deploying...");
        try
        {
            var promoteUri = new Uri(licenseServerBaseUri, "/api/admin/dev/pending-update/promote");
            var (success, message) = await _devSpaceClient.PromoteUpdateAsync(promoteUri, _devSpaceSessionToken);
            DevSpaceStatusTextBlock.Text = message;
            if (success)
            {
                await RefreshDevSpaceDataAsync();
            }
        }
        finally
        {
            _isDevSpaceBusy = false;
            // The promote button's state follows the refreshed promotion status. After a failure
            // it stays as before, so another attempt remains possible when the version is still
            // unpromoted.
            DevSpacePromoteButton.IsEnabled = _devSpacePendingUpdate?.PromotedAtUtc is null;
        }
    }

    /// <summary>
    /// Reports the active case count for the current license to the license server, at most once
    /// per UTC day per process lifetime (no local persistence — a restart simply reports again on
    /// the next qualifying refresh, which is intentional and lightweight for the server).
    /// Silent on failure: a network hiccup must never surface as an error to the operator.
    /// </summary>
    private async Task ReportCaseCountTelemetryIfDueAsync(string? licenseId)
    {
        // The guard compares UTC calendar dates. For example, a report at 23:50 UTC followed by a
        // refresh at 00:10 UTC sends a new report because the date has changed.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (_lastTelemetryReportDate == today)
        {
            return;
        }

        var licenseServerBaseUri = GetLicenseServerBaseUri();
        if (licenseServerBaseUri is null || string.IsNullOrWhiteSpace(_licenseServerApiToken))
        {
            return;
        }

        try
        {
            var telemetryUri = new Uri(licenseServerBaseUri, "/api/telemetry/case-count");
            var success = await _devSpaceClient.ReportCaseCountAsync(
                telemetryUri,
                _licenseServerApiToken,
                licenseId,
                _lifetimeStats.TotalCasesProcessed);
            // The date is recorded only after a successful report, so a failed attempt is retried
            // on the next refresh the same day.
            if (success)
            {
                _lastTelemetryReportDate = today;
            }
        }
        catch
        {
            // Best effort; retried on the next qualifying refresh if the flag wasn't set.
        }
    }

    private void DevSpaceLoadPreviewFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var builtInFolder = GetBuiltInStlPlyPreviewSamplesPath();
        // The built-in samples are used when that folder exists and contains files. Otherwise the
        // user's samples folder is used, and it is created if missing so the loader is never given
        // an absent path.
        var folder = Directory.Exists(builtInFolder) && Directory.GetFiles(builtInFolder).Length > 0
            ? builtInFolder
            : GetStlPlyPreviewSamplesPath();
        Directory.CreateDirectory(folder);
        LoadStlPlyPreviewFromFolder(folder);
    }

    private void DevSpaceBrowsePreviewFolderButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = T("Choisis un dossier contenant des fichiers .stl/.ply", "Choose a folder containing .stl/.ply files"),
            SelectedPath = Directory.Exists(GetStlPlyPreviewSamplesPath()) ? GetStlPlyPreviewSamplesPath() : string.Empty
        };
        if (dialog.ShowDialog() != WinForms.DialogResult.OK)
        {
            return;
        }

        LoadStlPlyPreviewFromFolder(dialog.SelectedPath);
    }

    private void DevSpaceOpenPreviewFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var folder = GetStlPlyPreviewSamplesPath();
        // The folder is created first so the shell always has an existing folder to open. Any
        // launch error is shown as a toast instead of being thrown.
        Directory.CreateDirectory(folder);
        try
        {
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch
        {
            ShowToast(T("Impossible d'ouvrir le dossier.", "Could not open the folder."));
        }
    }
}
