// A stand-in for the voice service, the version policy server and the realtime-stats web API, for
// running and testing unMuteDota locally. It serves:
//   GET /voice/version                                   the client version policy
//   GET /webapi/IDOTA2MatchStats/GetRealtimeStats/v001   live match rosters read from a JSON file
//   WS  /voice/connect                                   voice rooms and audio relay
//
// Run:  dotnet run --project stubs/VoiceService -- --urls http://127.0.0.1:5077
// Options (all optional): --latest 0.13.1 --minimum 0.13.1 --maximum 0.13.1
//                         --post-minutes 5 --matches matches.json
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
string latest = config["latest"] ?? "0.13.1";
string minimum = config["minimum"] ?? "0.13.1";
string maximum = config["maximum"] ?? "0.13.1";
Version minimumVersion = ParseVersion(minimum) ?? throw new ArgumentException("--minimum must look like 0.13.1");
Version maximumVersion = ParseVersion(maximum) ?? throw new ArgumentException("--maximum must look like 0.13.1");
if (ParseVersion(latest) == null) throw new ArgumentException("--latest must look like 0.13.1");
double postMinutes = config.GetValue("post-minutes", 5.0);
// A relative path is taken from the current directory (the project folder under `dotnet run`).
string matchesPath = Path.GetFullPath(config["matches"] ?? "matches.json");
Console.WriteLine($"Matches file: {matchesPath}");
var hub = new VoiceHub((long)(postMinutes * 60000));

var app = builder.Build();
app.UseWebSockets();

// The client rejects a policy whose download location is anything other than this exact string.
app.MapGet("/voice/version", () => Results.Json(new {
    latest, minimumSupported = minimum, maximumSupported = maximum,
    downloadUrl = "https://fendavex.example/downloads/fendaVex.exe"
}));

// The matches file is read on every request, so it can be edited while the server runs. The first
// entry for the server (and match, when given) is returned exactly as written; otherwise "null".
app.MapGet("/webapi/IDOTA2MatchStats/GetRealtimeStats/v001", (string? server_steam_id, string? match_id) => {
    if (server_steam_id != null && File.Exists(matchesPath)) {
        using var file = JsonDocument.Parse(File.ReadAllText(matchesPath));
        foreach (JsonElement entry in file.RootElement.EnumerateArray()) {
            if (!entry.TryGetProperty("match", out JsonElement match)) continue;
            if (Field.Text(match, "server_steam_id") == server_steam_id
                && (match_id == null || Field.Text(match, "match_id") == match_id))
                return Results.Text(entry.GetRawText(), "application/json");
        }
    }
    return Results.Text("null", "application/json");
});

app.Map("/voice/connect", async context => {
    Match key = Regex.Match(context.Request.Headers.Authorization.ToString(), @"\ADevice ([0-9a-f]{64})\z");
    if (!key.Success) { context.Response.StatusCode = 401; return; }
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    Version? version = ParseVersion(context.Request.Headers["X-UnMuteDota-Version"].ToString());
    if (version == null || version < minimumVersion || version > maximumVersion) {
        // The client turns close status 4006 into "update required".
        using var timeout = new CancellationTokenSource(5000);
        try { await socket.CloseAsync((WebSocketCloseStatus)4006, "Update required", timeout.Token); } catch (Exception) { }
        return;
    }
    // A device's member id is stable: the first 17 hex characters of the SHA-256 of its key.
    string id = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(key.Groups[1].Value)))[..17];
    await hub.Serve(new Client(id, socket), context.RequestAborted);
});

app.Run();

// Accepts exactly three parts in canonical form ("0.13.1"), like the client does.
static Version? ParseVersion(string? text) =>
    Version.TryParse(text, out Version? value) && value.Build >= 0 && value.Revision < 0 && value.ToString() == text ? value : null;

