/*
 * Builds the tray-resident shell around a MatchWindow. The constructor wires the tray menu,
 * balloon notices, the startup checkbox and a 50 ms timer. Start then shows the icon, optionally
 * the window, and starts tracking and the timer before Application.Run pumps messages. Each tick
 * reads the talk key once and passes that one reading to both the overlay badge and the window's
 * input feedback. Closing the window ends the loop through ExitThread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DotaInspector {
// Starts the desktop tracker: the dashboard window, its tray icon and the talk badge, joined
// together on the UI thread.
internal sealed class TrackerDesktop : ApplicationContext {
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal readonly NotifyIcon Tray = new NotifyIcon();
    private readonly MatchWindow window;
    private readonly TalkOverlay overlay = new TalkOverlay();
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so each tick can touch the window and the
    /// overlay directly.
    /// </summary>
    private readonly Timer talk = new Timer { Interval = 50 };
    private readonly string runKey;
    private readonly Func<bool> keyDown;

    internal static int Run(bool tray) {
        // Application.Run returns once ExitThread ends the loop; the using block then disposes the
        // timer, icon, overlay and window.
        using (TrackerDesktop desktop = new TrackerDesktop(new MatchWindow(), RunKey, () => VoiceAudio.TalkKeyDown)) {
            desktop.Start(tray);
            Application.Run(desktop);
        }
        return 0;
    }

    internal TrackerDesktop(MatchWindow window, string runKey, Func<bool> keyDown) {
        this.window = window;
        this.runKey = runKey;
        this.keyDown = keyDown;
        Tray.Text = AppInfo.Name;
        Tray.Icon = window.Icon ?? SystemIcons.Application;
        // Exit closes the window instead of leaving directly, so FormClosed is the single shutdown
        // path through ExitThread.
        Tray.ContextMenu = new ContextMenu(new[] {
            new MenuItem("Open " + AppInfo.Name, (caller, arguments) => ShowWindow()),
            new MenuItem("Exit", (caller, arguments) => window.Close())
        });
        Tray.DoubleClick += (caller, arguments) => ShowWindow();
        window.UpdateNotice += notice => {
            Tray.BalloonTipTitle = AppInfo.Name;
            Tray.BalloonTipText = notice;
            Tray.ShowBalloonTip(5000);
        };
        // The checkbox is set from the Run entry before CheckedChanged is hooked, so loading it
        // does not write the registry back.
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey))
            window.Startup.Checked = run.GetValue(AppInfo.Name) != null;
        window.Startup.CheckedChanged += (caller, arguments) => SetStartup(window.Startup.Checked);
        window.ToTray.Click += (caller, arguments) => window.Hide();
        window.FormClosed += (caller, arguments) => ExitThread();
        talk.Tick += (caller, arguments) => {
            bool down = this.keyDown();
            overlay.UpdateBadge(window.TalkIndicator(down));
            window.UpdateInputFeedback(down);
        };
    }

    // --tray starts with only the tray icon; the window opens from its menu.
    internal void Start(bool tray) {
        Tray.Visible = true;
        if (!tray) window.Show();
        window.StartTracking();
        talk.Start();
    }

    private void ShowWindow() {
        window.Show();
        // Show alone leaves a minimized window minimized, so it is restored before Activate brings
        // it forward.
        if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
        window.Activate();
    }

    // The current user's Run entry starts the tracker in the tray when Windows starts.
    private void SetStartup(bool enabled) {
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey)) {
            // The quoted path keeps spaces intact; DeleteValue with false does not throw when the
            // entry is already gone.
            if (enabled) run.SetValue(AppInfo.Name, "\"" + Application.ExecutablePath + "\" --tray");
            else run.DeleteValue(AppInfo.Name, false);
        }
    }

    protected override void ExitThreadCore() {
        talk.Stop();
        Tray.Visible = false;
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            talk.Dispose();
            Tray.Dispose();
            overlay.Dispose();
            window.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
