/*
 * Turns the settings page's controls into the option objects that folder naming, download
 * filtering and support reports use, and keeps the page's preview text in step with them. The same
 * platform checkboxes feed both the preview labels and the download settings, so the two always
 * describe the same choice. Download settings filter a case's files in two steps. Some file kinds
 * are always kept, and the rest are judged by the per-platform format flags. The support dump
 * combines these settings with live checks on the destination folder and each platform's status.
 */
using TalneRo.Core.Cases;
using TalneRo.Core.Folders;
using TalneRo.Core.Settings;

namespace TalneRo.App;

public partial class MainWindow
{
    private FolderNamingOptions ReadFolderNamingOptions()
    {
        // Only the folder parts ticked in _folderParts go into CustomParts, in the order they
        // appear in that collection.
        var customParts = _folderParts
            .Where(part => part.IsSelected)
            .Select(part => part.Part)
            .ToArray();

        return new FolderNamingOptions
        {
            CustomParts = customParts,
            UseDentistSubfolders = UseDentistFoldersCheckBox.IsChecked == true,
            DentistFolderNameMappings = _caseSheetPrintRules.BuildDentistFolderNameMappings(),
            DateSource = _caseSheetPrintRules.FolderNaming.DateSource,
            Rule = FolderNamingRule.DentistThenPatientDateCode
        };
    }

    private void UpdateSettingsPreview()
    {
        // Checked events can fire while the XAML is still loading, before later named controls are
        // assigned. Returning early here avoids a null dereference during that window.
        if (MeditFormatTextBlock is null ||
            MeditStlCheckBox is null ||
            MeditPlyCheckBox is null ||
            DsCoreFormatTextBlock is null ||
            DsCoreStlCheckBox is null ||
            DsCorePlyCheckBox is null ||
            DsCoreExocadCheckBox is null ||
            DexisFormatTextBlock is null ||
            DexisStlCheckBox is null ||
            DexisPlyCheckBox is null ||
            DexisDentalProjectCheckBox is null ||
            DexisObjCheckBox is null ||
            DexisXOrderCheckBox is null ||
            ShiningFormatTextBlock is null ||
            ShiningStlCheckBox is null ||
            ShiningPlyCheckBox is null ||
            ShiningExocadCheckBox is null ||
            ShiningThreeShapePlyCheckBox is null ||
            AlliedstarFormatTextBlock is null ||
            AlliedstarStlCheckBox is null ||
            AlliedstarPlyCheckBox is null ||
            FolderRulePreviewTextBlock is null)
        {
            return;
        }

        // Dexis passes its DentalProject box in the exocad position with the label
        // "DentalProject". With STL and DentalProject ticked, it shows "STL + DentalProject".
        MeditFormatTextBlock.Text = CreateFormatLabel(MeditStlCheckBox.IsChecked == true, MeditPlyCheckBox.IsChecked == true, false, false, false, false, "exocad");
        DsCoreFormatTextBlock.Text = CreateFormatLabel(DsCoreStlCheckBox.IsChecked == true, DsCorePlyCheckBox.IsChecked == true, DsCoreExocadCheckBox.IsChecked == true, false, false, false, "exocad");
        DexisFormatTextBlock.Text = CreateFormatLabel(DexisStlCheckBox.IsChecked == true, DexisPlyCheckBox.IsChecked == true, DexisDentalProjectCheckBox.IsChecked == true, false, DexisObjCheckBox.IsChecked == true, DexisXOrderCheckBox.IsChecked == true, "DentalProject");
        ShiningFormatTextBlock.Text = CreateFormatLabel(ShiningStlCheckBox.IsChecked == true, ShiningPlyCheckBox.IsChecked == true, ShiningExocadCheckBox.IsChecked == true, false, false, false, "exocad");
        AlliedstarFormatTextBlock.Text = CreateFormatLabel(AlliedstarStlCheckBox.IsChecked == true, AlliedstarPlyCheckBox.IsChecked == true, false, false, false, false, "exocad");
        PrintCopiesTextBlock.Text = _printCopies.ToString();
        // The preview uses the element at index 1 of the demo cases built for a fixed date. That
        // list must have at least two items, or this line throws.
        var sampleCase = TalneRo.Core.Demo.DemoCaseFactory.CreateTodayCases(new DateOnly(2026, 5, 17))[1];
        var previewPath = new FolderNameBuilder(ReadFolderNamingOptions()).BuildCaseFolderRelativePath(sampleCase);
        FolderRulePreviewTextBlock.Text = $"{T("Exemple", "Example")} : {previewPath}";
    }

