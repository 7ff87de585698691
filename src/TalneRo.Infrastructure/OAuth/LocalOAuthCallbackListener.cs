/*
 * Waits for one HTTP request on the loopback port of a redirect URI, reads only its request line,
 * answers with a fixed HTML page and returns the query parameters it carried. WaitForCallbackAsync
 * opens a TcpListener per loopback address family chosen by CreateLoopbackListeners and takes
 * whichever accept finishes first. It then passes the request target through ExtractPathAndQuery
 * and ParseQuery and replies with WriteHtmlResponseAsync. One linked token bounds the whole
 * exchange, and the finally block stops every listener whether the call returns, times out or
 * throws.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TalneRo.Infrastructure.OAuth;

public sealed class LocalOAuthCallbackListener
{
    public async Task<LocalOAuthCallbackResult> WaitForCallbackAsync(
        string redirectUri,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var uri = new Uri(redirectUri);
        // Cancels when either the caller's token fires or the timeout elapses; the same token is
        // given to accept, read and write, so the timeout covers the whole exchange and not just
        // the wait for a connection.
        using var timeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutTokenSource.CancelAfter(timeout);

        var listeners = CreateLoopbackListeners(uri);
        try
        {
            foreach (var listener in listeners)
            {
                listener.Start();
            }

            // Accepts run side by side on every listener; only the first to complete is used and
            // the rest are left pending until the listeners are stopped.
            var acceptTasks = listeners
                .Select(listener => listener.AcceptTcpClientAsync(timeoutTokenSource.Token).AsTask())
                .ToList();
            var firstAccepted = await Task.WhenAny(acceptTasks);
            // Awaiting the finished task rethrows its failure, so a timeout before any connection
            // surfaces here as a cancellation exception.
            using var client = await firstAccepted;
            await using var stream = client.GetStream();
            // leaveOpen keeps the network stream usable after the reader is disposed, because the
            // response is written to that stream, not through the reader.
            using var reader = new StreamReader(stream, Encoding.ASCII, false, bufferSize: -1, leaveOpen: true);
            // Only the first line is read, e.g. "GET /cb?code=abc&state=xyz HTTP/1.1"; headers and
            // body are ignored. A closed connection yields null, which becomes an empty path and
            // an empty dictionary.
            var requestLine = await reader.ReadLineAsync(timeoutTokenSource.Token) ?? string.Empty;
            var pathAndQuery = ExtractPathAndQuery(requestLine);
            var queryValues = ParseQuery(pathAndQuery);

            await WriteHtmlResponseAsync(stream, timeoutTokenSource.Token);

            // Each of Code, State and Error is null when its key is absent; the dictionary's
            // comparer makes the lookups case-insensitive.
            return new LocalOAuthCallbackResult
            {
                Code = queryValues.GetValueOrDefault("code"),
                State = queryValues.GetValueOrDefault("state"),
                Error = queryValues.GetValueOrDefault("error"),
                RawPathAndQuery = pathAndQuery,
                QueryValues = queryValues,
            };
        }
        finally
        {
            foreach (var listener in listeners)
            {
                listener.Stop();
            }
        }
    }

    private static List<TcpListener> CreateLoopbackListeners(Uri uri)
    {
        var listeners = new List<TcpListener>();
        if (uri.HostNameType != UriHostNameType.IPv6)
        {
            listeners.Add(new TcpListener(IPAddress.Loopback, uri.Port));
        }

        if (uri.HostNameType != UriHostNameType.IPv4 && Socket.OSSupportsIPv6)
        {
            listeners.Add(new TcpListener(IPAddress.IPv6Loopback, uri.Port));
        }

        return listeners;
    }

    private static string ExtractPathAndQuery(string requestLine)
    {
        // "GET /cb?code=1 HTTP/1.1" splits into three tokens and returns "/cb?code=1"; fewer than
        // two tokens returns an empty string.
        var parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[1] : string.Empty;
    }

    /// <summary>
    /// "/cb?code=a%2Fb&amp;flag&amp;state=" gives code="a/b", flag="" and state=""; a repeated key
    /// keeps its last value, and keys differing only in case overwrite each other.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string pathAndQuery)
    {
        var queryIndex = pathAndQuery.IndexOf('?', StringComparison.Ordinal);
        if (queryIndex < 0 || queryIndex == pathAndQuery.Length - 1)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var query = pathAndQuery[(queryIndex + 1)..];
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=', StringComparison.Ordinal);
            if (separatorIndex < 0)
            {
                values[Uri.UnescapeDataString(pair)] = string.Empty;
                continue;
            }

            var key = Uri.UnescapeDataString(pair[..separatorIndex]);
            var value = Uri.UnescapeDataString(pair[(separatorIndex + 1)..]);
            values[key] = value;
        }

        return values;
    }

    private static async Task WriteHtmlResponseAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        const string body = """
            <!doctype html>
            <html lang="fr">
            <head><meta charset="utf-8"><title>TalneRo</title></head>
            <body style="font-family:Segoe UI,Arial,sans-serif;margin:40px;color:#142033">
            <h2>Connexion reçue</h2>
            <p>Vous pouvez revenir dans TalneRo.</p>
            </body>
            </html>
            """;

        var bodyBytes = Encoding.UTF8.GetBytes(body);
        // Content-Length is the UTF-8 byte count of the body, not its character count, since the
        // body holds non-ASCII characters; "Connection: close" tells the client no further request
        // will be read on this socket.
        var headers = $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";
        var headerBytes = Encoding.ASCII.GetBytes(headers);
        await stream.WriteAsync(headerBytes, cancellationToken);
        await stream.WriteAsync(bodyBytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }
}
