/*
 * Holds the constants, lookup tables and mutable state that the partial MainWindow files share,
 * from polling intervals and retention spans to licence, connector and update fields, together
 * with the manual update check. The translation tables pair French text with English, and
 * ActivityTranslationPairsByLength is built from ActivityTranslationPairs once, during static
 * initialisation. On the UI thread, CheckForUpdate_Click forwards to CheckForUpdateAsync. That
 * method sets _isCheckingForUpdate and sends UpdateManifestUrl and AppVersion to
 * _updateManifestClient. Depending on the result, it leaves the pending installer fields alone,
 * clears them, or fills them and shows the install buttons. Its finally block then clears the busy
 * flag and re-enables the check button on every path.
 */
using TalneRo.App.ViewModels;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors.Provisioning;
using TalneRo.Core.DevSpace;
using TalneRo.Core.Licensing;
using TalneRo.Core.Statistics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WindowsForms = System.Windows.Forms;

namespace TalneRo.App
{
    public partial class MainWindow : Window
    {
        private const string CaseViewerPublicBaseUrl = "https://web.casehub.example";
        private static readonly string[] DexisDownloadableStatuses;
        private string _devSpaceSessionToken;
        private DateTimeOffset? _devSpaceSessionExpiresAtUtc;
        private PendingUpdateInfo _devSpacePendingUpdate;
        private bool _isDevSpaceBusy;
        private DateOnly? _lastTelemetryReportDate;
        /// <summary>
        /// Each entry holds a version string, a date string, and then the same release note in nine
        /// languages. The order is French, English, Spanish, German, Italian, Simplified Chinese,
        /// Hebrew, Portuguese and Russian, which is French and English followed by the
        /// seven-language order of ExtraLanguageTranslations.
        /// </summary>
        private static readonly VersionHistoryEntry[] VersionHistory =
        [
            new(
                "1.0.0",
                "01/08/2026",
                "Première version de TalneRo.",
                "First release of TalneRo.",
                "Primera versión de TalneRo.",
                "Erste Version von TalneRo.",
                "Prima versione di TalneRo.",
                "TalneRo 首个版本。",
                "הגרסה הראשונה של TalneRo.",
                "Primeira versão do TalneRo.",
                "Первая версия TalneRo.")
        ];
        /// <summary>
        /// CheckForUpdateAsync passes this string to the update client as the running version. The
        /// only VersionHistory entry carries the same string.
        /// </summary>
        private static readonly string AppVersion = "1.0.0";
        /// <summary>
        /// Keyed by the French text. A pair without an entry shows English in the other languages.
        /// </summary>
        private static readonly Dictionary<string, (string Spanish, string German, string Italian, string SimplifiedChinese, string Hebrew, string Portuguese, string Russian)> ExtraLanguageTranslations = new(StringComparer.Ordinal);
        /// <summary>
        /// The fixed phrases the window writes into activity titles and steps.
        /// </summary>
        private static readonly IReadOnlyList<(string, string)> ActivityTranslationPairs =
        [
            ("Commande", "Order"),
            (" detectee", " detected"),
            ("Fichiers telecharges", "Files downloaded"),
            (" - Fiche imprimee x", " - Case sheet printed x"),
            ("Commande acceptee", "Order accepted"),
            ("Commande deja avancee cote Shining", "Order already moved forward in Shining"),
            ("Commande non acceptee automatiquement", "Order not automatically accepted"),
            ("Fiche telechargee - impression automatique arretee apres 3 echecs", "Case sheet downloaded - automatic printing stopped after 3 failures"),
            ("MQTT reconnexion", "MQTT reconnecting"),
            ("Reconnexion au flux Shining en cours", "Reconnecting to Shining stream"),
            ("Tentative de reconnexion MQTT", "Trying MQTT reconnection"),
            ("MQTT connecté", "MQTT connected"),
            ("Ecoute temps reel active", "Real-time listening active"),
            ("Le flux Shining temps reel est pret", "The Shining real-time stream is ready"),
            ("MQTT inactif", "MQTT inactive"),
            ("Le flux temps reel Shining 3D n'est pas actif", "The Shining 3D real-time stream is not active"),
            ("Verifier la connexion Shining 3D", "Check the Shining 3D connection")
        ];
        /// <summary>
        /// Longest French phrase first, so a phrase is replaced before any shorter one it contains.
        /// </summary>
        private static readonly IReadOnlyList<(string, string)> ActivityTranslationPairsByLength =
            ActivityTranslationPairs.OrderByDescending(pair => pair.Item1.Length).ToArray();
        /// <summary>
        /// French and English text of the window's fixed labels, which ApplyLanguageTo translates.
        /// </summary>
        private static readonly IReadOnlyList<(string, string)> TranslationPairs =
        [
            ("À propos", "About"),
            ("Acceptation", "Acceptance"),
            ("Accepter automatiquement les nouveaux cas", "Automatically accept new cases"),
            ("Accepter sans notification les cas antérieurs au début du service", "Accept cases older than the service start without notification"),
            ("Activation de la licence", "License activation"),
            ("Activer", "Activate"),
            ("Actualiser", "Refresh"),
            ("Alertes", "Alerts"),
            ("Alias", "Aliases"),
            ("Année en cours", "Current year"),
            ("Aperçu STL / PLY", "STL / PLY preview"),
            ("Appareils connectés", "Connected devices"),
            ("Appliquer", "Apply"),
            ("Arrêter", "Stop"),
            ("Aucun cas sur les 7 derniers jours.", "No case in the last 7 days."),
            ("Aucun dentiste sur la période.", "No dentist in this period."),
            ("Aucun", "None"),
            ("Aucune alerte sur la période.", "No alert in this period."),
            ("Aucune erreur", "No error"),
            ("Aucune plateforme sur la période.", "No platform in this period."),
            ("Aujourd'hui", "Today"),
            ("Cas aujourd'hui", "Cases today"),
            ("Cas sur la période", "Cases in the period"),
            ("Cas traités", "Cases processed"),
            ("Changer de licence", "Change license"),
            ("Charger l'aperçu", "Load preview"),
            ("Choisir un dossier...", "Choose a folder..."),
            ("Classement", "Ranking"),
            ("Clé API", "API key"),
            ("Clé publique de connexion", "Connection public key"),
            ("Commandes", "Orders"),
            ("Connexion", "Connection"),
            ("Continuer en arrière-plan à la fermeture de la fenêtre", "Keep running in the background when the window is closed"),
            ("Copier", "Copy"),
            ("Dentiste le plus actif", "Most active dentist"),
            ("Dentistes actifs", "Active dentists"),
            ("Dentistes", "Dentists"),
            ("Déconnecter", "Disconnect"),
            ("Démarrer la surveillance au lancement", "Start monitoring at launch"),
            ("Détails d'une commande", "Order details"),
            ("Détails", "Details"),
            ("Dossier de destination", "Destination folder"),
            ("Dossiers", "Folders"),
            ("Du (JJ/MM/AAAA)", "From (DD/MM/YYYY)"),
            ("au", "to"),
            ("Début du service", "Service start"),
            ("Enregistrer", "Save"),
            ("Erreurs", "Errors"),
            ("Espace développeur", "Developer space"),
            ("Estimation : 3 minutes par cas", "Estimate: 3 minutes per case"),
            ("Exporter en CSV", "Export as CSV"),
            ("Exporter un rapport pour le support", "Export a report for support"),
            ("Fermer", "Close"),
            ("Formats :", "Formats:"),
            ("Général", "General"),
            ("Historique", "History"),
            ("Identifiant de la machine (HWID)", "Machine ID (HWID)"),
            ("Impression", "Printing"),
            ("Imprimer la fiche de chaque cas", "Print each case's sheet"),
            ("Installer la mise à jour", "Install the update"),
            ("Lancer TalneRo au démarrage de Windows", "Start TalneRo with Windows"),
            ("Langue", "Language"),
            ("Licence et abonnement", "License and subscription"),
            ("Licence et support", "License and support"),
            ("Licences actives", "Active licenses"),
            ("Licences au total", "Total licenses"),
            ("Logiciel de modélisation", "Modeling software"),
            ("Mode sombre", "Dark mode"),
            ("Mot de passe", "Password"),
            ("Moyenne par jour", "Average per day"),
            ("Moyenne par semaine", "Average per week"),
            ("Nom du dossier : coche les éléments et glisse-les pour les ordonner.", "Folder name: tick the parts and drag them into order."),
            ("Ouvrir le dossier", "Open folder"),
            ("Paramètres", "Settings"),
            ("Parcourir...", "Browse..."),
            ("Personnalisée", "Custom"),
            ("Plateforme dominante", "Dominant platform"),
            ("Plateformes", "Platforms"),
            ("Problème technique", "Technical issue"),
            ("Publier", "Publish"),
            ("Quitter l'espace développeur", "Leave developer space"),
            ("Ranger les cas dans un sous-dossier par dentiste", "File cases in a subfolder per dentist"),
            ("Rechercher une mise à jour", "Check for updates"),
            ("Rechercher", "Search"),
            ("Renommer les dentistes", "Rename dentists"),
            ("Répartition par plateforme", "Share by platform"),
            ("Se connecter", "Sign in"),
            ("Session Alliedstar", "Alliedstar session"),
            ("Sujet", "Subject"),
            ("Temps gagné ce mois", "Time saved this month"),
            ("Tendance", "Trend"),
            ("Test complet", "Full test"),
            ("Tester", "Test"),
            ("Tests des API", "API tests"),
            ("Tout fonctionne normalement.", "Everything is working normally."),
            ("Téléchargement", "Download"),
            ("Télécharger le contrat d'utilisation", "Download the terms of use"),
            ("Télécharger pour tester", "Download to test"),
            ("Version en attente", "Pending version"),
            ("Voir les erreurs", "View errors"),
            ("30 derniers jours", "Last 30 days"),
            ("7 derniers jours", "Last 7 days"),
            ("30 jours", "30 days"),
            ("7 jours", "7 days"),
            ("90 jours", "90 days")
        ];
        /// <summary>
        /// 731 days is 2 × 365 + 1, which is exactly two years when one of those years contains a
        /// leap day.
        /// </summary>
        private static readonly TimeSpan LegacyStatisticsMigrationLookback = TimeSpan.FromDays(731);
        private StatisticsSnapshot _statisticsSnapshot;
        private DateTimeOffset? _statisticsRulesLastWriteTimeUtc;
        private string _selectedStatisticsDentist;
        private StatisticsPeriodKind _statisticsPeriodKind;
        private DateOnly? _statisticsCustomStartDate;
        private DateOnly? _statisticsCustomEndDate;
        private ContentControl _activeCasePreviewHost;
        private Expander _activeCasePreviewExpander;
        /// <summary>
        /// PersistProvisionedEndpointOverrides serialises with these options. The Web defaults
        /// write camelCase property names, and WriteIndented spreads the overrides file over
        /// several lines instead of one.
        /// </summary>
        private static readonly JsonSerializerOptions EndpointOverrideJsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
        private static readonly JsonSerializerOptions ConnectorBootstrapJsonOptions = new(JsonSerializerDefaults.Web);
        private static readonly JsonSerializerOptions LastDsCoreTestDownloadJsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
        private SubscriptionViewModel _subscriptionViewModel;
        private const int MaxBillingReturnPollAttempts = 40;
        private const string DsCoreRequestedOrderState = "REQUESTED";
        private const string Shining3DCodeVerifier = "<shining3d-check-code>";
        private const string Shining3DRedirectUri = "http://localhost:39117/shining3d/oauth/callback";
        private const string Shining3DDefaultDentalCloudAuthorizationEndpoint = "https://ff.dental3dcloud.com/p/index";
        private const string Shining3DDefaultApiBaseUrl = "https://ffapi.shining3d.com";
        private const string DefaultLicenseServerEndpoint = "https://license.casehub.example/api/licenses/validate";
        private const string SupportTicketArchiveUrl = "https://update.casehub.example/api/tickets";
        /// <summary>
        /// Sent as ApplicationCode in both the connector bootstrap request and the server-side
        /// OAuth code exchange request.
        /// </summary>
        private const string LicenseApplicationCode = "AUTO_LABFLOW";
        /// <summary>
        /// The doubled backslash is a C# string escape, so the stored value contains a single
        /// backslash between SOFTWARE and TalneRo.
        /// </summary>
        private const string InstallerRegistryKeyPath = "SOFTWARE\\TalneRo";
        /// <summary>
        /// One scope per part of the Medit API the window calls: the user and group, orders, cases
        /// and files.
        /// </summary>
        private static readonly string[] RequiredMeditScopes = ["USER", "ORDER", "CASE", "FILE"];
        /// <summary>
        /// ShouldCallLicenseServer adds this interval to _lastLicenseServerSuccessfulCheckUtc to
        /// decide when the next server call is due.
        /// </summary>
        private static readonly TimeSpan LicenseServerRevalidationInterval = TimeSpan.FromHours(6);
        private static readonly TimeSpan UserVisibleHistoryRetention = TimeSpan.FromDays(30);
        private static readonly TimeSpan TechnicalLogRetention = TimeSpan.FromDays(30);
        private static readonly TimeSpan ProcessedCaseRetention = TimeSpan.FromDays(90);
        /// <summary>
        /// Three is the same count named in the activity phrase about automatic printing stopping
        /// after 3 failures. CaseSheetPrintFailureStore.RegisterFailure returns 1, 2 and then 3 for
        /// a case's successive failures, so a count equal to this value is that case's third
        /// failure.
        /// </summary>
        private const int MaximumCaseSheetPrintAttempts = 3;
        private static readonly TimeSpan Shining3DRegularPollingInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan Shining3DRetryPollingInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// The 30-day deep-scan lookback reaches fifteen times as far back as the 2-day regular
        /// lookback on the next line.
        /// </summary>
        private static readonly TimeSpan Shining3DDeepScanLookback = TimeSpan.FromDays(30);
        private static readonly TimeSpan Shining3DRegularLookback = TimeSpan.FromDays(2);
        private static readonly TimeSpan Shining3DMqttForcedPollWindow = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan Shining3DMqttTriggerDebounce = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan Shining3DReconnectNotificationCooldown = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan DexisPollingInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan AlliedstarPollingInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Three waits of 5, 15 and 30 seconds, adding up to 50 seconds if each is used once in
        /// order.
        /// </summary>
        private static readonly TimeSpan[] Shining3DDownloadRetryDelays = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)];
        private const int MeditTransientServiceBackoffFailureThreshold = 3;
        private static readonly TimeSpan AlliedstarTransientServiceNotificationCooldown = TimeSpan.FromMinutes(15);
        /// <summary>
        /// These three values run 2, 5 and at most 15 minutes. The 15-minute cap equals
        /// AlliedstarTransientServiceNotificationCooldown.
        /// </summary>
        private static readonly TimeSpan AlliedstarTransientFirstBackoffDelay = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan AlliedstarTransientSecondBackoffDelay = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan AlliedstarTransientMaxBackoffDelay = TimeSpan.FromMinutes(15);
        private const int AlliedstarWebhookMaxProcessingAttempts = 3;
        /// <summary>
        /// Listed in ascending order, from 100 up to 10,000 cases.
        /// </summary>
        private static readonly int[] CaseMilestoneThresholds = [100, 500, 1000, 5000, 10000];
        /// <summary>
        /// Matches the 3 in the "Estimation : 3 minutes par cas" label. At 3 minutes per case, 40
        /// cases come to 120 minutes, which is two hours.
        /// </summary>
        private const int EstimatedManualMinutesPerCase = 3;
        /// <summary>
        /// 5 × 1024 × 1024 × 1024 = 5,368,709,120 bytes, which is 5 GiB.
        /// </summary>
        private const long LowDiskSpaceThresholdBytes = 5368709120L;
        private static readonly TimeSpan LowDiskSpaceNotificationCooldown = TimeSpan.FromHours(6);
        private static readonly TimeSpan DuplicateCaseDetectionWindow = TimeSpan.FromHours(24);
        /// <summary>
        /// Declared readonly, so it can only be assigned in a constructor or field initializer.
        /// Timers without readonly, such as _pauseResumeTimer, can be replaced later.
        /// </summary>
        private readonly DispatcherTimer _monitoringTimer;
        /// <summary>
        /// Fixed manifest location. Every check, manual or otherwise, reads this same URL.
        /// </summary>
        private const string UpdateManifestUrl = "https://update.casehub.example/latest.json";
        /// <summary>
        /// Set only by an update check that found a newer version, and cleared when a check finds
        /// none. Together with the version below, it backs the install and sidebar update buttons.
        /// </summary>
        private string _pendingUpdateInstallerUrl;
        private string _pendingUpdateVersion;
        /// <summary>
        /// True only while CheckForUpdateAsync is running. It is reset in its finally block.
        /// </summary>
        private bool _isCheckingForUpdate;
        private DateTimeOffset? _lastLowDiskSpaceNotificationUtc;
        private DispatcherTimer _pauseResumeTimer;
        /// <summary>
        /// Readonly like _monitoringTimer, so this field keeps the same timer object for the
        /// window's lifetime.
        /// </summary>
        private readonly DispatcherTimer _dailyCounterTimer;
        /// <summary>
        /// A Windows Forms component reached through the WindowsForms alias, since WPF itself has
        /// no notification-area icon control.
        /// </summary>
        private readonly WindowsForms.NotifyIcon _trayIcon;
        private UiLanguage _language;
        private bool _isRefreshingPlatformServiceStartControls;
        private AppView _activeView;
        private LabPlatform? _credentialsOverlayPlatform;
        private System.Windows.Point _dragStartPoint;
        private string _licenseKey;
        private string _licenseServerApiToken;
        /// <summary>
        /// Must parse as an absolute URI. If it is blank or relative, connector bootstrap refresh,
        /// server OAuth exchange and licence server calls are all skipped or refused. Only its host
        /// root is reused: with an endpoint path of /api/licenses/validate, bootstrap requests go
        /// to /api/client/bootstrap on the same host.
        /// </summary>
        private string _licenseServerEndpoint;
        private string _hwidActivationServerApiToken;
        private string _hwidActivationServerEndpoint;
        /// <summary>
        /// Null, as it is before any successful check, makes ShouldCallLicenseServer return true
        /// whenever the endpoint is a valid absolute URI.
        /// </summary>
        private DateTimeOffset? _lastLicenseServerSuccessfulCheckUtc;
        private DateOnly? _lastKnownServerExpiresOn;
        private LicenseServerValidationStatus? _lastKnownServerStatus;
        private string _lastKnownServerLicenseId;
        private bool _lastKnownServerHasStripeSubscription;
        private string _connectorDeviceToken;
        private DateTimeOffset? _connectorDeviceTokenExpiresAtUtc;
        /// <summary>
        /// Holds the last non-null reply passed to ApplyConnectorBootstrap, which assigns it before
        /// anything is saved. A null reply, or an exception thrown before ApplyConnectorBootstrap
        /// runs, leaves the previous value here.
        /// </summary>
        private ConnectorBootstrapResponse _connectorBootstrap;
        private DateTimeOffset? _lastConnectorBootstrapSuccessfulCheckUtc;
        private int _casesToday;
        private bool _isDarkTheme;
        private bool _isWindowReady;
        private bool _isRunning;
        private bool _isProcessing;
        private bool _isExitRequested;
        private bool _hasCompletedShining3DDeepScan;
        private bool _lastShining3DPollHadErrors;
        private DateTimeOffset? _lastShining3DPollUtc;
        private DateTimeOffset? _lastDexisPollUtc;
        private DateTimeOffset? _lastAlliedstarPollUtc;
        private DateTimeOffset? _shining3DForcePollUntilUtc;
        private DateTimeOffset? _lastShining3DMqttTriggerUtc;
        private string _lastShining3DMqttConnectionState;
        private bool _isShining3DReconnectIncidentActive;
        private DateTimeOffset? _lastShining3DReconnectNotificationUtc;
        private bool _isAlliedstarTransientServiceIncidentActive;
        private DateTimeOffset? _lastAlliedstarTransientServiceNotificationUtc;
        private int _alliedstarTransientServiceConsecutiveFailures;
        private DateTimeOffset? _alliedstarTransientServiceBackoffUntilUtc;
        private Window _activeCaseNotificationWindow;
        private DispatcherTimer _caseNotificationTimer;
        private ActivityItem _lastNotifiedActivityItem;
        private bool _isRefreshingLicenseState;
        private bool _licenseRestrictedViewForced;
        private DispatcherTimer _toastTimer;
        private bool _isAwaitingBillingReturn;
        private DispatcherTimer _billingReturnPollTimer;
        private int _billingReturnPollAttempts;
        private string _lastSeenChangelogVersion;
        private string _activityFeedToken;
        private int _unseenErrorCount;
        private const string UserAgreementUrl = "https://update.casehub.example/legal/talnero-contrat-utilisation-latest.pdf";
        private static readonly AppView[] CaseAccessGatedViews = [AppView.Dashboard, AppView.Activity, AppView.Statistics, AppView.Errors];
        private const string RetiredLicenseServerEndpoint = "https://licence.retired-vendor.example/api/licenses/validate";

        /// <summary>
        /// Event handlers must return void, so this only forwards to the Task-returning method,
        /// which other callers can also await.
        /// </summary>
        private async void CheckForUpdate_Click(object sender, RoutedEventArgs e)
        {
            // An async void handler has no Task for its caller to observe, so any exception that
            // escapes CheckForUpdateAsync is rethrown on the WPF dispatcher instead of reaching
            // the button.
            await CheckForUpdateAsync();
        }

        /// <summary>
        /// Returns a Task, so an awaiting caller resumes only after the status text, the buttons
        /// and the pending fields have been settled. The finally block runs on every exit,
        /// including each early return and an exception thrown by the client.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            // Guards against overlapping checks, for example a second click while the first
            // request is still awaited. A plain bool is enough because the await has no
            // ConfigureAwait(false), so every step of this method, including the finally block,
            // runs on the WPF UI thread.
            if (_isCheckingForUpdate)
            {
                // A call made while a check is already running finishes at once without changing
                // anything. A caller awaiting it therefore resumes before the running check has
                // produced its result.
                return;
            }

            // The flag and the disabled button must be set before the first await. Otherwise a
            // second click could start another request before this one yields.
            _isCheckingForUpdate = true;
            CheckForUpdateButton.IsEnabled = false;
            // Set before the first await, so this text stays visible for as long as the request is
            // in flight.
            UpdateStatusTextBlock.Text = T("Vérification en cours...", "Checking for updates...");

            // The try has a finally block but no catch, so an exception from the client still
            // releases the flag and the button, and is then passed on to the caller.
            try
            {
                // The current AppVersion goes to the client with the manifest URL. The client
                // decides whether the manifest's version counts as newer, and this method only
                // acts on its flags.
                var result = await _updateManifestClient.CheckForUpdateAsync(UpdateManifestUrl, AppVersion);

                // A failed check returns without touching the install buttons or the pending
                // installer URL and version. Whatever an earlier successful check left stays as it
                // was, and only the status text changes.
                if (!result.Succeeded)
                {
                    // The client's error text is appended as-is after the translated prefix, so it
                    // may stay in a different language than the rest of the line.
                    UpdateStatusTextBlock.Text = T(
                        "Vérification impossible : ",
                        "Could not check for updates: ") + result.ErrorMessage;
                    // This return runs inside the try, so the finally block below still re-enables
                    // the check button.
                    return;
                }

                // From here on, Succeeded is true, and UpdateAvailable alone chooses between
                // clearing the pending update and storing a new one.
                if (!result.UpdateAvailable)
                {
                    UpdateStatusTextBlock.Text = T(
                        "Vous utilisez la dernière version.",
                        "You are using the latest version.");
                    // Hides both buttons and clears both pending fields in one step. No button
                    // then stays visible while pointing at a link from an older check.
                    InstallUpdateButton.Visibility = Visibility.Collapsed;
                    SidebarUpdateButton.Visibility = Visibility.Collapsed;
                    _pendingUpdateInstallerUrl = null;
                    _pendingUpdateVersion = null;
                    return;
                }

                // Stores the link and version before the buttons become visible, so any click on
                // them already finds the values set. Both values come straight from the result and
                // are not checked for null here.
                _pendingUpdateInstallerUrl = result.InstallerUrl;
                // A later check that finds a newer version overwrites both fields, so only the
                // most recent result is ever kept.
                _pendingUpdateVersion = result.LatestVersion;
                // The status line shows the manifest version as-is, for example "New version
                // available: " followed by that string.
                UpdateStatusTextBlock.Text = T(
                    "Nouvelle version disponible : ",
                    "New version available: ") + result.LatestVersion;
                // Both buttons become visible together, mirroring the collapse of both in the
                // no-update branch, so the two buttons always share one state.
                InstallUpdateButton.Visibility = Visibility.Visible;
                SidebarUpdateButton.Visibility = Visibility.Visible;
            }
            finally
            {
                // Cleared on every exit path, including the early returns above. A failed check,
                // or one that found nothing, therefore never blocks the next check.
                _isCheckingForUpdate = false;
                // This is the only place the check button is re-enabled, which pairs it with the
                // flag reset on the line above.
                CheckForUpdateButton.IsEnabled = true;
            }
        }
    }
}
