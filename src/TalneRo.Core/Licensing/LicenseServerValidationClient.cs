using System.Text.Json;

namespace TalneRo.Core.Licensing;

/// <summary>
/// Asks the licence server whether a locally valid licence may be used on this machine.
/// </summary>
public sealed class LicenseServerValidationClient
{
    /// <summary>
    /// Posts {licenseId, machineFingerprint, applicationCode} to EndpointUri and reads the server's
    /// verdict {status, message, expiresOn, hasStripeSubscription, deviceToken,
    /// deviceTokenExpiresAtUtc}; only Active allows use. When the server cannot be reached, use
    /// goes on as OfflineGrace for OfflineGraceDays after LastSuccessfulCheckUtc (which the result
    /// carries as CheckedAtUtc, so the grace is not extended), and stops as Unreachable after.
    /// A non-success status or an unreadable reply is InvalidResponse.
    /// </summary>
    public async Task<LicenseServerValidationResult> ValidateAsync(
        LicensePayload payload,
        string machineFingerprint,
        LicenseServerValidationOptions options,
        CancellationToken cancellationToken = default)
    {
        if (!options.Enabled || options.EndpointUri is null)
        {
            return LicenseServerValidationResult.Disabled();
        }

        var now = DateTimeOffset.UtcNow;
        HttpResponseMessage response;
        string body;
        try
        {
            response = await LicenseServerHttp.SendRawAsync(
                HttpMethod.Post,
                options.EndpointUri,
                options.ApiToken,
                new { payload.LicenseId, MachineFingerprint = machineFingerprint, options.ApplicationCode },
                cancellationToken);
            body = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            if (options.LastSuccessfulCheckUtc is { } lastSuccess
                && now - lastSuccess <= TimeSpan.FromDays(options.OfflineGraceDays))
            {
                var graceEnd = lastSuccess.AddDays(options.OfflineGraceDays).ToLocalTime();
                return new LicenseServerValidationResult(
                    LicenseServerValidationStatus.OfflineGrace,
                    true,
                    $"Serveur de licence injoignable : utilisation hors ligne permise jusqu'au {graceEnd:dd/MM/yyyy HH:mm}.",
                    null,
                    lastSuccess);
            }

            return new LicenseServerValidationResult(
                LicenseServerValidationStatus.Unreachable,
                false,
                "Serveur de licence injoignable et délai hors ligne dépassé.",
                null,
                null);
        }

        using (response)
        {
            ValidationReply? reply = null;
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    reply = JsonSerializer.Deserialize<ValidationReply>(body, LicenseServerHttp.JsonOptions);
                }
                catch (JsonException)
                {
                }
            }

            if (reply is null
                || !Enum.TryParse<LicenseServerValidationStatus>(reply.Status, ignoreCase: true, out var status)
                || !Enum.IsDefined(status))
            {
                return new LicenseServerValidationResult(
                    LicenseServerValidationStatus.InvalidResponse,
                    false,
                    $"Réponse du serveur de licence invalide (HTTP {(int)response.StatusCode}).",
                    null,
                    now);
            }

            return new LicenseServerValidationResult(
                status,
                status == LicenseServerValidationStatus.Active,
                reply.Message ?? string.Empty,
                reply.ExpiresOn,
                now,
                reply.HasStripeSubscription,
                reply.DeviceToken,
                reply.DeviceTokenExpiresAtUtc);
        }
    }

    private sealed record ValidationReply(
        string? Status,
        string? Message,
        DateOnly? ExpiresOn,
        bool HasStripeSubscription,
        string? DeviceToken,
        DateTimeOffset? DeviceTokenExpiresAtUtc);
}

public sealed class LicenseServerValidationOptions
{
    /// <summary>
    /// When false (or without EndpointUri) no call is made and the result is Disabled.
    /// </summary>
    public bool Enabled { get; init; }

    public Uri? EndpointUri { get; init; }

    public string? ApiToken { get; init; }

    public string ApplicationCode { get; init; } = string.Empty;

    public int OfflineGraceDays { get; init; }

    public DateTimeOffset? LastSuccessfulCheckUtc { get; init; }
}

/// <summary>
/// CheckedAtUtc is the time of the server's answer, or of the last successful check during
/// offline grace; ExpiresOn, when set, is the server's expiry for the licence.
/// </summary>
public sealed record LicenseServerValidationResult(
    LicenseServerValidationStatus Status,
    bool AllowsUse,
    string Message,
    DateOnly? ExpiresOn,
    DateTimeOffset? CheckedAtUtc,
    bool HasStripeSubscription = false,
    string? DeviceToken = null,
    DateTimeOffset? DeviceTokenExpiresAtUtc = null)
{
    /// <summary>
    /// No server check was made; the local licence check alone decides.
    /// </summary>
    public static LicenseServerValidationResult Disabled() =>
        new(LicenseServerValidationStatus.Disabled, true, "Vérification serveur désactivée.", null, null);
}