    /// <summary>
    /// Labels are always joined in this order: STL, PLY, 3Shape PLY, the exocad label, OBJ, XOrder.
    /// For example, STL and PLY give "STL + PLY", and no flags give the translated "None".
    /// </summary>
    private string CreateFormatLabel(bool stlEnabled, bool plyEnabled, bool exocadEnabled, bool threeShapePlyEnabled = false, bool objEnabled = false, bool xOrderEnabled = false, string exocadLabel = "exocad")
    {
        var labels = new List<string>();
        if (stlEnabled)
        {
            labels.Add("STL");
        }

        if (plyEnabled)
        {
            labels.Add("PLY");
        }

        if (threeShapePlyEnabled)
        {
            labels.Add("3Shape PLY");
        }

        if (exocadEnabled)
        {
            labels.Add(exocadLabel);
        }

        if (objEnabled)
        {
            labels.Add("OBJ");
        }

        if (xOrderEnabled)
        {
            labels.Add("XOrder");
        }

        return labels.Count == 0 ? T("Aucun", "None") : string.Join(" + ", labels);
    }

    private DownloadSettings ReadDownloadSettings()
    {
        // Builds one entry for each of the five platforms from the same checkboxes the preview
        // reads. Platforms without an exocad, OBJ or XOrder box pass false in those positions.
        return new DownloadSettings(
        [
            new PlatformDownloadSettings(
                LabPlatform.Medit,
                MeditStlCheckBox.IsChecked == true,
                MeditPlyCheckBox.IsChecked == true,
                false,
                false,
                false,
                false),
            new PlatformDownloadSettings(
                LabPlatform.DsCore,
                DsCoreStlCheckBox.IsChecked == true,
                DsCorePlyCheckBox.IsChecked == true,
                DsCoreExocadCheckBox.IsChecked == true,
                false,
                false,
                false),
            new PlatformDownloadSettings(
                LabPlatform.Dexis,
                DexisStlCheckBox.IsChecked == true,
                DexisPlyCheckBox.IsChecked == true,
                DexisDentalProjectCheckBox.IsChecked == true,
                false,
                DexisObjCheckBox.IsChecked == true,
                DexisXOrderCheckBox.IsChecked == true),
            new PlatformDownloadSettings(
                LabPlatform.Shining3D,
                ShiningStlCheckBox.IsChecked == true,
                ShiningPlyCheckBox.IsChecked == true,
                ShiningExocadCheckBox.IsChecked == true,
                false,
                false,
                false),
            new PlatformDownloadSettings(
                LabPlatform.Alliedstar,
                AlliedstarStlCheckBox.IsChecked == true,
                AlliedstarPlyCheckBox.IsChecked == true,
                false,
                false,
                false,
                false)
        ]);
    }

    private static DentalCase ApplyDownloadSelection(DentalCase dentalCase, DownloadSettings settings)
    {
        // If the case's platform has no entry in the settings, the case is returned unchanged and
        // none of its files are filtered out.
        var platformSettings = settings.Platforms.FirstOrDefault(platform => platform.Platform == dentalCase.Platform);
        if (platformSettings is null)
        {
            return dentalCase;
        }

        var files = dentalCase.Files
            .Where(file => ShouldKeepFile(file, platformSettings))
            .ToList();

        // The with expression returns a new case that holds the filtered list and leaves the
        // passed-in case as it was.
        return dentalCase with { Files = files };
    }

