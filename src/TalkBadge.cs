/*
 * Holds one talk claim and shows it as a small topmost badge near the top-right of Dota's client
 * area or a screen's working area. UpdateBadge hides the form for a null badge; otherwise ShowAt
 * recomputes label, accessible name and width only when player or detail changed, then moves and
 * shows the form. The window never activates and lets mouse input pass through. OnPaint uses a
 * mint accent while detail equals Talking, amber otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace DotaInspector {
internal sealed class TalkBadge { // Immutable, thread-safe outgoing claim.
 internal const string Talking = "Talking";
 internal readonly string Player, Detail;
 /// <summary>
 /// A blank or whitespace player name becomes You.
 /// </summary>
 internal TalkBadge(string player, string detail) { Player = string.IsNullOrWhiteSpace(player) ? "You" : player; Detail = detail; }
}
// Borderless, click-through talk indicator shown without taking focus.
internal sealed class TalkOverlay : Form {
 internal TalkOverlay() {
  this.FormBorderStyle = FormBorderStyle.None; this.StartPosition = FormStartPosition.Manual;
  this.AutoScaleMode = AutoScaleMode.None; ShowInTaskbar = false; TopMost = true;
  this.Opacity = 0.96; this.BackColor = Color.FromArgb(28,25,26); this.DoubleBuffered = true;
 }
 protected override bool ShowWithoutActivation { get { return true; } }
 protected override CreateParams CreateParams { get {
  CreateParams create = base.CreateParams;
  create.ExStyle |= 0x08000000 | 0x00080000 | 0x00000020 | 0x00000080; // no activate/layered/transparent/tool window.
  return create;
 }}
 protected override void WndProc(ref Message m) {
  // 0x84 is WM_NCHITTEST; answering -1, HTTRANSPARENT, sends mouse input to the window beneath.
  if(m.Msg == 0x84) m.Result = new IntPtr(-1); else base.WndProc(ref m); // Keep Dota focused.
 }
 [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int w, int h, uint flags);
 private readonly Font playerFont = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel);
 private string player, detail;
 private int preferredWidth;
 private const int EdgeInset = 16, BadgeHeight = 36;
 private const TextFormatFlags TextFlags = TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding;
 internal void UpdateBadge(TalkBadge badge) {
  if(badge != null) ShowAt(badge, DotaWindow.BadgeArea()); else if(Visible) Hide();
 }
 internal void ShowAt(TalkBadge badge, Rectangle area) {
  if(badge.Player != player || badge.Detail != detail) {
	player = badge.Player; detail = badge.Detail;
	// Control characters are dropped and the name cut to 128 characters before trimming; if
	// nothing remains the title is You.
	string label = new string(badge.Player.Where(c => !Char.IsControl(c)).Take(128).ToArray()).Trim();
	this.Text = label.Length == 0 ? "You" : label;
	this.AccessibleName = this.Text + " · " + detail;
	Size unconstrained = new Size(2000, BadgeHeight);
	// Width is the text width plus 48 for icon and padding, clamped to 96 through 260; a 100-pixel
	// name gives 148.
	preferredWidth = Math.Min(260, Math.Max(96, 48+TextRenderer.MeasureText(this.Text, playerFont, unconstrained, TextFlags).Width));
	this.Invalidate();
  }
  // The badge shrinks to fit the area minus a 16-pixel inset on each side and sits 16 pixels below
  // its top.
  int width = Math.Min(preferredWidth, area.Width-EdgeInset*2);
  Rectangle next = new Rectangle(area.Right-EdgeInset-width, area.Top+EdgeInset, width, BadgeHeight);
  if(this.Bounds != next) this.Bounds = next;
  // The after-window -1 is HWND_TOPMOST, raising the badge to the top of the topmost windows once
  // when shown.
  if(!Visible) { Show(); SetWindowPos(this.Handle, new IntPtr(-1), 0, 0, 0, 0, 0x53); } // no activate/size/move.
 }
 protected override void OnPaint(PaintEventArgs e) { // GDI text avoids per-frame ClearType layer failures.
  Graphics graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
  Color mint = Color.FromArgb(147, 233, 192), amber = Color.FromArgb(255, 182, 108);
  using(Pen border = new Pen(Color.FromArgb(76,86,79)))
  using(Pen accent = new Pen(detail == TalkBadge.Talking ? mint : amber, 2))
  using(SolidBrush fill = new SolidBrush(accent.Color)) {
   graphics.DrawRectangle(border, 0, 0, Width-1, Height-1);
   graphics.FillRectangle(fill, 0, 0, 3, Height);
   // These three shapes form the microphone capsule; the arc and two lines below draw its stand
   // and base.
   graphics.FillEllipse(fill, 17,8,8,8); graphics.FillRectangle(fill, 17,12,8,4); graphics.FillEllipse(fill, 17,12,8,8);
   graphics.DrawArc(accent, 14,11,14,13,0,180); graphics.DrawLine(accent, 21,24,21,27); graphics.DrawLine(accent, 17,27,25,27);
  }
  TextRenderer.DrawText(graphics, this.Text, playerFont, new Rectangle(38, 0, Width-46, Height), Color.FromArgb(249,245,236), TextFlags);
 }
 protected override void Dispose(bool disposing) { if(disposing) playerFont.Dispose(); base.Dispose(disposing); }
}
}
