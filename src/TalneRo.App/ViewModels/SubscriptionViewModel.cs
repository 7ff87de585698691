/*
 * Builds the subscription panel's display state from the local license result and the
 * license-server result, and runs the billing actions. Refresh is the entry point: it fills the
 * plan, expiry, countdown, badge and progress values. When the server allows use, Refresh also
 * starts a background load of usage and device activations. Pay, Manage and Upgrade each send the
 * license id, machine fingerprint and application code to the billing client and disable their
 * button while waiting. They report the outcome through the toast and error-log callbacks. Each
 * server call is skipped when no base URI is configured.
 */
using TalneRo.Core.Licensing;
using TalneRo.App.Mvvm;

namespace TalneRo.App.ViewModels
{
    /// <summary>
    /// Gere les boutons Payer / Gerer du bloc Abonnement : cache les boutons quand il n'y a rien d'actionnable
    /// et desactive le bouton pendant la creation d'une session Stripe.
    /// </summary>
    public sealed class SubscriptionViewModel : ObservableObject
    {
        private readonly LicenseServerBillingClient _billingClient;
        /// <summary>
        /// Always called with the French text first and the English text second.
        /// </summary>
        private readonly Func<string, string, string> _translate;
        private readonly Action<string> _showToast;
        private readonly Action<string> _logError;
        /// <summary>
        /// The base URI, token and fingerprint are fetched at the moment of each call; a null base
        /// URI stops every server action.
        /// </summary>
        private readonly Func<Uri?> _getLicenseServerBaseUri;
        private readonly Func<string?> _getLicenseServerApiToken;
        private readonly Func<string> _getMachineFingerprint;
        private readonly string _licenseApplicationCode;
        /// <summary>
        /// Invoked just before a checkout or billing portal page is opened in the browser.
        /// </summary>
        private readonly Action _onPaymentFlowStarted;
        /// <summary>
        /// Last values passed to Refresh; the commands read the license payload from here, so
        /// Refresh must run before any command can act.
        /// </summary>
        private LicenseValidationResult? _licenseStatus;
        private LicenseServerValidationResult _licenseServerStatus;
        /// <summary>
        /// Keeps the expiry-soon toast to at most once per instance, however often Refresh runs.
        /// </summary>
        private bool _hasShownExpirySoonToast;

        public SubscriptionViewModel(
            LicenseServerBillingClient billingClient,
            Func<string, string, string> translate,
            Action<string> showToast,
            Action<string> logError,
            Func<Uri?> getLicenseServerBaseUri,
            Func<string?> getLicenseServerApiToken,
            Func<string> getMachineFingerprint,
            string licenseApplicationCode,
            Action onPaymentFlowStarted)
        {
            _billingClient = billingClient;
            _translate = translate;
            _showToast = showToast;
            _logError = logError;
            _getLicenseServerBaseUri = getLicenseServerBaseUri;
            _getLicenseServerApiToken = getLicenseServerApiToken;
            _getMachineFingerprint = getMachineFingerprint;
            _licenseApplicationCode = licenseApplicationCode;
            _onPaymentFlowStarted = onPaymentFlowStarted;
            PayCommand = new AsyncRelayCommand(PayAsync);
            ManageCommand = new AsyncRelayCommand(ManageAsync);
            // Only Upgrade's CanExecute reads an enabled flag; Pay and Manage are blocked only
            // while a run of their own is pending.
            UpgradeCommand = new AsyncRelayCommand(UpgradeAsync, () => IsUpgradeButtonEnabled);
        }

