/*
 * Serves in-memory bytes by URL path over loopback HTTP, with a background loop started by the
 * constructor that answers requests one at a time until disposal closes the listener.
 */
using System.Net;

namespace VpnKnapp.Tests;

/// <summary>Serves fixed files on 127.0.0.1; any other path gives 404.</summary>
internal sealed class WebServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keys are matched against the absolute path, so they need the leading slash, as in "/a.bin",
    /// and no query string.
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new();
    public string Address { get; } = $"http://127.0.0.1:{Router.FreePort()}";

    public WebServer()
    {
        _listener.Prefixes.Add(Address + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Dispose closing the listener makes this await throw, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                    ctx.Response.OutputStream.Write(body);
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
