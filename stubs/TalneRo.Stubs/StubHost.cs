// Stand-in plumbing: starts one stand-in web server on 127.0.0.1 with a free port, in the
// calling process. It stands for no outside server itself; each stand-in in this folder maps its
// routes through it.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace TalneRo.Stubs;

public abstract class StubHost : IAsyncDisposable
{
    private WebApplication? _app;

    /// <summary>
    /// The stand-in's loopback address, "http://127.0.0.1:port", without a trailing slash.
    /// </summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Starts the server on the given port, or on a free one when port is 0.
    /// </summary>
    public async Task StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        MapRoutes(_app);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First().TrimEnd('/');
    }

    protected abstract void MapRoutes(WebApplication app);

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        GC.SuppressFinalize(this);
    }
}
