// A stand-in for Discord's gateway and REST API, serving only what src/Program.cs uses, from guilds.json.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves a gateway socket that answers heartbeats, identify and member requests, plus an invite
// endpoint, all from the user and guilds read from guilds.json at start.
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "guilds.json")));
var guilds = data["guilds"].AsArray();
var app = WebApplication.Create(args);
app.UseWebSockets();

app.Map("/gateway", async context =>
{
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    // Payloads carry no sequence number s, which Discord sets on every dispatch.
    Task Send(int op, object d, string t = null) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { op, d, t }), WebSocketMessageType.Text, true, default);

    await Send(10, new { heartbeat_interval = 41250 });
    var buffer = new byte[1 << 16];
    while (true)
    {
        var received = await socket.ReceiveAsync(buffer, default);
        if (received.MessageType == WebSocketMessageType.Close)
            break;
        var frame = JsonNode.Parse(buffer.AsSpan(0, received.Count));
        switch ((int)frame["op"])
        {
            case 1:
                await Send(11, null);
                break;
            case 2:
                var unavailable = guilds.Select(g => new { id = g["id"], unavailable = true });
                await Send(0, new { user = data["user"], guilds = unavailable, private_channels = Array.Empty<object>() }, "READY");
                foreach (var guild in guilds)
                {
                    // The members come later, in a chunk, when the client asks for them.
                    var created = guild.DeepClone();
                    created["unavailable"] = false;
                    created["member_count"] = guild["members"].AsArray().Count;
                    foreach (var name in new[] { "members", "threads", "presences", "voice_states", "guild_scheduled_events" })
                        created[name] = new JsonArray();
                    await Send(0, created, "GUILD_CREATE");
                }
                break;
            case 8:
                foreach (var id in frame["d"]["guild_id"].AsArray())
                {
                    var guild = guilds.First(g => (string)g["id"] == id.ToString());
                    await Send(0, new { guild_id = guild["id"], members = guild["members"] }, "GUILD_MEMBERS_CHUNK");
                }
                break;
        }
    }
});

// No authorization header is checked here, unlike Discord.
app.MapPost("/api/v10/channels/{id}/invites", (string id, JsonObject request) =>
{
    var channel = guilds.SelectMany(g => g["channels"].AsArray()).FirstOrDefault(c => (string)c["id"] == id);
    if (channel == null)
        return Results.NotFound(new { message = "Unknown Channel", code = 10003 });
    var code = Guid.NewGuid().ToString("N")[..8];
    Console.WriteLine($"invite {code} channel={id} max_uses={request["max_uses"]} max_age={request["max_age"]}");
    return Results.Json(new { code, channel, max_uses = request["max_uses"], max_age = request["max_age"] });
});

app.Run();
