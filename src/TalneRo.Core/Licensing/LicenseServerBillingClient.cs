namespace TalneRo.Core.Licensing;

/// <summary>
/// The subscription side of the licence server: usage, activated devices, plan change and the
/// payment pages. Non-success statuses raise HttpRequestException unless stated otherwise.
/// </summary>
public sealed class LicenseServerBillingClient
{
    /// <summary>
    /// GET on ".../licenses/{id}/usage?..." as the caller builds it.
    /// </summary>
    public Task<LicenseUsageInfo?> GetUsageAsync(Uri uri, string? apiToken, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<LicenseUsageInfo>(HttpMethod.Get, uri, apiToken, null, cancellationToken);

    /// <summary>
    /// GET on ".../licenses/{id}/activations?..."; an empty reply is an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LicenseActivationInfo>> GetActivationsAsync(Uri uri, string? apiToken, CancellationToken cancellationToken = default) =>
        await LicenseServerHttp.SendAsync<List<LicenseActivationInfo>>(HttpMethod.Get, uri, apiToken, null, cancellationToken) ?? [];

    /// <summary>
    /// DELETE on ".../activations/{activationId}?..."; true when the server removed it.
    /// </summary>
    public async Task<bool> DisconnectActivationAsync(Uri uri, string? apiToken, CancellationToken cancellationToken = default)
    {
        using var response = await LicenseServerHttp.SendRawAsync(HttpMethod.Delete, uri, apiToken, null, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public Task<LicensePlanInfo?> ChangePlanAsync(Uri uri, string? apiToken, ChangePlanClientRequest request, CancellationToken cancellationToken = default) =>
        LicenseServerHttp.SendAsync<LicensePlanInfo>(HttpMethod.Post, uri, apiToken, request, cancellationToken);

    /// <summary>
    /// Returns the payment page's URL from {url}, or null when the reply has none.
    /// </summary>
    public async Task<string?> CreateCheckoutSessionAsync(Uri uri, string? apiToken, CreateClientCheckoutSessionRequest request, CancellationToken cancellationToken = default) =>
        (await LicenseServerHttp.SendAsync<BillingSessionReply>(HttpMethod.Post, uri, apiToken, request, cancellationToken))?.Url;

    /// <summary>
    /// Returns the subscription management page's URL from {url}, or null when the reply has none.
    /// </summary>
    public async Task<string?> CreateBillingPortalSessionAsync(Uri uri, string? apiToken, CreateClientBillingPortalSessionRequest request, CancellationToken cancellationToken = default) =>
        (await LicenseServerHttp.SendAsync<BillingSessionReply>(HttpMethod.Post, uri, apiToken, request, cancellationToken))?.Url;

    private sealed record BillingSessionReply(string? Url);
}

/// <summary>
/// Cases of the current month; a null CasesLimit means no limit.
/// </summary>
public sealed record LicenseUsageInfo(int CasesUsed, int? CasesLimit, bool OverQuota, string? PlanCode);

public sealed record LicenseActivationInfo(
    Guid Id,
    string? MachineName,
    string MachineFingerprint,
    string ApplicationCode,
    DateTimeOffset LastSeenAtUtc);

public sealed record LicensePlanInfo(string DisplayName);

public sealed class ChangePlanClientRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string PlanCode { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = string.Empty;
}

public sealed class CreateClientCheckoutSessionRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = string.Empty;
}

public sealed class CreateClientBillingPortalSessionRequest
{
    public string LicenseId { get; set; } = string.Empty;

    public string MachineFingerprint { get; set; } = string.Empty;

    public string ApplicationCode { get; set; } = string.Empty;
}
