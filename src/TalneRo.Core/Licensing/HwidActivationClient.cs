using System.Text.Json;

namespace TalneRo.Core.Licensing;

/// <summary>
/// Registers this machine's hardware id against a licence's activation slots.
/// </summary>
public sealed class HwidActivationClient
{
    /// <summary>
    /// Posts {licenseId, hwid, productCode, machineName} to the activation endpoint and reads
    /// {success, maxTokens, activations}. An unreachable server, a non-success status or an
    /// unreadable reply gives null, which tells nothing about the activation.
    /// </summary>
    public async Task<HwidActivationResult?> ActivateAsync(
        Uri endpoint,
        string apiToken,
        string licenseId,
        string hwid,
        string productCode,
        string machineName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await LicenseServerHttp.SendAsync<HwidActivationResult>(
                HttpMethod.Post,
                endpoint,
                apiToken,
                new { LicenseId = licenseId, Hwid = hwid, ProductCode = productCode, MachineName = machineName },
                cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
    }
}

/// <summary>
/// Success false means every one of the MaxTokens slots is taken by the listed activations.
/// </summary>
public sealed record HwidActivationResult(bool Success, int MaxTokens, IReadOnlyList<HwidActivationEntry>? Activations);

public sealed record HwidActivationEntry(string Hwid, string? MachineName, string ProductCode);
