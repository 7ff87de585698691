/*
 * Runs the browser-based OAuth sign-in for lab platforms, keeps their access tokens usable, and
 * starts and drives case monitoring. A sign-in first resolves the platform configuration together
 * with any local endpoint overrides. It then waits for the redirect callback while the browser is
 * open, and exchanges the code either directly or through the server proxy. It proves the token
 * with a platform API call and only after that stores the tokens, secrets and settings.
 * GetUsablePlatformAccessTokenAsync refreshes a missing or soon-expiring token before returning
 * it, and DS Core refresh outcomes go to the technical log with long token-like text redacted.
 * Monitoring starts after license and destination checks, resets its per-run polling state, and
 * then repeats through a timer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TalneRo.Core.Cases;
using TalneRo.Core.Connectors;
using TalneRo.Core.Connectors.OAuth;
using TalneRo.Core.Connectors.Provisioning;
using TalneRo.Infrastructure.Connectors.DsCore;
using TalneRo.Infrastructure.Connectors.Dexis;
using TalneRo.Infrastructure.Connectors.Medit;
using TalneRo.Infrastructure.Logging;
using TalneRo.Infrastructure.OAuth;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Full sign-in flow for one platform; each early return or caught exception leaves a message
    /// in the overlay's info or error text and keeps the overlay open, while success persists
    /// everything and closes it.
    /// </summary>
    private async Task StartOAuthConnectionAsync(LabPlatform platform)
    {
        var configuration = PlatformOAuthDefaults.Get(platform);
        if (configuration is null)
        {
            PlatformCredentialsInfoTextBlock.Text = T(
                "La connexion API de cette plateforme sera ajoutée après validation du partenaire.",
                "This platform API connection will be added after partner validation.");
            return;
        }

        // Overrides must be applied before the usability check, because a local override file can
        // supply the endpoints that the built-in defaults lack.
        configuration = ApplyPlatformEndpointOverrides(configuration);
        if (!configuration.HasUsableEndpoints)
        {
            PlatformCredentialsInfoTextBlock.Text = T(
                "Connexion préparée. Il manque encore une URL API confirmée par le partenaire pour lancer le test.",
                "Connection prepared. A partner-confirmed API URL is still required before starting the test.");
            return;
        }

        var clientId = GetPlatformClientId(platform);
        var clientSecret = GetPlatformClientSecret(platform);
        var authMode = GetPlatformConnectorAuthMode(platform);
        if (string.IsNullOrWhiteSpace(clientId))
        {
            PlatformCredentialsErrorTextBlock.Text = T("Identifiants incomplets.", "Incomplete credentials.");
            return;
        }

        // A client secret is only demanded when the provider expects it in the POST body and the
        // exchange is done locally; in server-proxy mode the secret is not needed on this machine.
        if (configuration.ClientAuthenticationMethod == OAuthClientAuthenticationMethod.ClientSecretPost &&
            !string.Equals(authMode, ConnectorAuthModes.ServerProxy, StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(clientSecret))
        {
            PlatformCredentialsErrorTextBlock.Text = T("Client secret manquant.", "Missing client secret.");
            return;
        }

        try
        {
            PlatformCredentialsErrorTextBlock.Text = string.Empty;
            PlatformCredentialsInfoTextBlock.Text = T("Ouverture de la connexion dans le navigateur...", "Opening browser sign-in...");
            // The PKCE verifier stays in memory for the code exchange, while only its challenge
            // and the random state value travel in the browser URL.
            var pkce = OAuthPkceChallenge.Create();
            var state = OAuthPkceChallenge.CreateState();
            var authorizationUrl = OAuthAuthorizationUrlBuilder.Build(configuration, clientId, pkce.CodeChallenge, state);
            // One five-minute token bounds both the callback wait and the token exchange, so a
            // user who never finishes signing in ends in the OperationCanceledException branch.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // The listener is started before the browser opens so that a fast redirect cannot
            // arrive before anything is listening on the redirect URI.
            var callbackTask = _oauthCallbackListener.WaitForCallbackAsync(configuration.RedirectUri, TimeSpan.FromMinutes(5), cancellation.Token);
            // UseShellExecute must be true for a URL to open in the default browser; with it
            // false, .NET tries to run the URL as an executable.
            Process.Start(new ProcessStartInfo(authorizationUrl) { UseShellExecute = true });

            var callback = await callbackTask;
            // The state is compared ordinally with the value sent out, so a callback that belongs
            // to a different or forged request is rejected even when it reports success.
            if (!callback.IsSuccess || !string.Equals(callback.State, state, StringComparison.Ordinal))
            {
                PlatformCredentialsErrorTextBlock.Text = callback.Error ?? T("Connexion interrompue ou retour OAuth invalide.", "Connection interrupted or invalid OAuth callback.");
                return;
            }

            PlatformCredentialsInfoTextBlock.Text = T("Connexion reçue. Validation du token...", "Connection received. Validating token...");
            var tokenSet = string.Equals(authMode, ConnectorAuthModes.ServerProxy, StringComparison.OrdinalIgnoreCase)
                ? await ExchangeAuthorizationCodeViaServerAsync(platform, callback.Code, configuration.RedirectUri, pkce.CodeVerifier, cancellation.Token)
                : await _oauthTokenExchangeClient.ExchangeAuthorizationCodeAsync(
                    configuration,
                    clientId,
                    clientSecret ?? string.Empty,
                    callback.Code,
                    pkce.CodeVerifier,
                    cancellation.Token);
            // If the token response omits a scope, the configured scope is assumed; it is checked
            // for Medit and written back into the token set so that later refreshes and checks see
            // a scope.
            var tokenScope = string.IsNullOrWhiteSpace(tokenSet.Scope) ? configuration.Scope : tokenSet.Scope;
            ValidateMeditScopesOrThrow(platform, tokenScope);
            if (string.IsNullOrWhiteSpace(tokenSet.Scope) && !string.IsNullOrWhiteSpace(tokenScope))
            {
                tokenSet = tokenSet with { Scope = tokenScope };
            }
            // Tokens are stored only after this live API check passes, so a token that the
            // platform rejects never replaces the saved one.
            await ValidatePlatformConnectionAsync(platform, tokenSet, clientId, cancellation.Token);
            SetPlatformTokens(platform, tokenSet);
            _secretsStore.Save(_secrets);
            SaveCurrentSettings();
            ClearPlatformReconnectRequired(platform);
            PlatformCredentialsInfoTextBlock.Text = T("Connexion API validée.", "API connection validated.");
            RefreshPlatformConnectionCards();
            ClosePlatformCredentialsOverlay();
        }
        catch (OperationCanceledException)
        {
            // Reached when the five-minute timeout fires during the callback wait, the exchange or
            // the validation call.
            PlatformCredentialsErrorTextBlock.Text = T("Temps d'attente dépassé pendant la connexion.", "Connection timed out.");
        }
        catch (OAuthTokenRequestException ex) when (platform == LabPlatform.DsCore && ex.StatusCode == HttpStatusCode.NotFound)
        {
            PlatformCredentialsErrorTextBlock.Text = T(
                "Connexion DS Core reçue, mais la validation du token renvoie une route introuvable. Vérifie l'environnement DS Core configuré.",
                "DS Core connection received, but token validation returned a missing route. Check the configured DS Core environment.");
        }
        catch (OAuthTokenRequestException ex)
        {
            PlatformCredentialsErrorTextBlock.Text = T("Connexion reçue, mais la validation API a échoué : ", "Connection received, but API validation failed: ") + $"{(int)ex.StatusCode} {ex.ReasonPhrase}";
        }
        catch (TalneRo.Infrastructure.Connectors.DsCore.DsCoreApiException ex) when (platform == LabPlatform.DsCore && IsAuthorizationError(ex))
        {
            // An authorization failure from the DS Core API right after a fresh sign-in is handled
            // like an expired session before the user is told to reconnect.
            HandleExpiredDsCoreSession();
            PlatformCredentialsErrorTextBlock.Text = T(
                "Connexion DS Core recue, mais l'API refuse toujours cette session. Verifie le bon compte labo DS Core et l'environnement configure, puis relance la connexion.",
                "DS Core connection was received, but the API still rejects this session. Check the correct DS Core lab account and the configured environment, then reconnect.");
        }
        catch (Exception ex)
        {
            PlatformCredentialsErrorTextBlock.Text = T("Connexion API impossible pour le moment : ", "API connection failed for now: ") + ex.Message;
        }
    }

    /// <summary>
    /// Turns an absolute expiry text into seconds from now, truncated and never below 1; for
    /// example an expiry 90.7 s ahead gives 90, and one already past gives 1. Unparseable text
    /// gives null.
    /// </summary>
    private static int? TryComputeExpiresInSeconds(string absoluteExpiry)
    {
        return DateTimeOffset.TryParse(absoluteExpiry, out var expiry)
            ? (int)Math.Max(1, (expiry - DateTimeOffset.UtcNow).TotalSeconds)
            : null;
    }

    /// <summary>
    /// Escapes keys and values separately and joins them with &amp;; for example {"a b": "x&amp;y"}
    /// becomes a%20b=x%26y, and an empty dictionary gives an empty string.
    /// </summary>
    private static string BuildQueryString(IReadOnlyDictionary<string, string> parameters)
    {
        return string.Join(
            "&",
            parameters.Select(pair =>
                Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
    }

    /// <summary>
    /// Converts standard Base64 to its URL-safe form; for example bytes FB FF give "+/8=", which
    /// becomes "-_8".
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Returns the first non-blank argument whose decrypted form is also non-blank. The value is
    /// returned still protected, not decrypted, and null is returned when none qualifies.
    /// </summary>
    private static string? TryGetReadableProtectedSecret(params string[] protectedValues)
    {
        foreach (var protectedValue in protectedValues)
        {
            if (string.IsNullOrWhiteSpace(protectedValue))
            {
                continue;
            }

            var secret = WindowsSecretProtector.Unprotect(protectedValue);
            if (!string.IsNullOrWhiteSpace(secret))
            {
                return protectedValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Proves a freshly issued token with a real API call per platform; platforms other than DS
    /// Core, Dexis and Medit pass without any check.
    /// </summary>
    private async Task ValidatePlatformConnectionAsync(LabPlatform platform, OAuthTokenSet tokenSet, string clientId, CancellationToken cancellationToken)
    {
        if (platform == LabPlatform.DsCore)
        {
            // For DS Core, listing orders proves read access, and the first order's details are
            // fetched as a second check; an account with no orders still passes.
            var orders = await ListDsCoreOrdersWithTokenAsync(tokenSet.AccessToken, null, cancellationToken);
            var firstOrder = orders.Orders.FirstOrDefault();
            if (firstOrder is not null)
            {
                await GetDsCoreOrderWithTokenAsync(tokenSet.AccessToken, firstOrder.Id, cancellationToken);
            }

            return;
        }

        if (platform == LabPlatform.Dexis)
        {
            // In server-proxy mode the Dexis check is skipped here, since the local app has no
            // direct Dexis credentials to test with.
            if (UsesServerProxyMode(platform))
            {
                return;
            }

            var apiKey = GetPlatformApiKey(LabPlatform.Dexis);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException(T("API key Dexis manquante.", "Missing Dexis API key."));
            }

            using var httpClient = new HttpClient();
            var dexisClient = new DexisApiClient(httpClient, CreateDexisApiOptions());
            // Dexis needs both the OAuth token and a separately entered API key; the account call
            // serves only as a check, and its result is discarded.
            _ = await dexisClient.GetAccountAsync(new DexisAuthorizationContext(tokenSet.AccessToken, apiKey), cancellationToken);
            return;
        }

        if (platform == LabPlatform.Medit)
        {
            ValidateMeditScopesOrThrow(platform, tokenSet.Scope);
            using var httpClient = new HttpClient();
            var meditClient = new MeditApiClient(httpClient, CreateMeditApiOptions());
            var currentUser = await meditClient.GetCurrentUserAsync(tokenSet.AccessToken, clientId, cancellationToken);
            // A Medit account must belong to a lab group, and that group UUID is saved for later
            // calls; an account without a group fails validation, so its tokens are not stored.
            if (string.IsNullOrWhiteSpace(currentUser.Group?.Uuid))
            {
                throw new InvalidOperationException(T(
                    "Connexion Medit recue, mais aucun laboratoire/groupe n'a ete trouve sur ce compte.",
                    "Medit connection received, but no lab/group was found for this account."));
            }

            SetPlatformGroupUuid(platform, currentUser.Group.Uuid);
        }
    }

    /// <summary>
    /// Each non-blank override field, trimmed, replaces its default, and blank fields keep the
    /// default; the result is a copy made with a record with-expression, so the input configuration
    /// is not changed.
    /// </summary>
    private OAuthProviderConfiguration ApplyPlatformEndpointOverrides(OAuthProviderConfiguration configuration)
    {
        var endpointOverride = GetPlatformEndpointOverride(configuration.Platform);
        if (endpointOverride is null)
        {
            return configuration;
        }

        var authorizationEndpoint = string.IsNullOrWhiteSpace(endpointOverride.AuthorizationEndpoint)
            ? configuration.AuthorizationEndpoint
            : endpointOverride.AuthorizationEndpoint.Trim();
        var tokenEndpoint = string.IsNullOrWhiteSpace(endpointOverride.TokenEndpoint)
            ? configuration.TokenEndpoint
            : endpointOverride.TokenEndpoint.Trim();
        var refreshTokenEndpoint = string.IsNullOrWhiteSpace(endpointOverride.RefreshTokenEndpoint)
            ? configuration.RefreshTokenEndpoint
            : endpointOverride.RefreshTokenEndpoint.Trim();
        if (configuration.Platform == LabPlatform.Medit)
        {
            authorizationEndpoint = NormalizeMeditOAuthEndpoint(authorizationEndpoint);
            tokenEndpoint = NormalizeMeditOAuthEndpoint(tokenEndpoint);
            // The refresh endpoint may legitimately be blank, so it is only normalized when
            // present, unlike the two endpoints that are always required.
            if (!string.IsNullOrWhiteSpace(refreshTokenEndpoint))
            {
                refreshTokenEndpoint = NormalizeMeditOAuthEndpoint(refreshTokenEndpoint);
            }
        }

        return configuration with
        {
            AuthorizationEndpoint = authorizationEndpoint,
            TokenEndpoint = tokenEndpoint,
            RefreshTokenEndpoint = refreshTokenEndpoint,
            RedirectUri = string.IsNullOrWhiteSpace(endpointOverride.RedirectUri)
                ? configuration.RedirectUri
                : endpointOverride.RedirectUri.Trim()
        };
    }

    /// <summary>
    /// Reads the override JSON file on every call; a missing file, unreadable JSON or a platform
    /// outside the three handled ones all yield null, so that callers fall back to the defaults.
    /// </summary>
    private static PlatformEndpointOverride? GetPlatformEndpointOverride(LabPlatform platform)
    {
        try
        {
            var path = GetPlatformEndpointOverridesFilePath();
            if (!File.Exists(path))
            {
                return null;
            }

            var overrides = JsonSerializer.Deserialize<PlatformEndpointOverrides>(File.ReadAllText(path), EndpointOverrideJsonOptions);
            return platform switch
            {
                LabPlatform.DsCore => overrides?.DsCore,
                LabPlatform.Medit => overrides?.Medit,
                LabPlatform.Dexis => overrides?.Dexis,
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The DS Core order Id fills both identifier positions of the summary, next to the
    /// human-readable id.
    /// </summary>
    private static PlatformCaseSummary ToPlatformCaseSummary(DsCoreOrderSummary order)
    {
        return new PlatformCaseSummary(
            LabPlatform.DsCore,
            order.Id,
            order.Id,
            order.ReadableId,
            order.DentistName,
            order.PatientName,
            order.CreatedAt,
            order.State,
            order.UpdatedAt,
            order.RawPayload);
    }

    /// <summary>
    /// Yields the token as stored first, then a "Bearer "-prefixed form unless one is already
    /// present; for example "abc" yields "abc" and then "Bearer abc", while "Bearer abc" yields
    /// only itself.
    /// </summary>
    private static IEnumerable<string> CreateAuthorizationHeaderCandidates(string accessToken)
    {
        yield return accessToken;
        if (!accessToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            yield return $"Bearer {accessToken}";
        }
    }

    /// <summary>
    /// A refresh is attempted when the token is blank or expires within the platform's lead time;
    /// for DS Core, an expiry 20 s away is inside the 30 s lead time and so triggers one. Without a
    /// stored expiry, only a blank token triggers a refresh.
    /// </summary>
    private async Task<string> GetUsablePlatformAccessTokenAsync(LabPlatform platform, CancellationToken cancellationToken)
    {
        var accessToken = GetPlatformAccessToken(platform);
        var expiresAtUtc = GetPlatformAccessTokenExpiresAtUtc(platform);
        var refreshLeadTime = GetPlatformAccessTokenRefreshLeadTime(platform);
        if (string.IsNullOrWhiteSpace(accessToken) ||
            (expiresAtUtc.HasValue && expiresAtUtc.Value <= DateTimeOffset.UtcNow.Add(refreshLeadTime)))
        {
            if (await TryRefreshPlatformAccessTokenAsync(platform, cancellationToken))
            {
                accessToken = GetPlatformAccessToken(platform);
            }
        }

        // When the refresh fails, the previously stored non-blank token is still returned, and an
        // exception is thrown only when no token is available at all.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            return accessToken;
        }

        throw new InvalidOperationException(platform switch
        {
            LabPlatform.DsCore => T("Aucun token DS Core valide enregistré. Relance la connexion DS Core.", "No valid DS Core token saved. Reconnect DS Core."),
            LabPlatform.Dexis => T("Aucun token Dexis valide enregistré. Relance la connexion Dexis.", "No valid Dexis token saved. Reconnect Dexis."),
            _ => T("Aucun token plateforme valide enregistré. Relance la connexion.", "No valid platform token saved. Reconnect the platform.")
        });
    }

    /// <summary>
    /// DS Core refreshes only 30 seconds before expiry, while the other platforms refresh 5 minutes
    /// ahead.
    /// </summary>
    private static TimeSpan GetPlatformAccessTokenRefreshLeadTime(LabPlatform platform)
    {
        return platform == LabPlatform.DsCore
            ? TimeSpan.FromSeconds(30)
            : TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Returns true only when new tokens were obtained and persisted. Missing prerequisites return
    /// false without a network call, and every failure, including a Medit scope rejection, is
    /// logged and turned into false.
    /// </summary>
    private async Task<bool> TryRefreshPlatformAccessTokenAsync(LabPlatform platform, CancellationToken cancellationToken)
    {
        if (UsesServerProxyMode(platform))
        {
            return await RefreshPlatformAccessTokenViaServerAsync(platform, cancellationToken);
        }

        var configuration = PlatformOAuthDefaults.Get(platform);
        var clientId = GetPlatformClientId(platform);
        var clientSecret = GetPlatformClientSecret(platform);
        var refreshToken = GetPlatformRefreshToken(platform);
        if (configuration is null ||
            string.IsNullOrWhiteSpace(clientId) ||
            configuration.ClientAuthenticationMethod == OAuthClientAuthenticationMethod.ClientSecretPost && string.IsNullOrWhiteSpace(clientSecret) ||
            string.IsNullOrWhiteSpace(refreshToken))
        {
            return false;
        }

        try
        {
            configuration = ApplyPlatformEndpointOverrides(configuration);
            var tokenSet = await _oauthTokenExchangeClient.RefreshAccessTokenAsync(
                configuration,
                clientId,
                clientSecret ?? string.Empty,
                refreshToken,
                cancellationToken);
            // Scope fallback order: the scope in the refresh response, then the previously stored
            // scope, then the configured default.
            var refreshedScope = !string.IsNullOrWhiteSpace(tokenSet.Scope)
                ? tokenSet.Scope
                : GetPlatformScope(platform) ?? configuration.Scope;
            ValidateMeditScopesOrThrow(platform, refreshedScope);
            if (string.IsNullOrWhiteSpace(tokenSet.Scope) && !string.IsNullOrWhiteSpace(refreshedScope))
            {
                tokenSet = tokenSet with { Scope = refreshedScope };
            }
            SetPlatformTokens(platform, tokenSet);
            _secretsStore.Save(_secrets);
            // The tokens are saved before logging, so a failure during logging cannot lose a
            // successful refresh.
            await LogPlatformTokenRefreshSuccessAsync(platform, tokenSet, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            await LogPlatformTokenRefreshFailureAsync(platform, ex, cancellationToken);
            return false;
        }
    }

    /// <summary>
    /// Logs only for DS Core; any logging error is swallowed so that it cannot turn a successful
    /// refresh into a failure.
    /// </summary>
    private static async Task LogPlatformTokenRefreshSuccessAsync(LabPlatform platform, OAuthTokenSet tokenSet, CancellationToken cancellationToken)
    {
        if (platform != LabPlatform.DsCore)
        {
            return;
        }

        try
        {
            var logWriter = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));
            // Only the lifetime and whether a new refresh token came back are logged, never the
            // token values themselves.
            var expiresInSeconds = tokenSet.ExpiresInSeconds?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";
            await logWriter.InfoAsync(
                $"dscore-token-refresh-ok expiresInSeconds={expiresInSeconds} refreshTokenReturned={!string.IsNullOrWhiteSpace(tokenSet.RefreshToken)}",
                cancellationToken);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Also limited to DS Core and also swallows its own errors, because it runs inside the refresh
    /// failure path.
    /// </summary>
    private static async Task LogPlatformTokenRefreshFailureAsync(LabPlatform platform, Exception exception, CancellationToken cancellationToken)
    {
        if (platform != LabPlatform.DsCore)
        {
            return;
        }

        try
        {
            var logWriter = new TechnicalLogWriter(Path.Combine(GetApplicationDataPath(), "Log"));
            await logWriter.ErrorAsync(BuildPlatformTokenRefreshFailureMessage(exception), exception, cancellationToken);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only token-endpoint errors add status, endpoint and a sanitized body; any other exception
    /// type gets the bare event name.
    /// </summary>
    private static string BuildPlatformTokenRefreshFailureMessage(Exception exception)
    {
        if (exception is not OAuthTokenRequestException tokenRequestException)
        {
            return "dscore-token-refresh-failed";
        }

        return "dscore-token-refresh-failed " +
            $"status={(int)tokenRequestException.StatusCode} " +
            $"endpoint={tokenRequestException.Endpoint} " +
            $"body={SanitizeTokenResponseForLog(tokenRequestException.ResponseBody)}";
    }

    /// <summary>
    /// Flattens line breaks so that the body fits on one log line and redacts long token-like runs
    /// on the full text. It then cuts the result to 500 characters plus "..."; a blank body is
    /// logged as "empty".
    /// </summary>
    private static string SanitizeTokenResponseForLog(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return "empty";
        }

        var singleLine = responseBody.Replace("\r", " ").Replace("\n", " ").Trim();
        singleLine = RedactLongTokenLikeValues(singleLine);
        return singleLine.Length <= 500 ? singleLine : singleLine[..500] + "...";
    }

    /// <summary>
    /// Scans for runs of token-like characters and flushes each run when a separator arrives, then
    /// flushes once more after the loop for a run that reaches the end. For example
    /// {"access_token":"&lt;100-char value&gt;"} becomes {"access_token":"[redacted-token]"}, while
    /// the 12-character key is kept.
    /// </summary>
    private static string RedactLongTokenLikeValues(string value)
    {
        var builder = new StringBuilder(value.Length);
        var tokenStart = -1;
        for (var index = 0; index < value.Length; index++)
        {
            if (IsTokenLikeCharacter(value[index]))
            {
                if (tokenStart < 0)
                {
                    tokenStart = index;
                }

                continue;
            }

            AppendTokenSafeSegment(value, builder, tokenStart, index);
            tokenStart = -1;
            builder.Append(value[index]);
        }

        AppendTokenSafeSegment(value, builder, tokenStart, value.Length);
        return builder.ToString();
    }

    /// <summary>
    /// A negative start means no run is open. Runs of 80 or more characters are replaced by a
    /// marker, so a 79-character run is kept and an 80-character one is redacted.
    /// </summary>
    private static void AppendTokenSafeSegment(string value, StringBuilder builder, int start, int end)
    {
        if (start < 0)
        {
            return;
        }

        var length = end - start;
        if (length >= 80)
        {
            builder.Append("[redacted-token]");
            return;
        }

        builder.Append(value, start, length);
    }

    private static bool IsTokenLikeCharacter(char character)
    {
        // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so those count toward a
        // run as well.
        return char.IsLetterOrDigit(character) || character is '-' or '.' or '_';
    }

    /// <summary>
    /// Clears every credential field, including the password boxes, so that values typed for one
    /// platform do not appear when the overlay opens for another.
    /// </summary>
    private void ClosePlatformCredentialsOverlay()
    {
        _credentialsOverlayPlatform = null;
        PlatformClientIdTextBox.Text = string.Empty;
        PlatformClientSecretPasswordBox.Clear();
        PlatformApiKeyPasswordBox.Clear();
        AlliedstarOpenIdTextBox.Text = string.Empty;
        AlliedstarUnionIdTextBox.Text = string.Empty;
        PlatformCredentialsErrorTextBlock.Text = string.Empty;
        PlatformCredentialsInfoTextBlock.Text = string.Empty;
        PlatformCredentialsOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The license check and the running guard come first, and the destination folder must answer
    /// within 8 seconds before any monitoring state changes.
    /// </summary>
    private async Task StartMonitoringAsync()
    {
        if (!await EnsureLicenseIsValidAsync())
        {
            return;
        }

        if (_isRunning)
        {
            return;
        }

        var normalizedDestination = DestinationPathTextBox.Text.Trim();
        // A blank destination is replaced with the default path and shown in the box, so the user
        // sees which folder is being used.
        if (string.IsNullOrWhiteSpace(normalizedDestination))
        {
            normalizedDestination = GetDefaultDestinationPath();
            DestinationPathTextBox.Text = normalizedDestination;
        }

        var destinationCheck = await TestDestinationFolderAsync(normalizedDestination, TimeSpan.FromSeconds(8));
        if (!destinationCheck.IsAccessible)
        {
            var message = T("Dossier de destination inaccessible : ", "Destination folder not accessible: ") + destinationCheck.ErrorMessage;
            AddErrorMessage($"{DateTime.Now:HH:mm} - TalneRo - {message}");
            SetStatus(T("Action requise", "Action required"), message);
            return;
        }

        _isRunning = true;
        // The per-run polling markers and the reconnect flags are reset, so each monitoring
        // session starts with a fresh deep scan and fresh poll timing.
        _hasCompletedShining3DDeepScan = false;
        _lastShining3DPollHadErrors = false;
        _lastShining3DPollUtc = null;
        _lastDexisPollUtc = null;
        _lastAlliedstarPollUtc = null;
        _shining3DForcePollUntilUtc = null;
        _lastShining3DMqttTriggerUtc = null;
        _lastShining3DMqttConnectionState = null;
        _isShining3DReconnectIncidentActive = false;
        StartMonitoringButton.IsEnabled = false;
        RefreshRunButtonLabel();
        StopButton.IsEnabled = true;
        SetStatus(T("Surveillance active", "Monitoring active"), T("Recherche et classement des nouveaux cas...", "Searching and filing new cases..."));
        _monitoringTimer.Start();
        // One processing pass runs immediately after the timer starts, instead of waiting for the
        // first tick.
        await ProcessAvailableCasesAsync();
    }

    private void ScheduleAutoStartMonitoringIfEnabled()
    {
        // The != true comparison treats a missing checkbox, an unchecked one and an indeterminate
        // one all as "do not auto-start".
        if (AutoStartMonitoringCheckBox?.IsChecked != true)
        {
            return;
        }

        // Queued at ApplicationIdle priority, so monitoring starts only after the dispatcher has
        // handled its pending higher-priority work, such as loading and rendering the window.
        _ = Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            await StartMonitoringAsync();
        }), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// async void is used because this is an event handler with a fixed signature; each tick starts
    /// another processing pass.
    /// </summary>
    private async void MonitoringTimer_Tick(object? sender, EventArgs e)
    {
        await ProcessAvailableCasesAsync();
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, cuts to maxLength and lowercases; for example "Lab-42
    /// Paris" with maxLength 6 gives "lab42p". Blank input, or input with no ASCII letter or digit,
    /// gives "unknown".
    /// </summary>
    private static string SanitizeMqttClientIdPart(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var safeValue = new string(value
            .Where(character => char.IsAsciiLetterOrDigit(character))
            .ToArray());
        if (string.IsNullOrWhiteSpace(safeValue))
        {
            return "unknown";
        }

        return safeValue.Length > maxLength
            ? safeValue[..maxLength].ToLowerInvariant()
            : safeValue.ToLowerInvariant();
    }

    /// <summary>
    /// Splits only at the first colon; "host:1883" gives port 1883, while "host" or a non-numeric
    /// port falls back to 8883, and an empty string also gets the default host.
    /// </summary>
    private static (string Host, int Port) ParseBrokerHostAndPort(string broker)
    {
        var parts = broker.Split(':', 2, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var host = parts.Length > 0 ? parts[0] : "ffmqtt.dental3dcloud.com";
        var port = parts.Length > 1 && int.TryParse(parts[1], out var parsedPort)
            ? parsedPort
            : 8883;
        return (host, port);
    }

    /// <summary>
    /// Periodic housekeeping: rolls the cases-today counter over when the day changes, then
    /// refreshes the disk-space warning and the connection cards.
    /// </summary>
    private void DailyCounterTimer_Tick(object? sender, EventArgs e)
    {
        EnsureCasesTodayCounterIsCurrent(true);
        RefreshDiskSpaceWarning();
        RefreshPlatformConnectionCards();
    }
}
