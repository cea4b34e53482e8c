/*
 * Keeps one WebSocket voice session alive for the tracker and retries with backoff whenever it
 * drops. Each connection runs a once-a-second loop that sends the latest match state and mute
 * list, and a receive loop that takes room rosters, counts and incoming audio frames. Whether the
 * current room is still allowed depends on the match read, the General request and the stop token.
 * The microphone is opened only while that room stays allowed. Outgoing frames carry the room
 * epoch, and incoming frames are played only when their epoch matches. Callers set `match`,
 * `inputId`, `openMic`, `selfMuted` and `muted` from outside, and the loops pick up the new values
 * on their next pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DotaInspector {
// Owns the tracker's single server-authored voice connection.
internal sealed class TrackerVoice : IDisposable {
    /// <summary>
    /// Device key source, and compared with the match read's `steamId` to decide whether that read
    /// belongs to this user.
    /// </summary>
    private readonly string account;
    private IVoiceAudio audio;
    /// <summary>
    /// Guards the `audio` reference and the speaker calls on it, so that teardown cannot clear it
    /// in the middle of a call.
    /// </summary>
    private readonly object playback = new object();
    private readonly Uri endpoint;
    private readonly Func<IVoiceAudio> createAudio;
    /// <summary>
    /// Decides whether a frame may be sent, given open-mic, self-muted and in-General, in that
    /// order.
    /// </summary>
    private readonly Func<bool, bool, bool, bool> transmit;
    private readonly Func<string, string> deviceKey;
    // A recently transmitted frame, used to show who is speaking.
    private sealed class TalkPulse { public VoiceRoom room; public string input; public bool open; public long time; }
    // The newest local transmit snapshot.
    private volatile TalkPulse lastTalk;
    // The freshest match read and room, replaced wholesale.
    public volatile MatchStatus match;
    public volatile VoiceRoom room;
    // Occupancy as last reported by the server.
    public volatile VoiceCounts counts;
    internal bool WantsGeneral { get { return generalRequested; } }

    // Switches General membership and drops the current speakers.
    internal void SetGeneral(bool requested) {
        // Clearing speakers here keeps audio from the old room from carrying on after a switch,
        // until the next roster arrives.
        lock (playback) {
            if (generalRequested == requested) return;
            generalRequested = requested;
            if (audio != null) audio.KeepSpeakers(new string[0]);
        }
    }
    internal const string General = "general";
    internal const string GuestAccount = "local";
    private volatile bool generalRequested;
    public volatile string audioError;
    public volatile string inputId;
    public volatile bool openMic;
    public volatile bool selfMuted;

    // Members whose audio is not played.
    public volatile string[] muted = new string[0];

    /// <summary>
    /// Overwritten by each connection attempt, each roster and each failure, so it only ever shows
    /// the latest phase.
    /// </summary>
    public volatile string status = "Connecting…";

    internal bool InChannel { get { return Valid(room); } }

    // Names the local player while a recently transmitted frame is still fresh.
    internal string SpeakingPlayer {
        get {
            TalkPulse pulse = lastTalk; VoiceRoom confirmed = room; MatchStatus match = this.match;
            if (pulse == null || match == null || !Valid(confirmed) || selfMuted
                || pulse.input != inputId || pulse.open != openMic
                || confirmed.epoch != pulse.room.epoch || confirmed.room != pulse.room.room) return null;
            // Age is in Stopwatch ticks. `ms * Frequency / 1000` turns 300 ms for open mic, or 150
            // ms otherwise, into ticks.
            long age = System.Diagnostics.Stopwatch.GetTimestamp() - pulse.time;
            if (age > (pulse.open ? 300 : 150) * System.Diagnostics.Stopwatch.Frequency / 1000) return null;
            // The gate is checked again at read time, so a push-to-talk release shows at once even
            // though the pulse is still fresh.
            if (!transmit(pulse.open, selfMuted, confirmed.room == General)) return null;
            return string.IsNullOrWhiteSpace(match.player) ? "You" : match.player;
        }
    }
    public volatile bool finished;
    public volatile bool updateRequired;
    public Task Completion { get; private set; }

    public TrackerVoice(string id)
        : this(id, new Uri(System.Configuration.ConfigurationManager.AppSettings["VoiceConnectUrl"] ?? "wss://api.voiceservice.example/voice/connect"), () => new VoiceAudio(), VoiceAudio.Gate) { }

    /// <summary>
    /// Tests can inject the endpoint, the audio factory, the transmit gate and the key lookup. By
    /// default the key comes from the saved device settings.
    /// </summary>
    internal TrackerVoice(string id, Uri endpoint, Func<IVoiceAudio> createAudio, Func<bool, bool, bool, bool> transmit, Func<string, string> deviceKey = null) {
        account = id; this.endpoint = endpoint; this.createAudio = createAudio; this.transmit = transmit; this.deviceKey = deviceKey ?? (player => VoiceDevice.KeyFor(player, VoiceDevice.Settings));
    }

    // Waits for the previous instance before opening a new shared audio stream.
    public void Start(Task previous) {
        // The continuation races shutdown by design. If an abandoned predecessor
        // already finished it, stopping here must not leave a replacement running.
        Completion = Task.Run(async () => { try { await previous.ConfigureAwait(false); } catch { } if (!stop.IsCancellationRequested) await Run(); });
    }

    /// <summary>
    /// Cancelled only by `Dispose`. It ends the retry loop, bounds every session through a linked
    /// token, and makes `Valid` reject all rooms.
    /// </summary>
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// `selfMuted` and clearing `match` stop transmission and the speaker indicator right away,
    /// before the loops notice the cancellation.
    /// </summary>
    public void Dispose() { selfMuted = true; match = null; stop.Cancel(); }

    // Listen-only updates must not wait for the next network retry.
    public void SetMuted(string[] ids) {
        muted = ids;
        // The roster is filtered straight away, so a newly muted member goes silent without
        // waiting for the once-a-second send loop.
        lock (playback) {
            VoiceRoom current = room;
            if (audio != null && current != null) audio.KeepSpeakers(current.members.Select(p => p.id).Except(ids));
        }
    }

    private async Task Run() {
        try {
            string token = deviceKey(account);
            // Backoff goes 2, 4, 8, 16, 32 and then 60 seconds, where it stays.
            TimeSpan delay = TimeSpan.FromSeconds(2);
            while (!stop.IsCancellationRequested) {
                var started = DateTime.UtcNow;
                // Only network, IO and cancellation failures lead to a retry. Any other exception
                // escapes to the outer handlers and ends `Run` for good.
                try { await Connect(token); } catch (Exception ex) when (ex is WebSocketException || ex is IOException || ex is OperationCanceledException) { }
                // A connection that stayed up for a while resets the backoff.
                if (DateTime.UtcNow - started > TimeSpan.FromMinutes(1)) delay = TimeSpan.FromSeconds(2);
                if (!stop.IsCancellationRequested) status = "Voice service unavailable. Retrying automatically…";
                // Cancelling during the wait throws here, which leaves the loop through the
                // general handler without changing the status.
                await Task.Delay(delay, stop.Token);
                delay = TimeSpan.FromSeconds(Math.Min(60.0, delay.TotalSeconds * 2));
            }
        } catch (UnsupportedClientException ex) { updateRequired = true; status = ex.Message; }
        catch (Exception ex) { if (!stop.IsCancellationRequested) status = ex.Message; }
        finally { room = null; finished = true; }
    }

    // General is available whenever a fresh read shows no live match.
    private static bool CanUseGeneral(MatchStatus s) {
        // A read with `inGame` null still counts as no live match, because only `true` blocks
        // General.
        return s != null && s.Fresh && s.inGame != true;
    }

    /// <summary>
    /// Checked on every send, capture and playback, so a room becomes invalid as soon as the match
    /// read moves on, without waiting for a new roster.
    /// </summary>
    private bool Valid(VoiceRoom r) {
        MatchStatus s = match;
        if (stop.IsCancellationRequested || r == null || r.room == null) return false;
        // General needs a fresh read with no live match. The read does not have to belong to this
        // account.
        if (r.room == General) return WantsGeneral && CanUseGeneral(s);
        if (WantsGeneral || s == null || !s.Fresh || s.steamId != account || s.matchId == null) return false;
        // With match "m1" and team "2", only room "m1/2" is valid while the game is live.
        if (s.inGame == true) return s.team != null && r.room == s.matchId + "/" + s.team;
        // After the match the score room stays open until it expires.
        return s.endedAtMs > 0 && r.room == s.matchId + "/post" && r.endsAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    internal async Task Connect(string token) {
        using (var ws = new ClientWebSocket())
        using (var session = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
            // ClientWebSocket allows only one send at a time, so this semaphore serialises state
            // messages and audio frames.
            using (var send = new SemaphoreSlim(1)) {
                using (IVoiceAudio sound = createAudio()) {
                    ws.Options.SetRequestHeader("Authorization", "Device " + token);
                    ws.Options.SetRequestHeader(AppInfo.VersionHeader, AppInfo.Release);
                    // The 8-second timer bounds only the handshake. `CancelAfter(-1)` then turns
                    // the timer off so the session is not cut short.
                    session.CancelAfter(8000);
                    await ws.ConnectAsync(endpoint, session.Token);
                    session.CancelAfter(-1);
                    status = "Waiting for a match and team.";
                    // Published only after the connection succeeds. `Receive`, `SetMuted` and
                    // `SetGeneral` reach the device only through this reference.
                    lock (playback) audio = sound;
                    Task receive = Receive(ws, sound, send, session);
                    try {
                        // Hold the last mute signature and input sent in this session. A reconnect
                        // starts both at null, so the mute list is sent again.
                        string sentMuted = null, activeInput = null;
                        while (!session.IsCancellationRequested && !receive.IsCompleted) {
                            MatchStatus current = match; VoiceRoom active = room;
                            // The microphone is opened only while the room is valid. It is
                            // restarted when the selected input changes.
                            string wanted = Valid(active) ? inputId : null;
                            if (activeInput != wanted) {
                                sound.StopInput();
                                activeInput = null;
                                if (wanted != null) {
                                    try {
                                        // The callback captures `wanted`, so frames from an input
                                        // that is no longer selected are dropped in `Capture`.
                                        sound.Start(wanted, (samples, count) => Capture(ws, send, session.Token, wanted, samples, count));
                                        activeInput = wanted;
                                        audioError = null;
                                    } catch (Exception) { audioError = "Microphone unavailable. You can still listen."; }
                                }
                            }
                            if (Valid(active) && inputId == null) audioError = "No microphone available. You can still listen.";
                            else if (!Valid(active)) audioError = null;
                            bool mine = current != null && current.steamId == account && current.Fresh;
                            // General takes priority. Otherwise this user's fresh read gives
                            // "live" in game, "result" after it ends, and "idle" in every other
                            // case.
                            string state = WantsGeneral && CanUseGeneral(current) ? General : mine
                                ? (current.inGame == true ? "live" : (current.endedAtMs > 0 ? "result" : "idle")) : "idle";
                            await Text(ws, send, new {
                                type = "state", on = true, match = mine ? current.matchId : null, state,
                                team = mine ? current.team : null, lobby = mine ? current.lobbyId : null,
                                server = mine ? current.serverId : null, player = mine ? current.player : null,
                                endedAtMs = mine ? current.endedAtMs : 0L
                            }, session.Token);
                            string[] muted = this.muted;
                            // Joined into a string so that an unchanged list, even as a new array,
                            // is not sent again.
                            string signature = string.Join(",", muted);
                            if (signature != sentMuted) {
                                await Text(ws, send, new { type = "mute", members = muted }, session.Token);
                                sentMuted = signature;
                            }
                            // Wakes every second, or as soon as the receive loop ends.
                            await Task.WhenAny(receive, Task.Delay(1000, session.Token));
                        }
                        await receive;
                        // A close from the server is turned into an error, so `Run` shows the
                        // retry status and tries again.
                        if (!stop.IsCancellationRequested) throw new IOException("Voice connection closed.");
                    } finally {
                        // Aborting unblocks any pending receive, so the await below cannot hang.
                        session.Cancel(); ws.Abort();
                        try { await receive; } catch (Exception) { }
                        // Clearing the room and `audio` stops the speaker indicator, playback and
                        // the mute shortcut from using a device that is being disposed.
                        room = null; counts = null; lock (playback) audio = null; sound.StopInput();
                        lastTalk = null;
                    }
                }
            }
        }
    }

    // Sends one captured frame, tagged with the room epoch, when transmission is allowed.
    private void Capture(ClientWebSocket ws, SemaphoreSlim gate, CancellationToken cancel, string input, byte[] samples, int count) {
        VoiceRoom activeRoom = room; bool open = openMic;
        // Runs on the audio callback. `Wait(0)` drops the frame when a send is already in
        // progress, so capture is never blocked.
        if (count != 640 || input != inputId || !Valid(activeRoom) || !transmit(open, selfMuted, activeRoom.room == General)
            || cancel.IsCancellationRequested || !gate.Wait(0)) return;
        try {
            // The frame is a 4-byte room epoch followed by 640 sample bytes. The server uses the
            // epoch to match audio to the roster it comes from.
            var binary = new byte[644];
            Buffer.BlockCopy(BitConverter.GetBytes(activeRoom.epoch), 0, binary, 0, 4);
            Buffer.BlockCopy(samples, 0, binary, 4, 640);
            ws.SendAsync(new ArraySegment<byte>(binary), WebSocketMessageType.Binary, true, cancel).GetAwaiter().GetResult();
            // A push-to-talk frame always counts as speech. An open-mic frame counts only if it
            // carries signal.
            if (!open || VoiceAudio.HasSignal(samples, count)) lastTalk = new TalkPulse { room = activeRoom, input = input, open = open, time = System.Diagnostics.Stopwatch.GetTimestamp() };
        }
        catch (Exception) { ws.Abort(); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Serialises before taking the gate, so the lock is held only for the send.
    /// </summary>
    private static async Task Text(ClientWebSocket ws, SemaphoreSlim gate, object value, CancellationToken cancel) {
        var data = System.Text.Encoding.UTF8.GetBytes(Data.Json(value));
        await gate.WaitAsync(cancel);
        try { await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancel); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Reads whole messages, updates room, counts and speakers, and returns normally on a server
    /// close.
    /// </summary>
    private async Task Receive(ClientWebSocket ws, IVoiceAudio sound, SemaphoreSlim gate, CancellationTokenSource session) {
        byte[] buffer = new byte[16 * 1024];
        while (!session.IsCancellationRequested) {
            int count = 0;
            WebSocketReceiveResult part;
            do {
                // The buffer doubles from 16 KiB while a message is still incomplete. A message
                // that fills 2 MiB is rejected.
                if (count == buffer.Length) {
                    if (buffer.Length >= 2 * 1024 * 1024) throw new IOException("Oversized voice message.");
                    Array.Resize(ref buffer, buffer.Length * 2);
                }
                part = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), session.Token);
                // This one close code marks the client as unsupported. `Run` then stops retrying
                // and sets `updateRequired`.
                if (part.MessageType == WebSocketMessageType.Close)
                { if (part.CloseStatus != null && part.CloseStatus.Value == (WebSocketCloseStatus)4006) throw new UnsupportedClientException(); return; }
                count += part.Count;
            } while (!part.EndOfMessage);
            if (part.MessageType == WebSocketMessageType.Text) {
                var json = new JavaScriptSerializer();
                var raw = json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(buffer, 0, count));
                object kind;
                // Counts messages update occupancy only. Any other text must be a valid room
                // roster, or the session ends.
                if (raw != null && raw.TryGetValue("type", out kind) && object.Equals(kind, "counts")) {
                    counts = json.ConvertToType<VoiceCounts>(raw);
                    continue;
                }
                VoiceRoom next = json.ConvertToType<VoiceRoom>(raw);
                if (next == null || next.type != "room" || next.members == null) throw new IOException("Invalid voice roster.");
                // On a room change all speakers are dropped. Within the same room only members who
                // are not muted are kept.
                bool changed = room == null || room.room != next.room;
                room = next;
                lock (playback) sound.KeepSpeakers(changed ? new string[0] : next.members.Select(p => p.id).Except(muted));
                status = next.room == null ? "Waiting for a match and team."
                    : next.room == General ? "Connected to General"
                    : next.room.EndsWith("/post") ? "Post-match voice"
                    : "Connected to team voice";
            } else if (count == 661) {
                string id = System.Text.Encoding.ASCII.GetString(buffer, 4, 17);
                lock (playback) {
                    // A frame is played only if its epoch matches the current room and its sender
                    // is an unmuted member. This holds back audio from an earlier roster.
                    if (Valid(room) && BitConverter.ToInt32(buffer, 0) == room.epoch && !muted.Contains(id) && room.members.Any(p => p.id == id)) {
                        try { sound.Play(id, buffer); } catch (Exception) { audioError = "Playback device unavailable."; }
                    }
                }
            }
        }
    }
}
}
