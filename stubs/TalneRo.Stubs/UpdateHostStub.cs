// Stand-in for the maker's update host: serves the manifest file it is given, read afresh on each
// request, at "/" + the file's name.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalneRo.Stubs;

public sealed class UpdateHostStub(string manifestPath) : StubHost
{
    public string ManifestUrl => BaseUrl + "/" + Path.GetFileName(manifestPath);

    protected override void MapRoutes(WebApplication app)
    {
        app.MapGet("/" + Path.GetFileName(manifestPath), async () =>
            Results.Bytes(await File.ReadAllBytesAsync(manifestPath), "application/json"));
    }
}
