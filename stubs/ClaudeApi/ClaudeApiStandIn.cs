// Stand-in for the Claude Messages API (POST /v1/messages) on a loopback address. It reads the
// RevitContext JSON in the last user message and answers, in the Messages reply shape, with one
// create_text action: the active view's name at the crop's lower-left corner, or at (0, 0) without
// a crop.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ClaudeApi;

public sealed class ClaudeApiStandIn : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private int _requestCount;

    /// <summary>Starts serving at the prefix, e.g. http://127.0.0.1:5180/.</summary>
    public ClaudeApiStandIn(string prefix)
    {
        _listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>How many requests have arrived, answered or refused.</summary>
    public int RequestCount => _requestCount;

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            Interlocked.Increment(ref _requestCount);
            // A body that cannot be read is answered 400, as the API does, and serving goes on.
            (int status, string body) = (400, Error("invalid_request_error", "The request could not be read."));
            try { (status, body) = Answer(context.Request); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or NullReferenceException) { }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} -> {status}");
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static (int status, string body) Answer(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/v1/messages")
            return (404, Error("not_found_error", "Only POST /v1/messages is served."));
        if (string.IsNullOrEmpty(request.Headers["x-api-key"]))
            return (401, Error("authentication_error", "x-api-key header is required."));

        JsonNode body = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
        if (body?["model"] == null || body["messages"] is not JsonArray { Count: > 0 } messages)
            return (400, Error("invalid_request_error", "model and messages are required."));

        JsonNode content = messages.Last(m => (string)m!["role"] == "user")!["content"];
        string text = content is JsonArray blocks ? (string)blocks.First(b => (string)b!["type"] == "text")!["text"] : (string)content;
        int start = text?.IndexOf('{') ?? -1;
        if (start < 0) return (400, Error("invalid_request_error", "The last user message holds no Revit context JSON."));

        JsonNode view = JsonNode.Parse(text![start..])!["activeView"]!;
        JsonObject action = new JsonObject
        {
            ["type"] = "create_text",
            ["text"] = (string)view["name"],
            ["x"] = (double?)view["cropMinX"] ?? 0.0,
            ["y"] = (double?)view["cropMinY"] ?? 0.0,
        };
        JsonObject reply = new JsonObject
        {
            ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = (string)body["model"],
            ["content"] = new JsonArray(new JsonObject
            {
                ["type"] = "text",
                ["text"] = new JsonObject { ["actions"] = new JsonArray(action) }.ToJsonString(),
            }),
            ["stop_reason"] = "end_turn",
        };
        return (200, reply.ToJsonString());
    }

    private static string Error(string type, string message) =>
        new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } }.ToJsonString();
}