static class Field {
    public static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

// One connected device. Everything except Id, Socket and Outbox is guarded by the hub's lock.
sealed class Client(string id, WebSocket socket) {
    public readonly string Id = id;
    public readonly WebSocket Socket = socket;
    // Messages are queued here and written by a single task, so sends never overlap and arrive in
    // the order they were queued (under the lock, so a room message precedes frames of its epoch).
    public readonly Channel<(byte[] Data, WebSocketMessageType Type)> Outbox =
        Channel.CreateUnbounded<(byte[], WebSocketMessageType)>(new UnboundedChannelOptions { SingleReader = true });
    public string? Room, Name, Team;
    public long EndsAt;
    public int Epoch;
    public HashSet<string> Muted = [];

    public void Send(object message) => Send(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text);
    public void Send(byte[] data, WebSocketMessageType type) => Outbox.Writer.TryWrite((data, type));

    public async Task WriteAll() {
        try {
            await foreach (var (data, type) in Outbox.Reader.ReadAllAsync())
                await Socket.SendAsync(data, type, true, CancellationToken.None);
        } catch (Exception) { Socket.Abort(); } // a failed send ends the connection, and its receive loop
    }
}

// The shared room state. A single lock guards all of it; simple rather than fast.
sealed class VoiceHub(long postMillis) {
    private const string General = "general";
    private readonly object gate = new();
    private readonly Dictionary<string, Client> clients = [];
    private int sentOnline = -1, sentGeneral = -1;

