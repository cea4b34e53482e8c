/*
 * Owns the session output folders and dispatches a run into one. Create names each folder from
 * local time, the mode and 8 hex characters of a new GUID, so repeated runs within one second do
 * not collide. Run chooses the work by mode, and on any exception it records incomplete.json
 * before rethrowing.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DotaInspector {
    internal static class Outputs {
        public static readonly string Default = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UnMuteDota", "NetworkInspector", "sessions");
        public static string Create(string root, string mode) { string d = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + mode + "-" + Guid.NewGuid().ToString("N").Substring(0,8)); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// CreateNew throws if the file already exists, so earlier output is never overwritten.
        /// FileShare.Read lets other readers open the file while it is written, and the UTF-8
        /// encoding omits a BOM.
        /// </summary>
        public static StreamWriter Writer(string dir, string name) { return new StreamWriter(new FileStream(Path.Combine(dir, name), FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false), 1 << 16); }
        public static void Save(string dir, string name, string text) { using (StreamWriter w = Writer(dir, name)) w.WriteLine(text); }

        public static string Run(string mode, string input, string dir, bool all, bool raw, CancellationToken token, Action<string> status) {
            // Cancellation is recorded as "cancelled" and every other exception as "failed".
            try {
                // The player journal runs alongside the live capture on a linked token. finally
                // cancels it once capture returns or fails and waits for it, so a journal
                // exception surfaces here.
                if (mode == "live") { using (var journalStop = CancellationTokenSource.CreateLinkedTokenSource(token)) { var journal = Task.Run(() => PlayerFeed.Record(dir, journalStop.Token, _ => {})); try { return Capture.Live(input, dir, raw, token, status); } finally { journalStop.Cancel(); journal.GetAwaiter().GetResult(); }}}
                if (mode == "player") { long n = PlayerFeed.Record(dir, token, status); Save(dir, "summary.json", Data.Json(Data.Row("source", "steam_rich_presence", "samples", n))); return "Saved " + n + " player status samples."; }
                if (mode == "pcap") return Capture.Pcap(input, dir, raw, token, status);
                // Any mode other than live, player or pcap is treated as a replay.
                return new Replay().Run(input, dir, all, token, status);
            } catch (Exception ex) { Save(dir, "incomplete.json", Data.Json(Data.Row("status", ex is OperationCanceledException ? "cancelled" : "failed", "detail", ex.Message))); throw; }
        }
    }
}