        public string PlanText { get => _planText; private set => SetProperty(ref _planText, value); }
        private string _planText = string.Empty;
        public string CustomerText { get => _customerText; private set => SetProperty(ref _customerText, value); }
        private string _customerText = string.Empty;
        public bool IsCustomerTextVisible { get => _isCustomerTextVisible; private set => SetProperty(ref _isCustomerTextVisible, value); }
        /// <summary>
        /// Starts visible; Refresh hides it whenever a valid license with a payload is shown.
        /// </summary>
        private bool _isCustomerTextVisible = true;
        public string ExpiryText { get => _expiryText; private set => SetProperty(ref _expiryText, value); }
        private string _expiryText = string.Empty;
        public string DaysRemainingText { get => _daysRemainingText; private set => SetProperty(ref _daysRemainingText, value); }
        private string _daysRemainingText = string.Empty;
        public string StatusBadgeText { get => _statusBadgeText; private set => SetProperty(ref _statusBadgeText, value); }
        private string _statusBadgeText = string.Empty;
        public double ProgressPercent { get => _progressPercent; private set => SetProperty(ref _progressPercent, value); }
        private double _progressPercent;
        public bool IsManageButtonVisible { get => _isManageButtonVisible; private set => SetProperty(ref _isManageButtonVisible, value); }
        private bool _isManageButtonVisible;
        public bool IsPayButtonEnabled { get => _isPayButtonEnabled; private set => SetProperty(ref _isPayButtonEnabled, value); }
        /// <summary>
        /// The enable flags start true and are cleared only while their command awaits the server.
        /// </summary>
        private bool _isPayButtonEnabled = true;
        public bool IsManageButtonEnabled { get => _isManageButtonEnabled; private set => SetProperty(ref _isManageButtonEnabled, value); }
        private bool _isManageButtonEnabled = true;
        public string UsageText { get => _usageText; private set => SetProperty(ref _usageText, value); }
        private string _usageText = string.Empty;
        public bool IsUsageVisible { get => _isUsageVisible; private set => SetProperty(ref _isUsageVisible, value); }
        private bool _isUsageVisible;
        public bool IsOverQuota { get => _isOverQuota; private set => SetProperty(ref _isOverQuota, value); }
        private bool _isOverQuota;
        public bool IsUpgradeButtonVisible { get => _isUpgradeButtonVisible; private set => SetProperty(ref _isUpgradeButtonVisible, value); }
        private bool _isUpgradeButtonVisible;
        public bool IsUpgradeButtonEnabled { get => _isUpgradeButtonEnabled; private set => SetProperty(ref _isUpgradeButtonEnabled, value); }
        private bool _isUpgradeButtonEnabled = true;
        public bool IsActivationsVisible { get => _isActivationsVisible; private set => SetProperty(ref _isActivationsVisible, value); }
        private bool _isActivationsVisible;
        /// <summary>
        /// Rebuilt from the server on each usage and activation load.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LicenseActivationItemViewModel> Activations { get; } = new();

        public System.Windows.Input.ICommand PayCommand { get; }
        public System.Windows.Input.ICommand ManageCommand { get; }
        public System.Windows.Input.ICommand UpgradeCommand { get; }

        /// <summary>
        /// Sent by Upgrade as the target plan. Compared with the usage plan code to hide the
        /// upgrade button when the license is already on it.
        /// </summary>
        private const string PremiumPlanCode = "PREMIUM";

