using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Per-monitor DPI awareness, so screen coordinates are physical pixels, and the monitor list in
/// capture-output order (primary first, as ddagrab's output_idx 0).
/// </summary>
internal static class NativeDpi
{
    private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    internal sealed class MonitorRect
    {
        public int Index;
        public int X;
        public int Y;
        public int W;
        public int H;
    }

    /// <summary>Falls back to system DPI awareness on Windows older than 10 1703.</summary>
    public static void EnablePerMonitorV2()
    {
        try
        {
            if (SetProcessDpiAwarenessContext(PerMonitorAwareV2)) return;
        }
        catch (EntryPointNotFoundException) { }
        SetProcessDPIAware();
    }

    /// <summary>Monitors in output order, or null when they can't be listed.</summary>
    public static List<MonitorRect> TryListMonitorRects()
    {
        try
        {
            var list = new List<MonitorRect>();
            Screen[] screens = Screen.AllScreens;
            foreach (Screen s in screens)
                if (s.Primary) list.Add(Rect(list.Count, s));
            foreach (Screen s in screens)
                if (!s.Primary) list.Add(Rect(list.Count, s));
            return list;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[dpi] monitors: " + ex.Message);
            return null;
        }
    }

    private static MonitorRect Rect(int index, Screen s)
    {
        return new MonitorRect { Index = index, X = s.Bounds.X, Y = s.Bounds.Y, W = s.Bounds.Width, H = s.Bounds.Height };
    }
}
