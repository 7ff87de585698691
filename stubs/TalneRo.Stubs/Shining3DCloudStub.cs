// Stand-in for the Shining 3D cloud API (the SDK's dental order routes): keeps the orders and order
// files a test gives it for one lab, lists them by state, update time and page, serves the files'
// bytes and accepts orders (waitAccept -> waitDelivery). Requests without the app id and SDK
// connection token it was given get 401.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneRo.Stubs;

public sealed class Shining3DCloudStub(string appId, string connectionToken, string labOrgCode) : StubHost
{
    private readonly object _gate = new();
    private readonly Dictionary<string, JsonObject> _orders = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<(string FileId, string FileName, byte[] Content)>> _files = new(StringComparer.Ordinal);
    private readonly List<string> _acceptedOrderIds = [];

    /// <summary>
    /// Adds an order; its JSON needs "orderId", "status" and "updateOn".
    /// </summary>
    public void AddOrder(string orderJson)
    {
        var order = JsonNode.Parse(orderJson)!.AsObject();
        lock (_gate)
        {
            _orders[(string)order["orderId"]!] = order;
        }
    }

    public void AddFile(string orderId, string fileName, byte[] content)
    {
        lock (_gate)
        {
            if (!_files.TryGetValue(orderId, out var files))
            {
                _files[orderId] = files = [];
            }

            files.Add(($"f{files.Count + 1}", fileName, content));
        }
    }

    public IReadOnlyList<string> AcceptedOrderIds
    {
        get
        {
            lock (_gate)
            {
                return [.. _acceptedOrderIds];
            }
        }
    }

    protected override void MapRoutes(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers["X-Auth-AppID"] != appId || context.Request.Headers["X-Auth-Token"] != connectionToken)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new JsonObject { ["status"] = "fail", ["result"] = "invalid token" });
                return;
            }

            await next();
        });

        app.MapGet("/sdk/dental/orders", (HttpRequest request) =>
        {
            var states = request.Query["status"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
            DateTimeOffset? updatedAfter = DateTimeOffset.TryParse(request.Query["updatedAfter"], CultureInfo.InvariantCulture, out var after) ? after : null;
            var pageNo = int.TryParse(request.Query["pageNo"], out var number) ? Math.Max(1, number) : 1;
            var pageSize = int.TryParse(request.Query["pageSize"], out var size) ? Math.Max(1, size) : 20;
            lock (_gate)
            {
                var page = _orders.Values
                    .Where(_ => request.Query["orgCode"] == labOrgCode)
                    .Where(order => states.Length == 0 || states.Contains((string?)order["status"]))
                    .Where(order => updatedAfter is null || DateTimeOffset.Parse((string)order["updateOn"]!, CultureInfo.InvariantCulture) >= updatedAfter)
                    .OrderBy(order => DateTimeOffset.Parse((string)order["updateOn"]!, CultureInfo.InvariantCulture))
                    .ThenBy(order => (string?)order["orderId"], StringComparer.Ordinal)
                    .Skip((pageNo - 1) * pageSize)
                    .Take(pageSize)
                    .Select(order => order.DeepClone());
                return Results.Json(new JsonObject { ["status"] = "success", ["result"] = new JsonArray([.. page]) });
            }
        });

        app.MapGet("/sdk/dental/orders/{orderId}/files", (string orderId) =>
        {
            lock (_gate)
            {
                if (!_orders.ContainsKey(orderId))
                {
                    return Results.NotFound();
                }

                var files = _files.GetValueOrDefault(orderId) ?? [];
                var result = new JsonArray([.. files.Select(file => new JsonObject { ["fileId"] = file.FileId, ["fileName"] = file.FileName })]);
                return Results.Json(new JsonObject { ["status"] = "success", ["result"] = result });
            }
        });

        app.MapGet("/sdk/dental/orders/{orderId}/files/{fileId}", (string orderId, string fileId) =>
        {
            lock (_gate)
            {
                var file = (_files.GetValueOrDefault(orderId) ?? []).FirstOrDefault(file => file.FileId == fileId);
                return file.Content is null ? Results.NotFound() : Results.Bytes(file.Content, "application/octet-stream", file.FileName);
            }
        });

        app.MapPost("/sdk/dental/orders/{orderId}/accept", (string orderId) =>
        {
            lock (_gate)
            {
                if (!_orders.TryGetValue(orderId, out var order))
                {
                    return Results.NotFound();
                }

                if ((string?)order["status"] != "waitAccept")
                {
                    return Results.Json(new JsonObject { ["status"] = "fail", ["result"] = "order is " + (string?)order["status"] }, statusCode: StatusCodes.Status409Conflict);
                }

                order["status"] = "waitDelivery";
                order["updateOn"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                _acceptedOrderIds.Add(orderId);
                return Results.Json(new JsonObject { ["status"] = "success", ["result"] = true });
            }
        });
    }
}
