/*
 * Exercises the replay export end to end. A sample replay is written into a sandbox folder, and
 * the command-line run exports it into a session folder whose path it prints. The test then reads
 * the event, message, summary and highlight files back from that folder. The same file is also
 * read in-process through Replay.Run to check the text the inspector window shows. The second test
 * feeds three broken inputs and checks each failure message, the exit code of 1, and the failed
 * status left in the session named inside the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DotaInspector {
public class ReplayTests {
    [Fact]
    public void ReplayExportResolvesNamesAndScore() {
        using (var box = new Sandbox()) {
            string replay = Path.Combine(box.Folder, "match.dem");
            File.WriteAllBytes(replay, Replays.Sample());
            var run = box.Run("--replay", replay, "--all", "--out", Path.Combine(box.Folder, "out"));
            Assert.Equal(0, run.Exit);
            // The run prints the session folder path, so the trimmed output is the directory
            // holding the exported files.
            string session = run.Out.Trim();

            var events = CommandLineTests.Lines(Path.Combine(session, "events.jsonl"));
            // events.jsonl keeps only the Dota event records, in file order: two combat log
            // entries, then the match details.
            Assert.Equal(new[] { "DOTA_UM_CombatLogDataHLTV", "DOTA_UM_CombatLogDataHLTV", "DOTA_UM_MatchDetails" }, events.Select(e => e["message"]));
            var death = (Dictionary<string, object>)events[0]["fields"];
            Assert.Equal("DOTA_COMBATLOG_DEATH", death["type"]);
            Assert.Equal("npc_dota_hero_lina", death["target"]);
            Assert.Equal("npc_dota_hero_axe", death["attacker"]);
            Assert.Equal("item_blink", ((Dictionary<string, object>)events[1]["fields"])["item"]);
            // messages.jsonl also holds the net_Tick message that events.jsonl leaves out, so it
            // has four entries, matching the "4 network messages" in the window text below.
            Assert.Equal(new[] { "net_Tick", "DOTA_UM_CombatLogDataHLTV", "DOTA_UM_CombatLogDataHLTV", "DOTA_UM_MatchDetails" },
                CommandLineTests.Lines(Path.Combine(session, "messages.jsonl")).Select(e => e["message"]));

            var summary = CommandLineTests.Parse(File.ReadAllText(Path.Combine(session, "summary.json")));
            var scoreboard = (Dictionary<string, object>)summary["scoreboard"];
            // The match id comes back as a string, while the team score is compared as a number.
            Assert.Equal("7300000001", scoreboard["match_id"]);
            Assert.Equal(30, scoreboard["radiant_team_score"]);
            Assert.Equal("k_EMatchOutcome_RadVictory", scoreboard["match_outcome"]);
            Assert.Equal(2, ((Dictionary<string, object>)summary["message_counts"])["DOTA_UM_CombatLogDataHLTV"]);
            Assert.Equal("dota", ((Dictionary<string, object>)summary["header"])["game_directory"]);
            // The trailing empty string means the file ends with a blank line after the purchase
            // entry.
            Assert.Equal(new[] { "Hero deaths", "Tick 1200   npc_dota_hero_lina died to npc_dota_hero_axe", "Purchases", "Tick 1200   npc_dota_hero_axe bought item_blink", "" },
                File.ReadAllLines(Path.Combine(session, "highlights.txt")));

            // The inspector window shows what the export returns.
            string text = new Replay().Run(replay, Outputs.Create(box.Folder, "replay"), false, CancellationToken.None, _ => { });
            Assert.Equal("Match 7300000001\nWinner: Radiant\nReplay length: 00:30:00\nRadiant   Alice  ·  axe\nDire      Bob  ·  lina\n\nFinal score: Radiant 30 – 12 Dire\r\n4 network messages · 3 Dota event records",
                text.Replace(Environment.NewLine, "\n"));
        }
    }

    [Fact]
    public void TruncatedAndForeignFilesAreRefused() {
        using (var box = new Sandbox()) {
            string file = Path.Combine(box.Folder, "broken.dem");
            byte[] replay = Replays.Sample();
            // The Int32 at byte 8 is used as the footer offset, so keeping only the bytes before
            // it drops the footer.
            int footer = BitConverter.ToInt32(replay, 8);
            // Each input maps to the text its error must start with: cut before the footer, cut 10
            // bytes short so the last block runs past the end, and a file with the wrong header.
            var refused = new Dictionary<byte[], string> {
                { replay.Take(footer).ToArray(), "No valid match footer. Download a completed replay." },
                { replay.Take(replay.Length - 10).ToArray(), "Truncated or oversized block." },
                { System.Text.Encoding.ASCII.GetBytes("PBDEMS1\0 not a Source 2 replay"), "Expected an unpacked Source 2 .dem replay (PBDEMS2)." }
            };
            foreach (var input in refused) {
                File.WriteAllBytes(file, input.Key);
                var run = box.Run("--replay", file, "--out", Path.Combine(box.Folder, "out"));
                Assert.Equal(1, run.Exit);
                Assert.StartsWith(input.Value + " (", run.Error);
                // The error ends with the session folder in parentheses, so the folder is the text
                // after the last '('.
                string session = run.Error.Trim().Split('(').Last().TrimEnd(')');
                // A refused file still leaves incomplete.json with a failed status in its session.
                Assert.Contains("\"status\":\"failed\"", File.ReadAllText(Path.Combine(session, "incomplete.json")));
            }
        }
    }
}
}
