/*
 * Serves one request at a time on a free loopback port for the AI tests. It stores the last
 * request's path, body and headers and answers with the current Status and Reply. ServeAsync runs
 * on the thread pool from construction until Dispose closes the listener, which makes the pending
 * GetContextAsync throw and ends the loop. Each request overwrites the recorded values, so a test
 * reads them only after its awaited call returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ModernCmd.Tests;

/// <summary>
/// A listener on 127.0.0.1 that records each request and answers with the reply the test sets.
/// </summary>
internal sealed class FakeAiServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FakeAiServer()
    {
        // Port 0 lets the system choose a free port; the probe is stopped at once so that the
        // HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public int Status { get; set; } = 200;
    public string Reply { get; set; } = "{}";
    public string? Path { get; private set; }
    public string? Body { get; private set; }
    public System.Collections.Specialized.NameValueCollection? Headers { get; private set; }

    /// <summary>An Ollama chat reply whose message content is the given text.</summary>
    public static string OllamaReply(string content) => System.Text.Json.JsonSerializer.Serialize(new { message = new { role = "assistant", content } });

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                Body = await reader.ReadToEndAsync();
            }
            Path = context.Request.Url!.AbsolutePath;
            Headers = context.Request.Headers;
            byte[] data = Encoding.UTF8.GetBytes(Reply);
            context.Response.StatusCode = Status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = data.Length;
            // ContentLength64 is set before writing, so the reply goes out with a fixed length.
            await context.Response.OutputStream.WriteAsync(data, 0, data.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
