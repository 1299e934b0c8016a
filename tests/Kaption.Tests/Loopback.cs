using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GI_Subtitles.Core.Config;

namespace Kaption.Tests;

/// <summary>
/// The test's own server on 127.0.0.1 with a free port: answers every request with <see cref="Status"/>,
/// <see cref="Body"/> (or the path's own in <see cref="Bodies"/>) and <see cref="RetryAfter"/>, keeps what it
/// got, and points ApiUrl at itself.
/// </summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _http = new();
    public readonly ConcurrentQueue<(string Method, string Path, string? Auth, string Body)> Got = new();
    public int Status = 200;
    public string Body = "";
    public readonly ConcurrentDictionary<string, string> Bodies = new();
    public string? RetryAfter;

    public Loopback()
    {
        var url = "http://127.0.0.1:" + FreePort();
        _http.Prefixes.Add(url + "/");
        _http.Start();
        Config.Set("ApiUrl", url);
        _ = Task.Run(ServeAsync);
    }

    /// <summary>A port nothing listens on, for "no answer".</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            using (var reader = new StreamReader(c.Request.InputStream))
                Got.Enqueue((c.Request.HttpMethod, c.Request.Url!.PathAndQuery, c.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
            c.Response.StatusCode = Status;
            // No kept-alive connection: a later test's listener may get this port again.
            c.Response.KeepAlive = false;
            if (RetryAfter != null) c.Response.AddHeader("Retry-After", RetryAfter);
            var bytes = Encoding.UTF8.GetBytes(Bodies.GetValueOrDefault(c.Request.Url!.AbsolutePath, Body));
            await c.Response.OutputStream.WriteAsync(bytes);
            c.Response.Close();
        }
    }

    public void Dispose() => _http.Close();
}