        /// <summary>
        /// Has three outcomes. A valid license with payment required shows a not-activated state.
        /// Any other valid license shows dates, status and usage. A missing or invalid license
        /// shows the inactive placeholder.
        /// </summary>
        public void Refresh(LicenseValidationResult? licenseStatus, LicenseServerValidationResult licenseServerStatus)
        {
            _licenseStatus = licenseStatus;
            _licenseServerStatus = licenseServerStatus;
            if (licenseStatus?.IsValid == true && licenseStatus.Payload is { } payload)
            {
                // Returns early without touching usage, activation or upgrade visibility, which
                // keep their previous values.
                if (licenseServerStatus.Status == LicenseServerValidationStatus.PaymentRequired)
                {
                    PlanText = payload.CustomerName;
                    IsCustomerTextVisible = false;
                    ExpiryText = _translate("Abonnement non activé", "Subscription not activated");
                    DaysRemainingText = _translate("0 jour restant", "0 days left");
                    StatusBadgeText = _translate("Paiement requis", "Payment required");
                    ProgressPercent = 0;
                    IsManageButtonVisible = false;
                    return;
                }

                // The server's expiry date wins over the one in the license payload.
                var expiresOn = licenseServerStatus.ExpiresOn ?? payload.ExpiresOn;
                var today = DateOnly.FromDateTime(DateTime.Today);
                // Example: issued on day 0, expiring day 30, today day 12. That gives totalDays
                // 30, elapsedDays 12, daysRemaining 18 and progress 100*(30-12)/30 = 60. Max(1, …)
                // prevents division by zero when expiry is on or before the issue date.
                var totalDays = Math.Max(1, expiresOn.DayNumber - payload.IssuedOn.DayNumber);
                // The clamp keeps progress within 0..100 before issue and after expiry.
                var elapsedDays = Math.Clamp(today.DayNumber - payload.IssuedOn.DayNumber, 0, totalDays);
                var daysRemaining = Math.Max(0, expiresOn.DayNumber - today.DayNumber);
                var progressPercent = 100.0 * (totalDays - elapsedDays) / totalDays;

                PlanText = payload.CustomerName;
                IsCustomerTextVisible = false;
                ExpiryText = _translate("Expire le", "Expires on") + $" {expiresOn:dd/MM/yyyy}";
                DaysRemainingText = _translate($"{daysRemaining} jours restants", $"{daysRemaining} days left");
                StatusBadgeText = licenseServerStatus.AllowsUse
                    ? _translate("Actif", "Active")
                    : licenseServerStatus.Status switch
                    {
                        LicenseServerValidationStatus.PaymentRequired => _translate("Paiement requis", "Payment required"),
                        LicenseServerValidationStatus.Suspended => _translate("Suspendu", "Suspended"),
                        LicenseServerValidationStatus.Expired => _translate("Expiré", "Expired"),
                        _ => _translate("À vérifier", "Needs check")
                    };
                ProgressPercent = progressPercent;
                // Manage is shown only for a usable license that is backed by a Stripe
                // subscription.
                IsManageButtonVisible = licenseServerStatus.AllowsUse && licenseServerStatus.HasStripeSubscription;

                // Fires when 1 to 5 days remain, for example "1 day" or "3 days", and never on the
                // last day, when daysRemaining is 0.
                if (licenseServerStatus.AllowsUse && daysRemaining > 0 && daysRemaining <= 5 && !_hasShownExpirySoonToast)
                {
                    _hasShownExpirySoonToast = true;
                    _showToast(_translate(
                        $"Ton abonnement expire dans {daysRemaining} jour{(daysRemaining > 1 ? "s" : string.Empty)}",
                        $"Your subscription expires in {daysRemaining} day{(daysRemaining > 1 ? "s" : string.Empty)}"));
                }

                if (licenseServerStatus.AllowsUse)
                    _ = LoadUsageAndActivationsAsync(payload.LicenseId);
                else
                {
                    IsUsageVisible = false;
                    IsActivationsVisible = false;
                }
                return;
            }

            // Reached when the license is null, invalid or has no payload.
            PlanText = _translate("Aucun plan actif", "No active plan");
            CustomerText = _translate("Active ta licence pour voir le détail de ton abonnement.", "Activate your license to see subscription details.");
            IsCustomerTextVisible = true;
            ExpiryText = string.Empty;
            DaysRemainingText = string.Empty;
            StatusBadgeText = _translate("Inactif", "Inactive");
            ProgressPercent = 0;
            IsManageButtonVisible = false;
            IsUsageVisible = false;
            IsActivationsVisible = false;
        }

        /// <summary>
        /// Loads usage first, then activations. If the usage call throws, activations are skipped.
        /// If usage comes back null, its fields keep their old values and activations still load.
        /// </summary>
        private async Task LoadUsageAndActivationsAsync(string licenseId)
        {
            var baseUri = _getLicenseServerBaseUri();
            if (baseUri is null)
                return;
            var apiToken = _getLicenseServerApiToken();
            var machineFingerprint = _getMachineFingerprint();
            try
            {
                var usage = await _billingClient.GetUsageAsync(BuildLicenseSubResourceUri(baseUri, licenseId, "usage", machineFingerprint, _licenseApplicationCode), apiToken);
                if (usage is not null)
                {
                    IsOverQuota = usage.OverQuota;
                    // Without a limit only the count is shown, for example "12 cases this month";
                    // with one it reads "12 / 50 cases this month".
                    UsageText = usage.CasesLimit is null
                        ? _translate($"{usage.CasesUsed} cas ce mois", $"{usage.CasesUsed} cases this month")
                        : _translate($"{usage.CasesUsed} / {usage.CasesLimit} cas ce mois", $"{usage.CasesUsed} / {usage.CasesLimit} cases this month");
                    IsUsageVisible = true;
                    // The upgrade button is offered only when over quota and the plan code is not
                    // PREMIUM, compared case-insensitively.
                    IsUpgradeButtonVisible = usage.OverQuota
                        && !string.Equals(usage.PlanCode, PremiumPlanCode, StringComparison.OrdinalIgnoreCase);
                }

                var activations = await _billingClient.GetActivationsAsync(BuildLicenseSubResourceUri(baseUri, licenseId, "activations", machineFingerprint, _licenseApplicationCode), apiToken);
                // Cleared before refilling so repeated loads do not duplicate rows.
                Activations.Clear();
                foreach (var activation in activations)
                {
                    // Flags the row for this machine by a case-insensitive fingerprint match.
                    var isCurrent = string.Equals(activation.MachineFingerprint, machineFingerprint, StringComparison.OrdinalIgnoreCase);
                    // Each row's disconnect callback is bound to this license id.
                    Activations.Add(new LicenseActivationItemViewModel(activation, isCurrent, activationId => DisconnectActivationAsync(licenseId, activationId)));
                }
                // An empty list hides the section.
                IsActivationsVisible = Activations.Count > 0;
            }
            catch (Exception ex)
            {
                // Logged only; no toast is shown for this background load.
                _logError($"{DateTime.Now:HH:mm} - Abonnement (usage/postes) - {ex.Message}");
            }
        }