    private static bool ShouldKeepFile(CaseFile file, PlatformDownloadSettings settings)
    {
        // These kinds are kept whatever format flags are set.
        if (file.Kind is CaseFileKind.Document or CaseFileKind.Radiography or CaseFileKind.Photo or CaseFileKind.SecondaryMesh or CaseFileKind.Source)
        {
            return true;
        }

        // The kind is checked before the extension. An Exocad file follows the exocad flag
        // even when its extension would match another format.
        if (file.Kind == CaseFileKind.Exocad)
        {
            return settings.DownloadExocad;
        }

        // The extension is lower-cased first, so "scan.PLY" matches ".ply" and is kept when either
        // PLY flag is on. A file with no extension gets an empty string and falls through to the
        // default arm.
        return Path.GetExtension(file.FileName).ToLowerInvariant() switch
        {
            ".stl" => settings.DownloadStl,
            ".ply" => settings.DownloadPly || settings.DownloadThreeShapePly,
            ".obj" => settings.DownloadObj,
            ".xorder" => settings.DownloadXOrder,
            ".dentalproject" or ".exocad" => settings.DownloadExocad,
            _ => settings is { DownloadStl: false, DownloadPly: false, DownloadExocad: false, DownloadObj: false } ? settings.DownloadXOrder : true
        };
    }

    private ModelingPlatform ReadModelingPlatform()
    {
        // The mapping depends on the order of the combo box items. Index 0, -1 (no selection) and
        // any other value fall back to None.
        return ModelingPlatformComboBox.SelectedIndex switch
        {
            1 => ModelingPlatform.ThreeShape,
            2 => ModelingPlatform.Exocad,
            3 => ModelingPlatform.ThreeShapeAndExocad,
            _ => ModelingPlatform.None
        };
    }

    private DentalCase ApplyModelingPlatformSelection(DentalCase dentalCase)
    {
        return TalneRo.Infrastructure.ThreeShape.ModelingPlatformCaseAugmenter.Apply(dentalCase, ReadModelingPlatform());
    }

    private static string CreateCaseKey(DentalCase dentalCase)
    {
        // The key is the listed fields joined with '|', with the receive date as yyyy-MM-dd.
        // string.Join writes a null field as empty, and two cases with equal values in all of
        // these fields get the same key.
        return string.Join('|',
            dentalCase.Platform,
            dentalCase.ExternalOrderId,
            dentalCase.ExternalCaseId,
            dentalCase.TrackingCode,
            dentalCase.PatientName,
            dentalCase.ReceivedOn.ToString("yyyy-MM-dd"));
    }

    private static string CreateDownloadSettingsLog(DownloadSettings settings)
    {
        // Each platform becomes "<display name>=STL+PLY", or "=none" when no format is enabled.
        // Entries are joined with "; " after a "downloadFormats" prefix.
        var values = settings.Platforms.Select(platform =>
        {
            var formats = platform.EnabledFormats();
            var formatLabel = formats.Count == 0
                ? "none"
                : string.Join("+", formats.Select(FormatDownloadFormatForLog));
            return $"{platform.Platform.DisplayName()}={formatLabel}";
        });

        return $"downloadFormats {string.Join("; ", values)}";
    }

    /// <summary>
    /// Exocad is logged as DENTALPROJECT. Any enum value not listed falls back to its
    /// upper-cased name, so a new format still shows up in the log.
    /// </summary>
    private static string FormatDownloadFormatForLog(DownloadFormat format) => format switch
    {
        DownloadFormat.Stl => "STL",
        DownloadFormat.Ply => "PLY",
        DownloadFormat.ThreeShapePly => "3SHAPE_PLY",
        DownloadFormat.Exocad => "DENTALPROJECT",
        DownloadFormat.Obj => "OBJ",
        DownloadFormat.XOrder => "XORDER",
        _ => format.ToString().ToUpperInvariant()
    };

