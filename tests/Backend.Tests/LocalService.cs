// A local HTTP listener for the client tests: records each request and answers with the status
// and body that the test's handler returns.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Backend.Tests;

public sealed record RecordedRequest(string Method, string PathAndQuery, string ContentType, string Authorization, byte[] Body)
{
    /// <summary>
    /// Decodes the recorded body bytes as UTF-8, so tests can split NDJSON lines or parse the JSON
    /// they sent.
    /// </summary>
    public string Text => Encoding.UTF8.GetString(Body);
}

public sealed class LocalService : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Called once per request, after the request is queued, so a handler and the test see the same
    /// recorded object.
    /// </summary>
    private readonly Func<RecordedRequest, (int Status, string Body)> _answer;
    /// <summary>
    /// Concurrent because the background loop fills it while the test thread reads it; arrival
    /// order is what tests index by.
    /// </summary>
    public ConcurrentQueue<RecordedRequest> Requests { get; } = new();
    public string Address { get; }

    public LocalService(Func<RecordedRequest, (int, string)> answer)
    {
        _answer = answer;
        // Binding port 0 on loopback lets the OS pick a free port; the probe is stopped so the
        // HttpListener can then take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in '/', and tests append relative paths such as
        // "content/v2" to this address.
        Address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        // Runs in the background so the constructor returns as soon as the listener is started.
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, the pending GetContextAsync throws and the loop
            // ends here.
            try { context = await _listener.GetContextAsync(); } catch { return; }
            using var body = new MemoryStream();
            // The whole body is read before the handler runs, so the exact bytes stay available
            // for signature checks.
            await context.Request.InputStream.CopyToAsync(body);
            var request = new RecordedRequest(context.Request.HttpMethod, context.Request.Url.PathAndQuery,
                context.Request.ContentType, context.Request.Headers["Authorization"], body.ToArray());
            Requests.Enqueue(request);
            var (status, text) = _answer(request);
            context.Response.StatusCode = status;
            // A null body from the handler is sent as an empty response.
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
