/*
 * A Windows Forms window runs one inspection job at a time: live capture, player-status recording,
 * or reading a replay or PCAP file. Each job goes through Outputs.Run on a background task with a
 * cancellation token. The cancel field is the shared busy flag. Start sets and clears it, EnableUi
 * reads it to switch controls on and off, and closing the window during a job is deferred until
 * that job ends. Packet parses an IPv4 header with a UDP or TCP header out of a byte buffer. It
 * turns the result into a row dictionary and recognizes UDP challenge request and reply messages
 * in the payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DotaInspector
{
    internal class InspectorWindow : Form
    {
        readonly Label player = new Label();
        /// <summary>
        /// Fires every 5000 ms to call RefreshPlayer once Initialize has started it.
        /// </summary>
        private readonly System.Windows.Forms.Timer playerTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Set while a player lookup is awaiting, so a Tick that arrives meanwhile does not start a
        /// second overlapping lookup.
        /// </summary>
        bool readingPlayer;
        readonly ComboBox adapters = new ComboBox();
        readonly Button watchPlayer = new Button(), live = new Button(), stop = new Button(), replay = new Button(), latestButton = new Button(), pcap = new Button(), folder = new Button();
        readonly CheckBox raw = new CheckBox(), all = new CheckBox();
        readonly TextBox view = new TextBox();
        readonly Label state = new Label();
        /// <summary>
        /// Non-null exactly while a job runs; Start refuses to begin another and EnableUi treats
        /// null as idle.
        /// </summary>
        CancellationTokenSource cancel;
        /// <summary>
        /// latest is the replay path from Steam.Latest, or null when none was found; session is the
        /// output folder of the last started job and enables the results-folder button.
        /// </summary>
        string latest, session;
        /// <summary>
        /// When non-null, Initialize selects the adapter whose entry starts with this address and
        /// starts live capture immediately.
        /// </summary>
        string requestedIp;
        /// <summary>
        /// Set when the user tries to close during a job, so Start's finally closes the window
        /// after the job unwinds.
        /// </summary>
        bool closing;

        public InspectorWindow(string ip)
        {
            requestedIp = ip;
            Text = "Dota Network Inspector"; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(860, 660); MinimumSize = new Size(740, 580);
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(245, 247, 250);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 9 };
            Controls.Add(root);
            var title = LabelFor("Dota Network Inspector", 22, true);
            root.Controls.Add(title, 0, 0);
            player.AutoSize = true; player.ForeColor = Color.FromArgb(0, 79, 94); player.Margin = new Padding(0, 5, 0, 8); player.Text = "Checking the local Dota player…";
            root.Controls.Add(player, 0, 1);
            root.Controls.Add(LabelFor("LIVE CAPTURE   /   IPv4", 10, true), 0, 2);
            var lineA = Line();
            lineA.Controls.Add(adapters);
            adapters.DropDownStyle = ComboBoxStyle.DropDownList;
            adapters.Width = 260;
            SetButton(live, "Start live capture", () => StartLive(), true);
            lineA.Controls.Add(live);
            raw.Text = "Save payload bytes"; raw.AutoSize = true; raw.Margin = new Padding(8, 7, 0, 0);
            lineA.Controls.Add(raw);
            root.Controls.Add(lineA, 0, 3);
            // Start ignores null or empty input, so a non-empty value is passed here.
            SetButton(watchPlayer, "Record player status", () => Start("player", "Steam"), false);
            lineA.Controls.Add(watchPlayer);
            root.Controls.Add(LabelFor("FILE INSPECTION", 10, true), 0, 4);
            var lineB = Line();
            // latest may be null; Start then returns without doing anything, and EnableUi keeps
            // this button disabled in that case.
            SetButton(latestButton, "Read latest replay", () => Start("replay", latest), true);
            lineB.Controls.Add(latestButton);
            SetButton(replay, "Open replay…", () => Pick("replay"), false);
            lineB.Controls.Add(replay);
            SetButton(pcap, "Open PCAP…", () => Pick("pcap"), false);
            lineB.Controls.Add(pcap);
            all.Text = "Export every replay message"; all.AutoSize = true; all.Margin = new Padding(6, 7, 0, 0);
            lineB.Controls.Add(all);
            root.Controls.Add(lineB, 0, 5);
            state.AutoSize = true; state.ForeColor = Color.FromArgb(0, 79, 94); state.Padding = new Padding(0, 9, 0, 8);
            root.Controls.Add(state, 0, 6);
            view.Multiline = true; view.ReadOnly = true; view.WordWrap = false;
            view.ScrollBars = ScrollBars.Both; view.Dock = DockStyle.Fill; view.Font = new Font("Consolas", 10F); view.BackColor = Color.White;
            root.Controls.Add(view, 0, 7);
            var lineC = Line();
            // Only requests cancellation; Start's catch and finally report the stop and reset the
            // controls.
            SetButton(stop, "Stop", () => { if (cancel != null) cancel.Cancel(); }, false);
            lineC.Controls.Add(stop);
            // The folder path is quoted so a path containing spaces reaches explorer as one
            // argument.
            SetButton(folder, "Open results folder", () => Process.Start("explorer.exe", "\"" + session + "\""), false);
            lineC.Controls.Add(folder);
            root.Controls.Add(lineC, 0, 8);
            // Row 7, the text view, takes all remaining height while every other row sizes to its
            // content.
            for (int i = 0; i < 9; i++) root.RowStyles.Add(i == 7 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            Shown += delegate { Initialize(); };
            playerTimer.Tick += delegate { RefreshPlayer(); };
            FormClosed += delegate { playerTimer.Dispose(); };
            // Closing during a job cancels it and vetoes this close; Start's finally calls Close
            // again, which succeeds because cancel is null by then.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (cancel != null) { closing = true; cancel.Cancel(); e.Cancel = true; } };
        }

        static Label LabelFor(string s, int size, bool bold)
        {
            return new Label { Text = s, AutoSize = true, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0, 5, 0, 5) };
        }
        static FlowLayoutPanel Line()
        {
            return new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 0, 0, 3) };
        }
        static void SetButton(Button b, string text, Action action, bool primary)
        {
            b.Text = text; b.AutoSize = true; b.Padding = new Padding(6, 2, 6, 2);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = primary ? Color.FromArgb(15, 92, 103) : Color.White;
            b.ForeColor = primary ? Color.White : Color.FromArgb(28, 43, 53);
            b.Margin = new Padding(0, 0, 7, 0);
            b.Click += delegate { action(); };
        }
        void Initialize()
        {
            RefreshPlayer();
            playerTimer.Start();
            state.Text = "Ready.";
            view.Text = "Start capture on the adapter Dota uses. Windows will ask for Administrator access.\r\n\r\nSteam match traffic may be encrypted. Replays provide match IDs, teams and events.";
            // Adapter entries begin with the IPv4 address, which StartLive and the requestedIp
            // match below both depend on.
            try { foreach (string a in DotaInspector.Capture.Interfaces()) adapters.Items.Add(a); if (adapters.Items.Count > 0) adapters.SelectedIndex = 0; }
            catch (Exception e) { state.Text = "Network adapters unavailable: " + e.Message; }
            try
            {
                latest = Steam.Latest();
                if (latest != null)
                {
                    view.Text = "Latest replay  /  " + Path.GetFileName(latest) + "\r\n\r\n" + Replay.Describe(Replay.Preview(latest))
                        + "\r\nChoose Read latest replay to export its events.";
                }
            }
            catch (Exception e) { view.AppendText("\r\nReplay preview unavailable: " + e.Message); }
            EnableUi();
            if (requestedIp != null)
            {
                for (int i = 0; i < adapters.Items.Count; i++)
                {
                    if (adapters.Items[i].ToString().StartsWith(requestedIp + "  |  "))
                    {
                        adapters.SelectedIndex = i;
                        Start("live", requestedIp);
                        return;
                    }
                }
                // No adapter matched, so nothing is started and the user must choose one.
                state.Text = "The selected adapter is no longer available. Choose another adapter.";
            }
        }
        async void RefreshPlayer()
        {
            // Skips the call if a lookup is still pending or the form is being torn down.
            if (readingPlayer || IsDisposed || Disposing) return;
            readingPlayer = true;
            try
            {
                // The lookup runs on the thread pool; the continuation returns to the UI thread,
                // and disposal is checked again because the form may have closed during the await.
                PlayerStatus status = await Task.Run(() => PlayerFeed.Current());
                if (!IsDisposed && !Disposing) player.Text = status.Describe();
            }
            catch (Exception)
            {
                if (!IsDisposed && !Disposing) player.Text = "Steam player and queue status unavailable";
            }
            finally
            {
                readingPlayer = false;
            }
        }
        void EnableUi()
        {
            bool idle = cancel == null;
            // Live capture also needs an adapter to be selected.
            live.Enabled = idle && adapters.SelectedIndex >= 0;
            adapters.Enabled = raw.Enabled = all.Enabled = replay.Enabled = pcap.Enabled = idle; watchPlayer.Enabled = idle;
            latestButton.Enabled = idle && latest != null; stop.Enabled = !idle; folder.Enabled = session != null;
        }
        void StartLive()
        {
            string ip = adapters.Text.Split(' ')[0];
            // When already elevated, capture runs in this window. Otherwise the program relaunches
            // itself through the runas verb with the address and optional --raw flag, then closes.
            // A refused elevation throws and is reported in state.
            if (App.Admin()) { Start("live", ip); return; }
            try
            {
                var p = new ProcessStartInfo(Application.ExecutablePath, "--live-window " + ip + (raw.Checked ? " --raw" : ""))
                { UseShellExecute = true, Verb = "runas" };
                Process.Start(p); Close();
            }
            catch (Exception e) { state.Text = "Capture did not start: " + e.Message; }
        }
        void Pick(string kind)
        {
            using (var d = new OpenFileDialog())
            {
                d.Filter = kind == "pcap" ? "Classic PCAP (*.pcap;*.cap)|*.pcap;*.cap" : "Unpacked Dota replays (*.dem)|*.dem";
                // Replay dialogs open in the folder of the latest replay when one is known.
                if (kind == "replay" && latest != null) d.InitialDirectory = Path.GetDirectoryName(latest);
                if (d.ShowDialog(this) == DialogResult.OK) Start(kind, d.FileName);
            }
        }
        async void Start(string mode, string input)
        {
            // Only one job at a time; a null or empty input, such as a missing latest replay, is
            // silently ignored.
            if (cancel != null || string.IsNullOrEmpty(input)) return;
            session = Outputs.Create(Outputs.Default, mode);
            cancel = new CancellationTokenSource(); EnableUi();
            // Checkbox values are read on the UI thread before Task.Run, so the background work
            // never touches controls.
            bool allMessages=all.Checked, bytes=raw.Checked;
            var token = cancel.Token;
            if (mode == "live") view.Text = "Packets are saved to packets.jsonl. Dota’s published player status is saved to player-status.jsonl.";
            else if (mode == "player") view.Text = "Recording the player, queue, hero, level and game mode when Dota publishes them.\r\n" + Path.Combine(session, "player-status.jsonl");
            else view.Text = input;
            state.Text = mode == "live" ? "Opening capture…" : mode == "player" ? "Reading Steam presence…" : "Reading file…";
            try
            {
                // The progress callback is marshalled to the UI thread with BeginInvoke. The first
                // line of a message goes to the status label and any text after it replaces the
                // view: "Reading\nframes 10" shows "Reading" and "frames 10". A message without a
                // newline, or ending right after one, changes only the label.
                string result = await Task.Run(() => Outputs.Run(mode, input, session, allMessages, bytes, token, s =>
                    BeginInvoke(new Action(() =>
                    {
                        int n = s.IndexOf('\n');
                        state.Text = n < 0 ? s : s.Substring(0, n);
                        if (n >= 0 && s.Length > n + 1) view.Text = s.Substring(n + 1);
                    }))));
                view.Text = result + "\r\n\r\nResults: " + session; state.Text = "Finished.";
                if (mode == "replay") ShowHighlights();
            }
            catch (OperationCanceledException) { state.Text = "Stopped. Partial output is marked incomplete."; }
            catch (Exception e) { state.Text = "Inspection failed."; view.AppendText("\r\n\r\n" + e.Message); }
            finally { if (cancel != null) cancel.Dispose(); cancel = null; EnableUi(); if (closing) Close(); }
        }
        void ShowHighlights()
        {
            string p = Path.Combine(session, "highlights.txt");
            // Appends the highlights file that a replay run may have written into the session
            // folder.
            if (File.Exists(p)) view.AppendText("\r\n\r\n" + File.ReadAllText(p));
        }
        public void IncludeBytes() { raw.Checked = true; }
    }

    internal class Packet
    {
        public string Src, Dst, Proto; public int Sport, Dport, IpLength, Ttl, Flags; public Cursor Payload;
        /// <summary>
        /// Big-endian 16-bit read, e.g. bytes 0x01 0xBB give 443.
        /// </summary>
        static int U16(byte[] b, int p) { return (b[p] << 8) | b[p + 1]; }
        static string Addr(byte[] b, int p) { return b[p] + "." + b[p + 1] + "." + b[p + 2] + "." + b[p + 3]; }

        public static Packet Read(byte[] b, int p, int end)
        {
            // Needs at least a minimal 20-byte header and version nibble 4.
            if (end - p < 20 || (b[p] >> 4) != 4) return null;
            // IHL counts 32-bit words, so a first byte of 0x45 gives 5 × 4 = 20 header bytes.
            int ihl = (b[p] & 15) * 4, total = U16(b, p + 2), l4 = p + ihl;
            // Masking with 0x3fff keeps the more-fragments flag and the fragment offset but
            // ignores don't-fragment, so every fragment is rejected. Bytes beyond total, such as
            // link padding, are ignored.
            if (ihl < 20 || total < ihl || total > end - p || (U16(b, p + 6) & 0x3fff) != 0) return null;
            int size = total - ihl, hdr, flags = 0;
            // Protocol 17 is UDP. Its length field narrows the payload: with total 48 and IHL 20,
            // size is 28, and a UDP length of 20 leaves 12 payload bytes.
            if (b[p + 9] == 17)
            {
                if (size < 8) return null;
                int len = U16(b, l4 + 4);
                if (len < 8 || len > size) return null;
                size = len; hdr = 8;
            }
            else if (b[p + 9] == 6)
            {
                if (size < 20) return null;
                // TCP's data offset is the high nibble of header byte 12 times 4; byte 13 holds
                // the flag bits.
                hdr = (b[l4 + 12] >> 4) * 4; if (hdr < 20 || hdr > size) return null; flags = b[l4 + 13];
            }
            else return null;
            // The payload cursor begins after the transport header and spans size minus hdr bytes.
            return new Packet {
                Src = Addr(b, p + 12), Dst = Addr(b, p + 16), Sport = U16(b, l4), Dport = U16(b, l4 + 2),
                Proto = b[p + 9] == 17 ? "UDP" : "TCP", IpLength = total, Ttl = b[p + 8], Flags = flags,
                Payload = new Cursor(b, l4 + hdr, size - hdr) };
        }
        static Dictionary<string, object> Challenge(Cursor c)
        {
            // The byte count is captured before the first byte is read. A type-32 request is
            // accepted only when the whole payload is at least 512 bytes.
            if (c.Left < 2) return null; int size = c.Left, type = c.Byte(); if (type != 32 && type != 33) return null;
            // An InvalidDataException raised while reading the fields gives null rather than
            // propagating.
            try
            {
                if (type == 32)
                {
                    if (size < 512) return null;
                    // A two-byte little-endian length follows the type byte, e.g. 0x10 0x01 gives
                    // 272, and the cursor is narrowed to that many bytes.
                    int length = c.Byte() | (c.Byte() << 8); c = c.Take(length);
                }
                var row = Data.Row("message", type == 32 ? "UDP_ChallengeRequest" : "UDP_ChallengeReply");
                // Fields use protobuf-style tags, field number shifted left 3 with the wire type
                // in the low bits. Tag 13 is field 1 fixed32, 32 is field 4 varint, 25 is field 3
                // fixed64 and 17 is field 2 fixed64. Any other tag is skipped by its wire type.
                while (c.Left > 0)
                {
                    int tag = c.Tag();
                    if (tag == 13) { var raw = c.Take(4); row["connection_id"] = BitConverter.ToUInt32(raw.B, raw.P); }
                    else if (tag == 32) row["protocol_version"] = c.Var();
                    else if (tag == 25 || (type == 33 && tag == 17)) { var raw = c.Take(8); row[tag == 25 ? "timestamp" : "challenge"] = Data.Exact(BitConverter.ToUInt64(raw.B, raw.P)); }
                    else c.Skip(tag & 7);
                }
                // A row counts only if connection_id is present and nonzero and protocol_version
                // and timestamp are present; replies also need challenge.
                if (!row.ContainsKey("connection_id") || Equals(row["connection_id"], 0u) || !row.ContainsKey("protocol_version") || !row.ContainsKey("timestamp") || (type == 33 && !row.ContainsKey("challenge"))) return null;
                return row;
            }
            catch (InvalidDataException) { return null; }
        }
        public Dictionary<string, object> Row(DateTime time, string source, string direction, bool raw)
        {
            // payload_bytes is taken from Payload.Left before Challenge reads from the payload
            // cursor.
            var row = Data.Row("source", source, "time_utc", time.ToString("o"), "protocol", Proto, "direction", direction,
                "src", Src, "src_port", Sport, "dst", Dst, "dst_port", Dport, "ip_bytes", IpLength, "ttl", Ttl, "payload_bytes", Payload.Left);
            if (Proto == "TCP") row["tcp_flags"] = Flags;
            // Only UDP payloads are checked for challenge messages.
            var control = Proto == "UDP" ? Challenge(Payload) : null;
            // Status is recognized_control when Challenge parsed the payload, empty for zero
            // bytes, and opaque otherwise.
            row["payload_status"] = control != null ? "recognized_control" : Payload.Left == 0 ? "empty" : "opaque";
            if (control != null) row["control"] = control;
            if (raw) row["payload_base64"] = Payload.Base64();
            return row;
        }
        public string Preview(Dictionary<string, object> row, bool raw)
        {
            // Builds a one-line summary from the row's time and status plus this packet's
            // addresses, ports and payload size.
            string text = row["time_utc"] + "  " + Proto + "  " + Src + ":" + Sport + " → " + Dst + ":" + Dport + "  " + Payload.Left + " bytes  " + row["payload_status"];
            if (row.ContainsKey("control")) text += "\r\n  " + Data.Json(row["control"]);
            // Shows at most the first 32 payload bytes as spaced hex, e.g. "0A 1B 2C", with an
            // ellipsis when more remain.
            if (raw && Payload.Left > 0) text += "\r\n  " + BitConverter.ToString(Payload.B, Payload.P, Math.Min(32, Payload.Left)).Replace('-', ' ') + (Payload.Left > 32 ? " …" : "");
            return text;
        }
    }
}
