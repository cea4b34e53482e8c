/*
 * Control that paints one of three small orange icons: a microphone, a headset, or for any other
 * symbol two head-and-shoulder figures.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace DotaInspector {
// Draw at small padded sizes rather than clipping a stereo Segoe glyph.
internal sealed class VoiceGlyph : Control {
 private readonly string symbol;
 internal VoiceGlyph(string symbol) { this.symbol = symbol; Dock = DockStyle.Fill; Margin = Padding.Empty; TabStop = false; SetStyle(ControlStyles.SupportsTransparentBackColor, true); BackColor = Color.Transparent; AccessibleRole = AccessibleRole.Graphic; }
 protected override void OnPaint(PaintEventArgs e) {
  Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
  // Icons use a 24-unit grid scaled to fit: the side is width or height minus 4, capped at 26, so
  // a 40x30 control gives 26 and scale 26/24.
  float size = System.Math.Min(Width-4, System.Math.Min(Height-4, 26)); if(size <= 0) return;
  g.TranslateTransform(1, (Height-size)/2); g.ScaleTransform(size/24f, size/24f);
  using(SolidBrush brush = new SolidBrush(Color.FromArgb(254,151,76)))
  using(Pen stroke = new Pen(brush, 1.8f)) { stroke.StartCap = stroke.EndCap = LineCap.Round;
  if(symbol=="mic") { g.FillEllipse(brush,8,2,8,13); g.DrawArc(stroke,5,7,14,11,0,180); g.DrawLine(stroke,12,18,12,22); g.DrawLine(stroke,8,22,16,22); }
  else if(symbol=="headset") { g.DrawArc(stroke,3,3,18,20,180,180); g.FillRectangle(brush,2,12,5,9); g.FillRectangle(brush,17,12,5,9); }
  else { g.FillEllipse(brush,4,3,8,8); g.FillEllipse(brush,14,5,6,6); g.FillPie(brush,0,13,16,14,180,180); g.FillPie(brush,13,13,10,11,180,180); }
  }
 }
}
}
