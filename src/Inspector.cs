/*
 * Serves as the command-line entry point and dispatches on its arguments. The status flags
 * --version-status, --player-status, --match-status and --microphones each print one JSON line to
 * standard output and exit. No arguments or --tray start the desktop tracker, and the window flags
 * open an InspectorWindow. The remaining forms check their options, create a session folder and
 * pass the work to Outputs.Run with a cancellation token. Steam.Latest separately finds the newest
 * Dota 2 replay across all known Steam library folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Linq;

namespace DotaInspector {
    internal static class Steam {
        /// <summary>
        /// Gathers Steam roots from the registry SteamPath, ignoring access denial, plus Program
        /// Files (x86)\Steam, and returns the full path of the .dem replay with the latest UTC
        /// write time, or null if none is found.
        /// </summary>
        public static string Latest() {
            var libraries = new List<string>(); string best=null; DateTime time=DateTime.MinValue;
            object installed = null; try { installed = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null); } catch (System.Security.SecurityException) {} catch (UnauthorizedAccessException) {}
            if (installed != null) libraries.Add(installed.ToString());
            libraries.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
            // Iterates over a ToArray snapshot because each vdf "path" entry is appended to the
            // same list; doubled backslashes from the vdf text are collapsed to single ones.
            foreach (string root in libraries.ToArray()) { string vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf"); if (File.Exists(vdf)) foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)""")) libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\")); }
            // Case-insensitive Distinct scans a library only once when both the registry and a vdf
            // list it.
            foreach (string root in libraries.Distinct(StringComparer.OrdinalIgnoreCase)) { string d = Path.Combine(root, "steamapps", "common", "dota 2 beta", "game", "dota", "replays"); if (Directory.Exists(d)) foreach (FileInfo f in new DirectoryInfo(d).EnumerateFiles("*.dem")) if (f.LastWriteTimeUtc > time) { time=f.LastWriteTimeUtc; best=f.FullName; } }
            return best;
        }
    }

    internal static class App {
        /// <summary>
        /// True when the current Windows identity belongs to the built-in Administrators role.
        /// </summary>
        public static bool Admin() { using(WindowsIdentity id=WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }

        [STAThread]
        public static int Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Only NAudio is answered, by loading the embedded NAudio.dll resource from its bytes;
            // returning null leaves other assemblies to fail normally. This must be registered
            // before any code that touches NAudio types runs.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => {
                if (new AssemblyName(e.Name).Name != "NAudio") return null;
                using (Stream s = typeof(App).Assembly.GetManifestResourceStream("NAudio.dll")) using (BinaryReader r = new BinaryReader(s)) return Assembly.Load(r.ReadBytes((int)s.Length));
            };
            if (args.Length == 1 && args[0] == "--version-status") {
                using (StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) {
                    ClientVersions vs = ClientVersions.Check();
                    // A successful check writes version, range, support and update fields and
                    // exits 0. A null result writes an error object instead and exits 1.
                    if (vs != null) { writer.WriteLine(Data.Json(new { app = AppInfo.Release, client = vs.latest, supported = vs.minimumSupported, maximum = vs.maximumSupported, supports = vs.Supports(AppInfo.Release), update = vs.HasUpdate(AppInfo.Release), url = vs.downloadUrl })); return 0; }
                    writer.WriteLine(Data.Json(new { app = AppInfo.Release, error = "Version check unavailable." }));
                    return 1;
                }
            }
            if (args.Length == 1 && args[0] == "--player-status") { using (var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) writer.WriteLine(Data.Json(PlayerStatus.Read())); return 0; }
            if (args.Length == 1 && args[0] == "--match-status") { using (var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) writer.WriteLine(Data.Json(new MatchTracker().Read())); return 0; }
            // A failure to read the recording devices goes to standard error with exit code 1, so
            // stdout never carries partial JSON.
            if (args.Length == 1 && args[0] == "--microphones") { try { using (var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) writer.WriteLine(Data.Json(Microphones.Read())); return 0; } catch (Exception ex) { Console.Error.WriteLine("Could not read Windows recording devices. " + ex.Message); return 1; } }
            // The tray flag is passed as args.Length != 0, which is true only for --tray.
            if (args.Length == 0 || (args.Length == 1 && args[0] == "--tray")) { System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); return TrackerDesktop.Run(args.Length != 0); }
            if (args.Length == 1 && args[0] == "--inspect-window") { System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); System.Windows.Forms.Application.Run(new InspectorWindow(null)); return 0; }
            // args[1] is the live target; an optional third argument, --raw, calls IncludeBytes
            // before the window runs.
            if ((args.Length == 2 || (args.Length == 3 && args[2] == "--raw")) && args[0] == "--live-window") { System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); InspectorWindow live = new InspectorWindow(args[1]); if (args.Length == 3) live.IncludeBytes(); System.Windows.Forms.Application.Run(live); return 0; }
            string output = null;
            // Any error prints its message, with the session folder appended once it exists, and
            // exits 1; a non-numeric --seconds ends here too.
            try {
                // args[0] is safe here because the empty-argument case already returned above.
                bool player = args[0] == "--watch-player";
                if (!player && args.Length < 2) throw new ArgumentException("Usage: --replay FILE | --pcap FILE | --live IPv4 | --watch-player.");
                // The mode is the first flag without its dashes, so "--pcap" becomes "pcap".
                // --watch-player takes no input, so its options start at index 1 instead of 2.
                string mode = player ? "player" : args[0].TrimStart('-'), input = player ? "" : args[1], root = Outputs.Default; bool all = false, raw = false;
                int duration = 30;
                if (mode != "replay" && mode != "pcap" && mode != "live" && !player) throw new ArgumentException("Expected --replay, --pcap, --live or --watch-player.");
                // --all is accepted only for replay and --raw only for the other modes. --seconds
                // applies only to live and player and must fall within 1–86400. Anything else, or
                // an option missing its value, throws.
                for (int i = player ? 1 : 2; i < args.Length; i++) {
                    if (args[i] == "--all" && mode == "replay") all = true;
                    else if (args[i] == "--raw" && mode != "replay") raw = true;
                    else if (args[i] == "--out" && i+1 < args.Length) root = Path.GetFullPath(args[++i]);
                    else if ((args[i] == "--seconds") && (mode == "live" || player) && i+1 < args.Length) { duration = int.Parse(args[++i]); if (duration < 1 || duration > 86400) throw new ArgumentException("Capture duration must be 1–86400 seconds."); }
                    else throw new ArgumentException("Unknown or incomplete option: " + args[i]);
                }
                // The folder is created before the run so failures can record into it and the
                // error message can name it.
                output = Outputs.Create(root, mode);
                using (CancellationTokenSource stop = new CancellationTokenSource()) {
                    // Live and player runs stop after the duration, 30 s by default; replay and
                    // pcap get a token that is never cancelled.
                    if (mode == "live" || player) stop.CancelAfter(TimeSpan.FromSeconds(duration));
                    // Progress messages are discarded and the returned summary is ignored; only
                    // the folder path is printed.
                    Outputs.Run(mode, input, output, all, raw, stop.Token, _ => { });
                }
                Console.WriteLine(output);
                return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex.Message + (output == null ? "" : " (" + output + ")")); return 1; }
        }
    }
}
