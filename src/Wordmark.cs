/*
 * Paints the wordmark as two runs of bold italic Segoe UI: unMute in a light tone, then Dota in
 * orange right after it.
 */
using System.Drawing;
using System.Windows.Forms;
namespace DotaInspector {
internal sealed class Wordmark : Control { // Keep Segoe and ClearType on Windows 7-11.
 internal Wordmark() {
  this.Text = AppInfo.Name; this.AccessibleName = this.Text; this.Dock = DockStyle.Fill; this.Margin = Padding.Empty;
  this.SetStyle(ControlStyles.SupportsTransparentBackColor, true); this.BackColor = Color.Transparent;
  this.Font = new Font("Segoe UI", 23F, FontStyle.Bold | FontStyle.Italic);
 }
 protected override void OnPaint(PaintEventArgs e) {
  TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
  // Size.Empty measures the unconstrained width of the first run; Dota starts one pixel before
  // that width.
  int total = TextRenderer.MeasureText(e.Graphics, "unMute", this.Font, Size.Empty, flags).Width;
  TextRenderer.DrawText(e.Graphics, "unMute", this.Font, this.ClientRectangle, Color.FromArgb(249, 239, 228), flags);
  TextRenderer.DrawText(e.Graphics, "Dota", this.Font, new Rectangle(total-1, 0, this.Width-total+1, this.Height), Color.FromArgb(255, 154, 85), flags);
 }
}
}
