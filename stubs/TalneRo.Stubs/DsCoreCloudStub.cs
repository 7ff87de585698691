// Stand-in for the DS Core cloud API, the server DsCoreApiClient calls (orders with their comments
// and PDF sheets, documents, digital impressions). It keeps what a test gives it and serves it to
// callers sending the Authorization value it was made with; any other value gets 401.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneRo.Stubs;

public sealed class DsCoreCloudStub(string authorization) : StubHost
{
    private static readonly Regex FilterClause = new(@"^\s*([a-z_.]+)\s*(>=|=)\s*""([^""]*)""\s*$");

    private readonly List<JsonObject> _orders = [];
    private readonly Dictionary<string, (byte[] Pdf, JsonArray Comments)> _orderExtras = [];
    private readonly List<JsonObject> _documents = [];
    private readonly Dictionary<string, (string MediaType, byte[] Content)> _documentContents = [];
    private readonly List<JsonObject> _impressions = [];
    private readonly Dictionary<(string Id, string FileType), byte[]> _impressionContents = [];

    /// <summary>
    /// Keeps an order named "orders/{id}" with its PDF sheet and comments.
    /// </summary>
    public void AddOrder(JsonObject order, byte[] pdfSheet, params JsonObject[] comments)
    {
        _orders.Add(order);
        _orderExtras[IdOf(order)] = (pdfSheet, new JsonArray(comments));
    }

    /// <summary>
    /// Keeps a document named "documents/{id}" and its content.
    /// </summary>
    public void AddDocument(JsonObject document, string mediaType, byte[] content)
    {
        _documents.Add(document);
        _documentContents[IdOf(document)] = (mediaType, content);
    }

    /// <summary>
    /// Keeps a digital impression named "digitalImpressions/{id}" with its content per file type
    /// (STL, PLY, EXOCAD); those types become its "supportedFileTypes".
    /// </summary>
    public void AddDigitalImpression(JsonObject impression, IReadOnlyDictionary<string, byte[]> contentByFileType)
    {
        impression["supportedFileTypes"] = new JsonArray(contentByFileType.Keys.Select(fileType => (JsonNode?)fileType).ToArray());
        _impressions.Add(impression);
        foreach (var (fileType, content) in contentByFileType)
        {
            _impressionContents[(IdOf(impression), fileType)] = content;
        }
    }

    protected override void MapRoutes(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != authorization)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("{\"error\":{\"code\":401,\"message\":\"Unauthenticated\"}}");
                return;
            }

            await next(context);
        });

        app.MapGet("/orders", (HttpRequest request) => ListPage(request, _orders, "orders"));
        // "{id}" also takes "id:exportPdf" (GET) and "id:changeState" (POST).
        app.MapGet("/orders/{id}", (string id, HttpResponse response) =>
        {
            if (id.EndsWith(":exportPdf", StringComparison.Ordinal))
            {
                return _orderExtras.TryGetValue(id[..^":exportPdf".Length], out var extras)
                    ? Content(response, "application/pdf", extras.Pdf)
                    : Results.NotFound();
            }

            return Find(_orders, id) is { } order ? Json(order) : Results.NotFound();
        });
        app.MapGet("/orders/{id}/comments", (string id) =>
            _orderExtras.TryGetValue(id, out var extras) ? Json(new JsonObject { ["comments"] = extras.Comments.DeepClone() }) : Results.NotFound());
        app.MapPost("/orders/{id}", async (string id, HttpRequest request) =>
        {
            if (!id.EndsWith(":changeState", StringComparison.Ordinal) || Find(_orders, id[..^":changeState".Length]) is not { } order)
            {
                return Results.NotFound();
            }

            var change = await JsonNode.ParseAsync(request.Body);
            order["state"] = change?["state"]?.DeepClone();
            order["updateTime"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            return Json(order);
        });
        app.MapGet("/documents", (HttpRequest request) => ListPage(request, _documents, "documents"));
        app.MapGet("/documents/{id}/content", (string id, HttpResponse response) =>
            _documentContents.TryGetValue(id, out var document) ? Content(response, document.MediaType, document.Content) : Results.NotFound());
        app.MapGet("/digitalImpressions", (HttpRequest request) => ListPage(request, _impressions, "digitalImpressions"));
        app.MapGet("/digitalImpressions/{id}", (string id) =>
            Find(_impressions, id) is { } impression ? Json(impression) : Results.NotFound());
        app.MapGet("/digitalImpressions/{id}/content", (string id, string fileType, HttpResponse response) =>
            _impressionContents.TryGetValue((id, fileType), out var content) ? Content(response, "application/octet-stream", content) : Results.NotFound());
    }

    /// <summary>
    /// One page of the items matching "filter": clauses `field = "value"` or `field >= "value"`
    /// joined by " AND ", where a field is a snake_case path such as update_time or patient.id.
    /// "pageToken" is the offset of the page; "nextPageToken" is sent while items remain.
    /// </summary>
    private static IResult ListPage(HttpRequest request, List<JsonObject> items, string listName)
    {
        var filter = request.Query["filter"].ToString();
        var clauses = string.IsNullOrWhiteSpace(filter) ? [] : filter.Split(" AND ").Select(clause => FilterClause.Match(clause)).ToList();
        if (clauses.Any(clause => !clause.Success))
        {
            return Results.BadRequest();
        }

        var matching = items.Where(item => clauses.All(clause => Matches(item, clause.Groups[1].Value, clause.Groups[2].Value, clause.Groups[3].Value))).ToList();
        var pageSize = int.TryParse(request.Query["pageSize"], out var parsedSize) ? parsedSize : 50;
        var offset = int.TryParse(request.Query["pageToken"], out var parsedOffset) ? parsedOffset : 0;
        var body = new JsonObject { [listName] = new JsonArray(matching.Skip(offset).Take(pageSize).Select(item => item.DeepClone()).ToArray()) };
        if (offset + pageSize < matching.Count)
        {
            body["nextPageToken"] = (offset + pageSize).ToString(CultureInfo.InvariantCulture);
        }

        return Json(body);
    }

    /// <summary>
    /// "=" compares text; "&gt;=" compares times when both sides are times, text otherwise.
    /// </summary>
    private static bool Matches(JsonObject item, string field, string comparison, string expected)
    {
        JsonNode? node = item;
        foreach (var segment in field.Split('.'))
        {
            node = node is JsonObject parent ? parent[Regex.Replace(segment, "_([a-z])", letter => letter.Groups[1].Value.ToUpperInvariant())] : null;
        }

        if (node?.ToString() is not { } actual)
        {
            return false;
        }

        if (comparison == "=")
        {
            return actual == expected;
        }

        return DateTimeOffset.TryParse(actual, CultureInfo.InvariantCulture, out var actualTime) && DateTimeOffset.TryParse(expected, CultureInfo.InvariantCulture, out var expectedTime)
            ? actualTime >= expectedTime
            : string.CompareOrdinal(actual, expected) >= 0;
    }

    private static string IdOf(JsonObject item) => item["name"]!.GetValue<string>().Split('/')[^1];

    private static JsonObject? Find(List<JsonObject> items, string id) => items.FirstOrDefault(item => IdOf(item) == id);

    private static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    /// <summary>
    /// Serves bytes with an X-Content-Id that names their content (its SHA-256).
    /// </summary>
    private static IResult Content(HttpResponse response, string mediaType, byte[] content)
    {
        response.Headers["X-Content-Id"] = Convert.ToHexString(SHA256.HashData(content));
        return Results.Bytes(content, mediaType);
    }
}
