// Stand-in for the Dexis cloud's dental case API, the server DexisApiClient calls. It keeps the
// account, cases, notes and files a test gives it and serves them under /api/v1 to callers sending
// the bearer token and API key it was made with; anything else gets 401.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneRo.Stubs;

public sealed class DexisCloudStub(string accessToken, string apiKey) : StubHost
{
    private static readonly Regex EqFilter = new(@"^\s*(\w+) eq '([^']*)'\s*$");

    private readonly List<JsonObject> _cases = [];
    private readonly Dictionary<int, JsonArray> _notes = [];
    private readonly Dictionary<(int CasePk, string Format), (string FileName, byte[] Content)> _files = [];

    public JsonObject Account { get; set; } = [];

    /// <summary>
    /// Keeps a case (with its "casePk") and its notes. Its object-valued fields (dentist,
    /// patientInfo, ...) are listed only when "$expand" names them; a single case is served whole.
    /// </summary>
    public void AddCase(JsonObject dentalCase, params JsonObject[] notes)
    {
        _cases.Add(dentalCase);
        _notes[CasePk(dentalCase)] = new JsonArray(notes);
    }

    /// <summary>
    /// Keeps a case's file in one download format (STL, PLY, DENTALPROJECT, OBJ, XORDER).
    /// </summary>
    public void AddFile(int casePk, string format, string fileName, byte[] content) =>
        _files[(casePk, format)] = (fileName, content);

    protected override void MapRoutes(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + accessToken || context.Request.Headers["x-api-key"] != apiKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("{\"message\":\"Unauthorized\"}");
                return;
            }

            await next(context);
        });

        app.MapGet("/api/v1/Users/Account", () => Json(Account));
        app.MapGet("/api/v1/DentalCases", (HttpRequest request) =>
        {
            if (Filter(request) is not { } matching)
            {
                return Results.BadRequest();
            }

            var expand = request.Query["$expand"].ToString().Split(',', StringSplitOptions.TrimEntries);
            var top = int.TryParse(request.Query["$top"], out var parsedTop) ? parsedTop : 50;
            var skip = int.TryParse(request.Query["$skip"], out var parsedSkip) ? parsedSkip : 0;
            var page = matching.Skip(skip).Take(top).Select(dentalCase =>
            {
                var copy = dentalCase.DeepClone().AsObject();
                foreach (var name in copy.Where(field => field.Value is JsonObject && !expand.Contains(field.Key, StringComparer.OrdinalIgnoreCase)).Select(field => field.Key).ToList())
                {
                    copy.Remove(name);
                }

                return (JsonNode)copy;
            });
            var body = new JsonObject { ["value"] = new JsonArray(page.ToArray()) };
            if (request.Query["$count"] == "true")
            {
                body["@odata.count"] = matching.Count;
            }

            return Json(body);
        });
        app.MapGet("/api/v1/DentalCases/$count", (HttpRequest request) =>
            Filter(request) is { } matching ? Results.Text(matching.Count.ToString(CultureInfo.InvariantCulture)) : Results.BadRequest());
        app.MapGet("/api/v1/DentalCases/{casePk:int}", (int casePk) =>
            Find(casePk) is { } dentalCase ? Json(dentalCase) : Results.NotFound());
        app.MapGet("/api/v1/DentalCases/{casePk:int}/Notes", (int casePk) =>
            _notes.TryGetValue(casePk, out var notes) ? Json(new JsonObject { ["value"] = notes.DeepClone() }) : Results.NotFound());
        app.MapGet("/api/v1/DentalCases/{casePk:int}/Download", (int casePk, string format) =>
            _files.TryGetValue((casePk, format), out var file)
                ? Results.File(file.Content, "application/octet-stream", file.FileName)
                : Results.NotFound());
        app.MapPut("/api/v1/DentalCases/{casePk:int}/UpdateStatus", async (int casePk, HttpRequest request) =>
        {
            if (Find(casePk) is not { } dentalCase)
            {
                return Results.NotFound();
            }

            var update = await JsonNode.ParseAsync(request.Body);
            dentalCase["status"] = update?["statusId"]?.DeepClone();
            dentalCase["statusDescription"] = update?["statusDescription"]?.DeepClone();
            dentalCase["statusDate"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// The cases matching "$filter", which may be absent or one "field eq 'value'" clause; null for
    /// any other form.
    /// </summary>
    private List<JsonObject>? Filter(HttpRequest request)
    {
        var filter = request.Query["$filter"].ToString();
        if (string.IsNullOrWhiteSpace(filter))
        {
            return _cases;
        }

        var match = EqFilter.Match(filter);
        return match.Success
            ? _cases.Where(dentalCase => dentalCase[match.Groups[1].Value]?.ToString() == match.Groups[2].Value).ToList()
            : null;
    }

    private JsonObject? Find(int casePk) => _cases.FirstOrDefault(dentalCase => CasePk(dentalCase) == casePk);

    private static int CasePk(JsonObject dentalCase) => dentalCase["casePk"]!.GetValue<int>();

    private static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
}
