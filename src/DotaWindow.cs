/*
 * Finds the foreground window and passes it on only when it is not minimized and its owning
 * process is named dota2, ignoring case. AsDotaWindow caches that name check per process id for up
 * to a second under a lock, so frequent polling through Foreground and BadgeArea rarely opens a
 * Process. BadgeArea reuses the check to place the badge in Dota's client area.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace DotaInspector {
// Reports the foreground window only while it belongs to dota2.exe and is not minimized.
internal static class DotaWindow {
 /// <summary>
 /// Lock guarding lastPid, checkedAt and isDota, which together form a one-entry cache of the last
 /// process check.
 /// </summary>
 private static readonly object cache = new object();
 private static uint lastPid;
 private static long checkedAt;
 private static bool isDota;

 [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
 [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
 [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
 [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out Rect rect);
 [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hwnd, ref Point point);
 private struct Rect { public int left, top, right, bottom; }

 internal static IntPtr Foreground() { return AsDotaWindow(GetForegroundWindow()); }
 // Use Dota's client area when it is large enough for the badge,
 // otherwise the working area of the relevant screen.
 internal static Rectangle BadgeArea() {
	 IntPtr hwnd = GetForegroundWindow(); Rect rect; Point origin = Point.Empty;
	 // GetClientRect reports a rectangle at 0,0, so ClientToScreen converts the client's top-left
	 // corner into screen coordinates.
	 if(AsDotaWindow(hwnd) != IntPtr.Zero && GetClientRect(hwnd, out rect) && ClientToScreen(hwnd, ref origin)) {
	  Rectangle area = new Rectangle(origin.X, origin.Y, rect.right-rect.left, rect.bottom-rect.top);
	  if(area.Width >= 100 && area.Height >= 76) return area;
	 }
	 return (hwnd == IntPtr.Zero ? Screen.FromPoint(System.Windows.Forms.Cursor.Position) : Screen.FromHandle(hwnd)).WorkingArea;
 }
 private static IntPtr AsDotaWindow(IntPtr hwnd) {
  uint pid;
  if(hwnd == IntPtr.Zero || GetWindowThreadProcessId(hwnd, out pid) == 0 || IsIconic(hwnd)) return IntPtr.Zero;
  lock(cache) {
   long now = Stopwatch.GetTimestamp();
   if(pid != lastPid || now-checkedAt >= Stopwatch.Frequency) { // Inspect at most once per second.
    lastPid = pid; checkedAt = now; isDota = false;
    // Any caught exception, such as the process having exited, leaves isDota false until the next
    // recheck.
    try { using(Process process = Process.GetProcessById((int)pid)) isDota = String.Equals(process.ProcessName, "dota2", StringComparison.OrdinalIgnoreCase); } catch(ArgumentException) {} catch(InvalidOperationException) {} catch(Win32Exception) {}
   }
   return isDota ? hwnd : IntPtr.Zero;
  }
 }
}
}
