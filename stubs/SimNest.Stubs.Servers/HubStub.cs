/*
 * Stand-in for the Hub (the server that commands the agents), for running and testing here. A
 * WebSocket endpoint at ws://127.0.0.1:<port>/ speaking the agent's wire format: hello with the
 * device code and token it was started with gets hello_ok with server_time, anything else an AUTH
 * error; sms_in is acked with the refs it carried; ping gets pong; every frame received is kept.
 * Control calls on the same port: POST /cmd/<type> (body = payload JSON) sends a cmd frame with a
 * new cmd_id to the connected agent and answers with its cmd_result; GET /frames[?t=<type>] lists
 * the frames received so far.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimNest.Stubs.Servers;

public sealed class HubStub : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>One accepted socket; sends are serialized, Authed is set by a good hello.</summary>
    private sealed class Link
    {
        public Link(WebSocket ws) => Ws = ws;
        public WebSocket Ws { get; }
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public bool Authed { get; set; }
    }

    private readonly string _deviceCode;
    private readonly string _token;
    private readonly List<JsonElement> _frames = new();
    /// <summary>Replaced (and completed) each time a frame is kept, so waiters wake up.</summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private long _lastCmdId;
    /// <summary>The last socket that passed hello; commands go there.</summary>
    private volatile Link? _agent;
    private WebApplication? _app;

    public HubStub(string deviceCode, string token)
    {
        _deviceCode = deviceCode;
        _token = token;
    }

    /// <summary>ws://127.0.0.1:port/ — the agent's hub_url.</summary>
    public string Url { get; private set; } = string.Empty;

    /// <summary>http://127.0.0.1:port/ — base of the control calls.</summary>
    public string ControlUrl { get; private set; } = string.Empty;

    /// <summary>Frames received from agents so far, oldest first.</summary>
    public IReadOnlyList<JsonElement> Frames
    {
        get { lock (_frames) return _frames.ToArray(); }
    }

    public async Task StartAsync(int port = 0)
    {
        var app = StubHost.Create(port);
        app.UseWebSockets();
        app.Map("/", ServeAsync);
        app.MapPost("/cmd/{type}", async (HttpContext ctx, string type) =>
        {
            var body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync(ctx.RequestAborted);
            try
            {
                var result = await SendCmdAsync(type, body, TimeSpan.FromSeconds(120));
                return Results.Text(result.GetRawText(), "application/json; charset=utf-8");
            }
            catch (JsonException ex) { return Error(400, "payload 不是 JSON / payload is not JSON: " + ex.Message); }
            catch (InvalidOperationException ex) { return Error(409, ex.Message); }
            catch (WebSocketException ex) { return Error(409, "agent 连接已断 / agent link lost: " + ex.Message); }
            catch (TimeoutException) { return Error(504, "等 cmd_result 超时 / no cmd_result in time"); }
        });
        app.MapGet("/frames", (string? t) =>
        {
            var items = Frames.Where(f => t == null || TypeOf(f) == t).Select(f => f.GetRawText());
            return Results.Text("[" + string.Join(",", items) + "]", "application/json; charset=utf-8");
        });
        await app.StartAsync();
        _app = app;
        var bound = StubHost.Port(app).ToString(CultureInfo.InvariantCulture);
        Url = "ws://127.0.0.1:" + bound + "/";
        ControlUrl = "http://127.0.0.1:" + bound + "/";
    }

    /// <summary>
    /// Sends {t:"cmd",cmd_id,type,payload} to the connected agent and returns its cmd_result frame.
    /// Throws InvalidOperationException with no agent, TimeoutException when no result comes.
    /// </summary>
    public async Task<JsonElement> SendCmdAsync(string type, string payloadJson, TimeSpan timeout)
    {
        var payload = JsonNode.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
        var link = _agent ?? throw new InvalidOperationException("没有已连接的 agent / no agent connected");
        var id = Interlocked.Increment(ref _lastCmdId);
        var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = done;
        try
        {
            await SendAsync(link, new JsonObject { ["t"] = "cmd", ["cmd_id"] = id, ["type"] = type, ["payload"] = payload });
            return await done.Task.WaitAsync(timeout);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>First kept frame (old or new) with this "t" that matches; TimeoutException otherwise.</summary>
    public async Task<JsonElement> WaitForFrameAsync(string type, TimeSpan timeout, Func<JsonElement, bool>? match = null)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Task changed;
            lock (_frames)
            {
                foreach (var frame in _frames)
                    if (TypeOf(frame) == type && (match == null || match(frame))) return frame;
                changed = _changed.Task;
            }

            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) throw new TimeoutException("没等到 / no frame: " + type);
            try { await changed.WaitAsync(left); }
            catch (TimeoutException) { }
        }
    }

    private async Task ServeAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsync("WebSocket only");
            return;
        }

        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var link = new Link(ws);
        var stopping = ctx.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
        Console.WriteLine("hub: agent 连上 / agent connected");
        try
        {
            while (await ReceiveAsync(ws, cts.Token) is { } text)
                await HandleAsync(link, text);
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            if (_agent == link) _agent = null;
            Console.WriteLine("hub: agent 断开 / agent disconnected");
        }
    }

    private static async Task<string?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var chunk = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(chunk, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                return null;
            }

            ms.Write(chunk, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    private async Task HandleAsync(Link link, string text)
    {
        JsonElement frame;
        try
        {
            using var doc = JsonDocument.Parse(text);
            frame = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            Console.WriteLine("hub: 非 JSON 帧 / non-JSON frame ignored: " + text);
            return;
        }

        Console.WriteLine("hub <= " + text);
        lock (_frames)
        {
            _frames.Add(frame);
            var old = _changed;
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            old.TrySetResult();
        }

        var type = TypeOf(frame);
        if (type == "hello")
        {
            if (Str(frame, "device") == _deviceCode && Str(frame, "token") == _token)
            {
                link.Authed = true;
                _agent = link;
                await SendAsync(link, new JsonObject { ["t"] = "hello_ok", ["server_time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) });
            }
            else
            {
                await SendAsync(link, new JsonObject { ["t"] = "error", ["code"] = "AUTH", ["message"] = "设备码或 token 不对 / wrong device code or token" });
            }
            return;
        }

        if (!link.Authed)
        {
            await SendAsync(link, new JsonObject { ["t"] = "error", ["code"] = "AUTH", ["message"] = "先发 hello / hello first" });
            return;
        }

        switch (type)
        {
            case "sms_in":
                var refs = new JsonArray();
                if (frame.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    foreach (var item in items.EnumerateArray())
                        if (Str(item, "ref") is { Length: > 0 } r) refs.Add(r);
                await SendAsync(link, new JsonObject { ["t"] = "ack", ["refs"] = refs });
                break;

            case "ping":
                await SendAsync(link, new JsonObject { ["t"] = "pong" });
                break;

            case "cmd_result":
                if (frame.TryGetProperty("cmd_id", out var id) && id.TryGetInt64(out var cmdId) && _pending.TryGetValue(cmdId, out var done))
                    done.TrySetResult(frame);
                break;
        }
    }

    private static async Task SendAsync(Link link, JsonObject frame)
    {
        var text = frame.ToJsonString(Json);
        await link.SendLock.WaitAsync();
        try
        {
            await link.Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            Console.WriteLine("hub => " + text);
        }
        finally
        {
            link.SendLock.Release();
        }
    }

    private static string? TypeOf(JsonElement frame) =>
        frame.ValueKind == JsonValueKind.Object && frame.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;

    private static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static IResult Error(int status, string message) =>
        Results.Text(new JsonObject { ["error"] = message }.ToJsonString(Json), "application/json; charset=utf-8", null, status);

    public async ValueTask DisposeAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
