/*
 * Stand-in for the gateway server: an Anthropic-compatible endpoint on a free loopback port.
 * GET /v1/models answers 401 unless "Authorization: Bearer" carries its key, and otherwise lists
 * the model ids it was started with.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ClaudeGatewayConfigurator.Stubs;

public sealed class StubGateway : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _apiKey;
    private readonly string[] _modelIds;

    public StubGateway(string apiKey, params string[] modelIds)
    {
        _apiKey = apiKey;
        _modelIds = modelIds;
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public void Dispose() => _listener.Close();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != "/v1/models")
            {
                response.StatusCode = 404;
                continue;
            }

            if (context.Request.Headers["Authorization"] != "Bearer " + _apiKey)
            {
                response.StatusCode = 401;
                continue;
            }

            // Each entry carries only id and type. Anthropic's models list also gives display_name
            // and created_at per model, plus has_more, first_id and last_id at the top, which this
            // stub leaves out.
            var body = JsonSerializer.Serialize(new
            {
                data = _modelIds.Select(id => new { id, type = "model" })
            });
            var bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(bytes);
        }
    }
}
