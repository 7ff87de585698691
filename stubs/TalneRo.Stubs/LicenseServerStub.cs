// Stand-in for the maker's licence server (licence validation, HWID activation, billing, connector
// bootstrap and proxy routes, dev space, telemetry). It always refuses: validation answers
// PaymentRequired, activation is refused, billing answers unpaid, the connector, dev space and
// telemetry routes refuse. A wrong API token gets 401 on every licence and client route.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneRo.Stubs;

public sealed class LicenseServerStub(string apiToken) : StubHost
{
    /// <summary>
    /// Cases counted this month per licence id, as a test gives them; the usage route reports them
    /// against a paid limit of zero.
    /// </summary>
    public ConcurrentDictionary<string, int> CasesUsed { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The validation endpoint setting (LicenseServerEndpoint).
    /// </summary>
    public string ValidationEndpoint => BaseUrl + "/api/licenses/validate";

    /// <summary>
    /// The HWID activation endpoint setting (HwidActivationServerEndpoint).
    /// </summary>
    public string ActivationEndpoint => BaseUrl + "/api/licenses/activate";

    protected override void MapRoutes(WebApplication app)
    {
        app.MapPost("/api/licenses/validate", async (HttpContext context) =>
        {
            if (!HasToken(context))
            {
                return Results.Unauthorized();
            }

            var licenseId = (await context.Request.ReadFromJsonAsync<JsonElement>()).GetProperty("licenseId").GetString();
            return Results.Json(new
            {
                status = "PaymentRequired",
                message = $"Aucun abonnement payé pour la licence {licenseId}."
            });
        });

        app.MapPost("/api/licenses/activate", (HttpContext context) => HasToken(context)
            ? Results.Json(new { success = false, maxTokens = 0, activations = Array.Empty<object>() })
            : Results.Unauthorized());

        app.MapGet("/api/client/licenses/{licenseId}/usage", (HttpContext context, string licenseId) =>
        {
            if (!HasToken(context))
            {
                return Results.Unauthorized();
            }

            var used = CasesUsed.GetValueOrDefault(licenseId);
            return Results.Json(new { casesUsed = used, casesLimit = 0, overQuota = used > 0, planCode = (string?)null });
        });

        // No activation is ever granted, so every licence has none to list or remove.
        app.MapGet("/api/client/licenses/{licenseId}/activations", (HttpContext context) =>
            HasToken(context) ? Results.Json(Array.Empty<object>()) : Results.Unauthorized());
        app.MapDelete("/api/client/licenses/{licenseId}/activations/{activationId:guid}", (HttpContext context) =>
            HasToken(context) ? Results.NotFound() : Results.Unauthorized());

        foreach (var route in new[] { "checkout-session", "portal-session", "change-plan" })
        {
            app.MapPost("/api/client/billing/" + route, (HttpContext context) => HasToken(context)
                ? Results.Json(new { message = "Aucun abonnement payé pour cette licence." }, statusCode: StatusCodes.Status402PaymentRequired)
                : Results.Unauthorized());
        }

        foreach (var route in new[]
        {
            "/api/client/bootstrap",
            "/api/client/connectors/{platformCode}/oauth/exchange",
            "/api/client/connectors/{platformCode}/oauth/refresh",
            "/api/client/connectors/shining3d/cases/{action}",
            "/api/client/connectors/alliedstar/cases/{action}",
            "/api/client/connectors/alliedstar/authorization-url",
            "/api/client/connectors/{platformCode}/session"
        })
        {
            app.MapPost(route, (HttpContext context) => Refuse(context));
        }

        app.MapDelete("/api/client/connectors/{platformCode}/session", (HttpContext context) => Refuse(context));
        app.MapPost("/api/telemetry/case-count", (HttpContext context) => Refuse(context));
        app.MapPost("/api/admin/auth/login", () => Results.Unauthorized());
        app.MapGet("/api/admin/dev/fleet-stats", () => Results.Unauthorized());
        app.MapGet("/api/admin/dev/pending-update", () => Results.Unauthorized());
        app.MapPost("/api/admin/dev/pending-update/promote", () => Results.Unauthorized());
    }

    private IResult Refuse(HttpContext context) => HasToken(context)
        ? Results.Json(new { message = "Licence non autorisée." }, statusCode: StatusCodes.Status403Forbidden)
        : Results.Unauthorized();

    private bool HasToken(HttpContext context) =>
        context.Request.Headers.Authorization.ToString() == "Bearer " + apiToken;
}