        /// <summary>
        /// On success, shows a toast and reloads usage and activations. A false result changes
        /// nothing visible.
        /// </summary>
        private async Task DisconnectActivationAsync(string licenseId, Guid activationId)
        {
            var baseUri = _getLicenseServerBaseUri();
            if (baseUri is null)
                return;
            try
            {
                // Same path shape as BuildLicenseSubResourceUri with the activation id appended; a
                // Guid's default text needs no escaping.
                var uri = new Uri(baseUri, $"/api/client/licenses/{Uri.EscapeDataString(licenseId)}/activations/{activationId}?machineFingerprint={Uri.EscapeDataString(_getMachineFingerprint())}&applicationCode={Uri.EscapeDataString(_licenseApplicationCode)}");
                var result = await _billingClient.DisconnectActivationAsync(uri, _getLicenseServerApiToken());
                if (result)
                {
                    _showToast(_translate("Poste deconnecte", "Device disconnected"));
                    await LoadUsageAndActivationsAsync(licenseId);
                }
            }
            catch (Exception ex)
            {
                _showToast(_translate("Erreur : ", "Error: ") + ex.Message);
                _logError($"{DateTime.Now:HH:mm} - Abonnement (deconnexion poste) - {ex.Message}");
            }
        }

        /// <summary>
        /// Returns silently when there is no license id, unlike PayAsync.
        /// </summary>
        private async Task UpgradeAsync()
        {
            if (_licenseStatus?.Payload is not { } payload || string.IsNullOrWhiteSpace(payload.LicenseId))
                return;

            var baseUri = _getLicenseServerBaseUri();
            if (baseUri is null)
            {
                _showToast(_translate("Serveur de licence non configuré.", "License server not configured."));
                return;
            }

            // Cleared while the request runs; UpgradeCommand's CanExecute reads this flag.
            IsUpgradeButtonEnabled = false;
            try
            {
                var plan = await _billingClient.ChangePlanAsync(new Uri(baseUri, "/api/client/billing/change-plan"), _getLicenseServerApiToken(), new ChangePlanClientRequest
                {
                    LicenseId = payload.LicenseId,
                    PlanCode = PremiumPlanCode,
                    MachineFingerprint = _getMachineFingerprint(),
                    ApplicationCode = _licenseApplicationCode
                });
                // A null plan means the server did not change the tier.
                if (plan is null)
                {
                    _showToast(_translate("Impossible de changer de palier.", "Could not change plan."));
                    return;
                }

                // Hidden at once; the reload then recomputes visibility from fresh usage.
                IsUpgradeButtonVisible = false;
                _showToast(_translate("Passe à " + plan.DisplayName, "Switched to " + plan.DisplayName));
                await LoadUsageAndActivationsAsync(payload.LicenseId);
            }
            catch (Exception ex)
            {
                _showToast(_translate("Erreur : ", "Error: ") + ex.Message);
                _logError($"{DateTime.Now:HH:mm} - Abonnement (upgrade) - {ex.Message}");
            }
            finally
            {
                IsUpgradeButtonEnabled = true;
            }
        }