    public async Task Serve(Client client, CancellationToken aborted) {
        Join(client);
        Task writer = client.WriteAll();
        try { await ReceiveAll(client, aborted); }
        catch (Exception) { } // an aborted or broken socket just ends the session
        finally {
            Leave(client);
            client.Outbox.Writer.TryComplete();
            await writer;
            if (client.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch (Exception) { }
        }
    }

    private async Task ReceiveAll(Client client, CancellationToken aborted) {
        var buffer = new byte[64 * 1024];
        while (true) {
            int count = 0;
            ValueWebSocketReceiveResult part;
            do {
                if (count == buffer.Length) return; // oversized message: hang up
                part = await client.Socket.ReceiveAsync(buffer.AsMemory(count), aborted);
                if (part.MessageType == WebSocketMessageType.Close) return;
                count += part.Count;
            } while (!part.EndOfMessage);
            if (part.MessageType == WebSocketMessageType.Text) OnText(client, Encoding.UTF8.GetString(buffer, 0, count));
            else if (count == 644) Relay(client, buffer);
        }
    }

    private void OnText(Client client, string text) {
        JsonElement m;
        try { using var doc = JsonDocument.Parse(text); m = doc.RootElement.Clone(); } catch (JsonException) { return; }
        if (m.ValueKind != JsonValueKind.Object) return;
        string? type = Field.Text(m, "type");
        if (type == "mute" && m.TryGetProperty("members", out JsonElement list) && list.ValueKind == JsonValueKind.Array) {
            var muted = list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToHashSet();
            lock (gate) client.Muted = muted;
        } else if (type == "state") {
            string? match = Field.Text(m, "match"), state = Field.Text(m, "state"), team = Field.Text(m, "team");
            if (team is not ("Radiant" or "Dire")) team = null;
            long endedAt = m.TryGetProperty("endedAtMs", out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long ms) ? ms : 0;
            bool on = !(m.TryGetProperty("on", out JsonElement o) && o.ValueKind == JsonValueKind.False);
            // The room the state asks for; anything incomplete means no room.
            string? room = null;
            long endsAt = 0;
            if (!on) { }
            else if (state == General) room = General;
            else if (state == "live" && !string.IsNullOrEmpty(match) && team != null) room = match + "/" + team;
            else if (state == "result" && !string.IsNullOrEmpty(match) && endedAt > 0
                     && endedAt + postMillis > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) {
                room = match + "/post";
                endsAt = endedAt + postMillis;
            }
            lock (gate) Update(client, room, endsAt, Field.Text(m, "player"), team);
        }
    }

    private void Join(Client client) {
        lock (gate) {
            // A device connecting again replaces its old connection.
            if (clients.TryGetValue(client.Id, out Client? old)) {
                Remove(old);
                old.Outbox.Writer.TryComplete();
                old.Socket.Abort();
            }
            clients[client.Id] = client;
            Console.WriteLine($"{client.Id} connected");
            SendRoom(client);
            if (!UpdateCounts()) client.Send(Counts());
        }
    }

    private void Leave(Client client) {
        lock (gate) {
            if (!clients.TryGetValue(client.Id, out Client? current) || current != client) return; // already replaced
            Remove(client);
            Console.WriteLine($"{client.Id} disconnected");
            UpdateCounts();
        }
    }

    // Takes a client out of the table and tells its room. Caller holds the lock.
    private void Remove(Client client) {
        clients.Remove(client.Id);
        string? room = client.Room;
        client.Room = null;
        NotifyRoom(room);
    }

    private void Update(Client client, string? room, long endsAt, string? name, string? team) {
        if (!clients.TryGetValue(client.Id, out Client? current) || current != client) return;
        bool moved = client.Room != room, renamed = client.Name != name || client.Team != team;
        if (!moved && !renamed && client.EndsAt == endsAt) return;
        string? old = client.Room;
        client.Room = room; client.EndsAt = endsAt; client.Name = name; client.Team = team;
        if (moved) {
            Console.WriteLine($"{client.Id} {old ?? "(none)"} -> {room ?? "(none)"}");
            NotifyRoom(old);
        }
        if (room == null) { if (moved) SendRoom(client); }
        else if (moved || renamed) NotifyRoom(room);  // everyone there sees the new member list
        else SendRoom(client);                        // only this client's end time changed
        if (moved) UpdateCounts();
    }

    private void NotifyRoom(string? room) {
        if (room == null) return;
        foreach (Client c in clients.Values) if (c.Room == room) SendRoom(c);
    }

    // Every room message carries a new epoch for that client. Caller holds the lock.
    private void SendRoom(Client c) {
        c.Epoch++;
        var members = clients.Values.Where(o => c.Room != null && o.Room == c.Room).OrderBy(o => o.Id, StringComparer.Ordinal)
            .Select(o => new { id = o.Id, name = o.Name, team = o.Team }).ToArray();
        c.Send(new { type = "room", room = c.Room, selfId = c.Id, epoch = c.Epoch, endsAt = c.Room == null ? 0 : c.EndsAt, members });
    }

    private object Counts() => new { type = "counts", online = clients.Count, general = clients.Values.Count(c => c.Room == General) };

    // Sends the counts to everyone when either number changed; returns whether it did.
    private bool UpdateCounts() {
        int online = clients.Count, general = clients.Values.Count(c => c.Room == General);
        if (online == sentOnline && general == sentGeneral) return false;
        sentOnline = online; sentGeneral = general;
        object message = Counts();
        foreach (Client c in clients.Values) c.Send(message);
        return true;
    }

    // A 644-byte frame is the sender's epoch (Int32 LE) and 640 PCM bytes. Each other member of its
    // room who has not muted it gets the receiver's epoch, the sender's 17-byte id and the PCM.
    private void Relay(Client sender, byte[] frame) {
        int epoch = BinaryPrimitives.ReadInt32LittleEndian(frame);
        lock (gate) {
            if (!clients.TryGetValue(sender.Id, out Client? current) || current != sender) return;
            if (sender.Room == null || epoch != sender.Epoch) return;
            byte[] id = Encoding.ASCII.GetBytes(sender.Id);
            foreach (Client receiver in clients.Values) {
                if (receiver == sender || receiver.Room != sender.Room || receiver.Muted.Contains(sender.Id)) continue;
                var data = new byte[661];
                BinaryPrimitives.WriteInt32LittleEndian(data, receiver.Epoch);
                id.CopyTo(data, 4);
                Array.Copy(frame, 4, data, 21, 640);
                receiver.Send(data, WebSocketMessageType.Binary);
            }
        }
    }
}
