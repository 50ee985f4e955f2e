// Stand-in for the solver process, which cannot be had. Started with a recording file (a JSON list
// of {TimeStampMilliSeconds, Message}) and --urls http://127.0.0.1:PORT, it serves one run:
//  - a web socket at "/" that sends each message as a text frame at its time stamp, then waits for
//    the client to close;
//  - a SignalR hub at "/signalr" (the protocol of the .NET SignalR 2 client, server-sent events
//    transport) that pushes initial packets as ReceiveChartInitialData, data packets as
//    ReceiveChartData, then StopChartingConnection, and answers Ping with 1.
// It exits once its client has gone.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var recording = JsonNode.Parse(File.ReadAllText(args[0])).AsArray()
    .Select(entry => (Time: entry["TimeStampMilliSeconds"].GetValue<long>(), Message: entry["Message"].GetValue<string>()))
    .ToList();

var app = WebApplication.Create(args.Skip(1).ToArray());
app.UseWebSockets();

// Sends every message of the recording at its time stamp, counted from the call.
async Task Replay(Func<string, Task> send)
{
    var clock = System.Diagnostics.Stopwatch.StartNew();
    foreach (var (time, message) in recording)
    {
        var wait = time - clock.ElapsedMilliseconds;
        if (wait > 0)
            await Task.Delay((int)wait);
        await send(message);
    }
}

app.Map("/", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await Replay(message => socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None));
    var buffer = new byte[4096];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
    }
    catch (WebSocketException)
    {
        // The client went away without a close handshake.
    }

    app.Lifetime.StopApplication();
});

var aborted = new TaskCompletionSource();
var started = new TaskCompletionSource();

string HubName(HttpContext context) =>
    JsonNode.Parse(context.Request.Query["connectionData"].ToString() is { Length: > 0 } data ? data : "[{\"Name\":\"\"}]")[0]["Name"].GetValue<string>();

app.MapGet("/signalr/negotiate", () => Results.Json(new Dictionary<string, object>
{
    ["Url"] = "/signalr", ["ConnectionToken"] = Guid.NewGuid().ToString(), ["ConnectionId"] = Guid.NewGuid().ToString(),
    ["KeepAliveTimeout"] = null, ["DisconnectTimeout"] = 30, ["ConnectionTimeout"] = 110, ["TryWebSockets"] = false,
    ["ProtocolVersion"] = "2.1", ["TransportConnectTimeout"] = 5, ["LongPollDelay"] = 0
}));

app.MapGet("/signalr/connect", async context =>
{
    var hub = HubName(context);
    var messageId = 0;
    context.Response.ContentType = "text/event-stream";

    async Task Frame(string json)
    {
        await context.Response.WriteAsync("data: " + json + "\n\n");
        await context.Response.Body.FlushAsync();
    }

    Task Invoke(string method, string argument) => Frame(
        $"{{\"C\":\"d-{++messageId}\",\"M\":[{{\"H\":{JsonSerializer.Serialize(hub)},\"M\":\"{method}\",\"A\":[{argument}]}}]}}");

    await Frame("{\"C\":\"d-0\",\"S\":1,\"M\":[]}");
    await started.Task;
    await Replay(message =>
    {
        var packetType = JsonNode.Parse(message)["PacketType"]?.ToString();
        return packetType switch
        {
            "InitialData" or "0" => Invoke("ReceiveChartInitialData", message),
            "Data" or "1" => Invoke("ReceiveChartData", message),
            _ => Task.CompletedTask
        };
    });
    await Invoke("StopChartingConnection", string.Empty);
    await Task.WhenAny(aborted.Task, Task.Delay(TimeSpan.FromSeconds(30)));
    app.Lifetime.StopApplication();
});

app.MapGet("/signalr/start", () =>
{
    started.TrySetResult();
    return Results.Text("{\"Response\":\"started\"}", "application/json");
});

app.MapPost("/signalr/send", async context =>
{
    // The client sends the form without a Content-Type, so the body is read as it is.
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    var invocation = JsonNode.Parse(Uri.UnescapeDataString(body.Substring("data=".Length).Replace('+', ' ')));
    var result = invocation["M"]?.GetValue<string>() == "Ping" ? "1" : "null";
    await context.Response.WriteAsync($"{{\"I\":{JsonSerializer.Serialize(invocation["I"]?.ToString())},\"R\":{result}}}");
});

app.MapPost("/signalr/abort", () =>
{
    aborted.TrySetResult();
    return Results.Ok();
});

app.Run();
