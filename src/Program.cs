/*
 * Checks a remote version policy for the voice client and draws an ember-themed dashboard: a
 * gradient scene with a rock strip along its bottom, octagonal glowing cards and a logo. It also
 * works out which side a Dota player is on. MatchFiles.Read builds a MatchFile from two local
 * sources: Steam's binary last_match.dat and a lobby text file. LiveTeam.Find and FindDraft poll a
 * realtime stats endpoint with throttling and keep the found side in memory and in the registry,
 * keyed by match, player and server. Cards call DashboardScene.PaintForeground so the scene's rock
 * strip also covers them. Most network, file and parse failures are caught and come back as null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using NAudio.Wave;

namespace DotaInspector
{
    sealed class UnsupportedClientException : Exception
    {
        public UnsupportedClientException() : base("Install the supported release to use team voice.") { }
    }

    /// <summary>
    /// Version policy deserialized from JSON. The property names are the keys the serializer binds,
    /// which is why they stay lowercase.
    /// </summary>
    sealed class ClientVersions
    {
        public string latest { get; set; }
        public string minimumSupported { get; set; }
        public string maximumSupported { get; set; }
        public string downloadUrl { get; set; }

        static Version Parse(string text)
        {
            Version value;
            if (!Version.TryParse(text, out value) || value.Build < 0 || value.Revision >= 0 ||
                    value.ToString() != text)
                throw new InvalidDataException("Invalid voice server version.");
            return value;
        }
        /// <summary>
        /// Inclusive range check. An unparsable installed value or bound throws
        /// InvalidDataException instead of returning false.
        /// </summary>
        public bool Supports(string installed)
        {
            Version version = Parse(installed);
            return version >= Parse(minimumSupported) && version <= Parse(maximumSupported);
        }
        /// <summary>
        /// HasUpdate and ClientAhead both compare against latest, so when the installed version
        /// equals latest both return false.
        /// </summary>
        public bool HasUpdate(string installed) { return Parse(installed) < Parse(latest); }
        public bool ClientAhead(string installed) { return Parse(installed) > Parse(latest); }
        /// <summary>
        /// Rejects a null result, for example from the JSON literal null. It also rejects a policy
        /// whose latest version falls outside its own min..max range, and one whose download link
        /// differs from the one fixed value. A missing latest also ends here, because Parse throws.
        /// </summary>
        internal static ClientVersions Read(string json)
        {
            ClientVersions result = new JavaScriptSerializer().Deserialize<ClientVersions>(json);
            if (result == null || !result.Supports(result.latest) || result.downloadUrl !=
                    "https://fendavex.example/downloads/fendaVex.exe")
                throw new InvalidDataException("Invalid voice server version policy.");
            return result;
        }
        /// <summary>
        /// Returns null for any of the listed failures, so callers read null as "policy unknown". A
        /// WebException's response is disposed to release the connection. Any other exception type
        /// propagates.
        /// </summary>
        public static ClientVersions Check()
        {
            try { return Fetch(); }
            catch (WebException e) { if (e.Response != null) e.Response.Dispose(); }
            catch (InvalidDataException) { }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
            catch (OverflowException) { }
            return null;
        }
        /// <summary>
        /// The URL comes from the VersionPolicyUrl app setting, with a fixed fallback. The running
        /// release goes in a header, redirects are not followed, connect and read each time out
        /// after 5 s, and caching is disabled so every call reaches the server.
        /// </summary>
        static ClientVersions Fetch()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    System.Configuration.ConfigurationManager.AppSettings["VersionPolicyUrl"] ?? "https://api.fendavex.example/voice/version");
            request.Headers["X-FendaVex-Version"] = AppInfo.Release;
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 5000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                    System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return Read(reader.ReadToEnd());
        }
    }

    static class DashboardArt
    {
        /// <summary>
        /// Image.FromStream needs its stream kept open for the image's lifetime. Copying into a new
        /// Bitmap lets the stream and the temporary image both be disposed. Returns null when the
        /// resource is absent.
        /// </summary>
        internal static Bitmap Load(string resource)
        {
            using (Stream stream = typeof(DashboardArt).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                using (Image image = Image.FromStream(stream)) return new Bitmap(image);
            }
        }
    }

    sealed class BrandMark : Control
    {
        readonly Bitmap logo = DashboardArt.Load("brand.png");

        internal BrandMark()
        {
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "fendaVex logo";
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (logo == null) return;
            // The square's side is the smaller of width minus 4 and height minus 5. For a 60×40
            // control the side is 35, drawn at y = (40−35)/2 = 2 with integer division.
            int side = Math.Min(Width - 4, Height - 5);
            if (side <= 0) return;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(logo, 0, (Height - side) / 2, side, side);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && logo != null) logo.Dispose();
            base.Dispose(disposing);
        }
    }

    sealed class DashboardScene : TableLayoutPanel
    {
        /// <summary>
        /// Cache of the rock strip scaled to the current width. It is rebuilt from rocks only when
        /// the width changes.
        /// </summary>
        Bitmap foreground;
        readonly Bitmap rocks = DashboardArt.Load("foreground.png");

        internal DashboardScene()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Margin = Padding.Empty;
            TabStop = false;
            BackColor = Color.FromArgb(24, 19, 21);
        }

        /// <summary>
        /// Height changes don't matter here because the strip depends only on width. The strip
        /// takes the bottom half of the source image, stretched to the full width.
        /// </summary>
        void PrepareForeground()
        {
            if (rocks == null || Width <= 0 || foreground != null && foreground.Width == Width) return;
            if (foreground != null) foreground.Dispose();
            // Strip height is 15% of width, clamped to 1..168. A width of 800 gives 120; a width
            // of 1400 gives 210, which is capped at 168.
            int height = Math.Max(1, Math.Min(168, (int)(Width * 0.15f)));
            foreground = new Bitmap(Width, height, PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(foreground))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                int sourceHeight = rocks.Height / 2;
                graphics.DrawImage(rocks, new Rectangle(0, 0, Width, height),
                        new Rectangle(0, rocks.Height - sourceHeight, rocks.Width, sourceHeight),
                        GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Walks from surface up through its parents, adding each Left and Top, to find where
        /// surface sits inside the scene. If the chain never reaches this scene, nothing is drawn.
        /// The strip is then drawn at the scene's bottom, shifted into surface's own coordinates,
        /// so a child appears overlapped by the same strip. Example: scene height 600, strip 120,
        /// and a card at y 300 with height 250. The card's bottom (550) is below the strip top
        /// (480), so the strip is drawn at 600−120−300 = 180 inside the card.
        /// </summary>
        internal void PaintForeground(Graphics g, Control surface)
        {
            Point offset = Point.Empty;
            for (Control c = surface; c != this; c = c.Parent)
            {
                if (c == null) return;
                offset.Offset(c.Left, c.Top);
            }
            PrepareForeground();
            // Skips drawing when the surface ends above the strip's top edge, since nothing would
            // be visible.
            if (foreground == null || offset.Y + surface.Height <= Height - foreground.Height) return;
            g.DrawImageUnscaled(foreground, -offset.X, Height - foreground.Height - offset.Y);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Width < 1 || Height < 1) return;
            // A 28-degree gradient fills the whole scene first; the rock strip is then painted
            // over it.
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle,
                    Color.FromArgb(39, 29, 28), Color.FromArgb(16, 15, 18), 28f))
                e.Graphics.FillRectangle(brush, ClientRectangle);
            PaintForeground(e.Graphics, this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (foreground != null) foreground.Dispose();
                if (rocks != null) rocks.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    sealed class EmberCard : Panel
    {
        /// <summary>
        /// Rim is the space left around the outline for the glow. The Padding of 11 keeps child
        /// content inside the drawn border.
        /// </summary>
        const int Rim = 9;
        Bitmap shell;

        internal EmberCard()
        {
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            Padding = new Padding(11);
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// Octagon with 8-pixel chamfered corners inside rect. The caller owns and disposes the
        /// returned path.
        /// </summary>
        static GraphicsPath Outline(Rectangle rect)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddPolygon(new[] {
                    new Point(rect.Left + 8, rect.Top), new Point(rect.Right - 8, rect.Top),
                    new Point(rect.Right, rect.Top + 8), new Point(rect.Right, rect.Bottom - 8),
                    new Point(rect.Right - 8, rect.Bottom), new Point(rect.Left + 8, rect.Bottom),
                    new Point(rect.Left, rect.Bottom - 8), new Point(rect.Left, rect.Top + 8)
                });
            return path;
        }

        void PrepareShell()
        {
            // The border, inner sheen and glow are rendered once per card size instead of
            // being rebuilt on every repaint.
            if (shell != null && shell.Size == Size) return;
            if (shell != null) shell.Dispose();
            shell = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            // Inset by Rim on every side. The extra −1 keeps the right and bottom edges inside the
            // bitmap.
            Rectangle outside = new Rectangle(Rim, Rim, Width - Rim * 2 - 1, Height - Rim * 2 - 1);
            using (Graphics graphics = Graphics.FromImage(shell))
            using (GraphicsPath path = Outline(outside))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Eight strokes go from wide and faint to narrow and stronger. A pen 16 wide gets
                // alpha 6, and a pen 2 wide gets alpha 27. Layered together, they brighten toward
                // the outline.
                for (int width = 8; width >= 1; width--)
                    using (Pen glow = new Pen(Color.FromArgb(6 + (8 - width) * 3, 251, 100, 26), width * 2f))
                        graphics.DrawPath(glow, path);
                // The fill comes after the glow, so it covers the inner half of each glow stroke
                // and only the outer glow stays visible.
                using (LinearGradientBrush fill = new LinearGradientBrush(outside,
                        Color.FromArgb(54, 40, 36), Color.FromArgb(29, 24, 27), 38f))
                    graphics.FillPath(fill, path);
                using (LinearGradientBrush edge = new LinearGradientBrush(outside,
                        Color.FromArgb(255, 171, 88), Color.FromArgb(178, 84, 42), 18f))
                {
                    // InterpolationColors replaces the brush's two end colors with this four-stop
                    // blend along the gradient.
                    edge.InterpolationColors = new ColorBlend {
                            Colors = new[] { Color.FromArgb(255, 183, 111), Color.FromArgb(159, 81, 50),
                                    Color.FromArgb(120, 78, 62), Color.FromArgb(240, 138, 69) },
                            Positions = new[] { 0f, .21f, .73f, 1f } };
                    using (Pen pen = new Pen(edge, 1.2f)) graphics.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// The base paint runs first so the transparent back color shows the parent behind the
        /// card. Cards smaller than 38 pixels in either dimension get no shell, which also keeps
        /// the outline rectangle positive. The nearest DashboardScene ancestor then paints its rock
        /// strip over the card, drawn after the shell.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            if (Width < Rim * 2 + 20 || Height < Rim * 2 + 20) return;
            PrepareShell();
            e.Graphics.DrawImageUnscaled(shell, 0, 0);
            for (Control parent = Parent; parent != null; parent = parent.Parent)
                if (parent is DashboardScene)
                {
                    ((DashboardScene)parent).PaintForeground(e.Graphics, this);
                    break;
                }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && shell != null) shell.Dispose();
            base.Dispose(disposing);
        }
    }

    sealed class LiveTeam
    {
        const string Settings = @"HKEY_CURRENT_USER\Software\FendaVex\MatchTracker";
        /// <summary>
        /// Comes from the RealtimeStatsUrl app setting, with a fallback that ends in the server id
        /// query parameter. Callers append the escaped server id and, on some requests, a match_id.
        /// </summary>
        static readonly string Endpoint =
                System.Configuration.ConfigurationManager.AppSettings["RealtimeStatsUrl"] ??
                "https://www.dota2.com/webapi/IDOTA2MatchStats/GetRealtimeStats/v001?server_steam_id=";
        /// <summary>
        /// Find's cache. key is match/steam/server, side is the found side, retry is the earliest
        /// next request time, and started is when this key was first seen.
        /// </summary>
        string key, side;
        DateTime retry, started;
        bool includeMatch;
        /// <summary>
        /// FindDraft keeps its own throttle and alternation state, separate from Find's.
        /// </summary>
        string draftConnection;
        DateTime nextDraftRequest;
        bool draftIncludeMatch;

        internal sealed class DraftRoster
        {
            public readonly string MatchId, Team;
            public DraftRoster(string matchId, string team)
                { MatchId = matchId; Team = team; }
        }
        readonly Func<string, string> getRoster;
        readonly string settings;

        public LiveTeam() : this(Download, Settings) { }
        /// <summary>
        /// Lets the fetch function and registry path be swapped out. A null settings path turns off
        /// registry reads and writes.
        /// </summary>
        internal LiveTeam(Func<string, string> getRoster, string settings)
        {
            this.getRoster = getRoster;
            this.settings = settings;
        }
        /// <summary>
        /// Accepts gzip or deflate. Connect and read each time out after 2.5 s.
        /// </summary>
        static string Download(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AutomaticDecompression = DecompressionMethods.GZip |
                    DecompressionMethods.Deflate;
            request.Accept = "application/json";
            request.Timeout = request.ReadWriteTimeout = 2500;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
        /// <summary>
        /// Turns network errors, read errors and malformed JSON among the listed exceptions into
        /// null. Any failing WebException response is disposed.
        /// </summary>
        Stats Fetch(string url)
        {
            try { return Parse(getRoster(url)); }
            catch (WebException error) { if (error.Response != null) error.Response.Dispose(); }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (FormatException) { }
            return null;
        }
        static Stats Parse(string json)
        {
            // Blank text or the JSON literal null counts as no data.
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null") return null;
            return new JavaScriptSerializer().Deserialize<Stats>(json);
        }
        sealed class Player { public uint accountid { get; set; } }
        sealed class Side
        {
            public int team_number { get; set; }
            public Player[] players { get; set; }
        }
        sealed class LiveMatch
        {
            public string match_id { get; set; }
            public string server_steam_id { get; set; }
            public int game_state { get; set; }
            public long start_timestamp { get; set; }
        }
        sealed class Stats
        {
            public LiveMatch match { get; set; }
            public Side[] teams { get; set; }
        }

        /// <summary>
        /// Returns a side only when the stored value is exactly this identity followed by /Radiant
        /// or /Dire. A value from a different match, a missing value or a registry access error all
        /// give null.
        /// </summary>
        string Remembered(string identity)
        {
            if (settings == null) return null;
            try
            {
                string value = Microsoft.Win32.Registry.GetValue(settings, "LiveRosterTeam",
                        null) as string;
                if (value == identity + "/Radiant") return "Radiant";
                if (value == identity + "/Dire") return "Dire";
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return null;
        }

        /// <summary>
        /// Updates the in-memory key and side even without a registry path. It writes two values.
        /// The first is "identity/side", which Remembered reads back. The second is a multi-string
        /// record of key, side, pick phase (or "In match") and the UTC time in round-trip format.
        /// </summary>
        internal void Remember(MatchStatus status)
        {
            key = status.matchId + "/" + status.steamId + "/" + status.serverId;
            side = status.team;
            if (settings == null) return;
            try
            {
                Microsoft.Win32.Registry.SetValue(settings, "LiveRosterTeam", key + "/" + side);
                Microsoft.Win32.Registry.SetValue(settings,
                        "LiveRosterObservation", new[] { key, side, status.pickPhase ?? "In match",
                        DateTime.UtcNow.ToString("o") },
                        Microsoft.Win32.RegistryValueKind.MultiString);
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        /// <summary>
        /// Sends at most one request per 6 s for the same connection. A new connection tuple skips
        /// the wait and starts with match_id included. A result is accepted only if these all hold:
        /// the server id matches, match_id is a nonzero number equal to expected when one is given,
        /// game_state is 1, 2, 3 or 12, and the start time is within 600 s of joined. A missing
        /// start time is tolerated only when an expected match id is known.
        /// </summary>
        internal DraftRoster FindDraft(string steamId, string server, DateTime joined,
                string expected)
        {
            // Join ticks are part of the tuple, so rejoining the same server at a different time
            // counts as a new connection.
            string connection = steamId + "/" + server + "/" + joined.Ticks + "/" +
                    expected;
            DateTime now = DateTime.UtcNow;
            if (connection == draftConnection && now < nextDraftRequest) return null;
            if (connection != draftConnection) draftIncludeMatch = true;
            draftConnection = connection;
            nextDraftRequest = now.AddSeconds(6);
            string url = Endpoint + Uri.EscapeDataString(server);
            if (expected != null && draftIncludeMatch)
                url += "&match_id=" + Uri.EscapeDataString(expected);
            // Flips after every request, so requests alternate with and without match_id, starting
            // with it.
            draftIncludeMatch = !draftIncludeMatch;
            Stats stats = Fetch(url);
            if (stats == null || stats.match == null) return null;
            LiveMatch live = stats.match;
            ulong activeId;
            if (live.server_steam_id != server || !ulong.TryParse(live.match_id, out activeId) ||
                    activeId == 0) return null;
            if (expected != null && expected != live.match_id) return null;
            if (live.game_state != 1 && live.game_state != 2 && live.game_state != 3 &&
                    live.game_state != 12)
                return null;
            // The DateTimeOffset constructor uses offset zero only for a UTC Kind and applies the
            // local offset otherwise. So joined's Kind decides the Unix seconds.
            long joinedAt = new DateTimeOffset(joined).ToUnixTimeSeconds();
            if (live.start_timestamp <= 0 && expected == null) return null;
            // With joinedAt 1000, a start of 1500 (difference 500) passes, while 1700 (difference
            // 700) is rejected.
            if (live.start_timestamp > 0 &&
                    Math.Abs(live.start_timestamp - joinedAt) > 600) return null;
            string team = PlayerTeam(stats, steamId);
            return team == null ? null : new DraftRoster(live.match_id, team);
        }

        /// <summary>
        /// All three ids are required. A new identity resets the cache and loads any remembered
        /// side. Once a side is known, it is returned with no further requests. Until then,
        /// requests wait for retry. A found side is written to status.team and persisted.
        /// </summary>
        public string Find(MatchStatus status)
        {
            if (status.matchId == null || status.serverId == null || status.steamId == null)
                return null;
            string identity = status.matchId + "/" + status.steamId + "/" + status.serverId;
            if (key != identity)
            {
                key = identity;
                side = Remembered(key);
                retry = DateTime.MinValue;
                started = DateTime.UtcNow;
                includeMatch = true;
            }
            if (side != null || DateTime.UtcNow < retry) return side;
            DateTime now = DateTime.UtcNow;
            // Within the first minute after the identity was first seen, the next retry is 6 s
            // later. After that the interval is 12 s; for example, 90 s in, the wait is 12 s.
            retry = now.AddSeconds(now - started < TimeSpan.FromMinutes(1) ? 6 : 12);
            string url = Endpoint + Uri.EscapeDataString(status.serverId);
            if (includeMatch) url += "&match_id=" + Uri.EscapeDataString(status.matchId);
            includeMatch = !includeMatch;
            side = FromStats(Fetch(url), status);
            if (side != null)
            {
                status.team = side;
                Remember(status);
            }
            return side;
        }

        /// <summary>
        /// Runs the same matching on raw JSON text.
        /// </summary>
        internal static string FromStats(string json, MatchStatus status)
        {
            return FromStats(Parse(json), status);
        }

        static string FromStats(Stats stats, MatchStatus status)
        {
            // The stats must describe this exact match. A differing server id disqualifies them
            // only when both sides know a server id.
            if (stats == null || stats.match == null || stats.match.match_id != status.matchId ||
                stats.teams == null) return null;
            if (status.serverId != null && stats.match.server_steam_id != null &&
                    stats.match.server_steam_id != status.serverId) return null;
            return PlayerTeam(stats, status.steamId);
        }

        /// <summary>
        /// Truncating the 64-bit Steam id to uint keeps its low 32 bits, which are compared with
        /// accountid. Only team numbers 2 (Radiant) and 3 (Dire) are searched. The first matching
        /// player decides the side.
        /// </summary>
        static string PlayerTeam(Stats stats, string steamId)
        {
            ulong steam;
            uint target;
            if (stats.teams == null || !ulong.TryParse(steamId, out steam)) return null;
            target = (uint)steam;
            foreach (Side candidate in stats.teams)
            {
                if (candidate == null || candidate.players == null) continue;
                if (candidate.team_number != 2 && candidate.team_number != 3) continue;
                foreach (Player player in candidate.players)
                    if (player != null && player.accountid == target)
                        return candidate.team_number == 2 ? "Radiant" : "Dire";
            }
            return null;
        }
    }

    sealed class MatchFile
    {
        /// <summary>
        /// assigned comes from top-level last_match_id, resultId from match_id inside match_data,
        /// and serverId from the lobby file.
        /// </summary>
        public string assigned, resultId, serverId;
        public int outcome;
        public DateTime written;
        public DateTime lobbyStarted;
        public readonly Dictionary<uint, string> teams = new Dictionary<uint, string>();

        /// <summary>
        /// True when the match file was written within 60 s of the lobby start, and that start is
        /// at most 12 h old and at most 5 s in the future. Example: lobby at 10:00:00, file written
        /// 10:00:45, now 10:30 gives true.
        /// </summary>
        public bool IsJoinWrite(DateTime now)
        {
            return lobbyStarted != DateTime.MinValue &&
                    Math.Abs((written - lobbyStarted).TotalSeconds) <= 60 &&
                    (now - lobbyStarted).TotalHours <= 12 &&
                    (now - lobbyStarted).TotalSeconds >= -5;
        }
        /// <summary>
        /// Reads up to and including the zero terminator. The length c.P − start − 1 leaves that
        /// terminator out of the decoded UTF-8.
        /// </summary>
        static string CString(ref Cursor c)
        {
            int start = c.P;
            while (c.Byte() != 0) { }
            return Encoding.UTF8.GetString(c.B, start, c.P - start - 1);
        }
        /// <summary>
        /// Parses one object's fields. Each field is a type byte, a zero-terminated name, then a
        /// payload whose size depends on the type; type 11 ends the object. scope tracks the path:
        /// 1 is the root, 2 is inside match_data, 3 is inside players, 4 is each object directly
        /// under players, and 0 is anywhere else. Values are captured only at those paths. An
        /// unknown type throws because its size can't be skipped.
        /// </summary>
        static void Object(ref Cursor c, MatchFile result, int depth, int scope)
        {
            if (depth > 32) throw Data.Bad("Excessive match file nesting.");
            uint account = 0;
            int slot = -1;
            while (true)
            {
                int type = c.Byte();
                if (type == 11) break;
                string key = CString(ref c);
                switch (type)
                {
                    // A nested object's scope comes from the current scope and its name. Any other
                    // nested object drops to 0, and so do its descendants.
                    case 0: Object(ref c, result, depth + 1,
                            scope == 1 && key == "match_data" ? 2 :
                            scope == 2 && key == "players" ? 3 : scope == 3 ? 4 : 0); break;
                    case 7:
                        Cursor bytes = c.Take(8);
                        // BitConverter reads in the machine's byte order, which is little-endian
                        // on usual Windows hardware.
                        ulong number = BitConverter.ToUInt64(bytes.B, bytes.P);
                        string id = number == 0 ? null : Data.Exact(number);
                        if (scope == 1 && key == "last_match_id") result.assigned = id;
                        if (scope == 2 && key == "match_id") result.resultId = id;
                        break;
                    case 2:
                        Cursor value = c.Take(4);
                        if (scope == 2 && key == "match_outcome")
                            result.outcome = BitConverter.ToInt32(value.B, value.P);
                        if (scope == 4 && key == "account_id")
                            account = BitConverter.ToUInt32(value.B, value.P);
                        if (scope == 4 && key == "player_slot")
                            slot = BitConverter.ToInt32(value.B, value.P);
                        break;
                    case 1: CString(ref c); break;
                    case 3: case 4: case 6: c.Take(4); break;
                    case 10: c.Take(8); break;
                    default: throw Data.Bad("Unsupported match file field.");
                }
            }
            // When a player object closes, its side is recorded if the account is nonzero. Slots
            // 0–4 map to Radiant and 128–132 to Dire. A repeated account is overwritten by the
            // later entry.
            if (scope == 4 && account != 0 && ((slot >= 0 && slot <= 4) || (slot >= 128 && slot <= 132)))
                result.teams[account] = slot < 128 ? "Radiant" : "Dire";
        }
        /// <summary>
        /// Size must be 12 bytes to 1 MiB, and the first four bytes must read VBKV. Bytes 4–7 hold
        /// a standard CRC-32 of everything from offset 8: reflected polynomial, all-ones start,
        /// final complement. The root must be an object named LastMatch, closed by an end marker
        /// with no bytes left over.
        /// </summary>
        public static MatchFile Parse(byte[] bytes)
        {
            if (bytes.Length < 12 || bytes.Length > 1 << 20 ||
                Encoding.ASCII.GetString(bytes, 0, 4) != "VBKV")
                throw Data.Bad("Invalid match file.");
            uint computed = uint.MaxValue;
            for (int i = 8; i < bytes.Length; i++)
            {
                computed ^= bytes[i];
                for (int j = 0; j < 8; j++)
                    computed = (computed >> 1) ^ ((computed & 1) != 0 ? 0xEDB88320u : 0);
            }
            if (~computed != BitConverter.ToUInt32(bytes, 4)) throw Data.Bad("Incomplete match file.");
            Cursor c = new Cursor(bytes, 8, bytes.Length - 8);
            if (c.Byte() != 0 || CString(ref c) != "LastMatch") throw Data.Bad("Missing LastMatch.");
            MatchFile result = new MatchFile();
            Object(ref c, result, 1, 1);
            if (c.Byte() != 11 || c.Left != 0) throw Data.Bad("Invalid match file ending.");
            return result;
        }
        /// <summary>
        /// Answers only for the match the file's result belongs to. For example, outcome 7 gives
        /// "Custom team 2", 64–69 give "Not scored", and unlisted values give null.
        /// </summary>
        public string Winner(string id)
        {
            if (id == null || resultId != id) return null;
            switch (outcome)
            {
                case 2: return "Radiant";
                case 3: return "Dire";
                case 4: return "Neutral";
                case 5: return "No team won";
                default:
                    if (outcome >= 6 && outcome <= 13) return "Custom team " + (outcome - 5);
                    if (outcome >= 64 && outcome <= 69) return "Not scored";
                    return null;
            }
        }
    }

    static class MatchFiles
    {
        const ulong SteamBase = 76561197960265728;
        /// <summary>
        /// Sharing lets other processes keep writing or deleting the file while it is read. The
        /// size is checked before reading, so the int cast stays within limit.
        /// </summary>
        static byte[] ReadFile(string path, int limit)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length > limit) throw Data.Bad("File too large.");
                using (BinaryReader reader = new BinaryReader(stream))
                    return reader.ReadBytes((int)stream.Length);
            }
        }
        /// <summary>
        /// ActiveUser is read as a DWORD boxed as int; 0 means no one is signed in. steamId is set
        /// before the file read and stays set even if the read fails. The persona name is taken
        /// from this account's block in loginusers.vdf, with escaped quotes and backslashes undone.
        /// With no matching block, the body is empty and player is left unchanged.
        /// </summary>
        internal static void ReadSignedInAccount(string root, PlayerStatus state)
        {
            object active = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", null);
            if (!(active is int) || (int)active == 0 || string.IsNullOrWhiteSpace(root)) return;
            state.steamId = Data.Exact(SteamBase + (uint)(int)active);
            try
            {
                string login = Encoding.UTF8.GetString(ReadFile(Path.Combine(root,
                        "config", "loginusers.vdf"), 1 << 20));
                // The body matches characters that are neither quote nor brace, or whole quoted
                // strings with escapes, so a brace inside quotes doesn't end it. It stops at the
                // first unquoted closing brace.
                Match account = Regex.Match(login, "\"" + state.steamId +
                        "\"\\s*\\{(?<body>(?:[^\"}]|\"(?:\\\\.|[^\"\\\\])*\")*)\\}");
                Match name = Regex.Match(account.Groups["body"].Value,
                        "\"PersonaName\"\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
                if (name.Success)
                    state.player = name.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// The id must exceed SteamBase by an amount that fits in 32 bits; that amount is the
        /// folder name under userdata. A missing or bad match file leaves an empty MatchFile, and
        /// the lobby file can still fill in serverId and lobbyStarted.
        /// </summary>
        internal static MatchFile Read(string steamId)
        {
            ulong steam;
            if (!ulong.TryParse(steamId, out steam) || steam <= SteamBase ||
                    steam - SteamBase > uint.MaxValue) return null;
            try
            {
                string root = Microsoft.Win32.Registry.GetValue(
                        @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
                if (string.IsNullOrWhiteSpace(root)) return null;
                string account = Data.Exact(steam - SteamBase);
                string directory = Path.Combine(new[] { root, "userdata", account, "570", "remote" });
                string file = Path.Combine(directory, "cfg", "last_match.dat");
                MatchFile result = new MatchFile();
                DateTime stamp;
                MatchFile parsed;
                try
                {
                    stamp = File.GetLastWriteTimeUtc(file);
                    parsed = MatchFile.Parse(ReadFile(file, 1 << 20));
                    // Keeps the parse only if the write time is unchanged across the read, which
                    // discards a file caught mid-write.
                    if (stamp == File.GetLastWriteTimeUtc(file))
                    {
                        result = parsed;
                        result.written = stamp;
                    }
                }
                catch (IOException) { }
                catch (InvalidDataException) { }
                catch (UnauthorizedAccessException) { }
                try
                {
                    string lobby = Encoding.UTF8.GetString(ReadFile(Path.Combine(directory, "scripts",
                            "dota_local_disk_lobby_data.txt"), 1 << 16));
                    Match timestamp = Regex.Match(lobby, "\"timestamp\"\\s*\"([0-9]{1,10})\"");
                    Match serverSteamId = Regex.Match(lobby, "\"connect\"\\s*\"=\\[A:1:([0-9]+):([0-9]+)\\]\"");
                    uint low, high;
                    long seconds;
                    // Only up to 10 timestamp digits are accepted, so the seconds value stays
                    // small. high must be below 2^20, so shifted left by 32 it stays below bit 52.
                    if (timestamp.Success && serverSteamId.Success && uint.TryParse(serverSteamId.Groups[1].Value, out low) &&
                        uint.TryParse(serverSteamId.Groups[2].Value, out high) && high < (1 << 20) &&
                        long.TryParse(timestamp.Groups[1].Value, out seconds))
                    {
                        result.lobbyStarted = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                                .AddSeconds(seconds);
                        result.serverId = Data.Exact((90071992547409920UL |
                                ((ulong)high << 32)) + low);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // Returns null only when neither source gave anything usable.
                return result.serverId != null || result.written != DateTime.MinValue ? result : null;
            }
            catch (IOException) { }
            catch (InvalidDataException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            return null;
        }
    }

    /// <summary>
    /// Holds the observed player and match values for callers.
    /// </summary>
    sealed class MatchStatus
    {
        public string player { get; set; }
        /// <summary>
        /// True for 12 s after observed. Stopwatch timestamps are monotonic, so wall-clock changes
        /// don't affect this. With a Frequency of 10,000,000, the threshold is 120,000,000 ticks.
        /// </summary>
        internal bool Fresh
        {
            get
            {
                return Stopwatch.GetTimestamp() - observed <
                        12L * Stopwatch.Frequency;
            }
        }
        /// <summary>
        /// Set at construction. Assigning a fresh timestamp restarts the 12-second window.
        /// </summary>
        internal long observed = Stopwatch.GetTimestamp();
        public string activity { get; set; }
        public string steamId { get; set; }
        public bool? inGame { get; set; }
        public string matchId { get; set; }
        public string winner { get; set; }
        public string matchScope { get; set; }
        public string team { get; set; }
        public string pickPhase { get; set; }
        public string lobbyId { get; set; }
        public string serverId { get; set; }
        public long endedAtMs { get; set; }
    }
}
