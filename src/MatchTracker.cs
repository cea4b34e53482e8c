using System;
using System.Collections.Generic;

namespace DotaInspector {
/// <summary>
/// Reads the player's match from Steam presence, Dota's match and lobby files and the live team
/// roster. Read is called again and again on one instance from a worker thread; the instance keeps
/// the draft roster and the match it last saw between calls.
/// </summary>
internal sealed class MatchTracker {
    // Presence states inside a match; the draft phases come first and also name the pick phase.
    private static readonly Dictionary<string, string> Draft = new Dictionary<string, string> {
        { "#DOTA_RP_HERO_SELECTION", "Hero selection" },
        { "#DOTA_RP_PLAYER_DRAFT", "Player draft" }
    };
    private static readonly Dictionary<string, string> Playing = new Dictionary<string, string> {
        { "#DOTA_RP_STRATEGY_TIME", "Strategy time" },
        { "#DOTA_RP_PRE_GAME", "Pre-game" },
        { "#DOTA_RP_GAME_IN_PROGRESS", "Game in progress" },
        { "#DOTA_RP_PLAYING_AS", "Game in progress" }
    };
    private static readonly Dictionary<string, string> Outside = new Dictionary<string, string> {
        { "#DOTA_RP_IDLE", "Main menu" },
        { "#DOTA_RP_POST_GAME", "Post-game" },
        { "#DOTA_RP_SPECTATING", "Spectating a match" },
        { "#DOTA_RP_WATCHING_REPLAY", "Watching a replay" }
    };

    private readonly Func<PlayerStatus> presence;
    private readonly LiveTeam live;
    // The draft roster found for one lobby connection, kept while FindDraft throttles its requests.
    private string draftConnection;
    private LiveTeam.DraftRoster draft;
    // The match id seen while in the game, so the result after it names the same match.
    private string current;

    public MatchTracker() : this(PlayerFeed.Current, new LiveTeam()) { }

    internal MatchTracker(Func<PlayerStatus> presence, LiveTeam live) {
        this.presence = presence;
        this.live = live;
    }

    internal MatchStatus Read() {
        PlayerStatus read = presence();
        string token = PlayerStatus.PresenceToken(read.presence, read.display), phase;
        MatchStatus status = new MatchStatus { player = read.player, steamId = read.steamId };
        Draft.TryGetValue(token ?? "", out phase);
        // Unknown presence, or none at all while Dota runs, leaves inGame unknown.
        status.inGame = phase != null || Playing.ContainsKey(token ?? "") ? true
            : read.dotaRunning == false || PlayerStatus.QueueState(read.presence, read.display) != null ? false : (bool?)null;
        status.activity = Activity(read, token);
        if (read.steamId == null) return status;
        MatchFile file = MatchFiles.Read(read.steamId);
        if (status.inGame == true) InMatch(status, file, phase, read.watchableGameId);
        else AfterMatch(status, file, token);
        return status;
    }

    private void InMatch(MatchStatus status, MatchFile file, string phase, string lobby) {
        status.pickPhase = phase;
        status.lobbyId = lobby;
        status.serverId = file == null ? null : file.serverId;
        // The file names the match only when it was written on joining this lobby.
        string assigned = file != null && file.IsJoinWrite(DateTime.UtcNow) ? file.assigned : null;
        LiveTeam.DraftRoster found = null;
        if (status.serverId != null) {
            string connection = status.steamId + "/" + status.serverId + "/" + file.lobbyStarted.Ticks;
            if (connection != draftConnection) {
                draftConnection = connection;
                draft = null;
            }
            found = phase == null ? null : live.FindDraft(status.steamId, status.serverId, file.lobbyStarted, assigned);
            if (found != null) draft = found;
        }
        status.matchId = assigned ?? (draft == null ? null : draft.MatchId);
        current = status.matchId;
        status.matchScope = status.matchId == null ? null : "current";
        if (phase != null) {
            status.team = draft == null || draft.MatchId != status.matchId ? null : draft.Team;
            // A newly answered draft side is remembered, so Find knows it after the draft and
            // after a restart.
            if (found != null && status.team != null) live.Remember(status);
            return;
        }
        status.team = live.Find(status) ?? (file == null || file.resultId != status.matchId ? null : FileTeam(file, status.steamId));
    }

    // The side in the file's own player list, which belongs to the file's result id.
    private static string FileTeam(MatchFile file, string steamId) {
        string side;
        return file.teams.TryGetValue((uint)ulong.Parse(steamId), out side) ? side : null;
    }

    private void AfterMatch(MatchStatus status, MatchFile file, string token) {
        if (file == null) return;
        // The match just played, or the file's own last result when none was seen in the game.
        string id = current ?? file.resultId, winner = file.Winner(id);
        if (winner == null) return;
        status.matchId = id;
        status.matchScope = "last";
        status.winner = winner;
        status.team = FileTeam(file, status.steamId);
        status.endedAtMs = new DateTimeOffset(file.written).ToUnixTimeMilliseconds();
        if (token == "#DOTA_RP_POST_GAME") status.activity = "Match over · " + winner;
    }

    private static string Activity(PlayerStatus read, string token) {
        if (read.searching == true) return "Searching for a match";
        if (token == "#DOTA_RP_PLAYING_AS" && !string.IsNullOrEmpty(read.hero))
            return "Playing " + read.hero.Replace('_', ' ') + (read.level.HasValue ? " · Level " + read.level.Value : "");
        string text;
        if (token != null && (Draft.TryGetValue(token, out text) || Playing.TryGetValue(token, out text) || Outside.TryGetValue(token, out text))) return text;
        // Free presence text is shown as it is; an unknown token gives the read's own detail.
        return token != null && !token.StartsWith("#") ? token : read.detail;
    }
}
}
