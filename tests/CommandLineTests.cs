/*
 * Runs the tracker's command-line modes inside a Sandbox and checks exit codes, stdout, stderr and
 * the files written. The byte builders compose captures from the inside out: Challenge makes a
 * payload, Udp or Tcp wraps it, Ip adds an IPv4 header, Ethernet optionally adds a link header,
 * and Pcap writes the file header and one record per frame. Parse and Lines read the JSON output.
 * SignedIn lays out a Steam folder and registry values that the status tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace DotaInspector {
public class CommandLineTests {
    /// <summary>
    /// JavaScriptSerializer returns int for numbers within Int32 range, so asserts compare against
    /// int literals such as 3 or 0x18; larger numbers come back as long, hence Convert.ToInt64 on
    /// endedAtMs.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    internal static Dictionary<string, object> Parse(string json) { return Json.Deserialize<Dictionary<string, object>>(json); }
    internal static List<Dictionary<string, object>> Lines(string file) { return File.ReadAllLines(file).Select(Parse).ToList(); }

    /// <summary>
    /// Network byte order, as the IP, UDP and TCP headers need; only the low 16 bits of v are kept.
    /// </summary>
    static byte[] U16(int v) { return new[] { (byte)(v >> 8), (byte)v }; }
    static byte[] Ip(int protocol, byte[] transport) {
        var o = new List<byte> { 0x45, 0 };
        o.AddRange(U16(20 + transport.Length));
        o.AddRange(new byte[] { 0, 1, 0x40, 0, 64, (byte)protocol, 0, 0, 10, 0, 0, 1, 10, 0, 0, 2 });
        o.AddRange(transport);
        return o.ToArray();
    }
    /// <summary>
    /// The length counts the 8-byte header, so a 512-byte challenge request gives 520; the checksum
    /// is zero.
    /// </summary>
    static byte[] Udp(byte[] payload) { return U16(27015).Concat(U16(50000)).Concat(U16(8 + payload.Length)).Concat(U16(0)).Concat(payload).ToArray(); }
    /// <summary>
    /// Zero sequence and acknowledgement numbers; 0x50 means a 20-byte header and 0x18 sets PSH and
    /// ACK, which the export reports as tcp_flags.
    /// </summary>
    static byte[] Tcp(byte[] payload) { return U16(443).Concat(U16(50001)).Concat(new byte[8]).Concat(new byte[] { 0x50, 0x18, 1, 0, 0, 0, 0, 0 }).Concat(payload).ToArray(); }
    static byte[] Ethernet(byte[] ip, bool vlan, int type = 0x0800) {
        // Twelve zero bytes fill both MAC addresses; with vlan an 802.1Q tag precedes the
        // EtherType, so the decoder must step over it to reach IPv4.
        var o = new List<byte>(new byte[12]);
        if (vlan) o.AddRange(new byte[] { 0x81, 0, 0, 7 });
        o.AddRange(U16(type));
        return o.Concat(ip).ToArray();
    }
    // A challenge request (type 32, length-prefixed, padded to 512 bytes) or reply (type 33).
    static byte[] Challenge(bool reply) {
        // The request's fields come to 16 bytes, so it begins 20 10 00 0D 44 33 22 11: type 32,
        // length 16, a zero byte, 13, then the connection id little-endian. The reply starts with
        // 33 and carries the fields unprefixed and unpadded, plus 17 and a second 8-byte value.
        var fields = new List<byte> { 13 };
        fields.AddRange(BitConverter.GetBytes(0x11223344u));
        fields.AddRange(new byte[] { 32, 5, 25 });
        fields.AddRange(BitConverter.GetBytes(123456789UL));
        if (reply) { fields.Add(17); fields.AddRange(BitConverter.GetBytes(987654321UL)); return new byte[] { 33 }.Concat(fields).ToArray(); }
        var o = new List<byte> { 32, (byte)fields.Count, 0 };
        o.AddRange(fields);
        o.AddRange(new byte[512 - o.Count]);
        return o.ToArray();
    }
    // A classic PCAP, little- or big-endian, with microsecond or nanosecond stamps.
    static byte[] Pcap(bool bigEndian, bool nano, int network, uint fraction, params byte[][] frames) {
        // BitConverter gives host order, taken here as little-endian, and word and half reverse it
        // for a big-endian file; the magic number tells the reader both byte order and stamp unit.
        Func<uint, byte[]> word = v => bigEndian ? BitConverter.GetBytes(v).Reverse().ToArray() : BitConverter.GetBytes(v);
        Func<int, byte[]> half = v => bigEndian ? U16(v) : U16(v).Reverse().ToArray();
        var o = new List<byte>(word(nano ? 0xa1b23c4du : 0xa1b2c3d4u));
        // Version 2.4, zero zone and accuracy, snapshot length 65535, then the link type: 1 is
        // Ethernet, while 101 and 228 are raw-IP types with no link header.
        o.AddRange(half(2).Concat(half(4)).Concat(word(0)).Concat(word(0)).Concat(word(65535)).Concat(word((uint)network)));
        foreach (byte[] frame in frames) {
            o.AddRange(word(1700000000).Concat(word(fraction)).Concat(word((uint)frame.Length)).Concat(word((uint)frame.Length)));
            o.AddRange(frame);
        }
        return o.ToArray();
    }

    [Fact]
    public void PcapExportDecodesEthernetAndRawCaptures() {
        using (var box = new Sandbox()) {
            string ethernet = Path.Combine(box.Folder, "ethernet.pcap"), raw = Path.Combine(box.Folder, "raw.pcap"), output = Path.Combine(box.Folder, "out");
            // Three frames: a VLAN-tagged UDP request, an untagged TCP segment and an 0x0806 frame
            // that is not IPv4, which counts in frames but is skipped, leaving two rows.
            File.WriteAllBytes(ethernet, Pcap(false, false, 1, 250000,
                Ethernet(Ip(17, Udp(Challenge(false))), true), Ethernet(Ip(6, Tcp(new byte[] { 1, 2, 3 })), false), Ethernet(new byte[28], false, 0x0806)));
            File.WriteAllBytes(raw, Pcap(true, true, 228, 1500, Ip(17, Udp(Challenge(true)))));

            var run = box.Run("--pcap", ethernet, "--out", output);
            Assert.Equal(0, run.Exit);
            // The command prints the session folder it created, which must sit directly inside the
            // --out folder.
            string session = run.Out.Trim();
            Assert.Equal(output, Path.GetDirectoryName(session));
            var rows = Lines(Path.Combine(session, "packets.jsonl"));
            Assert.Equal(2, rows.Count);
            // A fraction of 250000 in a microsecond file is a quarter second, shown as .2500000.
            Assert.Equal("2023-11-14T22:13:20.2500000Z", rows[0]["time_utc"]);
            Assert.Equal("recognized_control", rows[0]["payload_status"]);
            var control = (Dictionary<string, object>)rows[0]["control"];
            Assert.Equal("UDP_ChallengeRequest", control["message"]);
            Assert.Equal(0x11223344, control["connection_id"]);
            Assert.Equal("123456789", control["timestamp"]);
            Assert.Equal("TCP", rows[1]["protocol"]);
            Assert.Equal(0x18, rows[1]["tcp_flags"]);
            Assert.Equal("opaque", rows[1]["payload_status"]);
            var summary = Parse(File.ReadAllText(Path.Combine(session, "summary.json")));
            Assert.Equal(3, summary["frames"]);
            Assert.Equal(1, summary["skipped_frames"]);

            // The second file is big-endian with nanosecond stamps and no link header.
            run = box.Run("--pcap", raw, "--raw", "--out", output);
            Assert.Equal(0, run.Exit);
            var reply = Lines(Path.Combine(run.Out.Trim(), "packets.jsonl")).Single();
            // 1500 ns is 15 ticks of 100 ns, so the fraction shows as .0000015.
            Assert.Equal("2023-11-14T22:13:20.0000015Z", reply["time_utc"]);
            Assert.Equal("UDP_ChallengeReply", ((Dictionary<string, object>)reply["control"])["message"]);
            Assert.Equal(Convert.ToBase64String(Challenge(true)), reply["payload_base64"]);
        }
    }

    [Fact]
    public void PcapPreviewAndBadCaptures() {
        using (var box = new Sandbox()) {
            string file = Path.Combine(box.Folder, "capture.pcap");
            // Calls Capture.Pcap in process on a fresh output folder, so the returned preview text
            // and the thrown messages can be checked directly.
            Func<string> decode = () => {
                string folder = Outputs.Create(box.Folder, "pcap");
                return Capture.Pcap(file, folder, true, CancellationToken.None, _ => { });
            };
            File.WriteAllBytes(file, Pcap(false, false, 101, 0, Ip(17, Udp(Challenge(false)))));
            string preview = decode();
            Assert.StartsWith("1 IPv4 TCP/UDP packets decoded out of 1 capture frames.", preview);
            Assert.Contains("UDP  10.0.0.1:27015 → 10.0.0.2:50000  512 bytes  recognized_control", preview);
            Assert.Contains("\"message\":\"UDP_ChallengeRequest\"", preview);
            Assert.Contains("20 10 00 0D 44 33 22 11", preview);

            // A PCAPNG block starts 0a 0d 0d 0a; the decoder names that format instead of
            // reporting a bad magic.
            File.WriteAllBytes(file, new byte[] { 0x0a, 0x0d, 0x0d, 0x0a }.Concat(new byte[20]).ToArray());
            Assert.Equal("Expected classic .pcap, not PCAPNG.", Assert.Throws<InvalidDataException>(decode).Message);
            byte[] record = Pcap(false, false, 101, 0, Ip(6, Tcp(new byte[0])));
            // Offset 32 is the first record's captured length, after the 24-byte file header and 8
            // stamp bytes; adding one claims a byte the file lacks.
            record[32]++;
            File.WriteAllBytes(file, record);
            Assert.Equal("Invalid PCAP record size.", Assert.Throws<InvalidDataException>(decode).Message);
            // A fraction of 1000000 in a microsecond file is a whole second, outside the
            // fraction's range.
            record = Pcap(false, false, 101, 1000000, Ip(6, Tcp(new byte[0])));
            File.WriteAllBytes(file, record);
            Assert.Equal("Invalid PCAP timestamp.", Assert.Throws<InvalidDataException>(decode).Message);
        }
    }

    [Fact]
    public void UsageErrorsLeaveNoSessionFolder() {
        using (var box = new Sandbox()) {
            // Each usage error must exit 1 with the exact message on stderr and create no data
            // folder under the sandbox home.
            var cases = new Dictionary<string[], string> {
                { new[] { "--replay" }, "Usage: --replay FILE | --pcap FILE | --live IPv4 | --watch-player." },
                { new[] { "--pcap", "x.pcap", "--all" }, "Unknown or incomplete option: --all" },
                { new[] { "--capture", "x" }, "Expected --replay, --pcap, --live or --watch-player." },
                { new[] { "--watch-player", "--seconds", "0" }, "Capture duration must be 1–86400 seconds." }
            };
            foreach (var usage in cases) {
                var run = box.Run(usage.Key);
                Assert.Equal(1, run.Exit);
                Assert.Equal(usage.Value, run.Error.Trim());
                Assert.False(Directory.Exists(Path.Combine(box.Home, ".local", "share", "UnMuteDota")));
            }
        }
    }

    // The signed-in account as Steam leaves it when Dota is not running.
    internal static string SignedIn(Sandbox box) {
        // The signed-in user is listed second, so it must be chosen by ActiveUser and not by
        // order; 39734273 is the low 32 bits of its 64-bit id, the truncation FileTeam also uses.
        // Its persona name holds escaped quotes, braces and a backslash, which must come back
        // unescaped.
        string steam = Path.Combine(box.Folder, "Steam");
        Directory.CreateDirectory(Path.Combine(steam, "config"));
        File.WriteAllText(Path.Combine(steam, "config", "loginusers.vdf"),
            "\"users\"\n{\n\t\"76561198000000002\"\n\t{\n\t\t\"PersonaName\"\t\t\"Someone else\"\n\t}\n" +
            "\t\"76561198000000001\"\n\t{\n\t\t\"AccountName\"\t\t\"alice\"\n\t\t\"PersonaName\"\t\t\"Alice \\\"The {Brace}\\\" \\\\o/\"\n\t}\n}\n");
        box.Registry(@"Software\Valve\Steam", "SteamPath", "string", steam);
        box.Registry(@"Software\Valve\Steam\ActiveProcess", "ActiveUser", "int", "39734273");
        return steam;
    }

    [Fact]
    public void PlayerStatusAndJournalWithoutDota() {
        using (var box = new Sandbox()) {
            SignedIn(box);
            var run = box.Run("--player-status");
            Assert.Equal(0, run.Exit);
            var status = Parse(run.Out);
            Assert.Equal(false, status["dotaRunning"]);
            Assert.Equal("Dota is not running", status["detail"]);
            Assert.Equal("76561198000000001", status["steamId"]);
            Assert.Equal("Alice \"The {Brace}\" \\o/", status["player"]);

            // A one-second watch gives one journal line and a summary of one sample.
            run = box.Run("--watch-player", "--seconds", "1", "--out", Path.Combine(box.Folder, "out"));
            Assert.Equal(0, run.Exit);
            var journal = Lines(Path.Combine(run.Out.Trim(), "player-status.jsonl")).Single();
            Assert.Equal("76561198000000001", journal["steamId"]);
            Assert.Equal("steam_rich_presence", journal["source"]);
            Assert.Equal(1, Parse(File.ReadAllText(Path.Combine(run.Out.Trim(), "summary.json")))["samples"]);
        }
    }

    [Fact]
    public void MatchStatusReportsTheLastResult() {
        using (var box = new Sandbox()) {
            string steam = SignedIn(box);
            // The lobby time is cut to a whole second, so lobby plus 2700 seconds matches
            // endedAtMs exactly.
            DateTime lobby = DateTime.UtcNow.AddMinutes(-50).AddTicks(-(DateTime.UtcNow.Ticks % TimeSpan.TicksPerSecond));
            DotaFiles.Write(steam, 76561198000000001, DotaFiles.LastMatch(7300000001, 7300000001, 2,
                new KeyValuePair<uint, int>(39734273, 1)), lobby, 2700, 90071996842377216);
            var run = box.Run("--match-status");
            Assert.Equal(0, run.Exit);
            var status = Parse(run.Out);
            // With Dota not running, Read sets inGame false and AfterMatch reports the file's own
            // result because no match was seen in the game; the activity is the read's detail.
            Assert.Equal(false, status["inGame"]);
            Assert.Equal("Dota is not running", status["activity"]);
            Assert.Equal("7300000001", status["matchId"]);
            Assert.Equal("Radiant", status["winner"]);
            Assert.Equal("last", status["matchScope"]);
            Assert.Equal(new DateTimeOffset(lobby.AddSeconds(2700)).ToUnixTimeMilliseconds(), Convert.ToInt64(status["endedAtMs"]));
        }
    }

    [Fact]
    public void MicrophonesReportMissingWindowsAudio() {
        using (var box = new Sandbox()) {
            var run = box.Run("--microphones");
            Assert.Equal(1, run.Exit);
            // Microphones.Read throws without Windows audio; the command reports it on stderr,
            // exits 1 and prints nothing on stdout.
            Assert.StartsWith("Could not read Windows recording devices. ", run.Error);
            Assert.Equal("", run.Out);
        }
    }

    [Fact]
    public void InGameStatusThroughTheSteamAndStatsStandIns() {
        using (var box = new Sandbox()) {
            string setup = Path.Combine(Sandbox.Root, "stubs", "setup.sh"), folder = Path.Combine(box.Folder, "standin");
            Assert.Equal(0, box.Start("sh", setup, folder).Exit);
            try {
                box.Environment["LD_LIBRARY_PATH"] = Path.Combine(Sandbox.Root, "stubs", "bin");
                var presence = Parse(box.Run("--player-status").Out);
                Assert.Equal(true, presence["dotaRunning"]);
                Assert.Equal("Stand-in Player", presence["player"]);
                Assert.Equal("#DOTA_RP_PLAYING_AS", presence["presence"]);
                Assert.Equal("axe", presence["hero"]);
                Assert.Equal(12, presence["level"]);
                Assert.Equal(22, presence["gameModeId"]);
                Assert.Equal("90071996842377216", presence["watchableGameId"]);

                string matches = Path.Combine(box.Folder, "matches.json");
                // The entry sits under the server id that presence gives as watchableGameId and
                // lists the account on team_number 3, expected as Dire.
                File.WriteAllText(matches, "[{\"match\":{\"match_id\":\"7300000001\",\"server_steam_id\":\"90071996842377216\",\"game_state\":5}," +
                    "\"teams\":[{\"team_number\":3,\"players\":[{\"accountid\":39734273}]}]}]");
                DateTime lobby = DateTime.UtcNow.AddMinutes(-5);
                DotaFiles.Write(Path.Combine(folder, "Steam"), 76561198000000001, DotaFiles.LastMatch(7300000001, 7299999999, 2), lobby, 10, 90071996842377216);
                using (var service = new VoiceService(matches)) {
                    box.Install(service);
                    // PLAYING_AS is a playing token but not a draft one, so inGame is true and
                    // InMatch takes the team from live.Find, or from the file only when its result
                    // id matches; the activity joins hero and level.
                    var status = Parse(box.Run("--match-status").Out);
                    Assert.Equal(true, status["inGame"]);
                    Assert.Equal("Playing axe · Level 12", status["activity"]);
                    Assert.Equal("7300000001", status["matchId"]);
                    Assert.Equal("90071996842377216", status["serverId"]);
                    // lobbyId comes from the presence's watchableGameId and serverId from the
                    // match file, written here as the same id.
                    Assert.Equal("90071996842377216", status["lobbyId"]);
                    Assert.Equal("Dire", status["team"]);
                }
            } finally {
                box.Start("sh", setup, folder, "stop");
            }
        }
    }
}
}
