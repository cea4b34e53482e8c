using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DotaInspector {
// Input level of the monitored microphone: written by the capture callback on the audio thread,
// read on the UI thread.
internal sealed class MicLevel {
    private long lastFrame, lastSignal;
    private int peak;

    // Capture callback: keeps the loudest sample since the last Read, as a percentage of full
    // scale, and when the frame last carried speech.
    internal void Sample(byte[] samples, int count) {
        int loudest = 0;
        for (int i = 0; i + 1 < count; i += 2)
            loudest = Math.Max(loudest, Math.Abs((int)(short)(samples[i] | (samples[i + 1] << 8))));
        int percent = loudest * 100 / 32768;
        int before;
        do { before = Volatile.Read(ref peak); } while (percent > before && Interlocked.CompareExchange(ref peak, percent, before) != before);
        long now = Stopwatch.GetTimestamp();
        Interlocked.Exchange(ref lastFrame, now);
        if (VoiceAudio.HasSignal(samples, count)) Interlocked.Exchange(ref lastSignal, now);
    }

    private static bool Recent(long time, int milliseconds) {
        return time != 0 && Stopwatch.GetTimestamp() - time < milliseconds * Stopwatch.Frequency / 1000;
    }

    // The loudest level since the previous read, or null when no frame arrived in the last 500 ms.
    internal int? Read() {
        int level = Interlocked.Exchange(ref peak, 0);
        return Recent(Interlocked.Read(ref lastFrame), 500) ? level : (int?)null;
    }

    // A frame with signal arrived in the last 300 ms, the same linger as an open-mic talk pulse.
    internal bool HasRecentSignal { get { return Recent(Interlocked.Read(ref lastSignal), 300); } }
}

// Shows the input level as a bar, or the reason there is none.
internal sealed class MicLevelBar : Control {
    private int? reading;
    private string status = "";

    internal MicLevelBar() {
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 4, 0, 4);
        DoubleBuffered = true;
        ResizeRedraw = true;
        TabStop = false;
        AccessibleRole = AccessibleRole.ProgressBar;
        AccessibleName = "Microphone level";
        BackColor = Color.FromArgb(36, 30, 29);
        ForeColor = Color.FromArgb(192, 179, 166);
    }

    internal void SetReading(int? reading, string status) {
        if (this.reading == reading && this.status == status) return;
        this.reading = reading;
        this.status = status;
        AccessibleDescription = reading.HasValue ? reading.Value + "%" : status;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        if (reading.HasValue) {
            int width = (Width - 2) * Math.Max(0, Math.Min(100, reading.Value)) / 100;
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(145, 218, 192))) e.Graphics.FillRectangle(fill, 1, 1, width, Height - 2);
        }
        else TextRenderer.DrawText(e.Graphics, status, Font, ClientRectangle, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
        using (Pen border = new Pen(Color.FromArgb(101, 69, 54))) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}
}
