/*
 * Checks how MatchTracker combines Steam presence, Dota's match and lobby files, and live stats
 * answers into MatchStatus values. The presence and the stats fetch are replaced by fields that
 * tests change between reads, and every requested URL is recorded. Each test points the Steam
 * registry path at its own Sandbox and gives LiveTeam a fresh registry key for the remembered
 * side; Dispose restores the path and deletes the keys. Further facts test LiveTeam's draft lookup
 * and stats parsing directly, and MatchFile's parsing, error messages and join-write rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DotaInspector {
public class MatchTrackerTests : IDisposable {
    const string Steam = @"HKEY_CURRENT_USER\Software\Valve\Steam";
    /// <summary>
    /// Server is written into the lobby file by Files and echoed in every Stats answer.
    /// </summary>
    const ulong SteamId = 76561198000000001, Server = 90071996842377216;
    const uint Account = 39734273;
    readonly Sandbox box = new Sandbox();
    /// <summary>
    /// Read before the constructor overwrites SteamPath, so Dispose can restore the old value or
    /// delete the one it set.
    /// </summary>
    readonly object savedPath = Registry.GetValue(Steam, "SteamPath", null);
    readonly string settings = @"HKEY_CURRENT_USER\Software\unMuteDota.Tests\" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Ninety seconds ago, with the current sub-second ticks subtracted to bring it to a whole
    /// second like the lobby file's Unix timestamp.
    /// </summary>
    readonly DateTime lobby = DateTime.UtcNow.AddSeconds(-90).AddTicks(-(DateTime.UtcNow.Ticks % TimeSpan.TicksPerSecond));
    /// <summary>
    /// Returned by the tracker's presence callback on each Read, so tests can switch it between
    /// reads.
    /// </summary>
    PlayerStatus presence;
    /// <summary>
    /// Body returned to every stats request; "null" is the answer that carries no data.
    /// </summary>
    string roster = "null";
    readonly List<string> asked = new List<string>();

    /// <summary>
    /// The tracker finds the Dota files through this path, which Files writes under.
    /// </summary>
    public MatchTrackerTests() { Registry.SetValue(Steam, "SteamPath", box.Folder); }

    public void Dispose() {
        if (savedPath != null) Registry.SetValue(Steam, "SteamPath", savedPath);
        else using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true)) key.DeleteValue("SteamPath", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\unMuteDota.Tests", false);
        box.Dispose();
    }

    /// <summary>
    /// With remember false, LiveTeam gets no settings key, so it cannot reuse a side stored by an
    /// earlier tracker.
    /// </summary>
    MatchTracker Tracker(bool remember = true) {
        return new MatchTracker(() => presence, new LiveTeam(url => { asked.Add(url); return roster; }, remember ? settings : null));
    }

    static PlayerStatus Presence(string token, string hero = null, int? level = null) {
        return new PlayerStatus { player = "Alice", steamId = SteamId.ToString(), dotaRunning = true, presence = token, display = token,
            watchableGameId = "90071996842377216", hero = hero, level = level, searching = PlayerStatus.QueueState(token, token) };
    }

    /// <summary>
    /// One team holds account 1 and the other, numbered team, holds Account, with the first team
    /// numbered 5 - team. The asserts read team 2 as Radiant and team 3 as Dire.
    /// </summary>
    string Stats(string match, int state, long start, int team) {
        return "{\"match\":{\"match_id\":\"" + match + "\",\"server_steam_id\":\"" + Server + "\",\"game_state\":" + state + ",\"start_timestamp\":" + start +
            "},\"teams\":[{\"team_number\":" + (5 - team) + ",\"players\":[{\"accountid\":1}]},{\"team_number\":" + team + ",\"players\":[{\"accountid\":" + Account + "}]}]}";
    }

    string Files(ulong assigned, ulong result, int outcome, int writtenAfter, params KeyValuePair<uint, int>[] slots) {
        return DotaFiles.Write(box.Folder, SteamId, DotaFiles.LastMatch(assigned, result, outcome, slots), lobby, writtenAfter, Server);
    }

    [Fact]
    public void DraftMatchAndResult() {
        // The file assigns the current match while its result names an older one, and it is
        // written five seconds after the lobby.
        Files(7300000001, 7299999999, 2, 5);
        // Game state 3 with a start 30 seconds after the lobby, and Account on team 3.
        roster = Stats("7300000001", 3, new DateTimeOffset(lobby).ToUnixTimeSeconds() + 30, 3);
        presence = Presence("#DOTA_RP_HERO_SELECTION");
        MatchTracker tracker = Tracker();
        MatchStatus draft = tracker.Read();
        Assert.Equal(true, draft.inGame);
        Assert.Equal("Hero selection", draft.pickPhase);
        Assert.Equal("Hero selection", draft.activity);
        Assert.Equal("7300000001", draft.matchId);
        Assert.Equal("current", draft.matchScope);
        Assert.Equal(Server.ToString(), draft.serverId);
        Assert.Equal("90071996842377216", draft.lobbyId);
        Assert.Equal("Dire", draft.team);
        // Exactly one request, carrying both the server and the assigned match id.
        Assert.Equal(new[] { "server_steam_id=" + Server + "&match_id=7300000001" }, asked.Select(url => url.Split('?')[1]));
        // The side is stored under the match, Steam ID and server it was found for.
        Assert.Equal("7300000001/" + SteamId + "/" + Server + "/Dire", Registry.GetValue(settings, "LiveRosterTeam", null));

        // After the draft the side comes from LiveTeam's memory, also after a restart.
        roster = "null";
        presence = Presence("#DOTA_RP_PLAYING_AS", "axe", 3);
        // Both the existing tracker and a fresh one read Dire while the roster is null, and
        // neither makes another request.
        foreach (MatchTracker reader in new[] { tracker, Tracker() }) {
            MatchStatus playing = reader.Read();
            Assert.Equal("Playing axe · Level 3", playing.activity);
            Assert.Null(playing.pickPhase);
            Assert.Equal("7300000001", playing.matchId);
            Assert.Equal("Dire", playing.team);
        }
        Assert.Single(asked);

        // Slot 129 puts Account on Dire, and outcome 3 is read as a Dire win. The write time is
        // then moved to two seconds ago and becomes endedAtMs.
        string file = Files(7300000001, 7300000001, 3, 5, new KeyValuePair<uint, int>(Account, 129));
        DateTime ended = DateTime.UtcNow.AddSeconds(-2).AddTicks(-(DateTime.UtcNow.Ticks % TimeSpan.TicksPerSecond));
        File.SetLastWriteTimeUtc(file, ended);
        presence = Presence("#DOTA_RP_POST_GAME");
        MatchStatus result = tracker.Read();
        Assert.Equal(false, result.inGame);
        Assert.Equal("7300000001", result.matchId);
        Assert.Equal("last", result.matchScope);
        Assert.Equal("Dire", result.winner);
        Assert.Equal(new DateTimeOffset(ended).ToUnixTimeMilliseconds(), result.endedAtMs);
        Assert.Equal("Match over · Dire", result.activity);
        Assert.Equal("Dire", result.team);
    }

    [Fact]
    public void MatchJoinedAfterTheDraft() {
        presence = Presence("#DOTA_RP_GAME_IN_PROGRESS");
        // Written 600 seconds before the lobby, so it is not a join write: no match id and no
        // stats request.
        Files(7300000001, 7299999999, 2, -600);
        MatchStatus waiting = Tracker().Read();
        Assert.Equal(true, waiting.inGame);
        Assert.Null(waiting.matchId);
        Assert.Empty(asked);

        // A join write names the match; the stats answer the side, else the file's own players.
        Files(7300000001, 7300000001, 0, 20, new KeyValuePair<uint, int>(Account, 130));
        // The stats answer (team 2, Radiant) wins over slot 130 in the file; with a null answer,
        // the file's Dire is used.
        roster = Stats("7300000001", 5, 0, 2);
        Assert.Equal("Radiant", Tracker(false).Read().team);
        roster = "null";
        Assert.Equal("Dire", Tracker(false).Read().team);
        // Once the result names a different match from the assigned one, the file's players no
        // longer give a side.
        Files(7300000001, 7299999999, 0, 20, new KeyValuePair<uint, int>(Account, 130));
        Assert.Null(Tracker(false).Read().team);
    }

    [Fact]
    public void PresenceOutsideAMatch() {
        presence = Presence("#DOTA_RP_FINDING_MATCH");
        MatchStatus searching = Tracker().Read();
        Assert.Equal(false, searching.inGame);
        Assert.Equal("Searching for a match", searching.activity);
        Assert.Null(searching.matchId);

        // A null presence token leaves inGame unknown rather than false.
        presence = Presence(null);
        Assert.Null(Tracker().Read().inGame);
        // With Dota not running, the detail text becomes the activity.
        presence = new PlayerStatus { dotaRunning = false, detail = "Dota is not running", steamId = SteamId.ToString() };
        MatchStatus closed = Tracker().Read();
        Assert.Equal(false, closed.inGame);
        Assert.Equal("Dota is not running", closed.activity);
    }

    [Fact]
    public void DraftRosterRules() {
        long start = new DateTimeOffset(lobby).ToUnixTimeSeconds();
        var live = new LiveTeam(url => { asked.Add(url); return roster; }, null);
        // Game state 12 with a start 500 seconds after the lobby is accepted when no match id is
        // known.
        roster = Stats("7300000001", 12, start + 500, 2);
        LiveTeam.DraftRoster found = live.FindDraft(SteamId.ToString(), Server.ToString(), lobby, null);
        Assert.Equal("7300000001", found.MatchId);
        Assert.Equal("Radiant", found.Team);
        // Requests for one connection are throttled; another connection asks at once.
        Assert.Null(live.FindDraft(SteamId.ToString(), Server.ToString(), lobby, null));
        Assert.Single(asked);
        // Without a known match id, the request names only the server.
        Assert.DoesNotContain("match_id", asked[0]);
        foreach (var refused in new[] { Stats("7300000001", 12, start + 700, 2), Stats("7300000001", 6, start, 2), Stats("7300000001", 2, 0, 2), Stats("0", 2, start, 2) })
        {
            roster = refused;
            // Each refused answer (start 700 seconds after the lobby, state 6, state 2 with no
            // start, match id "0") gets a lobby time shifted by a few ticks, so the throttle does
            // not answer first.
            Assert.Null(live.FindDraft(SteamId.ToString(), Server.ToString(), lobby.AddTicks(asked.Count), null));
        }
        roster = Stats("7300000002", 2, 0, 3);
        // With a known match id, an answer for another match is refused and one for that match is
        // accepted, here with state 2 and no start.
        Assert.Null(live.FindDraft(SteamId.ToString(), Server.ToString(), lobby.AddTicks(10), "7300000001"));
        Assert.Equal("Dire", live.FindDraft(SteamId.ToString(), Server.ToString(), lobby.AddTicks(11), "7300000002").Team);

        var status = new MatchStatus { matchId = "7300000001", steamId = SteamId.ToString(), serverId = Server.ToString() };
        // FromStats needs the status's match id and, when the field is present, its server id.
        // Without the server field the team still counts, while team 4 and a null answer give
        // nothing.
        Assert.Equal("Radiant", LiveTeam.FromStats(Stats("7300000001", 5, 0, 2), status));
        Assert.Null(LiveTeam.FromStats(Stats("7300000002", 5, 0, 2), status));
        Assert.Null(LiveTeam.FromStats(Stats("7300000001", 5, 0, 2).Replace(Server.ToString(), "1"), status));
        Assert.Equal("Dire", LiveTeam.FromStats(Stats("7300000001", 5, 0, 3).Replace(",\"server_steam_id\":\"" + Server + "\"", ""), status));
        Assert.Null(LiveTeam.FromStats(Stats("7300000001", 5, 0, 4), status));
        Assert.Null(LiveTeam.FromStats("null", status));
    }

    static MatchFile Parse(List<byte> fields) { return MatchFile.Parse(DotaFiles.File(fields)); }

    [Fact]
    public void MatchFileRules() {
        var fields = new List<byte>();
        DotaFiles.U64(fields, "match_id", 5);
        // A type 1 text field and a type 10 field with eight bytes at the root are skipped, and
        // the root match_id does not become the result.
        fields.AddRange(new byte[] { 1 }.Concat(System.Text.Encoding.ASCII.GetBytes("note\0text\0")));
        fields.AddRange(new byte[] { 10 }.Concat(System.Text.Encoding.ASCII.GetBytes("big\0")).Concat(new byte[8]));
        DotaFiles.Open(fields, "match_data");
        // last_match_id inside match_data is not taken as the assignment, so assigned stays null.
        DotaFiles.U64(fields, "last_match_id", 6);
        DotaFiles.U64(fields, "match_id", 7300000001);
        DotaFiles.I32(fields, "match_outcome", 66);
        DotaFiles.Open(fields, "players");
        // Account and slot pairs: slots 0 and 4 are Radiant, 128 and 132 are Dire, while slots 5
        // and 133 and account 0 are left out of teams.
        int[][] players = { new[] { 11, 0 }, new[] { 12, 4 }, new[] { 13, 5 }, new[] { 14, 128 }, new[] { 15, 132 }, new[] { 16, 133 }, new[] { 0, 1 } };
        foreach (int[] player in players) {
            DotaFiles.Open(fields, "p");
            DotaFiles.I32(fields, "account_id", player[0]);
            DotaFiles.I32(fields, "player_slot", player[1]);
            DotaFiles.Close(fields);
        }
        DotaFiles.Close(fields);
        DotaFiles.Close(fields);
        MatchFile file = Parse(fields);
        Assert.Null(file.assigned);
        Assert.Equal("7300000001", file.resultId);
        // Outcome 66 gives "Not scored" only for the file's own result id.
        Assert.Equal("Not scored", file.Winner("7300000001"));
        Assert.Null(file.Winner("7300000002"));
        Assert.Equal(new Dictionary<uint, string> { { 11, "Radiant" }, { 12, "Radiant" }, { 14, "Dire" }, { 15, "Dire" } }, file.teams);

        byte[] bytes = DotaFiles.File(new List<byte>());
        // Replacing the final end byte with 12 leaves the file unfinished.
        bytes[bytes.Length - 1] = 12;
        Assert.Equal("Incomplete match file.", Assert.Throws<InvalidDataException>(() => MatchFile.Parse(bytes)).Message);
        bytes[0] = (byte)'X';
        Assert.Equal("Invalid match file.", Assert.Throws<InvalidDataException>(() => MatchFile.Parse(bytes)).Message);
        var deep = new List<byte>();
        // Thirty-two nested objects inside LastMatch are rejected.
        for (int i = 0; i < 32; i++) DotaFiles.Open(deep, "n");
        Assert.Equal("Excessive match file nesting.", Assert.Throws<InvalidDataException>(() => Parse(deep)).Message);
        // Type 5 is not a readable field type.
        Assert.Equal("Unsupported match file field.", Assert.Throws<InvalidDataException>(() => Parse(new List<byte> { 5, (byte)'k', 0 })).Message);
        var trailing = DotaFiles.File(new List<byte>()).ToList();
        trailing.Add(11);
        bytes = trailing.ToArray();
        // The checksum is recomputed so that the extra end byte is the only change.
        BitConverter.GetBytes(DotaFiles.Crc(bytes, 8)).CopyTo(bytes, 4);
        Assert.Equal("Invalid match file ending.", Assert.Throws<InvalidDataException>(() => MatchFile.Parse(bytes)).Message);

        DateTime now = DateTime.UtcNow;
        // A write 60 seconds after a lobby 11 hours old counts as a join write, but 61 seconds
        // does not, nor does a lobby 13 hours old. A lobby start 4 seconds after the write still
        // counts, while 6 seconds does not.
        Assert.True(new MatchFile { lobbyStarted = now.AddHours(-11), written = now.AddHours(-11).AddSeconds(60) }.IsJoinWrite(now));
        Assert.False(new MatchFile { lobbyStarted = now.AddHours(-1), written = now.AddHours(-1).AddSeconds(61) }.IsJoinWrite(now));
        Assert.False(new MatchFile { lobbyStarted = now.AddHours(-13), written = now.AddHours(-13) }.IsJoinWrite(now));
        Assert.True(new MatchFile { lobbyStarted = now.AddSeconds(4), written = now }.IsJoinWrite(now));
        Assert.False(new MatchFile { lobbyStarted = now.AddSeconds(6), written = now }.IsJoinWrite(now));
    }
}
}
