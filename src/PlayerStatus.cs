/*
 * Collects the signed-in Steam user's Dota 2 rich presence into a PlayerStatus and reads it
 * periodically. PlayerStatus.Read finds a dota2 process in this session, loads steamclient64.dll
 * from the Steam path and steam_api64.dll from the game folder, and queries Steam through
 * SteamPresence. PlayerFeed.Current runs this program again with --player-status, deserializes the
 * PlayerStatus JSON it prints, and caches the result for two seconds. Record writes one status per
 * line to player-status.jsonl until cancelled. Describe turns any status, including a failed one,
 * into a single display line.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DotaInspector
{
    public class PlayerStatus
    {
        public string source { get { return "steam_rich_presence"; } }
        public string checkedUtc { get; set; }
        public string player { get; set; }
        public string steamId { get; set; }
        public bool? dotaRunning { get; set; }
        public string presence { get; set; }
        public string display { get; set; }
        public string watchableGameId { get; set; }
        public string hero { get; set; }
        public int? level { get; set; }
        public int? gameModeId { get; set; }
        public bool? searching { get; set; }
        public string detail { get; set; }
        /// <summary>
        /// Prefers a "#DOTA_RP_" token from status, then from display, then any non-empty status,
        /// and finally display, which may be null. For example, status "Online" with display
        /// "#DOTA_RP_IDLE" yields display.
        /// </summary>
        internal static string PresenceToken(string status, string display)
        {
            if (status != null && status.StartsWith("#DOTA_RP_", StringComparison.Ordinal)) return status;
            if (display != null && display.StartsWith("#DOTA_RP_", StringComparison.Ordinal)) return display;
            if (!String.IsNullOrEmpty(status)) return status;
            return display;
        }

        /// <summary>
        /// Returns true for match-finding states, false for the other listed states, and null for
        /// unknown tokens or null input, which falls to default.
        /// </summary>
        internal static bool? QueueState(string token, string display)
        {
            switch (PresenceToken(token, display))
            {
                case "#DOTA_RP_FINDING_MATCH":
                case "#DOTA_RP_FINDING_EVENT_MATCH":
                case "#DOTA_RP_TOURNEY_FINDING_MATCH":
                case "Finding A Match":
                    return true;
                case "#DOTA_RP_IDLE":
                case "#DOTA_RP_HERO_SELECTION":
                case "#DOTA_RP_PLAYER_DRAFT":
                case "#DOTA_RP_STRATEGY_TIME":
                case "#DOTA_RP_PRE_GAME":
                case "#DOTA_RP_GAME_IN_PROGRESS":
                case "#DOTA_RP_PLAYING_AS":
                case "#DOTA_RP_POST_GAME":
                case "#DOTA_RP_SPECTATING":
                case "#DOTA_RP_WATCHING_REPLAY":
                    return false;
                default:
                    return null;
            }
        }

        internal string Describe()
        {
            // A status with neither player nor steamId is a failure or offline result, so only its
            // detail is shown.
            if (player == null && steamId == null) return detail ?? "Player status unavailable";
            string state = searching == true ? "Searching for a match" : display;
            // A blank state, or a token starting with '#', falls back to hero and level. For
            // example, hero "anti_mage" at level 12 becomes "anti mage · Level 12".
            if (String.IsNullOrWhiteSpace(state) || state.StartsWith("#"))
            {
                if (!String.IsNullOrEmpty(hero))
                    state = hero.Replace('_', ' ') + (level.HasValue ? " · Level " + level.Value : "");
                else
                    state = searching == false ? "Outside matchmaking" : "Queue status unavailable";
            }
            return (player ?? "Steam player") + "  ·  " + steamId + "  ·  " + state;
        }

        internal static PlayerStatus Read()
        {
            PlayerStatus result = new PlayerStatus { checkedUtc = DateTime.UtcNow.ToString("o") };
            try
            {
                // Only a dota2 process in this process's Windows session counts. MainModule can
                // throw for an inaccessible process; the outer catch handles that.
                int session; using (Process helper = Process.GetCurrentProcess()) session = helper.SessionId;
                string path = null;
                Process[] dota = Process.GetProcessesByName("dota2");
                try
                {
                    foreach (Process process in dota)
                        if (process.SessionId == session) { path = Path.GetDirectoryName(process.MainModule.FileName); break; }
                }
                finally
                {
                    // Every returned Process is disposed, including those that were not inspected.
                    foreach (Process process in dota) process.Dispose();
                }
                // dotaRunning is set before any Steam query, so it survives a later failure that
                // fills detail.
                result.dotaRunning = path != null;
                string steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
                if (path == null)
                {
                    result.detail = "Dota is not running";
                    MatchFiles.ReadSignedInAccount(steam, result);
                    return result;
                }
                if (String.IsNullOrEmpty(steam)) throw new IOException("Steam installation unavailable.");

                // Set for this process before either library is loaded and queried.
                Environment.SetEnvironmentVariable("SteamAppId", "570", EnvironmentVariableTarget.Process);
                using (SteamLibrary core = new SteamLibrary(Path.Combine(steam, "steamclient64.dll")))
                using (SteamLibrary api = new SteamLibrary(Path.Combine(path, "steam_api64.dll")))
                    SteamPresence.Read(core, api, result);
            }
            catch (Exception error) { result.detail = "Steam status unavailable. " + error.Message; }
            return result;
        }
    }

    internal sealed class SteamLibrary : IDisposable
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32")][return: MarshalAs(UnmanagedType.Bool)] private static extern bool FreeLibrary(IntPtr module);
        private readonly IntPtr module;
        public SteamLibrary(string filename)
        {
            // 0x900 makes Windows look for dependencies in the DLL's own folder and in System32.
            // That search mode needs an absolute path, hence GetFullPath.
            module = LoadLibraryEx(Path.GetFullPath(filename), IntPtr.Zero, 0x00000900);
            if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        /// <summary>
        /// T must be a delegate type. The returned delegate is valid only until Dispose frees the
        /// module.
        /// </summary>
        public T Get<T>(string name) where T : class
        {
            IntPtr address = GetProcAddress(module, name);
            if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        }
        public void Dispose() { FreeLibrary(module); }
    }

    internal static class SteamPresence
    {
        /// <summary>
        /// The delegates use Cdecl to match the exported C functions they wrap.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Factory(string version, IntPtr error);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreatePipe(IntPtr client);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ConnectUser(IntPtr client, int pipe);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Interface(IntPtr client, int user, int pipe, string version);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate ulong GetId(IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetName(IntPtr friends);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetPresence(IntPtr friends, ulong id, string key);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate byte ReleasePipe(IntPtr client, int pipe);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ReleaseUser(IntPtr client, int pipe, int user);
        /// <summary>
        /// Reads a NUL-terminated UTF-8 string of at most 1023 bytes. It returns null for a null
        /// pointer, an empty string, or no terminator within 1024 bytes; for example, "abc\0" reads
        /// 3 bytes.
        /// </summary>
        private static string Utf8(IntPtr value)
        {
            if (value == IntPtr.Zero) return null;
            int n = 0; while (n < 1024 && Marshal.ReadByte(value, n) != 0) n++;
            if (n == 0 || n == 1024) return null;
            byte[] bytes = new byte[n]; Marshal.Copy(value, bytes, 0, n);
            return Encoding.UTF8.GetString(bytes);
        }
        internal static void Read(SteamLibrary core, SteamLibrary api, PlayerStatus result)
        {
            // Steam returns a null pointer when the requested interface version is unavailable.
            IntPtr client = core.Get<Factory>("CreateInterface")("SteamClient023", IntPtr.Zero);
            if (client == IntPtr.Zero) throw new IOException("Unsupported Steam client interface.");
            // The release functions are resolved before the pipe is created, so a missing export
            // fails before any pipe exists to leak.
            ReleasePipe releasePipe = api.Get<ReleasePipe>("SteamAPI_ISteamClient_BReleaseSteamPipe");
            ReleaseUser releaseUser = api.Get<ReleaseUser>("SteamAPI_ISteamClient_ReleaseUser");
            int pipe = api.Get<CreatePipe>("SteamAPI_ISteamClient_CreateSteamPipe")(client);
            if (pipe == 0) throw new IOException("Steam client is unavailable.");
            try
            {
                int user = api.Get<ConnectUser>("SteamAPI_ISteamClient_ConnectToGlobalUser")(client, pipe);
                if (user == 0) throw new IOException("No active Steam user.");
                // The user is released before the pipe, in reverse order of acquisition, even when
                // a query throws.
                try
                {
                    IntPtr steamUser = api.Get<Interface>("SteamAPI_ISteamClient_GetISteamUser")(client, user, pipe, "SteamUser023");
                    IntPtr friends = api.Get<Interface>("SteamAPI_ISteamClient_GetISteamFriends")(client, user, pipe, "SteamFriends018");
                    if (steamUser == IntPtr.Zero || friends == IntPtr.Zero) throw new IOException("Steam presence interface unavailable.");
                    ulong id = api.Get<GetId>("SteamAPI_ISteamUser_GetSteamID")(steamUser);
                    if (id == 0) throw new IOException("Steam has no active account.");
                    result.steamId = Data.Exact(id);
                    result.player = Utf8(api.Get<GetName>("SteamAPI_ISteamFriends_GetPersonaName")(friends));
                    GetPresence get = api.Get<GetPresence>("SteamAPI_ISteamFriends_GetFriendRichPresence");
                    result.presence = Utf8(get(friends, id, "status"));
                    result.display = Utf8(get(friends, id, "steam_display"));
                    result.searching = PlayerStatus.QueueState(result.presence, result.display);
                    string watchable = Utf8(get(friends, id, "WatchableGameID"));
                    ulong watchableId;
                    if (ulong.TryParse(watchable, out watchableId) && watchableId != 0) result.watchableGameId = Data.Exact(watchableId);
                    // The param keys are read only in the playing state. For example,
                    // "#game_mode_22" gives 22 after the 11-character prefix, and
                    // "#npc_dota_hero_axe" gives "axe" after the 15-character prefix.
                    if (PlayerStatus.PresenceToken(result.presence, result.display) == "#DOTA_RP_PLAYING_AS")
                    {
                        string mode = Utf8(get(friends, id, "param0"));
                        string level = Utf8(get(friends, id, "param1"));
                        string hero = Utf8(get(friends, id, "param2"));
                        int number;
                        if (mode != null && mode.StartsWith("#game_mode_", StringComparison.Ordinal) && Int32.TryParse(mode.Substring(11), out number)) result.gameModeId = number;
                        // Levels that are missing, unparsable or not positive leave level null.
                        if (Int32.TryParse(level, out number) && number > 0) result.level = number;
                        if (hero != null && hero.StartsWith("#npc_dota_hero_", StringComparison.Ordinal)) result.hero = hero.Substring(15);
                    }
                }
                finally { releaseUser(client, pipe, user); }
            }
            finally { releasePipe(client, pipe); }
        }
    }

    internal static class PlayerFeed
    {
        /// <summary>
        /// The lock lets only one caller at a time refresh the cache and run the helper process.
        /// </summary>
        private static readonly object gate = new object();
        private static PlayerStatus recent;
        private static DateTime expires;
        public static PlayerStatus Current()
        {
            lock (gate)
            {
                // A cached result, success or failure, is reused for two seconds.
                if (recent != null && DateTime.UtcNow < expires) return recent;
                try
                {
                    ProcessStartInfo start = new ProcessStartInfo(typeof(App).Assembly.Location, "--player-status")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        StandardOutputEncoding = Encoding.UTF8
                    };
                    using (Process helper = Process.Start(start))
                    {
                        // Standard output is read asynchronously before the wait, so the child
                        // cannot stall on a full output pipe while this process waits for it to
                        // exit.
                        var output = helper.StandardOutput.ReadToEndAsync();
                        // A helper still running after five seconds is killed and recorded as a
                        // timeout.
                        if (!helper.WaitForExit(5000)) { helper.Kill(); throw new TimeoutException("Steam did not respond."); }
                        if (helper.ExitCode != 0) throw new IOException("Steam presence helper exited.");
                        recent = new JavaScriptSerializer().Deserialize<PlayerStatus>(output.GetAwaiter().GetResult());
                        if (recent == null) throw new IOException("Empty presence response.");
                    }
                }
                catch (Exception error)
                {
                    // A failed status carries only detail, so Describe shows the error message.
                    recent = new PlayerStatus { checkedUtc = DateTime.UtcNow.ToString("o"), detail = error.Message };
                }
                expires = DateTime.UtcNow.AddSeconds(2);
                return recent;
            }
        }

        /// <summary>
        /// Returns the number of lines written. Each line is flushed at once, so the file stays
        /// current while recording runs.
        /// </summary>
        public static long Record(string dir, System.Threading.CancellationToken cancel, Action<string> status)
        {
            long written = 0;
            using (StreamWriter writer = Outputs.Writer(dir, "player-status.jsonl"))
            {
                while (!cancel.IsCancellationRequested)
                {
                    PlayerStatus state = Current();
                    writer.WriteLine(Data.Json(state));
                    writer.Flush();
                    written++;
                    status(state.Describe());
                    // The wait ends early when cancellation is signalled. The five-second interval
                    // is longer than the two-second cache, so each line comes from a fresh helper
                    // run unless another caller refreshed the cache just before.
                    if (cancel.WaitHandle.WaitOne(5000)) break;
                }
            }
            return written;
        }
    }
}