        /// <summary>
        /// The path starts with '/', so it replaces any path in the base URI. A licenseId of "a b"
        /// with resource "usage" gives
        /// "/api/client/licenses/a%20b/usage?machineFingerprint=…&amp;applicationCode=…".
        /// </summary>
        private static Uri BuildLicenseSubResourceUri(Uri baseUri, string licenseId, string resource, string machineFingerprint, string applicationCode)
            => new(baseUri, $"/api/client/licenses/{Uri.EscapeDataString(licenseId)}/{resource}?machineFingerprint={Uri.EscapeDataString(machineFingerprint)}&applicationCode={Uri.EscapeDataString(applicationCode)}");

        /// <summary>
        /// Requires an activated license and, unlike Manage and Upgrade, tells the user when it is
        /// missing.
        /// </summary>
        private async Task PayAsync()
        {
            if (_licenseStatus?.Payload is not { } payload
                || string.IsNullOrWhiteSpace(payload.LicenseId))
            {
                _showToast(_translate("Active d'abord ta licence pour t'abonner.", "Activate your license first to subscribe."));
                return;
            }

            var baseUri = _getLicenseServerBaseUri();
            if (baseUri is null)
            {
                _showToast(_translate("Serveur de licence non configuré.", "License server not configured."));
                return;
            }

            IsPayButtonEnabled = false;
            try
            {
                var checkoutUrl = await _billingClient.CreateCheckoutSessionAsync(
                    new Uri(baseUri, "/api/client/billing/checkout-session"),
                    _getLicenseServerApiToken(),
                    new CreateClientCheckoutSessionRequest
                    {
                        LicenseId = payload.LicenseId,
                        MachineFingerprint = _getMachineFingerprint(),
                        ApplicationCode = _licenseApplicationCode
                    });

                // A blank URL from the server is treated as failure, and no browser is opened.
                if (string.IsNullOrWhiteSpace(checkoutUrl))
                {
                    _showToast(_translate("Impossible de créer la session de paiement.", "Could not create the payment session."));
                    return;
                }

                // Runs before the browser launch, so it fires even if the launch then throws.
                _onPaymentFlowStarted();
                // UseShellExecute hands the URL to the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(checkoutUrl) { UseShellExecute = true });
                _showToast(_translate("Paiement ouvert dans le navigateur", "Payment opened in your browser"));
            }
            catch (Exception ex)
            {
                // Any failure, including the browser launch, ends in a toast and a log line.
                _showToast(_translate("Erreur Stripe : ", "Stripe error: ") + ex.Message);
                _logError($"{DateTime.Now:HH:mm} - Abonnement - {ex.Message}");
            }
            finally
            {
                // The finally block re-enables the button on every path, including the early
                // return inside the try.
                IsPayButtonEnabled = true;
            }
        }

        /// <summary>
        /// Works like PayAsync but opens the billing portal. It shows no success toast and returns
        /// silently without a license.
        /// </summary>
        private async Task ManageAsync()
        {
            if (_licenseStatus?.Payload is not { } payload || string.IsNullOrWhiteSpace(payload.LicenseId))
                return;
            var baseUri = _getLicenseServerBaseUri();
            if (baseUri is null)
            {
                _showToast(_translate("Serveur de licence non configuré.", "License server not configured."));
                return;
            }

            IsManageButtonEnabled = false;
            try
            {
                var url = await _billingClient.CreateBillingPortalSessionAsync(
                    new Uri(baseUri, "/api/client/billing/portal-session"),
                    _getLicenseServerApiToken(),
                    new CreateClientBillingPortalSessionRequest { LicenseId = payload.LicenseId, MachineFingerprint = _getMachineFingerprint(), ApplicationCode = _licenseApplicationCode });
                if (string.IsNullOrWhiteSpace(url))
                {
                    _showToast(_translate("Impossible d'ouvrir le portail Stripe.", "Could not open the Stripe portal."));
                    return;
                }
                _onPaymentFlowStarted();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _showToast(_translate("Erreur Stripe : ", "Stripe error: ") + ex.Message);
                _logError($"{DateTime.Now:HH:mm} - Abonnement - {ex.Message}");
            }
            finally
            {
                IsManageButtonEnabled = true;
            }
        }
    }
}
