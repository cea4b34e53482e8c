/*
 * Builds and drives the main window: a dark dashboard with game activity, team voice status, a
 * per-team roster with per-player mute buttons, microphone choice with a level meter, and version
 * and update status. Three timers feed it. Every 3 seconds a match read and a microphone scan run
 * on the thread pool, every 350 ms RefreshVoice re-syncs labels and the roster from the current
 * TrackerVoice session, and a version poll re-runs CheckVersions. ShowMatch passes each match
 * snapshot to UpdateAutomaticVoice, which starts, updates or replaces the voice session per
 * account, and version state can block voice entirely. Mode, microphone, self-mute and muted
 * players are stored as registry values under the key given to the constructor, and nothing polls
 * until StartTracking is called.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DotaInspector
{
    /// <summary>
    /// The form's timers are WinForms timers, so ticks and the continuations of its async methods
    /// run on the UI thread. The reading flags therefore only stop a new read from starting while
    /// the last one is still awaited.
    /// </summary>
    internal sealed class MatchWindow : Form
    {
        /// <summary>
        /// Native desktop window manager call, used once the window handle exists to set one window
        /// attribute; its return code is ignored.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int length);

        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass is needed to switch it on; Grid
        /// returns this type to cut flicker during relayout.
        /// </summary>
        private sealed class BufferedGrid : TableLayoutPanel
        {
            public BufferedGrid()
            {
                DoubleBuffered = true;
            }
        }

        /// <summary>
        /// Owner-drawn mute toggle for one roster member. Text is kept for accessibility and the
        /// tooltip, while OnPaint draws a rounded pill, a speaker icon and, when the button is wide
        /// enough, the text.
        /// </summary>
        private sealed class PlayerMuteButton : Button
        {
            private readonly string playerName;
            /// <summary>
            /// State as last passed to SetMuted; OnPaint reads it to pick the colours and the icon.
            /// </summary>
            private bool muted;

            /// <summary>
            /// id only becomes part of the control Name; playerName only feeds the accessible name
            /// and tooltip.
            /// </summary>
            internal PlayerMuteButton(string id, string playerName)
            {
                this.playerName = playerName;
                Name = "Mute-" + id;
                Dock = DockStyle.Fill;
                Margin = new Padding(2, 3, 4, 2);
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                Cursor = Cursors.Hand;
                UseVisualStyleBackColor = false;
                BackColor = BackgroundColor;
                DoubleBuffered = true;
            }

            /// <summary>
            /// Skips work when the state is unchanged. The empty-Text check forces the first call
            /// through, so a new button gets its label and tooltip even when next equals the
            /// default false.
            /// </summary>
            internal void SetMuted(bool next, ToolTip hints)
            {
                if (Text.Length != 0 && muted == next)
                {
                    return;
                }
                muted = next;
                Text = muted ? "Unmute" : "Mute";
                // For a player shown as P1 who is muted, this reads "Unmute P1 for you" and
                // doubles as the tooltip.
                AccessibleName = Text + " " + playerName + " for you";
                hints.SetToolTip(this, AccessibleName);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Too small to fit the pill and icon, so nothing is painted at all.
                if (Width < 12 || Height < 9)
                {
                    return;
                }
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(BackgroundColor);
                Color accent = muted ? Ember : MutedColor;
                // Hover is worked out from the cursor position at paint time rather than tracked
                // through mouse events.
                bool hover = ClientRectangle.Contains(PointToClient(System.Windows.Forms.Cursor.Position));
                Color surface = muted ? Color.FromArgb(75, 42, 32) : PanelColor;
                // Inset one pixel at the top and left and two at the right and bottom, so the
                // one-pixel outline stays inside the client area.
                Rectangle surfaceBounds = new Rectangle(1, 1, Width - 3, Height - 3);
                using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                using (SolidBrush fill = new SolidBrush(hover ? ControlPaint.Light(surface, 0.12f) : surface))
                using (Pen outline = new Pen(muted ? Ember : BorderColor))
                {
                    // The corner diameter is capped at the shape's height so short buttons still
                    // give a valid arc path; e.g. a 30-pixel-high button gives a 27-pixel shape
                    // and a radius of 12.
                    int radius = Math.Min(12, surfaceBounds.Height);
                    // Four quarter arcs run clockwise from the top-left corner, and CloseFigure
                    // joins them with straight edges.
                    path.AddArc(surfaceBounds.Left, surfaceBounds.Top, radius, radius, 180, 90);
                    path.AddArc(surfaceBounds.Right - radius, surfaceBounds.Top, radius, radius, 270, 90);
                    path.AddArc(surfaceBounds.Right - radius, surfaceBounds.Bottom - radius, radius, radius, 0, 90);
                    path.AddArc(surfaceBounds.Left, surfaceBounds.Bottom - radius, radius, radius, 90, 90);
                    path.CloseFigure();
                    g.FillPath(fill, path);
                    g.DrawPath(outline, path);
                }
                // At 60 pixels or wider the icon sits 7 pixels from the left with the text beside
                // it. Narrower buttons show only the 14-pixel icon, centred; e.g. width 36 gives
                // iconLeft (36 - 14) / 2 = 11.
                bool wide = Width >= 60;
                int iconLeft = wide ? 7 : (Width - 14) / 2;
                int iconMiddle = Height / 2;
                using (SolidBrush brush = new SolidBrush(accent))
                using (Pen outline = new Pen(accent, 1.5f))
                {
                    // Speaker shape: a 4-pixel-high box from iconLeft to iconLeft+3, then a cone
                    // that widens to 12 pixels high at iconLeft+7, centred on iconMiddle.
                    g.FillPolygon(brush, new[]
                    {
                        new Point(iconLeft, iconMiddle - 2),
                        new Point(iconLeft + 3, iconMiddle - 2),
                        new Point(iconLeft + 7, iconMiddle - 6),
                        new Point(iconLeft + 7, iconMiddle + 6),
                        new Point(iconLeft + 3, iconMiddle + 2),
                        new Point(iconLeft, iconMiddle + 2)
                    });
                    // Muted draws a small cross right of the speaker; unmuted draws a single
                    // sound-wave arc in the same spot.
                    if (muted)
                    {
                        g.DrawLine(outline, iconLeft + 9, iconMiddle - 2, iconLeft + 13, iconMiddle + 2);
                        g.DrawLine(outline, iconLeft + 9, iconMiddle + 2, iconLeft + 13, iconMiddle - 2);
                    }
                    else
                    {
                        g.DrawArc(outline, iconLeft + 5, iconMiddle - 5, 8, 10, -55, 110);
                    }
                }
                if (wide)
                {
                    // Text starts at x = 22, just past the icon that ends at 7 + 14 = 21, and is
                    // centred in the width that remains.
                    TextRenderer.DrawText(g, Text, Font, new Rectangle(22, 0, Width - 23, Height), accent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine |
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                // A focus rectangle is drawn inside the pill only when Windows asks for keyboard
                // cues.
                if (Focused && ShowFocusCues)
                {
                    ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(surfaceBounds, -3, -3), accent, surface);
                }
            }
        }

        /// <summary>
        /// Lists the voice room's members grouped by team, with a mute button for each player
        /// except the local one. It rebuilds its child layout only when membership changes;
        /// otherwise it only updates the mute states.
        /// </summary>
        private sealed class ChannelRoster : Panel
        {
            private readonly Font headingFont;
            /// <summary>
            /// Called with a member id when that member's mute button is clicked; the window passes
            /// TogglePlayerMute.
            /// </summary>
            private readonly Action<string> toggleMute;
            /// <summary>
            /// Room the current layout was built from. SameRoster compares new rooms against it,
            /// and Team reads its selfId.
            /// </summary>
            private VoiceRoom displayed;
            private readonly ToolTip hints = new ToolTip();
            /// <summary>
            /// Member id to mute button for the current layout; the local player has no entry.
            /// Cleared and refilled on every rebuild.
            /// </summary>
            private readonly Dictionary<string, PlayerMuteButton> buttons = new Dictionary<string, PlayerMuteButton>();
            /// <summary>
            /// Side name to the scroll panel of its member list, kept so scroll offsets survive a
            /// rebuild. Cards without members have no entry.
            /// </summary>
            private readonly Dictionary<string, Panel> scrollers = new Dictionary<string, Panel>();

            public ChannelRoster(Font headingFont, Action<string> toggleMute)
            {
                this.headingFont = headingFont;
                this.toggleMute = toggleMute;
                Dock = DockStyle.Fill;
                Margin = new Padding(0, 4, 0, 0);
                BackColor = BackgroundColor;
                DoubleBuffered = true;
                AccessibleName = "Players in voice by team";
            }

            /// <summary>
            /// Called on every RefreshVoice pass; muted is the window's set of muted player ids.
            /// </summary>
            internal void ShowRoom(VoiceRoom room, HashSet<string> muted)
            {
                // Controls.Count == 0 forces the first build even when both rooms are null and
                // SameRoster would call them equal.
                if (Controls.Count == 0 || !SameRoster(displayed, room))
                {
                    Rebuild(room);
                }
                // SetMuted returns early on unchanged state, so running this loop on every tick
                // only repaints buttons whose state changed.
                foreach (var button in buttons)
                {
                    button.Value.SetMuted(muted.Contains(button.Key), hints);
                }
            }

            /// <summary>
            /// Two rooms give the same layout when the room name, the local id and the ordered list
            /// of member id, name and team all match; a mere reorder counts as a change.
            /// </summary>
            private static bool SameRoster(VoiceRoom before, VoiceRoom after)
            {
                if (ReferenceEquals(before, after))
                {
                    return true;
                }
                // A null room and a room with no name both show the waiting layout, so the pair
                // counts as unchanged.
                if (before == null || after == null)
                {
                    return (before ?? after).room == null;
                }
                if (before.room != after.room || before.selfId != after.selfId || before.members.Length != after.members.Length)
                {
                    return false;
                }
                for (int index = 0; index < before.members.Length; index++)
                {
                    VoiceMember previous = before.members[index];
                    VoiceMember next = after.members[index];
                    if (previous.id != next.id || previous.name != next.name || previous.team != next.team)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Replaces the whole child layout for room. Scroll offsets and keyboard focus are
            /// carried over only when the room name stays the same.
            /// </summary>
            private void Rebuild(VoiceRoom room)
            {
                Dictionary<string, int> scroll = new Dictionary<string, int>();
                string focusedPlayer = null;
                // A different room name starts every list at the top with no focus restored.
                if (displayed != null && room != null && displayed.room == room.room)
                {
                    foreach (var item in scrollers)
                    {
                        // AutoScrollPosition reports a negative Y once content is scrolled down,
                        // but assignment takes a positive value; e.g. scrolled 64 pixels reads -64
                        // and is stored as 64.
                        scroll[item.Key] = -item.Value.AutoScrollPosition.Y;
                    }
                    foreach (var button in buttons)
                    {
                        if (button.Value.Focused)
                        {
                            focusedPlayer = button.Key;
                        }
                    }
                }
                displayed = room;
                // A null room or member list gives an empty roster, which still shows both team
                // cards with their empty-state text.
                VoiceMember[] members = room == null || room.members == null ? new VoiceMember[0] : room.members;
                string liveSide = null;
                // The live side comes from the room name's suffix; e.g. a name ending in "/Dire"
                // sets liveSide to Dire, and any other suffix leaves it null.
                if (room != null && room.room != null)
                {
                    if (room.room.EndsWith("/Radiant", StringComparison.Ordinal))
                    {
                        liveSide = "Radiant";
                    }
                    if (room.room.EndsWith("/Dire", StringComparison.Ordinal))
                    {
                        liveSide = "Dire";
                    }
                }
                // Members whose team is Radiant or Dire go to that side. Any other value joins the
                // live side when it is known, or a separate Side unknown group otherwise. Indexing
                // a lookup with an absent key yields an empty sequence, so both sides always get a
                // card.
                var teams = members.ToLookup(member => member.team == "Radiant" || member.team == "Dire"
                    ? member.team : liveSide ?? "Side unknown");
                bool sideUnknown = teams.Contains("Side unknown");

                // Layout is suspended while the old table is torn down and the new one is built;
                // finally resumes it even if building throws.
                SuspendLayout();
                try
                {
                    // The tooltips and both maps refer to the old layout, so they are reset before
                    // Team fills them again.
                    hints.RemoveAll();
                    buttons.Clear();
                    scrollers.Clear();
                    // The roster only ever holds the one table built last time, and disposing it
                    // also removes it from Controls.
                    if (Controls.Count != 0)
                    {
                        Controls[0].Dispose();
                    }
                    // The General room shows every member in one card, with no live side and no
                    // team split.
                    if (room != null && room.room == TrackerVoice.General)
                    {
                        Controls.Add(Team("General", Ember, members, null));
                    }
                    else
                    {
                        // Two team columns share the width 50/50 around an 8-pixel gap. A second
                        // full-width row is added only when some members have no resolvable side,
                        // matching the row count passed to Grid.
                        TableLayoutPanel columns = Grid(3, sideUnknown ? 2 : 1);
                        Column(columns, 50);
                        FixedColumn(columns, 8);
                        Column(columns, 50);
                        FlexibleRow(columns);
                        columns.Controls.Add(Team("Radiant", LiveColor, teams["Radiant"].ToArray(), liveSide), 0, 0);
                        columns.Controls.Add(Team("Dire", Color.FromArgb(249, 145, 120), teams["Dire"].ToArray(), liveSide), 2, 0);
                        if (sideUnknown)
                        {
                            FlexibleRow(columns);
                            Control unknown = Team("Side unknown", MutedColor, teams["Side unknown"].ToArray(), null);
                            columns.Controls.Add(unknown, 0, 1);
                            columns.SetColumnSpan(unknown, 3);
                        }
                        Controls.Add(columns);
                    }
                }
                finally
                {
                    // Scroll and focus are restored after layout resumes, once the new panels have
                    // real sizes to scroll within.
                    ResumeLayout(true);
                }
                // Only sides present in both the old and the new layout get their offset back.
                foreach (var entry in scroll)
                {
                    if (scrollers.TryGetValue(entry.Key, out Panel list))
                    {
                        list.AutoScrollPosition = new Point(0, entry.Value);
                    }
                }
                PlayerMuteButton restoreFocus;
                if (focusedPlayer != null && buttons.TryGetValue(focusedPlayer, out restoreFocus))
                {
                    restoreFocus.Focus();
                }
            }

            /// <summary>
            /// Builds one team card: a header with an accent stripe, the title and a member count,
            /// then either an empty-state message or a scrolling list of names, each with a mute
            /// button or a You label. Adds the scroll panel and the buttons to the roster's maps.
            /// </summary>
            private Control Team(string side, Color accent, VoiceMember[] members, string liveSide)
            {
                TableLayoutPanel card = Grid(1, 2);
                Column(card, 100);
                // Header row is one heading-font line plus 9 pixels.
                Row(card, headingFont.Height + 9);
                FlexibleRow(card);
                card.Name = "Roster-" + side;
                card.AccessibleName = side + " channel members";
                card.BackColor = BackgroundColor;
                TableLayoutPanel header = Grid(3, 1);
                FixedColumn(header, 3);
                Column(header, 100);
                FixedColumn(header, 24);
                FlexibleRow(header);
                // Radiant and Dire get tinted header backgrounds; General and Side unknown use the
                // plain panel colour.
                header.BackColor = side == "Radiant" ? Color.FromArgb(32, 53, 47)
                    : side == "Dire" ? Color.FromArgb(62, 38, 38) : PanelColor;
                header.Controls.Add(new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = accent }, 0, 0);
                Label title = new Label { Text = side, Dock = DockStyle.Fill, Font = headingFont, ForeColor = accent, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(6, 0, 0, 0), AutoEllipsis = true };
                header.Controls.Add(title, 1, 0);
                // When the room belongs to one side, the other side's card is a placeholder: its
                // count is left blank, and when it is empty it reads Joins after the match. E.g.
                // liveSide Radiant makes the Dire card wait.
                bool awaitingLiveSide = liveSide != null && liveSide != side;
                header.Controls.Add(new Label
                {
                    Text = awaitingLiveSide ? "" : members.Length.ToString(),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = accent,
                    Margin = Padding.Empty
                }, 2, 0);
                card.Controls.Add(header, 0, 0);

                if (members.Length == 0)
                {
                    card.Controls.Add(new Label
                    {
                        Dock = DockStyle.Fill,
                        Margin = new Padding(4, 0, 4, 0),
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = MutedColor,
                        Text = awaitingLiveSide ? "Joins after the match" : "No players in channel"
                    }, 0, 1);
                    return card;
                }

                Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty, BackColor = BackgroundColor };
                // Keyed by side, which is unique within one layout because each side gets a single
                // card.
                scrollers.Add(side, scroll);
                // One row per member; Grid builds a fixed-size table, so this count has to match
                // the rows added below.
                TableLayoutPanel rows = Grid(2, members.Length);
                // Rows are at least 32 pixels and grow with the font; e.g. a 17-pixel font gives
                // max(32, 30) = 32, and a 22-pixel font gives 35.
                int height = Math.Max(32, Font.Height + 13);
                // Docked top with an explicit total height, so the parent panel scrolls once the
                // list is taller than the card.
                rows.Dock = DockStyle.Top;
                rows.Height = height * members.Length;
                Column(rows, 100);
                FixedColumn(rows, 36);
                // The button column is 92 pixels when the list is at least 215 wide, otherwise 36.
                // Less the button's 6 pixels of side margin, 92 leaves 86, enough for the 60-pixel
                // layout that shows text beside the icon, while 36 leaves 30 for the icon alone.
                Action fitActions = () => { rows.ColumnStyles[1].Width = scroll.ClientSize.Width >= 215 ? 92 : 36; };
                scroll.ClientSizeChanged += (caller, arguments) => fitActions();
                for (int index = 0; index < members.Length; index++)
                {
                    VoiceMember member = members[index];
                    // A blank display name falls back to the member id.
                    string name = string.IsNullOrWhiteSpace(member.name) ? member.id : member.name;
                    Row(rows, height);
                    Label player = new Label
                    {
                        Dock = DockStyle.Fill,
                        Text = name,
                        TextAlign = ContentAlignment.MiddleLeft,
                        ForeColor = TextColor,
                        Margin = new Padding(8, 0, 2, 0),
                        UseMnemonic = false,
                        AutoEllipsis = true
                    };
                    rows.Controls.Add(player, 0, index);
                    hints.SetToolTip(player, name);
                    // The local player gets a You label in place of a mute button and never enters
                    // the buttons map, so ShowRoom cannot offer to mute them.
                    if (member.id == displayed.selfId)
                    {
                        rows.Controls.Add(new Label
                        {
                            Text = "You",
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Margin = Padding.Empty,
                            ForeColor = accent,
                            AccessibleName = "Your player"
                        }, 1, index);
                        continue;
                    }
                    PlayerMuteButton mute = new PlayerMuteButton(member.id, name);
                    // member is declared inside the loop, so each handler captures its own
                    // member's id.
                    mute.Click += (caller, arguments) => toggleMute(member.id);
                    buttons.Add(member.id, mute);
                    rows.Controls.Add(mute, 1, index);
                }
                scroll.Controls.Add(rows);
                card.Controls.Add(scroll, 0, 1);
                // Applied once now so the column starts at the right width before any size change
                // arrives.
                fitActions();
                return card;
            }

            /// <summary>
            /// The tooltip component is not a child control, so it is disposed here along with the
            /// panel.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    hints.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Raised from DisplayVersion each time the update message changes, with texts such as
        /// Update available followed by the latest version.
        /// </summary>
        internal event Action<string> UpdateNotice;

        /// <summary>
        /// Runs one version check on the thread pool. The flag and the stopped timer prevent
        /// overlapping checks. The form may be disposed by the time the await returns, so that is
        /// checked again before any control is touched.
        /// </summary>
        private async void CheckVersions()
        {
            if (versionChecking || IsDisposed || Disposing)
            {
                return;
            }
            versionChecking = true;
            lastVersionAttempt = DateTime.UtcNow;
            versionPoll.Stop();
            // A null result means the lookup failed: the previous version list is kept and only
            // marked offline.
            ClientVersions result = await Task.Run(() => ClientVersions.Check());
            versionChecking = false;
            if (IsDisposed || Disposing)
            {
                return;
            }
            if (result == null)
            {
                versionOffline = true;
            }
            else
            {
                ApplyVersions(result);
            }
            // Voice is refreshed straight after, so the blocked state and the status text change
            // together.
            DisplayVersion();
            RefreshVoice();
            // Polls every 10 seconds while the installed release is ahead of the published one,
            // and every 30 seconds otherwise.
            versionPoll.Interval = WaitingForRelease ? 10000 : 30000;
            versionPoll.Start();
        }

        /// <summary>
        /// Stores a fresh version result and clears the offline and rejected flags. Voice stops
        /// when the result blocks this release, and restarts from the last match snapshot when it
        /// lifts a block.
        /// </summary>
        internal void ApplyVersions(ClientVersions result)
        {
            bool wasBlocked = VersionBlocked;
            versions = result;
            versionOffline = false;
            versionRejected = false;
            // wasBlocked was read before the assignment; e.g. versionRejected true followed by a
            // result that supports this release turns blocked into unblocked and restarts voice.
            if (VersionBlocked)
            {
                StopVoice();
            }
            else if (wasBlocked && latest != null)
            {
                UpdateAutomaticVoice(latest);
            }
        }

        /// <summary>
        /// Blocked when the voice service rejected this client or the version list marks this
        /// release unsupported; with no list yet and no rejection, voice is allowed.
        /// </summary>
        private bool VersionBlocked
        {
            get
            {
                return versionRejected || (versions != null && !versions.Supports(AppInfo.Release));
            }
        }

        /// <summary>
        /// Updates the footer's version text and update link, and raises UpdateNotice only when the
        /// notice text changes.
        /// </summary>
        private void DisplayVersion()
        {
            bool blocked = VersionBlocked;
            bool available = versions != null && versions.HasUpdate(AppInfo.Release);
            string installed = "Installed " + AppInfo.Release;
            // Three texts: no result and offline, no result and still checking, or installed plus
            // latest, with a last checked note when the newest attempt failed.
            versionLabel.Text = versions == null ? installed + (versionOffline ? "  ·  Version check unavailable" : "  ·  Checking latest…") :
                installed + "  ·  Latest " + versions.latest + (versionOffline ? " (last checked)" : "");
            versionLabel.ForeColor = blocked ? Ember : MutedColor;
            updateLink.Text = blocked ? "Get required update" : "Download update";
            // No link while the installed release is ahead of the published one; otherwise it
            // shows for a required or an optional update.
            updateLink.Visible = !WaitingForRelease && (blocked || available);
            // Clearing lastVersionNotice lets the same notice fire again if an update later
            // reappears.
            if (WaitingForRelease || (!blocked && !available))
            {
                lastVersionNotice = null;
                return;
            }
            string notice = (blocked ? "Update required for voice" : "Update available") +
                (versions == null ? "" : " · v" + versions.latest);
            if (notice != lastVersionNotice)
            {
                lastVersionNotice = notice;
                Action<string> send = UpdateNotice;
                if (send != null)
                {
                    send(notice);
                }
            }
        }

        /// <summary>
        /// True when the version list says the installed release is newer than the one published.
        /// </summary>
        private bool WaitingForRelease
        {
            get
            {
                return versions != null && versions.ClientAhead(AppInfo.Release);
            }
        }

        /// <summary>
        /// Saves the mode as Open or PTT, pushes it to the live session, then restyles both mode
        /// buttons.
        /// </summary>
        private void SetMode(bool open)
        {
            openMode = open;
            Registry.SetValue(settings, "Mode", open ? "Open" : "PTT");
            if (voice != null)
            {
                voice.openMic = open;
            }
            DisplayMode();
        }

        private void DisplayMode()
        {
            StyleMode(ptt, !openMode);
            StyleMode(openMic, openMode);
        }

        /// <summary>
        /// Picks the talk badge to show, or null for none. Open mic shows whoever is transmitting,
        /// or local mic activity only while outside a channel. Push-to-talk shows nothing until the
        /// key is down, then the first blocking reason.
        /// </summary>
        internal TalkBadge TalkIndicator(bool keyDown)
        {
            string player = latest == null ? null : latest.player;
            if (openMode)
            {
                string activeSpeaker = voice == null ? null : voice.SpeakingPlayer;
                if (activeSpeaker != null)
                {
                    return new TalkBadge(activeSpeaker, TalkBadge.Talking);
                }
                // Outside a channel nothing is sent, so the only cue left is a recent local meter
                // signal from an unmuted mic.
                if (voice == null || !voice.InChannel)
                {
                    if (!micMuted && level != null && level.HasRecentSignal)
                    {
                        return new TalkBadge(player, "Local mic activity");
                    }
                }
                return null;
            }
            if (!keyDown)
            {
                return null;
            }
            // Checked in order, so e.g. a muted mic in a channel with no input still reads Mic
            // muted; G held means the key is down but no one is transmitting.
            string label = VersionBlocked ? "Update required"
                : micMuted ? "Mic muted"
                : voice == null || !voice.InChannel ? "No voice channel"
                : inputId == null || voice.audioError != null ? "Mic unavailable"
                : voice.SpeakingPlayer == null ? "G held" : TalkBadge.Talking;
            return new TalkBadge(player, label);
        }

        /// <summary>
        /// Scans microphones off the UI thread and skips while a scan is running; a failed scan
        /// shows an empty device list rather than keeping the old one.
        /// </summary>
        private async void RefreshMicrophones()
        {
            if (readingMicrophones || IsDisposed || Disposing)
            {
                return;
            }
            readingMicrophones = true;
            try
            {
                Microphone[] found;
                try
                {
                    found = await Task.Run(() => Microphones.Read());
                }
                catch (Exception)
                {
                    found = new Microphone[0];
                }
                if (!IsDisposed && !Disposing)
                {
                    ShowInputs(found);
                }
            }
            finally
            {
                readingMicrophones = false;
            }
        }

        /// <summary>
        /// Rebuilds the picker's choices: first an entry with an empty id for the system default,
        /// then each input found, then the saved choice marked unavailable when it is missing.
        /// Every case leaves one entry matching selectedMic, so FindIndex always finds a selection.
        /// </summary>
        internal void ShowInputs(Microphone[] found)
        {
            inputs = found;
            Microphone systemDefault = inputs.FirstOrDefault(mic => mic.isDefault);
            var choices = new List<Microphone>
            {
                new Microphone
                {
                    id = "",
                    name = systemDefault == null ? "Windows default (no input found)" :
                        "Windows default · " + systemDefault.name
                }
            };
            choices.AddRange(inputs);
            // Keeps an unplugged saved microphone selectable so the choice is not lost; ApplyInput
            // still resolves it to no input.
            if (selectedMic.Length > 0 && !inputs.Any(mic => SameInput(mic.id, selectedMic)))
            {
                string savedName = selectedMicName.Length == 0 ? "Saved microphone" : selectedMicName;
                choices.Add(new Microphone { id = selectedMic, name = savedName + " (unavailable)" });
            }
            // Items are replaced only when the ordered ids or names differ, which avoids resetting
            // the list and its selection on every poll.
            var current = microphonePicker.Items.Cast<Microphone>();
            if (!current.Select(choice => new { choice.id, choice.name })
                .SequenceEqual(choices.Select(choice => new { choice.id, choice.name })))
            {
                // Silences the SelectedIndexChanged handler so refilling the list is not taken as
                // a user choice and written to the registry.
                updatingPicker = true;
                microphonePicker.BeginUpdate();
                try
                {
                    microphonePicker.Items.Clear();
                    microphonePicker.Items.AddRange(choices.ToArray());
                    microphonePicker.SelectedIndex = choices.FindIndex(mic => SameInput(mic.id, selectedMic));
                }
                finally
                {
                    microphonePicker.EndUpdate();
                    updatingPicker = false;
                }
            }
            ApplyInput();
        }

        /// <summary>
        /// Device ids compare ordinally, ignoring case; two nulls count as equal, which
        /// UpdateMonitor relies on.
        /// </summary>
        private static bool SameInput(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves the saved choice to a present device id: an empty choice takes the input
        /// flagged as default, and a missing saved device or no default gives null.
        /// </summary>
        private void ApplyInput()
        {
            Microphone selected = selectedMic.Length == 0 ? inputs.FirstOrDefault(mic => mic.isDefault)
                : inputs.FirstOrDefault(mic => SameInput(mic.id, selectedMic));
            inputId = selected == null ? null : selected.id;
            if (voice != null)
            {
                voice.inputId = inputId;
            }
            UpdateMonitor();
        }

        /// <summary>
        /// Keeps the level monitor on the resolved input while the window is visible and the mic is
        /// unmuted. A new target stops the old capture and resets the meter state; a failed start
        /// is retried no sooner than 3 seconds later.
        /// </summary>
        private void UpdateMonitor()
        {
            string target = Visible && !micMuted && !Disposing && !IsDisposed ? inputId : null;
            if (!SameInput(monitorId, target))
            {
                monitorAudio.StopInput();
                monitorId = target;
                level = null;
                meterUnavailable = false;
                retryMonitor = DateTime.MinValue;
            }
            // Nothing to start when idle, when already running, or while still inside the retry
            // delay after a failure.
            if (target == null || level != null || DateTime.UtcNow < retryMonitor)
            {
                return;
            }
            MicLevel monitor = new MicLevel();
            try
            {
                // level is only assigned once Start returns, so a throw leaves the meter reading
                // null.
                monitorAudio.Start(target, monitor.Sample);
                level = monitor;
                meterUnavailable = false;
            }
            catch (Exception)
            {
                meterUnavailable = true;
                retryMonitor = DateTime.UtcNow.AddSeconds(3);
            }
        }

        /// <summary>
        /// Called with the push-to-talk key state. The key label is only restyled when it changes,
        /// and the meter gets the current reading together with a status picked in order: Muted, No
        /// input, Unavailable, else No signal.
        /// </summary>
        internal void UpdateInputFeedback(bool keyDown)
        {
            string keyText = keyDown ? "G pressed" : "G released";
            if (keyState.Text != keyText)
            {
                keyState.Text = keyText;
                keyState.ForeColor = keyDown ? LiveColor : MutedColor;
                keyState.BackColor = keyDown ? Color.FromArgb(41, 69, 54) : Color.Transparent;
            }
            int? reading = level == null ? null : level.Read();
            string status = "No signal";
            if (micMuted)
            {
                status = "Muted";
            }
            else if (inputId == null)
            {
                status = "No input";
            }
            else if (meterUnavailable)
            {
                status = "Unavailable";
            }
            levelBar.SetReading(reading, status);
        }

        /// <summary>
        /// Reads one match snapshot off the UI thread, skipping while a read is still running. Any
        /// failure shows an empty MatchStatus, so voice and labels fall back to their waiting
        /// states.
        /// </summary>
        private async void RefreshMatch()
        {
            if (reading || IsDisposed || Disposing)
            {
                return;
            }
            reading = true;
            try
            {
                try
                {
                    MatchStatus s = await Task.Run(() => feed.Read());
                    if (!IsDisposed && !Disposing)
                    {
                        ShowMatch(s);
                    }
                }
                catch (Exception)
                {
                    if (!IsDisposed && !Disposing)
                    {
                        ShowMatch(new MatchStatus());
                    }
                }
            }
            finally { reading = false; }
        }

        /// <summary>
        /// Targets of the two header link buttons.
        /// </summary>
        private const string DiscordUrl = "https://discord.gg/example";
        private const string TikTokUrl = "https://www.tiktok.com/@example";

        /// <summary>
        /// Shared palette of the dark theme, used by every section and by the nested roster
        /// classes.
        /// </summary>
        private static readonly Color BackgroundColor = Color.FromArgb(20, 17, 18);
        private static readonly Color PanelColor = Color.FromArgb(36, 30, 29);
        private static readonly Color BorderColor = Color.FromArgb(101, 69, 54);
        private static readonly Color TextColor = Color.FromArgb(248, 241, 231);
        private static readonly Color MutedColor = Color.FromArgb(192, 179, 166);
        private static readonly Color Ember = Color.FromArgb(255, 147, 76);
        private static readonly Color LiveColor = Color.FromArgb(145, 218, 192);

        /// <summary>
        /// Source of match snapshots, read on the thread pool by RefreshMatch.
        /// </summary>
        private readonly MatchTracker feed = new MatchTracker();
        /// <summary>
        /// Match and microphone poll, every 3 seconds once started.
        /// </summary>
        private readonly Timer poll = new Timer { Interval = 3000 };
        /// <summary>
        /// Voice state refresh, every 350 ms.
        /// </summary>
        private readonly Timer voicePoll = new Timer { Interval = 350 };
        private readonly MicPicker microphonePicker = new MicPicker();
        private readonly Button selfMute = new DashboardButton();
        private readonly Button ptt = new DashboardButton();
        private readonly Button openMic = new DashboardButton();
        private readonly Label versionLabel = new Label();
        private readonly LinkLabel updateLink = new LinkLabel();
        /// <summary>
        /// Interval is set after each check by CheckVersions, which also restarts it.
        /// </summary>
        private readonly Timer versionPoll = new Timer();
        /// <summary>
        /// Last successful version list; null until one arrives, and kept across failed checks.
        /// </summary>
        private ClientVersions versions;
        /// <summary>
        /// Set by StartTracking; until then window activation does not trigger version checks.
        /// </summary>
        private bool trackingStarted;
        private bool versionChecking;
        private bool versionOffline;
        /// <summary>
        /// Set when the voice session reports that an update is required; cleared by the next
        /// ApplyVersions.
        /// </summary>
        private bool versionRejected;
        /// <summary>
        /// Limits checks on activation to one every 5 seconds.
        /// </summary>
        private DateTime lastVersionAttempt;
        /// <summary>
        /// Last text sent through UpdateNotice, so the same notice is not sent twice in a row.
        /// </summary>
        private string lastVersionNotice;
        /// <summary>
        /// Creates a voice session for an account id; the public constructor passes one that builds
        /// a new TrackerVoice.
        /// </summary>
        private readonly Func<string, TrackerVoice> createVoice;
        private readonly MicLevelBar levelBar = new MicLevelBar();
        private readonly Label keyState = new Label();
        private readonly IVoiceAudio monitorAudio;
        /// <summary>
        /// Live meter for the monitored input; null when idle or when the last start failed.
        /// </summary>
        private MicLevel level;
        /// <summary>
        /// Input the monitor was last aimed at; null when stopped.
        /// </summary>
        private string monitorId;
        /// <summary>
        /// Earliest time a failed monitor start may be retried.
        /// </summary>
        private DateTime retryMonitor;
        private bool meterUnavailable;
        private readonly Label player = new Label();
        private readonly Label activity = new Label();
        private readonly Label voiceLabel = new Label();
        private readonly Label rosterCount = new Label();
        private readonly Button generalButton = new DashboardButton();
        private readonly Label serverCount = new Label();
        private ChannelRoster channelRoster;
        internal readonly CheckBox Startup = new CheckBox();
        internal readonly Button ToTray = new DashboardButton();
        /// <summary>
        /// Current voice session; null while voice is stopped or blocked.
        /// </summary>
        private TrackerVoice voice;
        /// <summary>
        /// Most recent match snapshot; null before the first read.
        /// </summary>
        private MatchStatus latest;
        /// <summary>
        /// Account the session and muted list belong to; a change of account replaces the session.
        /// </summary>
        private string voiceAccount;
        /// <summary>
        /// Completion of the last stopped session, handed to the next Start; begins as an already
        /// completed task.
        /// </summary>
        private Task lastDisconnect = Task.FromResult(0);
        private bool micMuted;
        private bool openMode;
        private bool reading;
        private bool readingMicrophones;
        private bool updatingPicker;
        /// <summary>
        /// Registry key path that holds all settings.
        /// </summary>
        private readonly string settings;
        /// <summary>
        /// Saved input id; empty means the system default.
        /// </summary>
        private string selectedMic;
        private string selectedMicName;
        private string inputId;
        private Microphone[] inputs = new Microphone[0];
        /// <summary>
        /// Player ids muted for voiceAccount, saved per account as a comma-separated registry
        /// value.
        /// </summary>
        private readonly HashSet<string> mutedPlayers = new HashSet<string>();

        /// <summary>
        /// Default wiring: real voice sessions, settings under the current user's hive, and the
        /// default audio monitor.
        /// </summary>
        public MatchWindow()
            : this(id => new TrackerVoice(id), @"HKEY_CURRENT_USER\Software\FendaVex\TrackerVoice", null)
        {
        }

        /// <summary>
        /// Builds the UI first, because the handlers and the first ShowInputs touch its controls,
        /// then loads settings and wires events. Nothing polls until StartTracking.
        /// </summary>
        internal MatchWindow(Func<string, TrackerVoice> createVoice, string settings, IVoiceAudio monitor = null)
        {
            this.createVoice = createVoice;
            this.settings = settings;
            monitorAudio = monitor ?? new VoiceAudio();
            BuildDashboard();
            // A stored MicMuted value decides. Without one, the default is muted when
            // AutomaticVoice is stored as 0, and unmuted otherwise.
            micMuted = object.Equals(Registry.GetValue(settings, "MicMuted",
                object.Equals(Registry.GetValue(settings, "AutomaticVoice", 1), 0) ? 1 : 0), 1);
            selectedMic = Registry.GetValue(settings, "InputId", "") as string ?? "";
            selectedMicName = Registry.GetValue(settings, "InputName", "") as string ?? "";
            // Fills the picker with the default entry, and any saved but now missing choice,
            // before the first device scan.
            ShowInputs(inputs);
            microphonePicker.SelectedIndexChanged += (caller, arguments) =>
            {
                if (updatingPicker)
                {
                    return;
                }
                Microphone choice = microphonePicker.SelectedItem as Microphone;
                if (choice == null)
                {
                    return;
                }
                selectedMic = choice.id;
                selectedMicName = choice.name;
                Registry.SetValue(settings, "InputName", selectedMicName);
                Registry.SetValue(settings, "InputId", selectedMic);
                ApplyInput();
            };
            // Opens the download in the shell and then explains the update steps; if the shell
            // cannot launch it, the address is shown instead.
            updateLink.LinkClicked += (caller, arguments) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://downloads.example/downloads/fendaVex.exe")
                    {
                        UseShellExecute = true
                    });
                    MessageBox.Show(this, "Exit fendaVex from its tray menu, then open the downloaded EXE.",
                        "Update fendaVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Win32Exception)
                {
                    MessageBox.Show(this, "https://downloads.example/downloads/fendaVex.exe",
                        "Download fendaVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            versionPoll.Tick += (caller, arguments) => CheckVersions();
            // Re-checks versions when the window is activated, at most once every 5 seconds and
            // only after tracking has started.
            Activated += (caller, arguments) =>
            {
                if (trackingStarted && DateTime.UtcNow - lastVersionAttempt >= TimeSpan.FromSeconds(5))
                {
                    CheckVersions();
                }
            };
            DisplayVersion();
            // Any stored mode other than Open means push-to-talk.
            openMode = Convert.ToString(Registry.GetValue(settings, "Mode", "")) == "Open";
            DisplayMode();
            ptt.Click += (caller, arguments) => SetMode(false);
            openMic.Click += (caller, arguments) => SetMode(true);
            // General can only be toggled outside a match, with a live session that is not
            // blocked.
            generalButton.Click += (caller, arguments) =>
            {
                if (voice == null || VersionBlocked || latest == null || latest.inGame == true)
                {
                    return;
                }
                voice.SetGeneral(!voice.WantsGeneral);
                RefreshVoice();
            };
            // Toggling self-mute updates the session and starts or stops the meter through
            // UpdateMonitor before the new state is saved.
            selfMute.Click += (caller, arguments) =>
            {
                micMuted = !micMuted;
                if (voice != null)
                {
                    voice.selfMuted = micMuted;
                }
                UpdateMonitor();
                RefreshVoice();
                Registry.SetValue(settings, "MicMuted", micMuted ? 1 : 0);
            };
            // Both reads skip themselves while their previous run is still in progress.
            poll.Tick += (caller, arguments) =>
            {
                RefreshMatch();
                RefreshMicrophones();
            };
            voicePoll.Tick += (caller, arguments) => RefreshVoice();
            // Hiding the window stops the meter and showing it starts it again.
            VisibleChanged += (caller, arguments) => UpdateMonitor();
            Disposed += (caller, arguments) => monitorAudio.Dispose();
            // First pass, so the labels show waiting states before tracking starts.
            RefreshVoice();
            // Closing stops the timers and the voice session; the monitor is disposed along with
            // the form.
            FormClosed += (caller, arguments) =>
            {
                poll.Dispose();
                voicePoll.Dispose();
                versionPoll.Dispose();
                if (voice != null)
                {
                    voice.Dispose();
                }
            };
        }

        /// <summary>
        /// Starts the version check and the first match and device reads, then both regular timers;
        /// versionPoll is started by CheckVersions itself.
        /// </summary>
        internal void StartTracking()
        {
            trackingStarted = true;
            CheckVersions();
            RefreshMatch();
            RefreshMicrophones();
            poll.Start();
            voicePoll.Start();
        }

        /// <summary>
        /// Stores the snapshot, lets voice follow it, then updates the labels: player falls back to
        /// the Steam id, and activity to an in-match or unavailable text.
        /// </summary>
        internal void ShowMatch(MatchStatus s)
        {
            latest = s;
            UpdateAutomaticVoice(s);
            player.Text = s.player ?? s.steamId ?? "";
            activity.Text = s.activity ?? (s.inGame == true ? "In match" : "Activity unavailable");
            RefreshVoice();
        }

        /// <summary>
        /// Keeps the stopping session's Completion so the next session can be started after it.
        /// </summary>
        private void StopVoice()
        {
            if (voice == null)
            {
                return;
            }
            lastDisconnect = voice.Completion;
            voice.Dispose();
            voice = null;
        }

        /// <summary>
        /// Keeps one voice session per account. A new account, or the guest account when no Steam
        /// id is known, replaces the session and loads that account's muted list. While blocked
        /// nothing starts; an existing session just gets the new snapshot and leaves General once a
        /// match begins.
        /// </summary>
        private void UpdateAutomaticVoice(MatchStatus s)
        {
            string identity = s.steamId ?? TrackerVoice.GuestAccount;
            if (identity != voiceAccount)
            {
                StopVoice();
                voiceAccount = identity;
                mutedPlayers.Clear();
                if (voiceAccount != null)
                {
                    string muted = Convert.ToString(Registry.GetValue(settings, "Muted-" + voiceAccount, ""));
                    // Only ids exactly 17 characters long are kept, so an empty stored value,
                    // which splits into one empty string, adds nothing.
                    foreach (string id in muted.Split(','))
                    {
                        if (id.Length == 17)
                        {
                            mutedPlayers.Add(id);
                        }
                    }
                }
            }
            if (VersionBlocked)
            {
                return;
            }
            if (voice != null)
            {
                if (s.inGame == true)
                {
                    voice.SetGeneral(false);
                }
                voice.match = s;
                return;
            }
            StartVoice();
        }

        /// <summary>
        /// Creates a session and copies every current setting into it before Start, so it begins
        /// with the right input, mode, self-mute and muted list.
        /// </summary>
        private void StartVoice()
        {
            StopVoice();
            voice = createVoice(voiceAccount);
            voice.match = latest;
            voice.inputId = inputId;
            voice.openMic = openMode;
            voice.selfMuted = micMuted;
            voice.muted = mutedPlayers.ToArray();
            voice.Start(lastDisconnect);
            RefreshVoice();
        }

        /// <summary>
        /// Status shown while no room is active, checked from the earliest missing piece: game not
        /// seen, no match, a draft without a team, missing match, server or lobby ids, then a
        /// missing team.
        /// </summary>
        private string WaitingStatus()
        {
            if (latest == null || latest.steamId == null)
            {
                return "Waiting for Dota 2.";
            }
            if (latest.inGame != true)
            {
                return "Ready for your next match.";
            }
            if (latest.pickPhase != null && latest.team == null)
            {
                return "Waiting for the draft roster.";
            }
            if (latest.matchId == null || latest.serverId == null || latest.lobbyId == null)
            {
                return "Waiting for match details.";
            }
            if (latest.team == null)
            {
                return "Waiting for Dota’s team roster.";
            }
            return "Waiting for fresh match data.";
        }

        /// <summary>
        /// Toggles the mute of a current room member other than the local player and ignores any
        /// other id. Pushes the new set to the session, redraws the buttons at once and saves the
        /// set for the account.
        /// </summary>
        private void TogglePlayerMute(string id)
        {
            VoiceRoom room = voice == null ? null : voice.room;
            if (room == null || id == room.selfId || !room.members.Any(member => member.id == id))
            {
                return;
            }
            // Remove returns false when the id was not muted, in which case it is added instead.
            if (!mutedPlayers.Remove(id))
            {
                mutedPlayers.Add(id);
            }
            voice.SetMuted(mutedPlayers.ToArray());
            channelRoster.ShowRoom(room, mutedPlayers);
            Registry.SetValue(settings, "Muted-" + voiceAccount, string.Join(",", mutedPlayers));
        }

        /// <summary>
        /// Re-syncs every voice control from the session. Each property is assigned only when its
        /// value changes, since this runs every 350 ms.
        /// </summary>
        private void RefreshVoice()
        {
            // The server asked for a newer client: voice stops, the version is marked rejected and
            // a fresh check starts.
            if (voice != null && voice.updateRequired)
            {
                versionRejected = true;
                StopVoice();
                DisplayVersion();
                CheckVersions();
            }
            bool blocked = VersionBlocked;
            // The three voice buttons are enabled exactly when voice is not blocked, so equality
            // here means they are out of step.
            if (selfMute.Enabled == blocked)
            {
                selfMute.Enabled = ptt.Enabled = openMic.Enabled = !blocked;
            }
            string muteText = micMuted ? "Unmute my mic" : "Mute my mic";
            if (selfMute.Text != muteText)
            {
                selfMute.Text = muteText;
            }
            VoiceRoom room = voice == null ? null : voice.room;
            // Blocked states come first; with no session, or a session whose room has no name, the
            // waiting text is shown; otherwise the session's own status.
            string detail = blocked ? (WaitingForRelease ? "Waiting for the server to publish this version." : "Update fendaVex to use team voice.")
                : voice == null || room != null && room.room == null ? WaitingStatus()
                : voice.status;
            bool wantsGeneral = voice != null && voice.WantsGeneral;
            // While the wanted and the current room differ, a transition message replaces the
            // status.
            if (wantsGeneral && room != null && room.room != TrackerVoice.General)
            {
                detail = "Joining General…";
            }
            else if (!wantsGeneral && room != null && room.room == TrackerVoice.General)
            {
                detail = "Leaving General…";
            }
            if (voice != null && voice.SpeakingPlayer != null)
            {
                detail += " · Transmitting";
            }
            if (room != null && room.endsAt > 0)
            {
                // Remaining time to endsAt in whole seconds, floored at zero and shown as minutes
                // and two-digit seconds; e.g. 125000 ms left gives 125 s, shown as 2:05.
                long seconds = Math.Max(0L, (room.endsAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000);
                detail += " · " + (seconds / 60) + ":" + (seconds % 60).ToString("00");
            }
            if (voice != null && voice.audioError != null)
            {
                detail += " · " + voice.audioError;
            }
            if (voiceLabel.Text != detail)
            {
                voiceLabel.Text = detail;
            }
            Color tone = room != null && room.room != null ? LiveColor : MutedColor;
            if (voiceLabel.ForeColor != tone)
            {
                voiceLabel.ForeColor = tone;
            }
            VoiceCounts global = voice == null ? null : voice.counts;
            string serverText = global == null ? "Server count unavailable" : global.online + " online";
            if (serverCount.Text != serverText)
            {
                serverCount.Text = serverText;
            }
            string channelText = (room == null || room.members == null ? 0 : room.members.Length) + " in channel";
            if (rosterCount.Text != channelText)
            {
                rosterCount.Text = channelText;
            }
            // General is offered only outside a match, and only when server counts are known or
            // the session already wants General, so it can be left.
            bool generalEnabled = !blocked && voice != null && latest != null && latest.inGame != true &&
                (global != null || wantsGeneral);
            if (generalButton.Enabled != generalEnabled)
            {
                generalButton.Enabled = generalEnabled;
            }
            string generalText = wantsGeneral ? "Leave General" : "Join General";
            if (global != null)
            {
                generalText += " (" + global.general + ")";
            }
            if (generalButton.Text != generalText)
            {
                generalButton.Text = generalText;
            }
            // Runs on every pass; the roster rebuilds only when its membership changes.
            channelRoster.ShowRoom(room, mutedPlayers);
        }

        /// <summary>
        /// Lays out the five dashboard sections in a nine-row table with thin spacer rows between
        /// them, inside a viewport that scrolls when the window is short.
        /// </summary>
        private void BuildDashboard()
        {
            SuspendLayout();
            Text = "fendaVex";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Face(10);
            BackColor = BackgroundColor;
            ForeColor = TextColor;
            // Sized to the working area of the screen under the cursor; e.g. a 1280 by 720 area
            // gives a 1180 by 658 client size.
            Rectangle work = Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            ClientSize = new Size(Math.Min(1180, work.Width - 40), Math.Min(850, work.Height - 62));
            MinimumSize = new Size(Math.Min(670, work.Width), Math.Min(420, work.Height));
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception)
            {
            }
            // Sets a window attribute through the desktop window manager once the handle exists; a
            // missing library or entry point is ignored.
            HandleCreated += (caller, arguments) =>
            {
                try
                {
                    int dark = 1;
                    DwmSetWindowAttribute(Handle, 20, ref dark, 4);
                }
                catch (DllNotFoundException)
                {
                }
                catch (EntryPointNotFoundException)
                {
                }
            };
            Panel viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            DashboardScene body = new DashboardScene();
            body.Dock = DockStyle.Top;
            body.ColumnCount = 1;
            body.RowCount = 9;
            body.Padding = new Padding(21, 10, 21, 22);
            Column(body, 100);
            Row(body, 62);
            Row(body, 4);
            // Percent rows share the remaining height 35, 40 and 25 between the hero, the voice
            // card and the microphone; rows 1, 3, 5 and 7 are 2- and 4-pixel spacers.
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            Row(body, 2);
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            Row(body, 2);
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            Row(body, 2);
            Row(body, 78);
            // Content needs 650 pixels at 96 DPI, scaled to the real DPI; e.g. 144 DPI gives 975.
            int minimumContentHeight = 650;
            using (Graphics metrics = CreateGraphics())
            {
                minimumContentHeight = (int)Math.Ceiling(minimumContentHeight * metrics.DpiY / 96.0f);
            }
            // A viewport shorter than that minimum docks the body to the top at fixed height and
            // scrolls; otherwise the body fills the viewport and scrolling is off.
            viewport.ClientSizeChanged += (caller, arguments) =>
            {
                bool overflows = viewport.ClientSize.Height < minimumContentHeight;
                body.Dock = overflows ? DockStyle.Top : DockStyle.Fill;
                if (overflows)
                {
                    body.Height = minimumContentHeight;
                }
                viewport.AutoScroll = overflows;
            };
            // Initial height, before the first ClientSizeChanged sets the dock mode.
            body.Height = Math.Max(minimumContentHeight, ClientSize.Height);
            Controls.Add(viewport);
            viewport.Controls.Add(body);
            body.Controls.Add(Header(), 0, 0);
            body.Controls.Add(Frame(Hero()), 0, 2);
            body.Controls.Add(Frame(TeamVoiceCard()), 0, 4);
            body.Controls.Add(Frame(MicControls()), 0, 6);
            body.Controls.Add(Frame(Footer()), 0, 8);
            ResumeLayout(true);
        }

        private Control Header()
        {
            // Brand mark, a stretching wordmark, then the two link buttons separated by a 10-pixel
            // gap.
            TableLayoutPanel header = Grid(5, 1);
            header.Padding = new Padding(10, 0, 10, 0);
            FixedColumn(header, 62);
            Column(header, 100);
            FixedColumn(header, 116);
            FixedColumn(header, 10);
            FixedColumn(header, 106);
            FlexibleRow(header);
            header.Controls.Add(new BrandMark(), 0, 0);
            header.Controls.Add(new Wordmark(), 1, 0);
            Button discord = ChannelLink("Discord", DiscordUrl, Color.FromArgb(194, 193, 255));
            Button tiktok = ChannelLink("TikTok", TikTokUrl, Color.FromArgb(134, 225, 216));
            discord.Margin = tiktok.Margin = new Padding(0, 10, 0, 10);
            header.Controls.Add(discord, 2, 0);
            header.Controls.Add(tiktok, 4, 0);
            return header;
        }

        /// <summary>
        /// Button that opens url through the shell; if that fails, the address is shown so it can
        /// be opened by hand.
        /// </summary>
        private Button ChannelLink(string name, string url, Color accent)
        {
            Button link = new DashboardButton { AccessibleName = "Open fendaVex on " + name };
            FormatButton(link, name + "  ↗", PanelColor, accent, BorderColor);
            link.Click += (caller, arguments) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Win32Exception)
                {
                    MessageBox.Show(this, "Open this link in your browser:\n" + url, name,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            return link;
        }

        private Control Hero()
        {
            ActivityBanner banner = new ActivityBanner();
            // Caption, large activity line and player line in the left 72 percent of the banner.
            TableLayoutPanel text = Grid(2, 3);
            Column(text, 72);
            Column(text, 28);
            Row(text, 23);
            FlexibleRow(text);
            Row(text, 26);
            text.Padding = new Padding(30, 18, 4, 18);
            text.Controls.Add(FormatLabel(new Label(), "DOTA 2 ACTIVITY", 10, Ember, true, "Consolas"), 0, 0);
            text.Controls.Add(FormatLabel(activity, "Checking Dota 2…", 31, TextColor, true), 0, 1);
            text.Controls.Add(FormatLabel(player, "", 12, MutedColor), 0, 2);
            player.AccessibleName = "Steam player";
            activity.AccessibleName = "Match activity";
            banner.Controls.Add(text);
            return banner;
        }

        private Control TeamVoiceCard()
        {
            TableLayoutPanel card = Grid(3, 5);
            FixedColumn(card, 250);
            FixedColumn(card, 14);
            Column(card, 100);
            // The status column takes 38 percent of the card but never less than 250 pixels; e.g.
            // 1000 pixels gives 380.
            card.SizeChanged += (caller, arguments) =>
                card.ColumnStyles[0].Width = Math.Max(250, (int)(card.DisplayRectangle.Width * 0.38f));
            Row(card, 35);
            FlexibleRow(card);
            Row(card, 24);
            Row(card, 44);
            Row(card, 38);
            card.Padding = new Padding(18, 9, 18, 12);
            card.Controls.Add(IconHeading("mic", "Team voice", 18), 0, 0);
            TableLayoutPanel voiceControls = Grid(2, 1);
            Column(voiceControls, 100);
            FixedColumn(voiceControls, 160);
            FlexibleRow(voiceControls);
            FormatLabel(rosterCount, "", 9, MutedColor);
            FormatLabel(serverCount, "Server count unavailable", 10, Ember, true);
            serverCount.Name = "ServerOnline";
            serverCount.AccessibleName = "Players connected to the voice server";
            TableLayoutPanel status = Grid(1, 2);
            Column(status, 100);
            FlexibleRow(status);
            FlexibleRow(status);
            status.Margin = new Padding(0, 0, 8, 0);
            status.Controls.Add(serverCount, 0, 0);
            status.Controls.Add(rosterCount, 0, 1);
            voiceControls.Controls.Add(status, 0, 0);
            FormatButton(generalButton, "Join General", PanelColor, TextColor, BorderColor);
            generalButton.Name = "GeneralVoice";
            voiceControls.Controls.Add(generalButton, 1, 0);
            card.Controls.Add(voiceControls, 2, 0);
            // Uses the small count font for team headings and passes TogglePlayerMute for the mute
            // buttons.
            channelRoster = new ChannelRoster(rosterCount.Font, TogglePlayerMute);
            card.Controls.Add(channelRoster, 2, 1);
            // Spans rows 1 to 4, beside the status, meter, mode and mute rows.
            card.SetRowSpan(channelRoster, 4);
            card.Controls.Add(FormatLabel(voiceLabel, "Waiting for Dota 2.", 11, MutedColor), 0, 1);
            voiceLabel.AccessibleName = "Voice connection status";
            card.Controls.Add(levelBar, 0, 2);
            TableLayoutPanel modes = Grid(3, 1);
            Column(modes, 50);
            FixedColumn(modes, 6);
            Column(modes, 50);
            FlexibleRow(modes);
            modes.Margin = new Padding(0, 0, 0, 5);
            FormatButton(ptt, "Hold G to talk", PanelColor, MutedColor, BorderColor);
            ptt.Name = "PushToTalkMode";
            FormatButton(openMic, "Open mic", PanelColor, MutedColor, BorderColor);
            openMic.Name = "OpenMicMode";
            modes.Controls.Add(ptt, 0, 0);
            modes.Controls.Add(openMic, 2, 0);
            card.Controls.Add(modes, 0, 3);
            FormatButton(selfMute, "Mute my mic", PanelColor, TextColor, BorderColor);
            TableLayoutPanel lower = Grid(3, 1);
            Column(lower, 50);
            FixedColumn(lower, 6);
            Column(lower, 50);
            FlexibleRow(lower);
            FormatLabel(keyState, "G released", 10, MutedColor, true);
            keyState.Name = "TalkKeyState";
            keyState.AccessibleName = "Push-to-talk key";
            keyState.TextAlign = ContentAlignment.MiddleCenter;
            lower.Controls.Add(selfMute, 0, 0);
            lower.Controls.Add(keyState, 2, 0);
            card.Controls.Add(lower, 0, 4);
            return card;
        }

        private Control MicControls()
        {
            TableLayoutPanel mic = Grid(2, 1);
            FixedColumn(mic, 180);
            Column(mic, 100);
            FlexibleRow(mic);
            mic.Padding = new Padding(18, 9, 18, 9);
            // The label column scales to 26 percent and the right padding to 5.5 percent, each
            // with a floor; e.g. 1000 pixels gives 260 and 55.
            mic.SizeChanged += (caller, arguments) =>
            {
                mic.ColumnStyles[0].Width = Math.Max(180, (int)(mic.ClientSize.Width * 0.26));
                mic.Padding = new Padding(18, 9, Math.Max(18, (int)(mic.ClientSize.Width * 0.055)), 9);
            };
            mic.Controls.Add(IconHeading("headset", "Microphone", 16), 0, 0);
            microphonePicker.Name = "MicrophonePicker";
            microphonePicker.AccessibleName = "Microphone input";
            microphonePicker.Font = Face(11);
            microphonePicker.ForeColor = TextColor;
            microphonePicker.BackColor = PanelColor;
            mic.Controls.Add(microphonePicker, 1, 0);
            return mic;
        }

        /// <summary>
        /// Wraps one section in the card frame.
        /// </summary>
        private static Control Frame(Control content)
        {
            return new EmberCard { Controls = { content } };
        }

        private static Control IconHeading(string symbol, string title, float fontSize)
        {
            TableLayoutPanel heading = Grid(2, 1);
            FixedColumn(heading, 38);
            Column(heading, 100);
            FlexibleRow(heading);
            heading.Controls.Add(new VoiceGlyph(symbol), 0, 0);
            heading.Controls.Add(FormatLabel(new Label(), title, fontSize, TextColor, true), 1, 0);
            return heading;
        }

        private Control Footer()
        {
            TableLayoutPanel footer = Grid(3, 1);
            Column(footer, 100);
            FixedColumn(footer, 161);
            FixedColumn(footer, 147);
            FlexibleRow(footer);
            // Side padding grows with any width beyond 600 pixels, up to 56 on the left and 118 on
            // the right; e.g. 900 gives 70 on the left and 114 on the right.
            footer.SizeChanged += (caller, arguments) =>
            {
                int extra = Math.Max(0, footer.ClientSize.Width - 600);
                footer.Padding = new Padding(14 + Math.Min(56, extra / 5), 5, 14 + Math.Min(118, extra / 3), 5);
            };
            TableLayoutPanel version = Grid(1, 2);
            Column(version, 100);
            FlexibleRow(version);
            // The version text takes the spare height; the link row only takes what the link
            // needs.
            version.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            version.Controls.Add(FormatLabel(versionLabel, "", 9, MutedColor, false, "Consolas"), 0, 0);
            versionLabel.AccessibleName = "App version";
            updateLink.AutoSize = true;
            updateLink.Anchor = AnchorStyles.Left;
            updateLink.LinkColor = Ember;
            updateLink.ActiveLinkColor = TextColor;
            updateLink.VisitedLinkColor = Ember;
            version.Controls.Add(updateLink, 0, 1);
            footer.Controls.Add(version, 0, 0);
            // Only styled and placed here; no handler is attached to it in this class.
            Startup.Text = "Start with Windows";
            Startup.ForeColor = MutedColor;
            Startup.Font = Face(10);
            Startup.AutoSize = true;
            Startup.Anchor = AnchorStyles.Left;
            Startup.Cursor = Cursors.Hand;
            footer.Controls.Add(Startup, 1, 0);
            FormatButton(ToTray, "Minimize to tray", PanelColor, TextColor, BorderColor);
            footer.Controls.Add(ToTray, 2, 0);
            return footer;
        }

        /// <summary>
        /// Fixed-size table: adding a control outside the given columns and rows throws instead of
        /// growing, so callers pass exact counts.
        /// </summary>
        private static TableLayoutPanel Grid(int columns, int rows)
        {
            return new BufferedGrid
            {
                Dock = DockStyle.Fill,
                ColumnCount = columns,
                RowCount = rows,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
        }

        /// <summary>
        /// Absolute row of height pixels, before DPI scaling.
        /// </summary>
        private static void Row(TableLayoutPanel grid, int height)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }

        /// <summary>
        /// Row that shares the leftover height with the other percent rows.
        /// </summary>
        private static void FlexibleRow(TableLayoutPanel grid)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        }

        /// <summary>
        /// Column that shares the leftover width by percent.
        /// </summary>
        private static void Column(TableLayoutPanel grid, int percent)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, percent));
        }

        /// <summary>
        /// Column of fixed width in pixels.
        /// </summary>
        private static void FixedColumn(TableLayoutPanel grid, int width)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        }

        /// <summary>
        /// Creates a new Font on every call; defaults to regular Segoe UI.
        /// </summary>
        private static Font Face(float size, bool bold = false, string family = "Segoe UI")
        {
            return new Font(family, size, bold ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Shared label setup; UseMnemonic is off so ampersands in player names show as typed.
        /// </summary>
        private static Label FormatLabel(Label label, string text, float size, Color color, bool bold = false,
            string family = "Segoe UI")
        {
            label.Text = text;
            label.Font = Face(size, bold, family);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.Dock = DockStyle.Fill;
            label.Margin = Padding.Empty;
            label.AutoEllipsis = true;
            label.UseMnemonic = false;
            label.TextAlign = ContentAlignment.MiddleLeft;
            return label;
        }

        /// <summary>
        /// Flat button whose hover and pressed shades are derived from the surface colour.
        /// </summary>
        private static void FormatButton(Button button, string text, Color surface, Color foreground, Color border)
        {
            button.Text = text;
            button.Font = Face(11, true);
            button.ForeColor = foreground;
            button.BackColor = surface;
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(surface, 0.12f);
            button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(surface, 0.1f);
            button.Cursor = Cursors.Hand;
            button.Dock = DockStyle.Fill;
            button.Margin = Padding.Empty;
        }

        /// <summary>
        /// Highlights the selected mode button and sets its accessible description to match.
        /// </summary>
        private static void StyleMode(Button button, bool selected)
        {
            button.BackColor = selected ? Color.FromArgb(97, 53, 28) : PanelColor;
            button.ForeColor = selected ? Ember : MutedColor;
            button.FlatAppearance.BorderColor = selected ? Ember : BorderColor;
            button.AccessibleDescription = selected ? "Selected microphone mode" : "Select microphone mode";
        }
    }
}
