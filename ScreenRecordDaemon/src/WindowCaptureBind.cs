using System;
using System.Globalization;

/// <summary>
/// Finds the window to record from the configured handle, process id, exe and title, in that
/// order.
/// </summary>
internal static class WindowCaptureBind
{
    internal sealed class BindResult
    {
        public IntPtr Hwnd;
        public int Width;
        public int Height;
        /// <summary>Which setting found it: hwnd, pid, exe or title.</summary>
        public string Source;
        public string Title;
    }

    public static bool TryResolve(RecordConfig cfg, out BindResult bind, out string error)
    {
        bind = null;
        error = null;
        cfg = cfg ?? new RecordConfig();
        try
        {
            IntPtr hwnd = ParseHwnd(cfg.WindowHwnd);
            if (hwnd != IntPtr.Zero && IsUsableWindow(hwnd))
                bind = FromWindow(NativeWindowEnum.Describe(hwnd, null), "hwnd");
            if (bind == null && cfg.WindowPid > 0)
                bind = FromPid(cfg.WindowPid, "pid");
            if (bind == null && !string.IsNullOrWhiteSpace(cfg.WindowExe))
                foreach (int pid in AudioProcessLister.FindWindowPidsByExe(cfg.WindowExe))
                    if ((bind = FromPid(pid, "exe")) != null) break;
            NativeWindowEnum.WindowInfo byTitle;
            if (bind == null && NativeWindowEnum.TryFind(cfg.WindowTitle, out byTitle))
                bind = FromWindow(byTitle, "title");
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        if (bind == null) error = "window-not-found";
        return bind != null;
    }

    public static bool IsUsableWindow(IntPtr hwnd)
    {
        return hwnd != IntPtr.Zero && NativeWindowEnum.IsWindow(hwnd) &&
               NativeWindowEnum.IsWindowVisible(hwnd) && !NativeWindowEnum.IsIconic(hwnd);
    }

    public static string FormatHwnd(IntPtr hwnd)
    {
        return "0x" + hwnd.ToInt64().ToString("X", CultureInfo.InvariantCulture);
    }

    private static BindResult FromPid(int pid, string source)
    {
        foreach (NativeWindowEnum.WindowInfo w in NativeWindowEnum.ListVisible(500))
            if (w.Pid == pid) return FromWindow(w, source);
        return null;
    }

    private static BindResult FromWindow(NativeWindowEnum.WindowInfo w, string source)
    {
        if (w == null) return null;
        return new BindResult { Hwnd = w.Hwnd, Width = w.Width, Height = w.Height, Source = source, Title = w.Title };
    }

    /// <summary>"0x1A2B" is hex, plain digits are decimal; anything else is no handle.</summary>
    private static IntPtr ParseHwnd(string raw)
    {
        string s = (raw ?? "").Trim();
        long v;
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
            return new IntPtr(v);
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return new IntPtr(v);
        return IntPtr.Zero;
    }
}
