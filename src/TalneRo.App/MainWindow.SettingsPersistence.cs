/*
 * Moves user settings between the window's controls and fields and a stored UserSettings object,
 * and keeps the license-server verdict and connector credentials that travel with those settings.
 * The Apply methods push saved values into controls and collections; change handlers call
 * SaveCurrentSettings, which rebuilds and saves a complete snapshot each time.
 * ValidateLicenseAgainstServerAsync caches the server verdict in fields that SaveCurrentSettings
 * writes, and takes a device token from each result that GetConnectorServerAccessTokenAsync
 * prefers over the API token. The connector bootstrap is held as an object, stored as a JSON
 * string, and counted as stale after 24 hours.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Folders;
using TalneRo.Core.Licensing;
using TalneRo.Core.Connectors.OAuth;
using TalneRo.Core.Connectors.Provisioning;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TalneRo.App;

public partial class MainWindow : Window
{

    /// <summary>
    /// Date and count come from the same source: a nonblank CounterDate makes both come from the
    /// state, otherwise both come from the fallback settings, so a date from one is never paired
    /// with a count from the other. A blank or unparseable date becomes the current counter date,
    /// and a negative count is clamped, e.g. a stored -3 becomes 0.
    /// </summary>
    private void ApplyStoredDailyCounterState(DailyCounterState state, UserSettings fallbackSettings)
    {
        var storedDate = !string.IsNullOrWhiteSpace(state.CounterDate)
            ? state.CounterDate
            : fallbackSettings.CasesTodayDate;
        var storedValue = !string.IsNullOrWhiteSpace(state.CounterDate)
            ? state.CasesToday
            : fallbackSettings.CasesToday;

        _casesTodayDate = DateOnly.TryParseExact(
            storedDate,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsedCounterDate)
                ? parsedCounterDate
                : GetCurrentCounterDate(DateTime.Now);
        _casesToday = Math.Max(0, storedValue);
        // The staleness check is called with persist set to false, so loading the counter does not
        // ask for a save; the display is refreshed afterwards with the final values.
        EnsureCasesTodayCounterIsCurrent(persist: false);
        RefreshCasesTodayCounter();
    }

    /// <summary>
    /// Each call reads one platform key; these keys mirror the AutoAcceptPlatforms dictionary built
    /// in SaveCurrentSettings.
    /// </summary>
    private void ApplyAutoAcceptSettings(UserSettings settings)
    {
        ApplyAutoAcceptSetting(settings, "Medit", MeditAutoAcceptCheckBox);
        ApplyAutoAcceptSetting(settings, "DsCore", DsCoreAutoAcceptCheckBox);
        ApplyAutoAcceptSetting(settings, "Dexis", DexisAutoAcceptCheckBox);
        ApplyAutoAcceptSetting(settings, "Shining3D", ShiningAutoAcceptCheckBox);
        ApplyAutoAcceptSetting(settings, "Alliedstar", AlliedstarAutoAcceptCheckBox);
    }

    /// <summary>
    /// A platform that is missing from the saved dictionary leaves the checkbox as it is. The keys
    /// here, "Alliedstar" among them, must match the keys written in
    /// SaveCurrentSettings.
    /// </summary>
    private static void ApplyAutoAcceptSetting(UserSettings settings, string platform, CheckBox checkBox)
    {
        if (settings.AutoAcceptPlatforms.TryGetValue(platform, out var isEnabled))
        {
            checkBox.IsChecked = isEnabled;
        }
    }

    private void ApplyPlatformServiceStartSettings(UserSettings settings)
    {
        // Setting IsChecked from code does not raise the checkbox's Click event, so loading the
        // setting never shows the confirmation prompt.
        SilentHistoricalCaseAcceptanceCheckBox.IsChecked = settings.AcceptCasesBeforeServiceStartSilently;
        RefreshPlatformServiceStartControls();
    }

    /// <summary>
    /// The flag tells PlatformServiceStartDatePicker_SelectedDateChanged to ignore the
    /// SelectedDateChanged events these assignments raise, which would otherwise write each date
    /// back and save settings. The finally block clears it even if a lookup throws.
    /// </summary>
    private void RefreshPlatformServiceStartControls()
    {
        _isRefreshingPlatformServiceStartControls = true;
        try
        {
            SetPlatformServiceStartDatePicker(MeditServiceStartDatePicker, LabPlatform.Medit);
            SetPlatformServiceStartDatePicker(DsCoreServiceStartDatePicker, LabPlatform.DsCore);
            SetPlatformServiceStartDatePicker(ShiningServiceStartDatePicker, LabPlatform.Shining3D);
            SetPlatformServiceStartDatePicker(DexisServiceStartDatePicker, LabPlatform.Dexis);
            SetPlatformServiceStartDatePicker(AlliedstarServiceStartDatePicker, LabPlatform.Alliedstar);
        }
        finally
        {
            _isRefreshingPlatformServiceStartControls = false;
        }
    }

    private void SetPlatformServiceStartDatePicker(DatePicker datePicker, LabPlatform platform)
    {
        // The stored UTC instant is shown as a local calendar date, so an instant late in the UTC
        // day can appear as the next day east of UTC; no stored value clears the picker.
        datePicker.SelectedDate = GetPlatformServiceStartedAtUtc(platform)?.LocalDateTime.Date;
    }

    private void PlatformServiceStartDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Events before the window is ready, during a programmatic refresh, or with no selected
        // date are ignored, so clearing a picker leaves the stored start date unchanged.
        if (!_isWindowReady || _isRefreshingPlatformServiceStartControls || sender is not DatePicker { SelectedDate: { } selectedDate })
        {
            return;
        }

        // The platform is found by comparing the sender with each picker instance; a sender that
        // matches none yields null and nothing is stored.
        var platform = sender switch
        {
            _ when ReferenceEquals(sender, MeditServiceStartDatePicker) => LabPlatform.Medit,
            _ when ReferenceEquals(sender, DsCoreServiceStartDatePicker) => LabPlatform.DsCore,
            _ when ReferenceEquals(sender, ShiningServiceStartDatePicker) => LabPlatform.Shining3D,
            _ when ReferenceEquals(sender, DexisServiceStartDatePicker) => LabPlatform.Dexis,
            _ when ReferenceEquals(sender, AlliedstarServiceStartDatePicker) => LabPlatform.Alliedstar,
            _ => (LabPlatform?)null
        };
        if (platform is null)
        {
            return;
        }

        // The new start date is stored first so the settings snapshot built by SaveCurrentSettings
        // already contains it.
        SetPlatformServiceStartedAtUtc(platform.Value, selectedDate);
        SaveCurrentSettings();
    }

    private void SilentHistoricalCaseAcceptanceCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Unchecking the box, or any click before the window is ready, saves at once; only
        // switching the option on asks for confirmation.
        if (!_isWindowReady || SilentHistoricalCaseAcceptanceCheckBox.IsChecked != true)
        {
            SaveCurrentSettings();
            return;
        }

        var confirmation = System.Windows.MessageBox.Show(
            this,
            T(
                "Cette action peut accepter un grand nombre de commandes anciennes sur les plateformes connectées. Elles ne seront ni téléchargées, ni imprimées, ni classées. Continuer ?",
                "This can accept a large number of old orders on connected platforms. They will not be downloaded, printed, or organized. Continue?"),
            T("Acceptation silencieuse des anciens cas", "Silent acceptance of old cases"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes reverts the checkbox, and the save below runs in both cases,
        // so the stored value always matches the final checkbox state.
        if (confirmation != MessageBoxResult.Yes)
        {
            SilentHistoricalCaseAcceptanceCheckBox.IsChecked = false;
        }

        SaveCurrentSettings();
    }

    /// <summary>
    /// An empty saved list leaves the default order and selection untouched.
    /// </summary>
    private void ApplyFolderPartSettings(UserSettings settings)
    {
        if (settings.FolderParts.Count == 0)
        {
            return;
        }

        // Each matched part is removed from the lookup, so a saved entry that repeats a part, or
        // whose name does not parse as a FolderNamePart, is skipped. ToDictionary throws if
        // _folderParts holds the same Part twice.
        var currentParts = _folderParts.ToDictionary(part => part.Part);
        var orderedParts = new List<FolderPartOption>();
        foreach (var savedPart in settings.FolderParts)
        {
            if (Enum.TryParse<FolderNamePart>(savedPart.Part, ignoreCase: true, out var part) &&
                currentParts.Remove(part, out var currentPart))
            {
                currentPart.IsSelected = savedPart.IsSelected;
                orderedParts.Add(currentPart);
            }
        }

        // Parts missing from the saved list keep their own selection and go after the saved ones,
        // e.g. saved [B, A] with current [A, B, C] gives [B, A, C].
        orderedParts.AddRange(currentParts.Values);
        // The existing collection is emptied and refilled rather than replaced, so anything
        // holding a reference to _folderParts sees the new order.
        _folderParts.Clear();
        foreach (var part in orderedParts)
        {
            _folderParts.Add(part);
        }
    }

    /// <summary>
    /// Nothing is written until the window is ready, so values being loaded into controls cannot
    /// overwrite the stored settings with a half-applied state.
    /// </summary>
    private void SaveCurrentSettings()
    {
        if (!_isWindowReady)
        {
            return;
        }

        try
        {
            // A whole new UserSettings is built from current fields and controls on each call, so
            // any setting not listed here is not carried over by this method. Dictionaries are
            // copied with case-insensitive keys, the language maps to a two-letter code with any
            // unlisted language stored as "fr", and Shining3D's ThreeShapePly is always written as
            // false.
            _settingsStore.Save(new UserSettings
            {
                LicenseKey = _licenseKey,
                LicenseServerApiToken = _licenseServerApiToken,
                LicenseServerEndpoint = _licenseServerEndpoint,
                LastLicenseServerSuccessfulCheckUtc = _lastLicenseServerSuccessfulCheckUtc,
                LastKnownServerExpiresOn = _lastKnownServerExpiresOn,
                LastKnownServerStatus = _lastKnownServerStatus,
                LastKnownServerLicenseId = _lastKnownServerLicenseId,
                LastKnownServerHasStripeSubscription = _lastKnownServerHasStripeSubscription,
                LastConnectorBootstrapSuccessfulCheckUtc = _lastConnectorBootstrapSuccessfulCheckUtc,
                ConnectorBootstrapJson = SerializeConnectorBootstrap(_connectorBootstrap),
                DestinationPath = DestinationPathTextBox.Text.Trim(),
                LastSeenChangelogVersion = _lastSeenChangelogVersion,
                ActivityFeedToken = _activityFeedToken,
                PlatformClientIds = new Dictionary<string, string>(_platformClientIds, StringComparer.OrdinalIgnoreCase),
                PlatformMonitoringStartedAtUtc = new Dictionary<string, string>(
                    _platformMonitoringStartedAtUtc,
                    StringComparer.OrdinalIgnoreCase),
                PlatformDisconnectedByUser = new Dictionary<string, bool>(_platformDisconnectedByUser, StringComparer.OrdinalIgnoreCase),
                AcceptCasesBeforeServiceStartSilently = SilentHistoricalCaseAcceptanceCheckBox.IsChecked == true,
                IsDarkTheme = ThemeToggle.IsChecked == true,
                Language = _language switch
                {
                    UiLanguage.English => "en",
                    UiLanguage.Spanish => "es",
                    UiLanguage.German => "de",
                    UiLanguage.Italian => "it",
                    UiLanguage.SimplifiedChinese => "zh",
                    UiLanguage.Hebrew => "he",
                    UiLanguage.Portuguese => "pt",
                    UiLanguage.Russian => "ru",
                    _ => "fr"
                },
                StatisticsPeriodKind = _statisticsPeriodKind.ToString(),
                StatisticsCustomStartDate = GetStatisticsCustomDateSetting(StatisticsCustomStartTextBox.Text),
                StatisticsCustomEndDate = GetStatisticsCustomDateSetting(StatisticsCustomEndTextBox.Text),
                RunInBackground = RunInBackgroundCheckBox.IsChecked == true,
                StartWithWindows = StartWithWindowsCheckBox.IsChecked == true,
                AutoStartMonitoring = AutoStartMonitoringCheckBox.IsChecked == true,
                PrintCaseSheets = PrintCaseSheetCheckBox.IsChecked == true,
                ModelingPlatform = ReadModelingPlatform(),
                UseDentistSubfolders = UseDentistFoldersCheckBox.IsChecked == true,
                PrintCopies = _printCopies,
                PrintCaseSheetsByPlatform = new Dictionary<string, bool>
                {
                    ["Medit"] = PrintSheetMeditCheckBox.IsChecked == true,
                    ["DsCore"] = PrintSheetDsCoreCheckBox.IsChecked == true,
                    ["Dexis"] = PrintSheetDexisCheckBox.IsChecked == true,
                    ["Shining3D"] = PrintSheetShiningCheckBox.IsChecked == true,
                    ["Alliedstar"] = PrintSheetAlliedstarCheckBox.IsChecked == true
                },
                CasesToday = _casesToday,
                CasesTodayDate = _casesTodayDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                FolderParts = _folderParts
                    .Select(part => new FolderPartSettings
                    {
                        Part = part.Part.ToString(),
                        IsSelected = part.IsSelected
                    })
                    .ToList(),
                PlatformFormats = new Dictionary<string, PlatformFormatSettings>
                {
                    ["Medit"] = new()
                    {
                        Stl = MeditStlCheckBox.IsChecked == true,
                        Ply = MeditPlyCheckBox.IsChecked == true
                    },
                    ["DsCore"] = new()
                    {
                        Stl = DsCoreStlCheckBox.IsChecked == true,
                        Ply = DsCorePlyCheckBox.IsChecked == true,
                        Exocad = DsCoreExocadCheckBox.IsChecked == true
                    },
                    ["Dexis"] = new()
                    {
                        Stl = DexisStlCheckBox.IsChecked == true,
                        Ply = DexisPlyCheckBox.IsChecked == true,
                        Exocad = DexisDentalProjectCheckBox.IsChecked == true,
                        Obj = DexisObjCheckBox.IsChecked == true,
                        XOrder = DexisXOrderCheckBox.IsChecked == true
                    },
                    ["Shining3D"] = new()
                    {
                        Stl = ShiningStlCheckBox.IsChecked == true,
                        Ply = ShiningPlyCheckBox.IsChecked == true,
                        Exocad = ShiningExocadCheckBox.IsChecked == true,
                        ThreeShapePly = false
                    },
                    ["Alliedstar"] = new()
                    {
                        Stl = AlliedstarStlCheckBox.IsChecked == true,
                        Ply = AlliedstarPlyCheckBox.IsChecked == true
                    }
                },
                AutoAcceptPlatforms = new Dictionary<string, bool>
                {
                    ["Medit"] = MeditAutoAcceptCheckBox.IsChecked == true,
                    ["DsCore"] = DsCoreAutoAcceptCheckBox.IsChecked == true,
                    ["Dexis"] = DexisAutoAcceptCheckBox.IsChecked == true,
                    ["Shining3D"] = ShiningAutoAcceptCheckBox.IsChecked == true,
                    ["Alliedstar"] = AlliedstarAutoAcceptCheckBox.IsChecked == true
                }
            });
        }
        catch (Exception ex)
        {
            // Save failures are reported as a timestamped entry instead of thrown, so event
            // handlers and license validation that call this method carry on.
            AddErrorMessage($"{DateTime.Now:HH:mm} - Paramètres - {ex.Message}");
        }
    }

    /// <summary>
    /// A different license id discards the whole cached verdict and forces a server call, so one
    /// license never reuses another's status. With the same id, a missing cached status also forces
    /// a call; otherwise the cached verdict is used unless ShouldCallLicenseServer says a call is
    /// due.
    /// </summary>
    private async Task<LicenseServerValidationResult> ValidateLicenseAgainstServerAsync(
        LicensePayload payload,
        bool forceServerCheck = false)
    {
        if (IsDevelopmentLicenseBypassEnabled())
        {
            return LicenseServerValidationResult.Disabled();
        }

        if (!string.Equals(_lastKnownServerLicenseId, payload.LicenseId, StringComparison.OrdinalIgnoreCase))
        {
            _lastKnownServerLicenseId = payload.LicenseId;
            _lastKnownServerExpiresOn = null;
            _lastKnownServerStatus = null;
            _lastKnownServerHasStripeSubscription = false;
            _lastLicenseServerSuccessfulCheckUtc = null;
            forceServerCheck = true;
        }
        else if (!forceServerCheck && _lastKnownServerStatus is null)
        {
            forceServerCheck = true;
        }

        if (!forceServerCheck && !ShouldCallLicenseServer())
        {
            // The status is non-null here because every path above that leaves it null also forces
            // a server call.
            var knownStatus = _lastKnownServerStatus!.Value;
            // The second argument is true only when the cached status is Active; the cached
            // expiry, last success time and subscription flag are returned unchanged.
            return new LicenseServerValidationResult(
                knownStatus,
                knownStatus == LicenseServerValidationStatus.Active,
                T("Verification serveur recente.", "Recent server verification."),
                _lastKnownServerExpiresOn,
                _lastLicenseServerSuccessfulCheckUtc,
                HasStripeSubscription: _lastKnownServerHasStripeSubscription);
        }

        // The Uri constructor throws if the endpoint is not an absolute URI. The last successful
        // check time goes to the client along with the 14-day offline grace period.
        var options = new LicenseServerValidationOptions
        {
            Enabled = true,
            EndpointUri = new Uri(_licenseServerEndpoint, UriKind.Absolute),
            ApiToken = _licenseServerApiToken,
            ApplicationCode = LicenseApplicationCode,
            OfflineGraceDays = 14,
            LastSuccessfulCheckUtc = _lastLicenseServerSuccessfulCheckUtc
        };

        var result = await _licenseServerValidationClient
            .ValidateAsync(payload, GetMachineFingerprint(), options);
        // The device token is taken from every result, whatever its status, before the cached
        // verdict is updated.
        ApplyConnectorDeviceToken(result);

        // Only these statuses replace the cached status, expiry and subscription flag.
        // OfflineGrace and any other status leave the previous server verdict in place.
        if (result.Status is LicenseServerValidationStatus.Active
            or LicenseServerValidationStatus.Revoked
            or LicenseServerValidationStatus.Expired
            or LicenseServerValidationStatus.InvalidResponse)
        {
            _lastKnownServerStatus = result.Status;
            _lastKnownServerExpiresOn = result.ExpiresOn;
            _lastKnownServerHasStripeSubscription = result.HasStripeSubscription;
        }

        if (result.Status is LicenseServerValidationStatus.Active or LicenseServerValidationStatus.OfflineGrace)
        {
            // OfflineGrace also sets it, from the result's CheckedAtUtc (the last success itself).
            _lastLicenseServerSuccessfulCheckUtc = result.CheckedAtUtc ?? DateTimeOffset.UtcNow;
        }

        // Settings are saved only for statuses that may have changed a cached field; any other
        // status is returned without a save.
        if (result.Status is LicenseServerValidationStatus.Active
            or LicenseServerValidationStatus.Revoked
            or LicenseServerValidationStatus.Expired
            or LicenseServerValidationStatus.InvalidResponse
            or LicenseServerValidationStatus.OfflineGrace)
        {
            SaveCurrentSettings();
        }

        return result;
    }

    /// <summary>
    /// Always returns false, so ValidateLicenseAgainstServerAsync always goes through the cache or
    /// the server.
    /// </summary>
    private static bool IsDevelopmentLicenseBypassEnabled()
    {
        return false;
    }

    /// <summary>
    /// Builds a single-seat payload dated from today, expiring ten years later and bound to this
    /// machine's fingerprint, wrapped in a valid result.
    /// </summary>
    private static LicenseValidationResult CreateDevelopmentLicenseValidationResult()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var payload = new LicensePayload
        {
            LicenseId = "DEV-TALNERO-LOCAL",
            CustomerName = "Mode developpement",
            Plan = "DEV",
            IssuedOn = today,
            ExpiresOn = today.AddYears(10),
            MachineFingerprint = GetMachineFingerprint(),
            MaxSeats = 1,
            Features = ["DEV_LICENSE_BYPASS"]
        };

        return new LicenseValidationResult(
            true,
            "Licence dev active. Verification serveur desactivee en build DEBUG.",
            payload);
    }

    /// <summary>
    /// A new token is taken only if it has more than one minute left. Otherwise the current token
    /// is kept while it still has more than a minute, else both fields are cleared; e.g. a new
    /// token expiring in 30 seconds is ignored while a held one with 5 minutes left stays.
    /// </summary>
    private void ApplyConnectorDeviceToken(LicenseServerValidationResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.DeviceToken) &&
            result.DeviceTokenExpiresAtUtc is { } expiresAtUtc &&
            expiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1))
        {
            _connectorDeviceToken = result.DeviceToken;
            _connectorDeviceTokenExpiresAtUtc = expiresAtUtc;
            return;
        }

        if (_connectorDeviceTokenExpiresAtUtc is not { } currentExpiresAtUtc ||
            currentExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
        {
            _connectorDeviceToken = null;
            _connectorDeviceTokenExpiresAtUtc = null;
        }
    }

    /// <summary>
    /// Uses the same one-minute margin as ApplyConnectorDeviceToken, so a token is not handed out
    /// just before it expires.
    /// </summary>
    private bool HasUsableConnectorDeviceToken()
    {
        return !string.IsNullOrWhiteSpace(_connectorDeviceToken) &&
               _connectorDeviceTokenExpiresAtUtc is { } expiresAtUtc &&
               expiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1);
    }

    /// <summary>
    /// Order: a usable device token is returned at once; otherwise, when a license payload and
    /// endpoint exist, a forced server check may supply a new token through
    /// ApplyConnectorDeviceToken. A check that denies use updates the UI and throws. Without a
    /// usable token the license server API token is returned.
    /// </summary>
    private async Task<string> GetConnectorServerAccessTokenAsync()
    {
        if (HasUsableConnectorDeviceToken())
        {
            return _connectorDeviceToken!;
        }

        if (_licenseStatus.Payload is not null && !string.IsNullOrWhiteSpace(_licenseServerEndpoint))
        {
            var license = await ValidateLicenseAgainstServerAsync(_licenseStatus.Payload, forceServerCheck: true);
            _licenseServerStatus = license;
            if (!license.AllowsUse)
            {
                UpdateLicenseUi();
                throw new InvalidOperationException(T(
                    "Connexion serveur refusee : " + license.Message,
                    "Server connection refused: " + license.Message));
            }

            UpdateLicenseUi();
        }

        return HasUsableConnectorDeviceToken() ? _connectorDeviceToken! : _licenseServerApiToken;
    }

    /// <summary>
    /// Blank input or any deserialization failure returns null, so damaged stored JSON behaves the
    /// same as no bootstrap and is fetched again.
    /// </summary>
    private static ConnectorBootstrapResponse? TryDeserializeConnectorBootstrap(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ConnectorBootstrapResponse>(rawJson, ConnectorBootstrapJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same serializer options as TryDeserializeConnectorBootstrap so the stored string
    /// reads back the same way; a null bootstrap is stored as null.
    /// </summary>
    private static string? SerializeConnectorBootstrap(ConnectorBootstrapResponse? bootstrap)
    {
        return bootstrap is null
            ? null
            : JsonSerializer.Serialize(bootstrap, ConnectorBootstrapJsonOptions);
    }

    /// <summary>
    /// Definitions are matched on platform code ignoring case; the first match wins, and null comes
    /// back when there is no bootstrap, no platform list or no match.
    /// </summary>
    private ConnectorProvisioningDefinition? GetProvisionedConnectorDefinition(LabPlatform platform)
    {
        return _connectorBootstrap?.Platforms?.FirstOrDefault(definition =>
            string.Equals(definition.PlatformCode, platform.Code(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// With a provisioned definition, a nonblank client secret means no local entry. Otherwise, a
    /// non-proxy mode whose OAuth defaults use ClientSecretPost means local entry is needed, even
    /// when the definition's RequiresLocalSecretEntry is false; failing both, that flag decides.
    /// </summary>
    private bool RequiresLocalSecretEntry(LabPlatform platform)
    {
        var definition = GetProvisionedConnectorDefinition(platform);
        if (definition is not null)
        {
            if (!string.IsNullOrWhiteSpace(definition.ClientSecret))
            {
                return false;
            }

            var oauthDefaults = PlatformOAuthDefaults.Get(platform);
            if (!string.Equals(definition.AuthMode, ConnectorAuthModes.ServerProxy, StringComparison.OrdinalIgnoreCase) &&
                oauthDefaults?.ClientAuthenticationMethod == OAuthClientAuthenticationMethod.ClientSecretPost)
            {
                return true;
            }

            return definition.RequiresLocalSecretEntry;
        }

        // Without a provisioned definition, only the platform's LocalSecret auth mode calls for
        // local entry.
        return string.Equals(
            GetPlatformConnectorAuthMode(platform),
            ConnectorAuthModes.LocalSecret,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only Dexis asks for an API key, and only when its connector is not in server proxy mode.
    /// </summary>
    private bool RequiresPlatformApiKey(LabPlatform platform)
    {
        return platform == LabPlatform.Dexis &&
            !UsesServerProxyMode(platform);
    }

    private bool UsesServerProxyMode(LabPlatform platform)
    {
        return string.Equals(
            GetPlatformConnectorAuthMode(platform),
            ConnectorAuthModes.ServerProxy,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A refresh is due when no bootstrap or no success time is held, or 24 hours have passed since
    /// the last success, e.g. 23 hours gives false and exactly 24 gives true.
    /// </summary>
    private bool ShouldRefreshConnectorBootstrap()
    {
        if (_connectorBootstrap is null)
        {
            return true;
        }

        if (_lastConnectorBootstrapSuccessfulCheckUtc is null)
        {
            return true;
        }

        return DateTimeOffset.UtcNow >= _lastConnectorBootstrapSuccessfulCheckUtc.Value.AddHours(24);
    }
}
