using TalneRo.Core.Licensing;

namespace TalneRo.Core.DevSpace;

/// <summary>
/// The maker's dev space on the licence server (login, fleet figures, staged update and its
/// release) and the case-count telemetry. Sessions and tokens go as "Authorization: Bearer".
/// </summary>
public sealed class DevSpaceClient
{
    /// <summary>
    /// Posts {password} and reads {sessionToken, expiresAtUtc}. A refusal or an unreachable server
    /// gives Succeeded false with a French message; nothing is thrown.
    /// </summary>
    public async Task<DevSpaceLoginResult> LoginAsync(Uri uri, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var session = await LicenseServerHttp.SendAsync<DevSpaceLoginResult>(
                HttpMethod.Post, uri, null, new { Password = password }, cancellationToken);
            return string.IsNullOrWhiteSpace(session?.SessionToken)
                ? new DevSpaceLoginResult(false, null, null, "Réponse de connexion invalide.")
                : session with { Succeeded = true };
        }
        catch (HttpRequestException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            return new DevSpaceLoginResult(false, null, null, "Mot de passe refusé.");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            return new DevSpaceLoginResult(false, null, null, "Connexion impossible : " + ex.Message);
        }
    }

    /// <summary>
    /// Null when the session is refused or the server cannot be reached.
    /// </summary>
    public Task<FleetStatsInfo?> GetFleetStatsAsync(Uri uri, string? sessionToken, CancellationToken cancellationToken = default) =>
        GetOrNullAsync<FleetStatsInfo>(uri, sessionToken, cancellationToken);

    /// <summary>
    /// Null when nothing is staged (empty reply), the session is refused or the server cannot be
    /// reached.
    /// </summary>
    public Task<PendingUpdateInfo?> GetPendingUpdateAsync(Uri uri, string? sessionToken, CancellationToken cancellationToken = default) =>
        GetOrNullAsync<PendingUpdateInfo>(uri, sessionToken, cancellationToken);

    /// <summary>
    /// Posts to the promote route; the message tells the outcome in French.
    /// </summary>
    public async Task<(bool Success, string Message)> PromoteUpdateAsync(Uri uri, string? sessionToken, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await LicenseServerHttp.SendRawAsync(HttpMethod.Post, uri, sessionToken, null, cancellationToken);
            return response.IsSuccessStatusCode
                ? (true, "Version déployée pour tous les clients.")
                : (false, $"Déploiement refusé par le serveur ({(int)response.StatusCode}).");
        }
        catch (HttpRequestException ex)
        {
            return (false, "Serveur injoignable : " + ex.Message);
        }
    }

    /// <summary>
    /// Posts {licenseId, totalCasesProcessed}; true when the server accepted it.
    /// </summary>
    public async Task<bool> ReportCaseCountAsync(Uri uri, string apiToken, string? licenseId, long totalCasesProcessed, CancellationToken cancellationToken = default)
    {
        using var response = await LicenseServerHttp.SendRawAsync(
            HttpMethod.Post, uri, apiToken, new { LicenseId = licenseId, TotalCasesProcessed = totalCasesProcessed }, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    private static async Task<T?> GetOrNullAsync<T>(Uri uri, string? sessionToken, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            return await LicenseServerHttp.SendAsync<T>(HttpMethod.Get, uri, sessionToken, null, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Succeeded is set by the client; the server's reply fills SessionToken and ExpiresAtUtc.
/// </summary>
public sealed record DevSpaceLoginResult(
    bool Succeeded,
    string? SessionToken,
    DateTimeOffset? ExpiresAtUtc,
    string? ErrorMessage);
