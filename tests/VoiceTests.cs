/*
 * Covers the client version policy and team voice relay against a local VoiceService. Read fills a
 * JSON policy template, so each test can vary the latest, minimum and maximum versions and the
 * download address. ClientVersions.Read validates that policy, and its Supports, HasUpdate and
 * ClientAhead checks compare dotted versions. The relay test puts two TrackerVoice clients with
 * fake audio into one live match on the same team. It sends captured frames from one client to the
 * other, then mutes, and finally moves one client to the other team to see the rooms split.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DotaInspector {
public class VoiceTests {
    /// <summary>
    /// The placeholders are filled with string.Replace, because string.Format would reject the
    /// template's literal JSON braces.
    /// </summary>
    const string Policy = "{\"latest\":\"{0}\",\"minimumSupported\":\"{1}\",\"maximumSupported\":\"{2}\",\"downloadUrl\":\"{3}\"}";
    const string Download = "https://fendavex.example/downloads/fendaVex.exe";

    static ClientVersions Read(string latest, string minimum, string maximum, string url = Download) {
        return ClientVersions.Read(Policy.Replace("{0}", latest).Replace("{1}", minimum).Replace("{2}", maximum).Replace("{3}", url));
    }

    [Fact]
    public void VersionStatusPrintsThePolicy() {
        using (var box = new Sandbox()) {
            // The extra arguments set the policy the service serves: latest 0.14.0, supported from
            // 0.13.0 to 0.14.0.
            using (var service = new VoiceService(Path.Combine(box.Folder, "matches.json"), "--latest", "0.14.0", "--minimum", "0.13.0", "--maximum", "0.14.0")) {
                box.Install(service);
                var run = box.Run("--version-status");
                Assert.Equal(0, run.Exit);
                // The app reports 0.13.1, which is inside that range (supports true) but below
                // latest (update true).
                Assert.Equal("{\"app\":\"0.13.1\",\"client\":\"0.14.0\",\"supported\":\"0.13.0\",\"maximum\":\"0.14.0\",\"supports\":true,\"update\":true,\"url\":\"" + Download + "\"}", run.Out.Trim());
            }
            // Once the service is disposed, the same command exits with 1 and reports only the app
            // version with an error.
            var offline = box.Run("--version-status");
            Assert.Equal(1, offline.Exit);
            Assert.Equal("{\"app\":\"0.13.1\",\"error\":\"Version check unavailable.\"}", offline.Out.Trim());
        }
    }

    [Fact]
    public void VersionPolicyRules() {
        ClientVersions policy = Read("0.13.1", "0.13.0", "0.14.0");
        // With minimum 0.13.0 and maximum 0.14.0 the range includes 0.13.0, while 0.12.9 and
        // 0.14.1 fall outside it.
        Assert.True(policy.Supports("0.13.0"));
        Assert.False(policy.Supports("0.12.9"));
        Assert.False(policy.Supports("0.14.1"));
        // HasUpdate holds only below latest 0.13.1, and ClientAhead holds for 0.13.2, which is
        // above latest but still within the maximum.
        Assert.True(policy.HasUpdate("0.13.0"));
        Assert.False(policy.HasUpdate("0.13.1"));
        Assert.True(policy.ClientAhead("0.13.2"));
        // A version must have exactly three dotted parts; two parts, a zero-padded part, four
        // parts and a leading v each throw.
        foreach (string version in new[] { "0.13", "0.013.1", "0.13.1.0", "v0.13.1" })
            Assert.Throws<InvalidDataException>(() => policy.Supports(version));
        // The policy itself is rejected when latest exceeds the maximum, when the download address
        // differs from the expected one, or when its fields are missing.
        Assert.Throws<InvalidDataException>(() => Read("0.15.0", "0.13.0", "0.14.0"));
        Assert.Throws<InvalidDataException>(() => Read("0.13.1", "0.13.0", "0.14.0", "https://elsewhere.example/fendaVex.exe"));
        Assert.Throws<InvalidDataException>(() => ClientVersions.Read("{}"));
    }

    /// <summary>
    /// Every status shares one match id, so the room depends only on the team given.
    /// </summary>
    static MatchStatus Live(string account, string player, string team) {
        return new MatchStatus { steamId = account, player = player, inGame = true, matchId = "7300000001", team = team };
    }

    [Fact]
    public void TeamVoiceRelaysWithinTheRoomUntilMuted() {
        using (var box = new Sandbox())
        using (var service = new VoiceService(Path.Combine(box.Folder, "matches.json"))) {
            var audioA = new FakeAudio();
            var audioB = new FakeAudio();
            // Each client gets its own fake audio, a predicate that is true exactly when muted is
            // false, and a function returning a fixed 64-character string for any account.
            var a = new TrackerVoice("76561198000000001", new Uri(service.Voice), () => audioA, (open, muted, general) => !muted, account => new string('a', 64));
            var b = new TrackerVoice("76561198000000002", new Uri(service.Voice), () => audioB, (open, muted, general) => !muted, account => new string('b', 64));
            a.inputId = b.inputId = "mic";
            a.match = Live("76561198000000001", "Alice", "Radiant");
            b.match = Live("76561198000000002", "Bob", "Radiant");
            a.Start(Task.FromResult(0));
            b.Start(Task.FromResult(0));
            try {
                // Both clients must list two members in a room named from match id and team.
                FakeAudio.Wait(() => a.room != null && a.room.members.Length == 2 && b.room != null && b.room.members.Length == 2, "both in the room");
                Assert.Equal("7300000001/Radiant", a.room.room);
                Assert.Equal(new[] { "Alice", "Bob" }, a.room.members.Select(m => m.name).OrderBy(n => n));
                Assert.Equal("Connected to team voice", b.status);
                Assert.Equal(2, a.counts.online);

                FakeAudio.Wait(() => audioA.Captured != null, "the microphone to start");
                // The frame is sent again on every poll until B's audio reports playback from A's
                // self id, since connection and capture start asynchronously.
                FakeAudio.Wait(() => { audioA.Captured(FakeAudio.Frame(true), 640); return audioB.Played.Contains(a.room.selfId); }, "A's voice at B");
                Assert.Equal("Alice", a.SpeakingPlayer);

                // B mutes A by A's room id. The sleep lets the mute take effect before the played
                // list is cleared under its lock.
                b.SetMuted(new[] { a.room.selfId });
                System.Threading.Thread.Sleep(1500);
                lock (audioB.Played) audioB.Played.Clear();
                // Twenty frames 20 ms apart give about 400 ms of speech, followed by a 300 ms
                // grace period; none of it may reach B.
                for (int i = 0; i < 20; i++) { audioA.Captured(FakeAudio.Frame(true), 640); System.Threading.Thread.Sleep(20); }
                System.Threading.Thread.Sleep(300);
                Assert.Empty(audioB.Played);

                // Moving B to Dire puts B in a new room and leaves A as the only member of the
                // Radiant room.
                b.match = Live("76561198000000002", "Bob", "Dire");
                FakeAudio.Wait(() => a.room.members.Length == 1 && b.room.room == "7300000001/Dire", "Bob to move to Dire");
            } finally {
                // Disposing in finally stops both clients even when a wait above fails.
                a.Dispose();
                b.Dispose();
            }
        }
    }
}
}
