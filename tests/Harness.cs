/*
 * Builds the fixtures that the end-to-end and unit tests share. Sandbox gives each test a
 * throwaway folder whose HOME reaches every process it starts, can copy the program beside a
 * VoiceService that rewires the copy's config file, and writes Mono registry values. DotaFiles
 * writes the checksummed binary match file and the lobby text file under the userdata folder
 * derived from a Steam ID. Proto and BitWriter encode protocol buffer fields and bit-packed
 * messages, and Replays assembles them into a replay whose header records the footer's offset.
 * FakeAudio records playback and hands tests the capture callback, while Wait pumps WinForms
 * events as it polls a condition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// WinForms under Mono and the registry are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DotaInspector {
// Runs the program as its users start it, in a home folder of its own (Mono keeps the registry
// and the protected device keys under HOME), and writes the files the program reads.
internal sealed class Sandbox : IDisposable {
    /// <summary>
    /// Path of the assembly holding App, read from CodeBase as a local file path; Install and
    /// FindRoot both start from its folder.
    /// </summary>
    internal static readonly string Exe = new Uri(typeof(App).Assembly.CodeBase).LocalPath;
    /// <summary>
    /// Computed once per test run, so every Sandbox and VoiceService share the same stubs root.
    /// </summary>
    internal static readonly string Root = FindRoot();
    /// <summary>
    /// A fresh GUID per instance keeps sandboxes apart; Dispose deletes the whole tree.
    /// </summary>
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "unmutedota-" + Guid.NewGuid().ToString("N"));
    internal string Home { get { return Path.Combine(Folder, "home"); } }
    /// <summary>
    /// Copied into every process that Start launches, so HOME (set in the constructor) and any
    /// variables a test adds reach the program.
    /// </summary>
    internal readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

    /// <summary>
    /// Starts as the built program and switches to the copy once Install runs, so Run uses the
    /// configured copy only after Install.
    /// </summary>
    string exe = Exe;

    internal Sandbox() { Directory.CreateDirectory(Home); Environment["HOME"] = Home; }

    // A copy of the program whose config file points at the voice service stand-in.
    internal void Install(VoiceService service) {
        // Only the three listed files are copied, and the service then rewrites the copied config,
        // so the built program's own config stays untouched.
        string app = Path.Combine(Folder, "app");
        Directory.CreateDirectory(app);
        foreach (string file in new[] { "unMuteDota.exe", "unMuteDota.exe.config", "NAudio.dll" })
            File.Copy(Path.Combine(Path.GetDirectoryName(Exe), file), Path.Combine(app, file));
        service.Configure(app);
        exe = Path.Combine(app, "unMuteDota.exe");
    }

    static string FindRoot() {
        // Walks up one directory at a time from the program's folder until a folder contains
        // stubs; that folder is the root.
        string folder = Path.GetDirectoryName(Exe);
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    internal sealed class Result { public int Exit; public string Out, Error; }

    /// <summary>
    /// Runs the program through mono, with the program path as the first argument and the test's
    /// arguments after it.
    /// </summary>
    internal Result Run(params string[] args) { return Start("mono", new[] { exe }.Concat(args).ToArray()); }

    internal Result Start(string program, params string[] args) {
        // Each argument is wrapped in double quotes so a path with spaces stays a single argument.
        var start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\""))) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var pair in Environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        using (Process process = Process.Start(start)) {
            // Both pipes are read concurrently before waiting; reading them only after exit could
            // stall a child that fills a pipe buffer.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // Fails the test when the process runs past 60 seconds.
            Assert.True(process.WaitForExit(60000), "timed out: " + string.Join(" ", args));
            return new Result { Exit = process.ExitCode, Out = output.Result, Error = error.Result };
        }
    }

    // Registry values as Mono stores them, for the program started in this home.
    internal void Registry(string key, string name, string type, string value) {
        // Mirrors the key path under HOME/.mono/registry/CurrentUser, one lowercased folder per
        // backslash-separated part, so Software\Valve\Steam becomes software/valve/steam.
        string folder = Path.Combine(new[] { Home, ".mono", "registry", "CurrentUser" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "values.xml");
        // Strips the closing tag from an existing values.xml so the new element can be appended
        // and the tag re-added; a repeated name adds a second element rather than replacing the
        // first.
        string values = File.Exists(file) ? File.ReadAllText(file).Replace("</values>", "") : "<values>\n";
        // Only the value is HTML-encoded; the name and type are written as given.
        File.WriteAllText(file, values + "<value name=\"" + name + "\"\ntype=\"" + type + "\">" + WebUtility.HtmlEncode(value) + "</value>\n</values>");
    }

    /// <summary>
    /// An IOException on delete is swallowed, which leaves the folder behind rather than failing
    /// the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }

    internal static int FreePort() {
        // Binding port 0 lets the OS choose an unused loopback port; the listener is stopped at
        // once so the caller can bind that number, which stays free only until something else
        // takes it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

// The voice service stand-in from stubs/, started for one test.
internal sealed class VoiceService : IDisposable {
    readonly Process process;
    internal readonly string Http;

    internal VoiceService(string matches, params string[] options) {
        Http = "http://127.0.0.1:" + Sandbox.FreePort();
        string dll = Path.Combine(Sandbox.Root, "stubs", "VoiceService", "bin", "Debug", "net10.0", "VoiceService.dll");
        // The --matches value is quoted as one argument, while the extra options are joined with
        // spaces and left unquoted.
        var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Http + " --matches \"" + matches + "\" " + string.Join(" ", options)) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        process = Process.Start(start);
        // Asynchronous reads drain both pipes so the service never blocks on a full output buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Polls /voice/version until it answers, sleeping 100 ms after each WebException; on
        // attempt 100 the exception is rethrown, which gives startup about ten seconds.
        for (int i = 0; ; i++) {
            try { using (var client = new WebClient()) { client.DownloadString(Http + "/voice/version"); return; } }
            catch (WebException) { if (i == 100) throw; Thread.Sleep(100); }
        }
    }

    internal string Voice { get { return Http.Replace("http:", "ws:") + "/voice/connect"; } }
    internal string Stats { get { return Http + "/webapi/IDOTA2MatchStats/GetRealtimeStats/v001?server_steam_id="; } }

    // Points a copy of the program at this service through its own config file.
    internal void Configure(string exeFolder) {
        string config = Path.Combine(exeFolder, "unMuteDota.exe.config");
        // Each Replace swaps one known URL for this service's address; text that is absent leaves
        // the file unchanged.
        File.WriteAllText(config, File.ReadAllText(config)
            .Replace("https://api.fendavex.example/voice/version", Http + "/voice/version")
            .Replace("wss://api.voiceservice.example/voice/connect", Voice)
            .Replace("https://www.dota2.com/webapi/IDOTA2MatchStats/GetRealtimeStats/v001?server_steam_id=", Stats));
    }

    /// <summary>
    /// Kill throws InvalidOperationException when the process has already exited; that is ignored
    /// so Dispose still releases the handle.
    /// </summary>
    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
}

// Dota's own files: the binary last_match.dat and the lobby file beside it.
internal static class DotaFiles {
    /// <summary>
    /// Subtracted from a 64-bit Steam ID in Write to get the userdata folder name.
    /// </summary>
    internal const ulong SteamBase = 76561197960265728;

    /// <summary>
    /// Every field starts with a type byte and a NUL-terminated UTF-8 name. Type 7 is followed by 8
    /// value bytes and type 2 by 4, both in BitConverter's machine byte order. Open writes type 0
    /// with no value, and Close writes the single byte 11 that ends the current object.
    /// </summary>
    static void Key(List<byte> o, int type, string key) { o.Add((byte)type); o.AddRange(Encoding.UTF8.GetBytes(key)); o.Add(0); }
    internal static void U64(List<byte> o, string key, ulong value) { Key(o, 7, key); o.AddRange(BitConverter.GetBytes(value)); }
    internal static void I32(List<byte> o, string key, int value) { Key(o, 2, key); o.AddRange(BitConverter.GetBytes(value)); }
    internal static void Open(List<byte> o, string key) { Key(o, 0, key); }
    internal static void Close(List<byte> o) { o.Add(11); }

    /// <summary>
    /// Standard reflected CRC-32 (polynomial 0xEDB88320, initial and final value all ones) over the
    /// bytes from start to the end of the array.
    /// </summary>
    internal static uint Crc(byte[] bytes, int start) {
        uint crc = uint.MaxValue;
        for (int i = start; i < bytes.Length; i++) {
            crc ^= bytes[i];
            for (int j = 0; j < 8; j++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320u : 0);
        }
        return ~crc;
    }

    // Wraps the LastMatch fields in the file's header, root object and checksum.
    internal static byte[] File(List<byte> fields) {
        // The magic "VBKV" followed by four placeholder bytes that later receive the checksum.
        var o = new List<byte>(Encoding.ASCII.GetBytes("VBKV")) { 0, 0, 0, 0 };
        Open(o, "LastMatch");
        o.AddRange(fields);
        // The first Close ends LastMatch; the second is the end byte that follows the root object.
        Close(o);
        Close(o);
        byte[] bytes = o.ToArray();
        // The CRC covers everything after the 8-byte header and is written over the placeholder at
        // offset 4.
        BitConverter.GetBytes(Crc(bytes, 8)).CopyTo(bytes, 4);
        return bytes;
    }

    // A match file naming the assigned match and a result with each player's slot.
    internal static byte[] LastMatch(ulong assigned, ulong result, int outcome, params KeyValuePair<uint, int>[] slots) {
        var o = new List<byte>();
        // Puts last_match_id at the root, then match_data holding match_id, match_outcome and a
        // players object with one child per slot, named 0, 1, 2 and so on.
        U64(o, "last_match_id", assigned);
        Open(o, "match_data");
        U64(o, "match_id", result);
        I32(o, "match_outcome", outcome);
        Open(o, "players");
        for (int i = 0; i < slots.Length; i++) {
            Open(o, i.ToString());
            // Stored as a signed 32-bit value; a uint id above int.MaxValue wraps to a negative
            // number.
            I32(o, "account_id", (int)slots[i].Key);
            I32(o, "player_slot", slots[i].Value);
            Close(o);
        }
        // Closes players, then match_data.
        Close(o);
        Close(o);
        return File(o);
    }

    // Writes both files for the account under the Steam folder; the match file's write time is
    // the lobby's start plus the given offset.
    internal static string Write(string steam, ulong steamId, byte[] match, DateTime lobby, int writtenAfter, ulong server) {
        // The account folder name is the Steam ID minus SteamBase, and both files sit under its
        // 570/remote subfolder.
        string remote = Path.Combine(steam, "userdata", (steamId - SteamBase).ToString(), "570", "remote");
        Directory.CreateDirectory(Path.Combine(remote, "cfg"));
        Directory.CreateDirectory(Path.Combine(remote, "scripts"));
        string file = Path.Combine(remote, "cfg", "last_match.dat");
        System.IO.File.WriteAllBytes(file, match);
        // Write time is the lobby start plus writtenAfter seconds: 5 gives five seconds after the
        // lobby, -600 gives ten minutes before it.
        System.IO.File.SetLastWriteTimeUtc(file, lobby.AddSeconds(writtenAfter));
        // The server ID is split into its low 32 bits and the next 20 bits, which become the two
        // numbers of the connect value.
        ulong low = server & 0xffffffff, high = (server >> 32) & 0xfffff;
        // The timestamp is the lobby start in Unix seconds.
        System.IO.File.WriteAllText(Path.Combine(remote, "scripts", "dota_local_disk_lobby_data.txt"),
            "\"LobbyData\"\n{\n\t\"timestamp\"\t\"" + new DateTimeOffset(lobby).ToUnixTimeSeconds() + "\"\n\t\"connect\"\t\"=[A:1:" + low + ":" + high + "]\"\n}\n");
        return file;
    }
}

// Protocol buffer and bit-stream writers for the replays the tests make.
internal sealed class Proto {
    readonly List<byte> bytes = new List<byte>();
    internal byte[] Bytes { get { return bytes.ToArray(); } }
    /// <summary>
    /// Base-128 varint, low seven bits first, with the high bit marking that more bytes follow: 300
    /// is written as 0xAC 0x02.
    /// </summary>
    internal static void Var(List<byte> o, ulong v) { while (v >= 128) { o.Add((byte)(v | 128)); v >>= 7; } o.Add((byte)v); }
    /// <summary>
    /// The key is field &lt;&lt; 3 with wire type 0. Float uses type 5 and four bytes; Blob uses
    /// type 2 with a varint length prefix, so field 3 as a blob has the key byte 0x1A.
    /// </summary>
    internal Proto Var(int field, ulong v) { Var(bytes, (ulong)field << 3); Var(bytes, v); return this; }
    internal Proto Float(int field, float v) { Var(bytes, (ulong)field << 3 | 5); bytes.AddRange(BitConverter.GetBytes(v)); return this; }
    internal Proto Blob(int field, byte[] v) { Var(bytes, (ulong)field << 3 | 2); Var(bytes, (ulong)v.Length); bytes.AddRange(v); return this; }
    internal Proto Text(int field, string v) { return Blob(field, Encoding.UTF8.GetBytes(v)); }
    /// <summary>
    /// A nested message is embedded as the length-prefixed bytes of its contents at the time of the
    /// call.
    /// </summary>
    internal Proto Message(int field, Proto v) { return Blob(field, v.Bytes); }
}

// Packet data: LSB-first bits, each message an id, a size and its body.
internal sealed class BitWriter {
    readonly List<bool> bits = new List<bool>();
    /// <summary>
    /// Appends the low count bits of value, least significant first.
    /// </summary>
    void Put(int value, int count) { for (int i = 0; i < count; i++) bits.Add((value >> i & 1) != 0); }
    internal BitWriter Message(int id, byte[] body) {
        // Ids below 16 take six bits. Ids up to 255 put 16 plus the low nibble in six bits and the
        // rest in four more. Larger ids put 32 plus the low nibble in six bits and id >> 4 in
        // eight, so 554 gives 42 then 34, and the eight bits hold ids only up to 4095.
        if (id < 16) Put(id, 6);
        else if (id < 256) { Put(16 | id & 15, 6); Put(id >> 4, 4); }
        else { Put(32 | id & 15, 6); Put(id >> 4, 8); }
        // The body length is written as a varint, each byte as eight bits, followed by the body
        // bytes.
        var size = new List<byte>();
        Proto.Var(size, (ulong)body.Length);
        foreach (byte b in size) Put(b, 8);
        foreach (byte b in body) Put(b, 8);
        return this;
    }
    internal byte[] Bytes {
        get {
            // Rounds up to whole bytes and sets bit i at position i % 8 of byte i / 8, so 9 bits
            // give 2 bytes whose unused high bits stay zero.
            byte[] o = new byte[(bits.Count + 7) / 8];
            for (int i = 0; i < bits.Count; i++) if (bits[i]) o[i / 8] |= (byte)(1 << (i % 8));
            return o;
        }
    }
}
}

namespace DotaInspector {
// An unpacked Source 2 replay: header, combat log names, one plain and one Snappy packet, the
// footer with the match's players.
internal static class Replays {
    /// <summary>
    /// Each command is a varint command number, a varint tick, a varint body size and the body.
    /// </summary>
    static void Command(List<byte> o, int command, int tick, byte[] body) {
        Proto.Var(o, (ulong)command);
        Proto.Var(o, (ulong)tick);
        Proto.Var(o, (ulong)body.Length);
        o.AddRange(body);
    }

    static byte[] Snappy(byte[] data) {
        var o = new List<byte>();
        // Snappy block: the varint uncompressed length, then a single literal whose tag 60 << 2
        // means the next byte holds the length minus one, so data must be 1 to 256 bytes.
        Proto.Var(o, (ulong)data.Length);
        o.Add(60 << 2);
        o.Add((byte)(data.Length - 1));
        o.AddRange(data);
        return o.ToArray();
    }

    internal static byte[] Sample() {
        // Eight-byte magic, then eight bytes whose first four later receive the footer's offset.
        var o = new List<byte>(Encoding.ASCII.GetBytes("PBDEMS2\0"));
        o.AddRange(new byte[8]);
        Command(o, 1, 0, new Proto().Text(1, "PBDEMS2").Text(6, "dota").Var(13, 10001).Bytes);
        var names = new Proto().Text(1, "CombatLogNames");
        // The name table keeps this order, so the entries sit at indices 0, 1 and 2.
        foreach (string name in new[] { "npc_dota_hero_axe", "npc_dota_hero_lina", "item_blink" }) names.Message(2, new Proto().Text(1, name));
        Command(o, 6, 0, new Proto().Message(1, names).Bytes);
        byte[] death = new Proto().Var(1, 4).Var(2, 1).Var(4, 0).Var(9, 0).Var(10, 1).Bytes;
        byte[] purchase = new Proto().Var(1, 11).Var(2, 0).Var(13, 2).Bytes;
        // A packet command at tick 1200 whose field 3 carries bit-packed messages: id 4 with an
        // empty body, then two id 554 messages.
        Command(o, 7, 1200, new Proto().Blob(3, new BitWriter().Message(4, new byte[0]).Message(554, death).Message(554, purchase).Bytes).Bytes);
        byte[] details = new Proto().Var(6, 7300000001).Var(3, 1800).Var(48, 30).Var(49, 12).Var(50, 2)
            .Message(5, new Proto().Var(1, 39734273).Var(2, 0).Var(14, 9)).Bytes;
        // Adding 64 to command 7 goes with a body compressed by the Snappy helper above.
        Command(o, 7 | 64, 54000, Snappy(new Proto().Blob(3, new BitWriter().Message(558, details).Bytes).Bytes));
        // Command 0 with an empty body comes just before the footer.
        Command(o, 0, 54000, new byte[0]);
        // Offset of the footer command, counted from the start of the file.
        int footer = o.Count;
        var dota = new Proto().Var(1, 7300000001).Var(3, 2)
            .Message(4, new Proto().Text(1, "npc_dota_hero_axe").Text(2, "Alice").Var(5, 2))
            .Message(4, new Proto().Text(1, "npc_dota_hero_lina").Text(2, "Bob").Var(5, 3));
        // The footer nests the dota message two levels deep under field 4, beside a float in field
        // 1.
        Command(o, 2, 54000, new Proto().Float(1, 1800.5f).Message(4, new Proto().Message(4, dota)).Bytes);
        byte[] bytes = o.ToArray();
        // Writes the footer offset into bytes 8 to 11 in machine byte order.
        BitConverter.GetBytes(footer).CopyTo(bytes, 8);
        return bytes;
    }
}

/// <summary>
/// IVoiceAudio with no devices: Start keeps the callback so tests can push frames, Play records
/// senders, and the other members do nothing.
/// </summary>
internal sealed class FakeAudio : IVoiceAudio {
    /// <summary>
    /// Set by Start and cleared by StopInput; volatile makes each read see the latest assignment.
    /// </summary>
    internal volatile Action<byte[], int> Captured;
    internal readonly List<string> Played = new List<string>();
    public void Start(string inputId, Action<byte[], int> captured) { Captured = captured; }
    public void StopInput() { Captured = null; }
    /// <summary>
    /// Each add takes a lock on the list itself.
    /// </summary>
    public void Play(string sender, byte[] frame) { lock (Played) Played.Add(sender); }
    public void KeepSpeakers(IEnumerable<string> allowed) { }
    public void Dispose() { }

    // A 20 ms frame, loud enough to pass VoiceAudio.HasSignal, or silent.
    internal static byte[] Frame(bool loud) {
        // 640 bytes hold 320 16-bit samples. A loud frame alternates +8000 and -8000, while a
        // silent one stays all zero.
        byte[] frame = new byte[640];
        for (int i = 0; loud && i < 320; i++) BitConverter.GetBytes((short)(i % 2 == 0 ? 8000 : -8000)).CopyTo(frame, i * 2);
        return frame;
    }

    internal static void Wait(Func<bool> done, string what) {
        // Polls every 20 ms and runs pending WinForms messages each time, so work posted to the UI
        // thread can finish; fails once 15 seconds have passed.
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(20)) {
            System.Windows.Forms.Application.DoEvents();
            Assert.True(clock.ElapsedMilliseconds < 15000, "timed out waiting for " + what);
        }
    }
}
}
