/*
 * Tests the loopback OAuth callback listener by starting a wait on a free port, sending a real
 * HTTP GET to the redirect URI, and checking the parsed result and the page sent back. Because the
 * wait starts asynchronously, RedirectAsync retries the GET until the listener answers.
 * Cancellation and timeout must both end the wait with an OperationCanceledException.
 */
using System.Net;
using System.Net.Sockets;
using TalneRo.Infrastructure.OAuth;

namespace TalneRo.Tests.Infrastructure;

public sealed class LocalOAuthCallbackListenerTests
{
    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port, which is read back and released so the
    /// listener can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task<(LocalOAuthCallbackResult Result, string Page)> RedirectAsync(string query)
    {
        var redirectUri = $"http://127.0.0.1:{FreePort()}/oauth/callback";
        var wait = new LocalOAuthCallbackListener().WaitForCallbackAsync(redirectUri, TimeSpan.FromSeconds(10));
        using var http = new HttpClient();
        string page;
        // The first requests can fail while the listener is still binding, so the GET is retried
        // every 20 ms with no cap until it succeeds.
        while (true)
        {
            try
            {
                page = await http.GetStringAsync(redirectUri + query);
                break;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(20);
            }
        }

        // The wait is awaited only after the page has come back, so the result belongs to the same
        // request that produced page.
        return (await wait, page);
    }

    [Fact]
    public async Task Redirect_with_code_and_state_succeeds()
    {
        // The code is percent-encoded and STATE and domain use other casings; the assertions
        // expect a decoded code, a state matched regardless of key case, and QueryValues lookups
        // that ignore key case.
        var (result, page) = await RedirectAsync("?code=a%2Fb&STATE=s1&domain=eu");

        Assert.True(result.IsSuccess);
        Assert.Equal(("a/b", "s1", "eu"), (result.Code, result.State, result.QueryValues["Domain"]));
        // RawPathAndQuery keeps the request exactly as sent, with its encoding and casing intact.
        Assert.Equal("/oauth/callback?code=a%2Fb&STATE=s1&domain=eu", result.RawPathAndQuery);
        Assert.Contains("Connexion reçue", page);
    }

    [Fact]
    public async Task Error_redirect_is_not_a_success()
    {
        // An error parameter makes the result a failure even though a code is also present.
        var (result, _) = await RedirectAsync("?error=access_denied&code=x");

        Assert.False(result.IsSuccess);
        Assert.Equal("access_denied", result.Error);
    }

    [Fact]
    public async Task Cancelled_or_timed_out_wait_throws()
    {
        var redirectUri = $"http://127.0.0.1:{FreePort()}/cb";
        using var cancellation = new CancellationTokenSource();
        var wait = new LocalOAuthCallbackListener().WaitForCallbackAsync(redirectUri, TimeSpan.FromMinutes(1), cancellation.Token);
        // Cancelling straight after the start means no request ever arrives; the second call
        // likewise gets no request and must time out after 50 ms.
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new LocalOAuthCallbackListener().WaitForCallbackAsync(redirectUri, TimeSpan.FromMilliseconds(50)));
    }
}