    private async Task<IReadOnlyDictionary<string, string>> BuildSupportInfoAsync()
    {
        var settings = ReadDownloadSettings();
        // Keys compare case-insensitively, so a later write with different casing replaces an
        // entry instead of adding one. Only whether a destination path is set goes in here, not
        // the path text.
        var supportInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["createdAt"] = DateTimeOffset.Now.ToString("O"),
            ["version"] = AppVersion,
            ["licenseValid"] = _licenseStatus.IsValid.ToString(),
            ["language"] = _language switch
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
            ["darkTheme"] = _isDarkTheme.ToString(),
            ["monitoringRunning"] = _isRunning.ToString(),
            ["runInBackground"] = (RunInBackgroundCheckBox.IsChecked == true).ToString(),
            ["startWithWindows"] = (StartWithWindowsCheckBox.IsChecked == true).ToString(),
            ["autoStartMonitoring"] = (AutoStartMonitoringCheckBox.IsChecked == true).ToString(),
            ["printCaseSheets"] = (PrintCaseSheetCheckBox.IsChecked == true).ToString(),
            ["printCaseSheets.dsCore"] = (PrintSheetDsCoreCheckBox.IsChecked == true).ToString(),
            ["printCaseSheets.dexis"] = (PrintSheetDexisCheckBox.IsChecked == true).ToString(),
            ["printCaseSheets.medit"] = (PrintSheetMeditCheckBox.IsChecked == true).ToString(),
            ["printCaseSheets.shining3d"] = (PrintSheetShiningCheckBox.IsChecked == true).ToString(),
            ["printCaseSheets.alliedstar"] = (PrintSheetAlliedstarCheckBox.IsChecked == true).ToString(),
            ["printCopies"] = _printCopies.ToString(),
            ["useDentistSubfolders"] = (UseDentistFoldersCheckBox.IsChecked == true).ToString(),
            ["destinationPathSet"] = (!string.IsNullOrWhiteSpace(DestinationPathTextBox.Text)).ToString(),
            ["activityCount"] = _activityItems.Count.ToString(),
            ["errorCount"] = _errorItems.Count.ToString()
        };

        var destinationPath = DestinationPathTextBox.Text.Trim();
        // The destination is probed only when a path is entered. The folder test is given a
        // five-second limit, so building the report can take that long on an unreachable share.
        if (!string.IsNullOrWhiteSpace(destinationPath))
        {
            var destinationAnalysis = AnalyzeDestinationPath(destinationPath);
            var destinationStatus = await TestDestinationFolderAsync(destinationPath, TimeSpan.FromSeconds(5));
            supportInfo["destination.isNetworkPath"] = destinationAnalysis.IsNetworkPath.ToString();
            supportInfo["destination.usesMappedDrive"] = destinationAnalysis.UsesMappedDrive.ToString();
            supportInfo["destination.reachable"] = destinationStatus.IsAccessible.ToString();

            if (destinationAnalysis.IsNetworkPath)
            {
                // This is only reported for network paths, and it is written as "unknown" when the
                // check returns null.
                supportInfo["destination.insecureGuestAuthEnabled"] = (IsInsecureGuestAuthEnabled()?.ToString() ?? "unknown");
            }
        }

        // One block of keys is written for each platform in the download settings, prefixed by
        // PlatformKey. Here "formats" is an empty string when nothing is enabled, unlike "none" in
        // the log line, and a missing service start time is written as "not-set".
        foreach (var platformSettings in settings.Platforms)
        {
            var key = PlatformKey(platformSettings.Platform);
            supportInfo[$"{key}.configured"] = IsPlatformConfigured(platformSettings.Platform).ToString();
            supportInfo[$"{key}.formats"] = string.Join(",", platformSettings.EnabledFormats().Select(FormatDownloadFormatForLog));
            supportInfo[$"{key}.autoAccept"] = ShouldAutoAcceptPlatform(platformSettings.Platform).ToString();
            supportInfo[$"{key}.serviceStartedAtUtc"] = GetPlatformServiceStartedAtUtc(platformSettings.Platform)?.ToString("O") ?? "not-set";
        }

        return supportInfo;
    }

    /// <summary>
    /// Access is restricted when the local license is invalid or the license server does not allow
    /// use. Either check alone is enough.
    /// </summary>
    private bool IsCaseAccessRestricted() => !_licenseStatus.IsValid || !_licenseServerStatus.AllowsUse;
}
