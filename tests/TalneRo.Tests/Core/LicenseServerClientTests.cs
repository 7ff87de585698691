/*
 * Tests the licence server clients against a LicenseServerStub HTTP server started per test with
 * the token it accepts. Validation is checked for a server that refuses the licence and for an
 * unreachable server, both inside and past the offline grace period. Billing is checked by reading
 * the usage the server holds for a licence.
 */
using TalneRo.Core.Licensing;
using TalneRo.Stubs;

namespace TalneRo.Tests.Core;

public sealed class LicenseServerClientTests
{
    private const string Token = "test-api-token";
    private static readonly LicensePayload Payload = new() { LicenseId = "LIC-7", MachineFingerprint = "PC-1" };

    /// <summary>
    /// Options allow 14 offline grace days, counted from lastSuccess when the server cannot be
    /// reached.
    /// </summary>
    private static LicenseServerValidationOptions Options(string endpoint, DateTimeOffset? lastSuccess = null) => new()
    {
        Enabled = true,
        EndpointUri = new Uri(endpoint),
        ApiToken = Token,
        ApplicationCode = "AUTO_LABFLOW",
        OfflineGraceDays = 14,
        LastSuccessfulCheckUtc = lastSuccess
    };

    [Fact]
    public async Task The_refusing_server_does_not_allow_use()
    {
        await using var server = new LicenseServerStub(Token);
        await server.StartAsync();

        var result = await new LicenseServerValidationClient().ValidateAsync(Payload, "PC-1", Options(server.ValidationEndpoint));

        // With no further setup the stub refuses this licence as PaymentRequired, and the message
        // names the licence id.
        Assert.Equal(LicenseServerValidationStatus.PaymentRequired, result.Status);
        Assert.False(result.AllowsUse);
        Assert.Contains("LIC-7", result.Message);
    }

    [Theory]
    [InlineData(13, true)]
    [InlineData(15, false)]
    public async Task An_unreachable_server_allows_use_only_within_the_grace_days(int daysSinceLastSuccess, bool allowed)
    {
        // The server is started and then disposed before the call, so the endpoint exists but
        // refuses connections; that is why await using is not used here.
        var server = new LicenseServerStub(Token);
        await server.StartAsync();
        var endpoint = server.ValidationEndpoint;
        await server.DisposeAsync();
        var lastSuccess = DateTimeOffset.UtcNow.AddDays(-daysSinceLastSuccess);

        var result = await new LicenseServerValidationClient().ValidateAsync(Payload, "PC-1", Options(endpoint, lastSuccess));

        Assert.Equal(allowed, result.AllowsUse);
        // 13 days is inside the 14-day grace, so the result is OfflineGrace and CheckedAtUtc
        // reports the last success. 15 days is past it, so the result is Unreachable and the time
        // is null.
        Assert.Equal(allowed ? LicenseServerValidationStatus.OfflineGrace : LicenseServerValidationStatus.Unreachable, result.Status);
        Assert.Equal(allowed ? lastSuccess : null, result.CheckedAtUtc);
    }

    [Fact]
    public async Task Billing_reads_unpaid_usage()
    {
        await using var server = new LicenseServerStub(Token);
        await server.StartAsync();
        server.CasesUsed["LIC-7"] = 12;

        var usage = await new LicenseServerBillingClient().GetUsageAsync(
            new Uri(server.BaseUrl + "/api/client/licenses/LIC-7/usage?machineFingerprint=PC-1&applicationCode=AUTO_LABFLOW"), Token);

        // The usage comes back as a record and is compared by value, with the 12 cases set on the
        // stub just above.
        Assert.Equal(new LicenseUsageInfo(12, 0, true, null), usage);
    }
}
