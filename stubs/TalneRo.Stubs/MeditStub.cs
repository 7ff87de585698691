// Stand-in for the Medit cloud API that MeditApiClient calls: it keeps the cases, files and orders
// a test gives it, serves the current user and group, the order and case searches with their
// paging, the case detail and the file bytes, and records order acceptances. Every route answers
// 401 unless the bearer token is AccessToken.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneRo.Stubs;

public sealed class MeditStub : StubHost
{
    private readonly object _gate = new();
    private readonly List<StubOrder> _orders = new();
    private readonly Dictionary<string, StubCase> _cases = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<MeditStubAcceptance> _acceptances = new();

    public string AccessToken { get; init; } = "medit-access-token";
    public string GroupUuid { get; init; } = "medit-group-uuid";
    public string GroupName { get; init; } = "Laboratoire Medit";

    public IReadOnlyList<MeditStubAcceptance> Acceptances
    {
        get { lock (_gate) return _acceptances.ToList(); }
    }

    /// <summary>
    /// Keeps a case and its files; each file gets its own UUID.
    /// </summary>
    public void AddCase(string caseUuid, string name, string patientName, params (string Name, byte[] Content)[] files)
    {
        lock (_gate)
        {
            List<(string Uuid, string Name)> entries = new();
            foreach ((string fileName, byte[] content) in files)
            {
                string fileUuid = Guid.NewGuid().ToString();
                _files[fileUuid] = content;
                entries.Add((fileUuid, fileName));
            }

            _cases[caseUuid] = new StubCase(caseUuid, name, patientName, DateTimeOffset.UtcNow, entries);
        }
    }

    public void AddOrder(string orderNumber, string caseUuid, string clinicName, string status = "PENDING")
    {
        lock (_gate)
        {
            _orders.Add(new StubOrder(orderNumber, caseUuid, clinicName, DateTimeOffset.UtcNow) { Status = status, UpdatedAt = DateTimeOffset.UtcNow });
        }
    }

    protected override void MapRoutes(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization.ToString() != "Bearer " + AccessToken)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { error = "invalid_token" });
                return;
            }

            await next(context);
        });

        app.MapGet("/me", () => Results.Json(new { uuid = "medit-user", name = "Utilisateur Medit", group = new { uuid = GroupUuid, name = GroupName } }));

        // status is a comma-separated list; blank lists every order.
        app.MapGet("/orders/search", (string? status, int? page, int? size) =>
        {
            string[] statuses = (status ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            lock (_gate)
            {
                return Page(
                    _orders.Where(order => statuses.Length == 0 || statuses.Contains(order.Status, StringComparer.OrdinalIgnoreCase))
                        .Select(order => (object)new
                        {
                            orderNumber = order.OrderNumber,
                            status = order.Status,
                            dateCreated = order.CreatedAt,
                            dateUpdated = order.UpdatedAt,
                            clinic = new { name = order.ClinicName },
                            @case = _cases.TryGetValue(order.CaseUuid, out StubCase? medCase) ? CaseJson(medCase) : new { uuid = order.CaseUuid }
                        }),
                    page,
                    size);
            }
        });

        // start and end are Unix milliseconds on the update time; name matches part of the case
        // name; status matches the case's order status; blank filters match every case.
        app.MapGet("/cases/search", (int? page, int? size, long? start, long? end, string? name, string? status) =>
        {
            lock (_gate)
            {
                return Page(
                    _cases.Values
                        .Where(medCase => (start is null || medCase.UpdatedAt.ToUnixTimeMilliseconds() >= start) &&
                            (end is null || medCase.UpdatedAt.ToUnixTimeMilliseconds() <= end) &&
                            (string.IsNullOrEmpty(name) || medCase.Name.Contains(name, StringComparison.OrdinalIgnoreCase)) &&
                            (string.IsNullOrEmpty(status) || string.Equals(CaseStatus(medCase), status, StringComparison.OrdinalIgnoreCase)))
                        .Select(CaseJson),
                    page,
                    size);
            }
        });

        app.MapGet("/cases/{uuid}", (string uuid) =>
        {
            lock (_gate)
            {
                return _cases.TryGetValue(uuid, out StubCase? medCase)
                    ? Results.Json(new
                    {
                        uuid = medCase.Uuid,
                        name = medCase.Name,
                        status = CaseStatus(medCase),
                        dateCreated = medCase.UpdatedAt,
                        dateUpdated = medCase.UpdatedAt,
                        patient = new { name = medCase.PatientName },
                        files = medCase.Files.Select(file => new { uuid = file.Uuid, name = file.Name })
                    })
                    : Results.NotFound();
            }
        });

        app.MapGet("/files/{uuid}", (string uuid) =>
        {
            lock (_gate)
            {
                return _files.TryGetValue(uuid, out byte[]? content)
                    ? Results.Bytes(content, "application/octet-stream")
                    : Results.NotFound();
            }
        });

        app.MapPut("/orders/{orderNumber}/accept", async (string orderNumber, HttpRequest request) =>
        {
            using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
            lock (_gate)
            {
                StubOrder? order = _orders.FirstOrDefault(item => item.OrderNumber == orderNumber);
                if (order is null)
                {
                    return Results.Json(new { success = false, message = "order not found" }, statusCode: StatusCodes.Status404NotFound);
                }

                if (!string.Equals(order.Status, "PENDING", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Json(new { success = false, message = "order is " + order.Status }, statusCode: StatusCodes.Status409Conflict);
                }

                order.Status = "ACCEPTED";
                order.UpdatedAt = DateTimeOffset.UtcNow;
                _acceptances.Add(new MeditStubAcceptance(
                    orderNumber,
                    body.RootElement.TryGetProperty("groupUuid", out JsonElement group) ? group.GetString() : null,
                    body.RootElement.TryGetProperty("printCount", out JsonElement printCount) ? printCount.GetInt32() : 0));
                return Results.Json(new { success = true, message = "accepted" });
            }
        });
    }

    /// <summary>
    /// Zero-based pages; size defaults to 20.
    /// </summary>
    private static IResult Page(IEnumerable<object> items, int? page, int? size)
    {
        List<object> all = items.ToList();
        int pageSize = Math.Max(1, size ?? 20);
        int pageIndex = Math.Max(0, page ?? 0);
        int totalPages = (all.Count + pageSize - 1) / pageSize;
        return Results.Json(new
        {
            content = all.Skip(pageIndex * pageSize).Take(pageSize),
            totalElements = all.Count,
            totalPages,
            last = pageIndex + 1 >= totalPages
        });
    }

    private object CaseJson(StubCase medCase) => new
    {
        uuid = medCase.Uuid,
        name = medCase.Name,
        status = CaseStatus(medCase),
        dateCreated = medCase.UpdatedAt,
        dateUpdated = medCase.UpdatedAt,
        patient = new { name = medCase.PatientName }
    };

    private string CaseStatus(StubCase medCase) =>
        _orders.LastOrDefault(order => order.CaseUuid == medCase.Uuid)?.Status ?? string.Empty;

    private sealed record StubCase(string Uuid, string Name, string PatientName, DateTimeOffset UpdatedAt, IReadOnlyList<(string Uuid, string Name)> Files);

    private sealed record StubOrder(string OrderNumber, string CaseUuid, string ClinicName, DateTimeOffset CreatedAt)
    {
        public string Status { get; set; } = "PENDING";
        public DateTimeOffset UpdatedAt { get; set; }
    }
}

public sealed record MeditStubAcceptance(string OrderNumber, string? GroupUuid, int PrintCount);
