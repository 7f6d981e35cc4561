using System;
using System.Runtime.InteropServices;

/// <summary>
/// Guesses whether a window runs exclusive fullscreen (which window capture can't see): it covers
/// its whole monitor and has no caption or sizing frame.
/// </summary>
internal static class ExclusiveFullscreenProbe
{
    private const int GwlStyle = -16;
    private const long WsCaption = 0x00C00000L;
    private const long WsThickFrame = 0x00040000L;
    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeWindowEnum.Rect Monitor;
        public NativeWindowEnum.Rect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    internal sealed class Result
    {
        public bool LikelyExclusive;
        public int MonitorW;
        public int MonitorH;
        /// <summary>Share of the monitor that the window covers, 0 to 1.</summary>
        public double Coverage;
    }

    /// <summary>An empty result when Windows can't tell.</summary>
    public static Result Probe(IntPtr hwnd)
    {
        var result = new Result();
        try
        {
            // Nearest mode returns a monitor even for a window that is off every screen, so zero
            // here means the call failed.
            IntPtr mon = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            // Size must be set before GetMonitorInfo, or the call fails and the empty result is
            // returned.
            var mi = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            NativeWindowEnum.Rect w;
            if (mon == IntPtr.Zero || !GetMonitorInfo(mon, ref mi) || !NativeWindowEnum.GetWindowRect(hwnd, out w))
                return result;
            NativeWindowEnum.Rect m = mi.Monitor;
            result.MonitorW = m.Right - m.Left;
            result.MonitorH = m.Bottom - m.Top;
            long area = (long)result.MonitorW * result.MonitorH;
            // These are the width and height of the window's overlap with the monitor, clamped to
            // 0 when the two do not overlap.
            int iw = Math.Max(0, Math.Min(w.Right, m.Right) - Math.Max(w.Left, m.Left));
            int ih = Math.Max(0, Math.Min(w.Bottom, m.Bottom) - Math.Max(w.Top, m.Top));
            result.Coverage = area > 0 ? (double)iw * ih / area : 0;
            long style = GetWindowLong(hwnd, GwlStyle);
            // WsCaption spans two style bits, and a window counts as framed only when both are
            // set. A window with a thin border alone therefore does not count.
            bool framed = (style & WsCaption) == WsCaption || (style & WsThickFrame) != 0;
            // The 0.999 threshold tolerates small gaps. A 1920x1079 window on a 1920x1080 monitor
            // covers about 0.99907 and still counts.
            result.LikelyExclusive = result.Coverage >= 0.999 && !framed;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[windows] fullscreen probe: " + ex.Message);
        }
        return result;
    }
}
