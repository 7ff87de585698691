using System.Text.Json;
using TalneRo.Core.Licensing;

namespace TalneRo.Core.Updates;

/// <summary>
/// Reads the update host's manifest, {"version": "1.2.3", "installerUrl": "https://..."}, and
/// compares its version with the running one.
/// </summary>
public sealed class UpdateManifestClient
{
    /// <summary>
    /// An update is available when the manifest's version is greater than currentVersion (both
    /// read as System.Version). An unreachable host, a non-success status, or a manifest without a
    /// readable version or installer URL gives Succeeded false with a message; nothing is thrown.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(
        string manifestUrl,
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        string body;
        try
        {
            using var response = await LicenseServerHttp.Client.GetAsync(manifestUrl, cancellationToken);
            body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return UpdateCheckResult.Failed($"le serveur de mise à jour a répondu {(int)response.StatusCode}.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return UpdateCheckResult.Failed(ex.Message);
        }

        Manifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<Manifest>(body, LicenseServerHttp.JsonOptions);
        }
        catch (JsonException)
        {
            manifest = null;
        }

        if (manifest is null
            || !Version.TryParse(manifest.Version, out var latest)
            || string.IsNullOrWhiteSpace(manifest.InstallerUrl))
        {
            return UpdateCheckResult.Failed("manifeste de mise à jour illisible.");
        }

        if (!Version.TryParse(currentVersion, out var current))
        {
            return UpdateCheckResult.Failed($"version installée illisible ({currentVersion}).");
        }

        return new UpdateCheckResult(true, null, latest > current, manifest.Version, manifest.InstallerUrl);
    }

    private sealed record Manifest(string? Version, string? InstallerUrl);
}

public sealed record UpdateCheckResult(
    bool Succeeded,
    string? ErrorMessage,
    bool UpdateAvailable,
    string? LatestVersion,
    string? InstallerUrl)
{
    public static UpdateCheckResult Failed(string message) => new(false, message, false, null, null);
}
