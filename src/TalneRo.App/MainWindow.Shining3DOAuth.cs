/*
 * Decides from the window's checkboxes whether each lab platform prints case sheets or
 * auto-accepts cases, restores those checkboxes from saved UserSettings, picks each connector's
 * auth mode, and runs the Shining 3D OAuth flow. The authorization URL carries a PKCE challenge
 * derived from the fixed Shining3DCodeVerifier. The returned code is exchanged either directly, by
 * calling the token endpoint and then the two-step SDK connection handshake, or through the
 * license server, which returns the access token, group uuid and connection token in one response.
 * Server-side refresh stores the new token set and saves the secrets store.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors.Provisioning;
using TalneRo.Core.Connectors.OAuth;
using TalneRo.Core.Connectors.Shining3D;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// All three conditions must hold: the print rules allow printing at the current local time,
    /// the master checkbox is explicitly checked, and the platform box is not explicitly unchecked.
    /// An indeterminate (null) platform box therefore counts as on, while a null master box counts
    /// as off. Platforms not listed print whenever the first two conditions hold.
    /// </summary>
    private bool ShouldPrintCaseSheetForPlatform(LabPlatform platform)
        => _caseSheetPrintRules.IsPrintingAllowed(DateTimeOffset.Now)
            && PrintCaseSheetCheckBox.IsChecked == true
            && platform switch
            {
                LabPlatform.Medit => PrintSheetMeditCheckBox.IsChecked != false,
                LabPlatform.DsCore => PrintSheetDsCoreCheckBox.IsChecked != false,
                LabPlatform.Dexis => PrintSheetDexisCheckBox.IsChecked != false,
                LabPlatform.Shining3D => PrintSheetShiningCheckBox.IsChecked != false,
                LabPlatform.Alliedstar => PrintSheetAlliedstarCheckBox.IsChecked != false,
                _ => true
            };

    /// <summary>
    /// Unlike printing, auto-accept needs the platform box explicitly checked, so null counts as
    /// off. Platforms not listed always auto-accept.
    /// </summary>
    private bool ShouldAutoAcceptPlatform(LabPlatform platform)
        => platform switch
        {
            LabPlatform.Medit => MeditAutoAcceptCheckBox.IsChecked == true,
            LabPlatform.DsCore => DsCoreAutoAcceptCheckBox.IsChecked == true,
            LabPlatform.Dexis => DexisAutoAcceptCheckBox.IsChecked == true,
            LabPlatform.Shining3D => ShiningAutoAcceptCheckBox.IsChecked == true,
            LabPlatform.Alliedstar => AlliedstarAutoAcceptCheckBox.IsChecked == true,
            _ => true
        };

    /// <summary>
    /// A null (indeterminate) box counts as off.
    /// </summary>
    private bool ShouldSilentlyAcceptCasesBeforeServiceStart()
        => SilentHistoricalCaseAcceptanceCheckBox.IsChecked == true;

    private void ApplyPlatformFormatSettings(UserSettings settings)
    {
        // The platform strings are the keys looked up in settings.PlatformFormats, so they must
        // match the saved keys exactly.
        ApplyPlatformFormatSettings(settings, "Medit", MeditStlCheckBox, MeditPlyCheckBox);
        ApplyPlatformFormatSettings(settings, "DsCore", DsCoreStlCheckBox, DsCorePlyCheckBox, DsCoreExocadCheckBox);
        // Dexis passes null for the 3Shape PLY box, so that flag is never applied, and its OBJ and
        // XOrder boxes fill the last two positional slots.
        ApplyPlatformFormatSettings(settings, "Dexis", DexisStlCheckBox, DexisPlyCheckBox, DexisDentalProjectCheckBox, null, DexisObjCheckBox, DexisXOrderCheckBox);
        ApplyPlatformFormatSettings(settings, "Shining3D", ShiningStlCheckBox, ShiningPlyCheckBox, ShiningExocadCheckBox);
        // No 3Shape PLY box is passed for Shining3D, so this box is forced off on every load,
        // whatever was saved.
        ShiningThreeShapePlyCheckBox.IsChecked = false;
        ApplyPlatformFormatSettings(settings, "Alliedstar", AlliedstarStlCheckBox, AlliedstarPlyCheckBox);
    }

    /// <summary>
    /// With no saved entry for the platform it returns at once and the boxes keep their current
    /// state. Optional boxes that are null are skipped, so a platform only receives the format
    /// flags it shows.
    /// </summary>
    private static void ApplyPlatformFormatSettings(
        UserSettings settings,
        string platform,
        CheckBox stlCheckBox,
        CheckBox plyCheckBox,
        CheckBox? exocadCheckBox = null,
        CheckBox? threeShapePlyCheckBox = null,
        CheckBox? objCheckBox = null,
        CheckBox? xOrderCheckBox = null)
    {
        if (!settings.PlatformFormats.TryGetValue(platform, out var formatSettings))
        {
            return;
        }

        stlCheckBox.IsChecked = formatSettings.Stl;
        plyCheckBox.IsChecked = formatSettings.Ply;
        if (exocadCheckBox != null)
        {
            exocadCheckBox.IsChecked = formatSettings.Exocad;
        }

        if (threeShapePlyCheckBox != null)
        {
            threeShapePlyCheckBox.IsChecked = formatSettings.ThreeShapePly;
        }

        if (objCheckBox != null)
        {
            objCheckBox.IsChecked = formatSettings.Obj;
        }

        if (xOrderCheckBox != null)
        {
            xOrderCheckBox.IsChecked = formatSettings.XOrder;
        }
    }

    private void ApplyPrintCaseSheetPlatformSettings(UserSettings settings)
    {
        ApplyPrintCaseSheetPlatformSetting(settings, "Medit", PrintSheetMeditCheckBox);
        ApplyPrintCaseSheetPlatformSetting(settings, "DsCore", PrintSheetDsCoreCheckBox);
        ApplyPrintCaseSheetPlatformSetting(settings, "Dexis", PrintSheetDexisCheckBox);
        ApplyPrintCaseSheetPlatformSetting(settings, "Shining3D", PrintSheetShiningCheckBox);
        ApplyPrintCaseSheetPlatformSetting(settings, "Alliedstar", PrintSheetAlliedstarCheckBox);
    }

    /// <summary>
    /// A saved value is applied as is. A platform with no saved entry is turned on, whereas format
    /// settings leave boxes untouched when no entry exists.
    /// </summary>
    private static void ApplyPrintCaseSheetPlatformSetting(UserSettings settings, string platform, CheckBox checkBox)
    {
        if (settings.PrintCaseSheetsByPlatform.TryGetValue(platform, out var enabled))
        {
            checkBox.IsChecked = enabled;
            return;
        }

        checkBox.IsChecked = true;
    }

    /// <summary>
    /// A provisioned AuthMode wins and is normalized, so " pkce " becomes "PKCE". Blank or missing
    /// values fall back to the built-in per-platform default.
    /// </summary>
    private string GetPlatformConnectorAuthMode(LabPlatform platform)
    {
        var provisioned = GetProvisionedConnectorDefinition(platform);
        if (!string.IsNullOrWhiteSpace(provisioned?.AuthMode))
        {
            return provisioned.AuthMode.Trim().ToUpperInvariant();
        }

        return platform switch
        {
            LabPlatform.DsCore => "PKCE",
            LabPlatform.Alliedstar => ConnectorAuthModes.ServerProxy,
            _ => ConnectorAuthModes.LocalSecret
        };
    }

    /// <summary>
    /// Returns false without contacting the server when no base URI can be built or no license
    /// payload is loaded. The bare catch turns any failure, including cancellation, into false, so
    /// callers cannot tell why a refresh failed.
    /// </summary>
    private async Task<bool> RefreshPlatformAccessTokenViaServerAsync(LabPlatform platform, CancellationToken cancellationToken)
    {
        if (!TryBuildLicenseServerBaseUri(out var baseUri) || _licenseStatus.Payload == null)
        {
            return false;
        }

        try
        {
            var serverAccessToken = await GetConnectorServerAccessTokenAsync();
            // The URL path uses the lowercased platform code, while the request body carries the
            // code unchanged.
            var response = await _connectorProvisioningClient.RefreshOAuthTokenAsync(
                new Uri(baseUri, "/api/client/connectors/" + platform.Code().ToLowerInvariant() + "/oauth/refresh"),
                serverAccessToken,
                new ConnectorOAuthRefreshRequest
                {
                    LicenseId = _licenseStatus.Payload.LicenseId,
                    MachineFingerprint = GetMachineFingerprint(),
                    ApplicationCode = LicenseApplicationCode,
                    PlatformCode = platform.Code()
                },
                cancellationToken);
            // An empty access token counts as failure, and the stored tokens are left as they
            // were.
            if (response == null || string.IsNullOrWhiteSpace(response.AccessToken))
            {
                return false;
            }

            // The new set carries no refresh token. ReceivedAtUtc is stamped locally so that
            // ExpiresInSeconds can be measured from now.
            SetPlatformTokens(platform, new OAuthTokenSet
            {
                AccessToken = response.AccessToken,
                TokenType = response.TokenType,
                Scope = response.Scope,
                ExpiresInSeconds = response.ExpiresInSeconds,
                ReceivedAtUtc = DateTimeOffset.UtcNow
            });
            // Saves the whole secrets object so that the refreshed token persists.
            _secretsStore.Save(_secrets);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ShiningPlatformCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the card only opens the credentials dialog while the platform is unconfigured.
        // The settings button below always opens it.
        if (IsPlatformConfigured(LabPlatform.Shining3D))
        {
            return;
        }

        OpenPlatformCredentials(LabPlatform.Shining3D);
    }
    private void SettingsShiningConnectionButton_Click(object sender, RoutedEventArgs e)
        => OpenPlatformCredentials(LabPlatform.Shining3D);

    /// <summary>
    /// Returns false when no app id is stored yet, so a first entry does not count as a change. The
    /// comparison is case-sensitive against the trimmed new id, so "abc" versus "ABC" counts as
    /// changed here but is not a conflict in HasShining3DLocalAppIdConflict.
    /// </summary>
    private bool HasShining3DAppIdChanged(string newAppId)
    {
        var current = GetLocalShining3DAppId();
        return !string.IsNullOrWhiteSpace(current) && !current.Equals(newAppId.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Only in-memory state changes here. Nothing is saved to the secrets store.
    /// </summary>
    private void ClearShining3DAuthorizationTokens()
    {
        ClearPlatformTokens(LabPlatform.Shining3D);
        _secrets.Shining3D.ConnectionTokenProtected = null;
    }

    /// <summary>
    /// The local id wins. Otherwise the fallback workspace is tried, its secrets AppId first and
    /// then its platform client id, and the method returns null if that workspace cannot be loaded.
    /// </summary>
    private string? GetShining3DAppIdForDisplay()
    {
        var localAppId = GetLocalShining3DAppId();
        if (!string.IsNullOrWhiteSpace(localAppId))
        {
            return localAppId;
        }

        return TryLoadCodexWorkspaceFallbackSettings(out var fallbackSecrets, out var fallbackSettings)
            ? FirstNonEmpty(fallbackSecrets.Shining3D.AppId, TryGetDictionaryValue(fallbackSettings.PlatformClientIds, PlatformKey(LabPlatform.Shining3D)))
            : null;
    }

    /// <summary>
    /// The platform client id takes precedence over the app id kept in the Shining3D secrets.
    /// </summary>
    private string? GetLocalShining3DAppId()
        => FirstNonEmpty(GetPlatformClientId(LabPlatform.Shining3D), _secrets.Shining3D.AppId);

    /// <summary>
    /// A conflict exists only when both values are non-blank and differ ignoring case. A single set
    /// value is never a conflict.
    /// </summary>
    private bool HasShining3DLocalAppIdConflict()
    {
        var platformAppId = GetPlatformClientId(LabPlatform.Shining3D);
        var legacyAppId = _secrets.Shining3D.AppId;
        return !string.IsNullOrWhiteSpace(platformAppId)
            && !string.IsNullOrWhiteSpace(legacyAppId)
            && !string.Equals(platformAppId, legacyAppId, StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildShining3DAuthorizationUrl(
        string appId,
        string? authorizationEndpoint = null,
        string? dentalCloudBaseUrl = null)
    {
        // The challenge is base64url(SHA256(Shining3DCodeVerifier)), and the same constant is sent as
        // codeVerifier in both exchange paths, so all three uses must keep the identical value or
        // the token exchange will not match the challenge.
        var challenge = Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(Shining3DCodeVerifier)));
        // The camelCase parameter names and the fixed third-user fields form the query the Dental
        // Cloud authorization page reads.
        var parameters = new Dictionary<string, string?>
        {
            ["codeChallenge"] = challenge,
            ["codeChallengeMethod"] = "S256",
            ["redirectUri"] = Shining3DRedirectUri,
            ["responseType"] = "code",
            ["appId"] = appId,
            ["thirdUserID"] = "talnero-desktop",
            ["thirdUserName"] = "TalneRo"
        };

        var endpoint = FirstNonEmpty(
            authorizationEndpoint,
            string.IsNullOrWhiteSpace(dentalCloudBaseUrl) ? null : dentalCloudBaseUrl.TrimEnd('/') + "/p/index",
            Shining3DDefaultDentalCloudAuthorizationEndpoint);
        return endpoint + "?" + BuildQueryString(parameters);
    }

    /// <summary>
    /// Direct exchange: posts the code and verifier to the domain's token endpoint, validates both
    /// the HTTP status and the JSON status, then fetches the SDK connection token with the app key
    /// and public key before returning all three values together.
    /// </summary>
    private async Task<Shining3DOAuthExchangeResult> ExchangeShining3DOAuthCodeAsync(
        string appId,
        string appKey,
        string connectionPublicKey,
        string code,
        string domain,
        CancellationToken cancellationToken)
    {
        var domainBase = domain.TrimEnd('/');
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            domainBase + "/u/sdk/oauth2/token");
        request.Headers.TryAddWithoutValidation("X-Auth-AppID", appId);
        request.Content = new StringContent(
            JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["code"] = code,
                ["codeVerifier"] = Shining3DCodeVerifier,
                ["grantType"] = "authorizationCode",
                ["redirectUri"] = Shining3DRedirectUri,
                ["responseType"] = "token"
            }),
            Encoding.UTF8,
            "application/json");

        using var httpClient = new HttpClient();
        using var response = await httpClient.SendAsync(request, cancellationToken);
        var rawJson = await response.Content.ReadAsStringAsync(cancellationToken);
        // A non-success HTTP status throws with the code, reason and raw body, before any JSON
        // parsing.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"{(int)response.StatusCode} {response.ReasonPhrase}: {rawJson}");
        }

        using var document = JsonDocument.Parse(rawJson);
        var root = document.RootElement;
        // An HTTP 200 is not enough: the body's status must equal "success" ignoring case, or the
        // error code and result are thrown.
        var status = ReadJsonString(root, "status");
        if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
        {
            var errorCode = ReadJsonString(root, "code");
            var result = root.TryGetProperty("result", out var failedResult) ? failedResult.ToString() : rawJson;
            throw new InvalidOperationException($"status={status ?? "unknown"} code={errorCode ?? "unknown"} result={result}");
        }

        // Token fields are read from "result" when present, otherwise from the root object.
        var tokenPayload = root.TryGetProperty("result", out var resultElement) ? resultElement : root;
        // A missing accessToken becomes an empty string instead of throwing.
        var accessToken = ReadJsonString(tokenPayload, "accessToken") ?? string.Empty;
        var refreshToken = ReadJsonString(tokenPayload, "refreshToken");
        var expiry = ReadJsonString(tokenPayload, "accessExpiry");
        var expiresIn = TryComputeExpiresInSeconds(expiry);
        // The group uuid is the first factory orgCode that is not blank, or null if there is none.
        var groupUuid = ReadFirstShiningFactoryOrgCode(tokenPayload);
        // Runs only after a successful token exchange. If the handshake throws, the access token
        // just obtained is discarded with it.
        var connectionToken = await RequestShining3DSdkConnectionTokenAsync(appId, appKey, connectionPublicKey, domain, cancellationToken);
        return new Shining3DOAuthExchangeResult(
            new OAuthTokenSet
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                TokenType = "Bearer",
                ExpiresInSeconds = expiresIn,
                ReceivedAtUtc = DateTimeOffset.UtcNow
            },
            groupUuid,
            connectionToken);
    }

    /// <summary>
    /// Server-side exchange: the license server performs the token and connection steps and returns
    /// everything in one response. Failures throw messages localized through T.
    /// </summary>
    private async Task<Shining3DOAuthExchangeResult> ExchangeShining3DOAuthCodeViaServerAsync(
        string code,
        string domain,
        CancellationToken cancellationToken)
    {
        if (!TryBuildLicenseServerBaseUri(out var baseUri))
        {
            throw new InvalidOperationException(T(
                "Serveur de licence indisponible pour l'échange Shining 3D.",
                "License server is unavailable for Shining 3D exchange."));
        }

        var serverAccessToken = await GetConnectorServerAccessTokenAsync();
        var response = await _connectorProvisioningClient.ExchangeOAuthCodeAsync(
            new Uri(baseUri, "/api/client/connectors/shining3d/oauth/exchange"),
            serverAccessToken,
            new ConnectorOAuthExchangeRequest
            {
                LicenseId = _licenseStatus.Payload?.LicenseId ?? string.Empty,
                MachineFingerprint = GetMachineFingerprint(),
                ApplicationCode = LicenseApplicationCode,
                PlatformCode = LabPlatform.Shining3D.Code(),
                AuthorizationCode = code,
                RedirectUri = Shining3DRedirectUri,
                CodeVerifier = Shining3DCodeVerifier,
                Domain = domain
            },
            cancellationToken);

        // Both the access token and the connection token are required. GroupUuid may still be
        // null.
        if (response == null || string.IsNullOrWhiteSpace(response.AccessToken) || string.IsNullOrWhiteSpace(response.ConnectionToken))
        {
            throw new InvalidOperationException(T(
                "Réponse Shining 3D serveur invalide.",
                "Invalid Shining 3D server response."));
        }

        return new Shining3DOAuthExchangeResult(
            new OAuthTokenSet
            {
                AccessToken = response.AccessToken,
                TokenType = response.TokenType,
                Scope = response.Scope,
                ExpiresInSeconds = response.ExpiresInSeconds,
                ReceivedAtUtc = DateTimeOffset.UtcNow
            },
            response.GroupUuid,
            response.ConnectionToken);
    }

    /// <summary>
    /// Two-step handshake: a GET to dynamicEncodeToken returns a CSRF token, which is sent with the
    /// app key and app id to auth/connect along with the public key. The success result of that
    /// second call is the connection token.
    /// </summary>
    private static async Task<string> RequestShining3DSdkConnectionTokenAsync(
        string? appId,
        string? appKey,
        string connectionPublicKey,
        string? domain,
        CancellationToken cancellationToken)
    {
        // Checked before any network call, so a missing public key fails without contacting the
        // server.
        if (string.IsNullOrWhiteSpace(connectionPublicKey))
        {
            throw new InvalidOperationException("Public Key Shining 3D manquante pour generer le token SDK.");
        }

        using var httpClient = new HttpClient();
        var domainBase = domain!.TrimEnd('/');

        using var csrfRequest = new HttpRequestMessage(
            HttpMethod.Get,
            domainBase + "/sdk/auth/dynamicEncodeToken");
        csrfRequest.Headers.TryAddWithoutValidation("X-Auth-AppID", appId);
        using var csrfResponse = await httpClient.SendAsync(csrfRequest, cancellationToken);
        var csrfRawJson = await csrfResponse.Content.ReadAsStringAsync(cancellationToken);
        if (!csrfResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"dynamicEncodeToken Shining 3D impossible : {(int)csrfResponse.StatusCode} {csrfResponse.ReasonPhrase}: {csrfRawJson}");
        }

        // The CSRF value is the success result string. It is empty if the result field is absent
        // or null.
        var csrfToken = ReadShining3DSuccessString(csrfRawJson, "/sdk/auth/dynamicEncodeToken");

        using var connectRequest = new HttpRequestMessage(
            HttpMethod.Post,
            domainBase + "/sdk/auth/connect");
        // All three auth headers go on the connect request, while the first request carried only
        // the app id.
        connectRequest.Headers.TryAddWithoutValidation("X-Auth-CSRF", csrfToken);
        connectRequest.Headers.TryAddWithoutValidation("X-Auth-AppKey", appKey);
        connectRequest.Headers.TryAddWithoutValidation("X-Auth-AppID", appId);
        connectRequest.Content = new StringContent(
            JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["publicKey"] = connectionPublicKey
            }),
            Encoding.UTF8,
            "application/json");

        using var connectResponse = await httpClient.SendAsync(connectRequest, cancellationToken);
        var connectRawJson = await connectResponse.Content.ReadAsStringAsync(cancellationToken);
        // HTTP failures here throw with the endpoint name, so a failure can be traced to the first
        // or the second step.
        if (!connectResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"auth/connect Shining 3D impossible : {(int)connectResponse.StatusCode} {connectResponse.ReasonPhrase}: {connectRawJson}");
        }

        return ReadShining3DSuccessString(connectRawJson, "/sdk/auth/connect");
    }

    /// <summary>
    /// A status other than "success" throws with the endpoint and result. A missing or null result
    /// gives an empty string, a JSON string is returned unquoted, and any other kind is returned as
    /// raw JSON text, so {"a":1} comes back as that text.
    /// </summary>
    private static string ReadShining3DSuccessString(string rawJson, string endpoint)
    {
        using var document = JsonDocument.Parse(rawJson);
        var root = document.RootElement;
        var status = ReadJsonString(root, "status");
        if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
        {
            var result = root.TryGetProperty("result", out var failedResult) ? failedResult.ToString() : rawJson;
            throw new InvalidOperationException($"{endpoint} Shining 3D refuse : status={status ?? "unknown"} result={result}");
        }

        if (!root.TryGetProperty("result", out var resultElement)
            || resultElement.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return string.Empty;
        }

        return resultElement.ValueKind == JsonValueKind.String
            ? resultElement.GetString() ?? string.Empty
            : resultElement.ToString();
    }

    /// <summary>
    /// Returns null when "factories" is absent or not an array. Entries without a usable orgCode
    /// are skipped, so with [{}, {"orgCode":"F1"}] the result is "F1".
    /// </summary>
    private static string? ReadFirstShiningFactoryOrgCode(JsonElement result)
    {
        if (!result.TryGetProperty("factories", out var factories) || factories.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var factory in factories.EnumerateArray())
        {
            var orgCode = ReadJsonString(factory, "orgCode");
            if (!string.IsNullOrWhiteSpace(orgCode))
            {
                return orgCode;
            }
        }

        return null;
    }
}
