/*
 * Owner-drawn ListBox that paints each row itself: a dark fill when selected, a radio-style ring
 * that gains a filled centre when selected, and the item text ending in an ellipsis. Row height
 * follows the font, so rows keep room for the ring and text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace DotaInspector {
// Native ListBox gets bright cyan selection from DWM on some Win10 builds.
internal sealed class MicPicker : ListBox {
 internal MicPicker() {
  this.Dock = DockStyle.Fill;
  this.DrawMode = DrawMode.OwnerDrawFixed; this.IntegralHeight = false; this.BorderStyle = BorderStyle.None; this.Margin = Padding.Empty;
  this.SetItemHeight();
 }
 /// <summary>
 /// Rows are at least 25 pixels, or the font height plus 8; a 20-pixel font gives 28.
 /// </summary>
 private void SetItemHeight() { this.ItemHeight = Math.Max(25, Font.Height + 8); }
 protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); SetItemHeight(); }
 protected override void OnDrawItem(DrawItemEventArgs e) {
  if(e.Index < 0 || e.Index >= Items.Count) return;
  bool selected = (e.State & DrawItemState.Selected) != 0;
  Graphics g = e.Graphics; Rectangle bounds = e.Bounds;
  using(SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(62, 42, 33) : this.BackColor)) g.FillRectangle(fill, bounds);
  int size = Math.Max(12, Font.Height*3/4), left = bounds.Left+10, top = bounds.Top + (bounds.Height-size)/2;
  g.SmoothingMode = SmoothingMode.AntiAlias;
  Color dot = selected ? Color.FromArgb(255,150,78) : Color.FromArgb(167,151,141);
  using(Pen ring = new Pen(dot, 1.5f)) g.DrawEllipse(ring, left, top, size, size);
  // The 3-pixel inset on each side makes the filled dot 6 pixels smaller than the ring, for
  // example 6 inside 12.
  if(selected) using(SolidBrush filled = new SolidBrush(dot)) g.FillEllipse(filled, left+3, top+3, size-6, size-6);
  // The text starts 9 pixels after the ring and is never given a negative width.
  Rectangle text = new Rectangle(left+size+9, bounds.Top, Math.Max(0, bounds.Width-size-32), bounds.Height);
  TextRenderer.DrawText(g, Items[e.Index].ToString(), this.Font, text, this.ForeColor, TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);
  if((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
 }
}
}
