// Stand-in for the Pusher service, which can't be had here. Clients connect with a WebSocket at
// /app/{key} and speak the Pusher protocol (version 7); the back end publishes with
// POST /apps/{appId}/events, {"name", "channel" or "channels", "data"}, and every client subscribed
// to one of those channels gets the event. Keys and signatures are not checked. Start it with
// --urls http://127.0.0.1:<port>.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var clients = new ConcurrentDictionary<Client, bool>();

app.UseWebSockets();

app.Map("/app/{key}", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    var client = new Client(await context.WebSockets.AcceptWebSocketAsync());
    clients[client] = true;
    try
    {
        var established = new JsonObject { ["socket_id"] = Random.Shared.Next(1, 1000000) + "." + Random.Shared.Next(1, 1000000), ["activity_timeout"] = 120 };
        await client.SendAsync(new JsonObject { ["event"] = "pusher:connection_established", ["data"] = established.ToJsonString() });
        string text;
        while ((text = await client.ReceiveAsync()) != null)
        {
            var message = JsonNode.Parse(text);
            var eventName = (string)message["event"];
            if (eventName == "pusher:subscribe")
            {
                var channel = (string)message["data"]["channel"];
                client.Channels[channel] = true;
                await client.SendAsync(new JsonObject { ["event"] = "pusher_internal:subscription_succeeded", ["channel"] = channel, ["data"] = "{}" });
            }
            else if (eventName == "pusher:unsubscribe")
            {
                client.Channels.TryRemove((string)message["data"]["channel"], out _);
            }
            else if (eventName == "pusher:ping")
            {
                await client.SendAsync(new JsonObject { ["event"] = "pusher:pong", ["data"] = "{}" });
            }
        }
    }
    catch (Exception ex) when (ex is WebSocketException or JsonException)
    {
    }
    finally
    {
        clients.TryRemove(client, out _);
    }
});

app.MapPost("/apps/{appId}/events", async (HttpContext context) =>
{
    var body = await JsonNode.ParseAsync(context.Request.Body);
    var eventName = (string)body["name"];
    var data = body["data"] is JsonValue value && value.TryGetValue(out string text) ? text : body["data"]?.ToJsonString();
    var channels = body["channels"] is JsonArray list ? list.Select(channel => (string)channel).ToList() : new List<string> { (string)body["channel"] };
    foreach (var client in clients.Keys)
    {
        foreach (var channel in channels.Where(channel => client.Channels.ContainsKey(channel)))
        {
            try
            {
                await client.SendAsync(new JsonObject { ["event"] = eventName, ["channel"] = channel, ["data"] = data });
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
            {
                // The client went away; its own loop removes it.
            }
        }
    }
    return Results.Json(new { });
});

app.Run();

/// <summary>
/// One connected WebSocket client and the channels it subscribed to.
/// </summary>
class Client(WebSocket socket)
{
    private readonly SemaphoreSlim sending = new(1, 1);

    public ConcurrentDictionary<string, bool> Channels { get; } = new();

    public async Task SendAsync(JsonObject message)
    {
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>
    /// Reads one whole text message, or null when the client closes the connection.
    /// </summary>
    public async Task<string> ReceiveAsync()
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }
}
