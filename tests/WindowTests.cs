/*
 * Drives the real WinForms windows against fake audio and a per-test registry key. Each test
 * instance writes its settings under a fresh GUID subkey of one test key, and Dispose deletes that
 * whole test key afterwards. Controls walks the control tree, so Find can locate a control by type
 * and predicate without knowing the layout. The first test covers MatchWindow's microphone picker,
 * level bar and mute button. The second covers TrackerDesktop's tray icon, startup entry and
 * talk-key overlay, using a service that refuses the client. The third covers InspectorWindow
 * finding and exporting the newest replay under a redirected Steam path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DotaInspector {
// The windows run under X (xvfb-run -a in the README's test command).
public class WindowTests : IDisposable {
    const string Tests = @"Software\unMuteDota.Tests";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID subkey.
    /// </summary>
    readonly string settings = @"HKEY_CURRENT_USER\" + Tests + @"\" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Deletes the settings of every test at once; false suppresses the error when the key is
    /// already gone.
    /// </summary>
    public void Dispose() { Registry.CurrentUser.DeleteSubKeyTree(Tests, false); }

    /// <summary>
    /// First throws when nothing matches, which fails the test at that lookup.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool> match) where T : Control {
        return Controls(root).OfType<T>().First(match);
    }
    static IEnumerable<Control> Controls(Control root) {
        // Each child is yielded before its own descendants, so Find returns the first match in
        // depth-first pre-order.
        return root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));
    }

    /// <summary>
    /// The endpoint decides which service the client talks to; the predicate is true exactly when
    /// muted is false.
    /// </summary>
    static TrackerVoice Voice(string id, string endpoint) {
        return new TrackerVoice(id, new Uri(endpoint), () => new FakeAudio(), (open, muted, general) => !muted, account => new string('c', 64));
    }

    [Fact]
    public void OpenMicBadgeFollowsTheMicrophone() {
        var audio = new FakeAudio();
        // Open mode is stored before the window is built, and the window then starts capturing
        // right away.
        Registry.SetValue(settings, "Mode", "Open");
        using (var window = new MatchWindow(id => Voice(id, "ws://127.0.0.1:9/"), settings, audio)) {
            window.Show();
            window.ShowInputs(new[] { new Microphone { id = "{0.0.1.00000000}.{mic}", name = "Headset", isDefault = true } });
            var picker = Find<MicPicker>(window, p => true);
            // The default device appears twice, first as the Windows default entry and then under
            // its own name, and the default entry is selected.
            Assert.Equal(new[] { "Windows default · Headset", "Headset" }, picker.Items.Cast<object>().Select(item => item.ToString()));
            Assert.Equal(0, picker.SelectedIndex);
            Assert.NotNull(audio.Captured);
            Assert.Null(window.TalkIndicator(false));

            // A frame built with true raises the activity badge, and the level reads 24% after
            // UpdateInputFeedback refreshes the bar.
            audio.Captured(FakeAudio.Frame(true), 640);
            Assert.Equal("Local mic activity", window.TalkIndicator(false).Detail);
            window.UpdateInputFeedback(false);
            Assert.Equal("24%", Find<MicLevelBar>(window, bar => true).AccessibleDescription);

            audio.Captured(FakeAudio.Frame(false), 640);
            // After a frame built with false, the test waits 350 ms for the badge to clear.
            System.Threading.Thread.Sleep(350);
            Assert.Null(window.TalkIndicator(false));
            window.UpdateInputFeedback(false);
            Assert.Equal("0%", Find<MicLevelBar>(window, bar => true).AccessibleDescription);

            // Muting stops capture, shows Muted on the level bar and stores MicMuted as 1 in this
            // test's settings.
            Find<Button>(window, b => b.Text == "Mute my mic").PerformClick();
            Assert.Null(audio.Captured);
            window.UpdateInputFeedback(false);
            Assert.Equal("Muted", Find<MicLevelBar>(window, bar => true).AccessibleDescription);
            Assert.Equal(1, Registry.GetValue(settings, "MicMuted", null));
        }
    }

    [Fact]
    public void TrayStartJoinsTheWindow() {
        // Startup registration goes to its own GUID subkey under the test key, so Dispose removes
        // it too.
        string run = Tests + @"\" + Guid.NewGuid().ToString("N");
        using (var box = new Sandbox())
        using (var service = new VoiceService(Path.Combine(box.Folder, "matches.json"), "--latest", "0.14.0", "--minimum", "0.14.0", "--maximum", "0.14.0")) {
            var window = new MatchWindow(id => Voice(id, service.Voice), settings, new FakeAudio());
            // The key-state function reads this local, so the test presses and releases the talk
            // key by changing it.
            bool keyDown = true;
            using (var desktop = new TrackerDesktop(window, run, () => keyDown)) {
                // Starting with true keeps the window hidden and shows only the tray icon.
                desktop.Start(true);
                Assert.False(window.Visible);
                Assert.True(desktop.Tray.Visible);
                Assert.Equal(new[] { "Open unMuteDota", "Exit" }, desktop.Tray.ContextMenu.MenuItems.Cast<MenuItem>().Select(item => item.Text));

                // Checking Startup writes the quoted executable path with --tray under the app
                // name; unchecking removes that value.
                window.Startup.Checked = true;
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", Registry.GetValue(@"HKEY_CURRENT_USER\" + run, AppInfo.Name, null));
                window.Startup.Checked = false;
                Assert.Null(Registry.GetValue(@"HKEY_CURRENT_USER\" + run, AppInfo.Name, null));

                // The service refuses this version, and the tray says so.
                FakeAudio.Wait(() => desktop.Tray.BalloonTipText == "Update required for voice", "the update notice");
                // While the key is held, the label reads "G pressed" and a visible overlay with a
                // title is open; releasing the key must hide it.
                FakeAudio.Wait(() => Find<Label>(window, l => l.Name == "TalkKeyState").Text == "G pressed", "the talk key");
                Assert.Contains(Application.OpenForms.Cast<Form>(), form => form is TalkOverlay && form.Visible && form.Text.Length > 0);
                keyDown = false;
                FakeAudio.Wait(() => !Application.OpenForms.Cast<Form>().Any(form => form is TalkOverlay && form.Visible), "the badge to hide");

                // Menu item 0 opens the window, ToTray hides it again, and item 1 exits, which
                // disposes the window.
                desktop.Tray.ContextMenu.MenuItems[0].PerformClick();
                Assert.True(window.Visible);
                window.ToTray.PerformClick();
                Assert.False(window.Visible);
                desktop.Tray.ContextMenu.MenuItems[1].PerformClick();
                Assert.True(window.IsDisposed);
            }
        }
    }

    [Fact]
    public void InspectorPreviewsAndExportsTheLatestReplay() {
        const string Steam = @"HKEY_CURRENT_USER\Software\Valve\Steam";
        // The real Steam path is saved here and restored in finally, because the test points it at
        // the sandbox.
        object saved = Registry.GetValue(Steam, "SteamPath", null);
        using (var box = new Sandbox()) {
            string replays = Path.Combine(box.Folder, "steamapps", "common", "dota 2 beta", "game", "dota", "replays");
            Directory.CreateDirectory(replays);
            // A 16-byte file dated a day earlier checks that the preview picks the newest replay
            // by write time.
            File.WriteAllBytes(Path.Combine(replays, "older.dem"), new byte[16]);
            File.SetLastWriteTimeUtc(Path.Combine(replays, "older.dem"), DateTime.UtcNow.AddDays(-1));
            File.WriteAllBytes(Path.Combine(replays, "7300000001.dem"), Replays.Sample());
            Registry.SetValue(Steam, "SteamPath", box.Folder);
            string session = null;
            try {
                using (var window = new InspectorWindow(null)) {
                    window.Show();
                    var view = Find<TextBox>(window, t => t.Multiline);
                    // The preview loads asynchronously, so the test waits for the header that
                    // names the newest file.
                    FakeAudio.Wait(() => view.Text.StartsWith("Latest replay  /  7300000001.dem"), "the replay preview");
                    Assert.Contains("Match 7300000001" + Environment.NewLine + "Winner: Radiant", view.Text);
                    // The status label is found by either of its starting texts, then reused to
                    // watch the export.
                    var state = Find<Label>(window, l => l.Text == "Ready." || l.Text.StartsWith("Network adapters"));
                    Assert.Equal(Capture.Interfaces(), Find<ComboBox>(window, c => true).Items.Cast<string>());

                    Find<Button>(window, b => b.Text == "Read latest replay").PerformClick();
                    // Waiting for either end state makes a failed export show up in the next
                    // assertion instead of as a timeout.
                    FakeAudio.Wait(() => state.Text == "Finished." || state.Text == "Inspection failed.", "the export");
                    Assert.Equal("Finished.", state.Text);
                    Assert.Contains("Final score: Radiant 30 – 12 Dire", view.Text);
                    Assert.Contains("npc_dota_hero_lina died to npc_dota_hero_axe", view.Text);
                    // The session folder is the rest of the line after "Results: " in the view.
                    session = view.Text.Split(new[] { "Results: " }, StringSplitOptions.None)[1].Split('\r', '\n')[0];
                    // This export leaves exactly three files, with no messages.jsonl, unlike the
                    // command-line run with --all.
                    Assert.Equal(new[] { "events.jsonl", "highlights.txt", "summary.json" }, Directory.GetFiles(session).Select(Path.GetFileName).OrderBy(n => n));
                    Assert.True(Find<Button>(window, b => b.Text == "Open results folder").Enabled);
                }
            } finally {
                // Restores the saved value, or deletes the value when none existed before; the
                // exported session folder is then deleted.
                if (saved != null) Registry.SetValue(Steam, "SteamPath", saved);
                else using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true)) key.DeleteValue("SteamPath", false);
                if (session != null) Directory.Delete(session, true);
            }
        }
    }
}
}
