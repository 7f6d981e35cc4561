using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// Live preview: JPEG frames of a monitor, a window or a rectangle at the asked rate and width,
/// written in turn to three files in the work dir through NativeScreenshot, each reported through
/// the frame callback; failures go to the error callback, once per distinct message.
/// </summary>
internal sealed class PreviewCapturer : IDisposable
{
    private const int Slots = 3;
    private readonly string _dir;
    private readonly object _lock = new object();
    private Thread _thread;
    private volatile bool _stop;

    public PreviewCapturer(string workDir)
    {
        _dir = Path.Combine(workDir ?? Path.GetTempPath(), "preview");
    }

    public void Start(string videoSource, int monitor, string windowTitle, int maxWidth, int quality, int fps,
        int? rectX, int? rectY, int? rectW, int? rectH,
        Action<string, int, int, double> onFrame, Action<string> onError)
    {
        lock (_lock)
        {
            Stop();
            Directory.CreateDirectory(_dir);
            _stop = false;
            _thread = new Thread(() => Loop(videoSource, monitor, windowTitle, maxWidth, quality, fps,
                rectX, rectY, rectW, rectH, onFrame, onError)) { IsBackground = true, Name = "obleno-preview" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _stop = true;
            Thread t = _thread;
            _thread = null;
            if (t != null && t.IsAlive && t != Thread.CurrentThread)
            {
                try { t.Join(2000); } catch { }
            }
        }
    }

    private void Loop(string videoSource, int monitor, string windowTitle, int maxWidth, int quality, int fps,
        int? rectX, int? rectY, int? rectW, int? rectH,
        Action<string, int, int, double> onFrame, Action<string> onError)
    {
        int interval = 1000 / Math.Max(1, fps);
        long n = 0;
        string lastError = null;
        while (!_stop)
        {
            int started = Environment.TickCount;
            try
            {
                int x, y, w, h;
                if (rectW.HasValue && rectH.HasValue)
                {
                    x = rectX ?? 0; y = rectY ?? 0; w = rectW.Value; h = rectH.Value;
                }
                else if (string.Equals(videoSource, "window", StringComparison.OrdinalIgnoreCase))
                {
                    NativeWindowEnum.WindowInfo win;
                    if (!NativeWindowEnum.TryFind(windowTitle, out win)) throw new InvalidOperationException("window-not-found");
                    x = win.X; y = win.Y; w = win.Width; h = win.Height;
                }
                else
                {
                    MonitorBounds(monitor, out x, out y, out w, out h);
                }
                string path = Path.Combine(_dir, "preview_" + (n++ % Slots) + ".jpg");
                NativeScreenshot.GrabResult r = NativeScreenshot.GrabJpeg(path, x, y, w, h, quality, maxWidth);
                lastError = null;
                if (!_stop && onFrame != null) onFrame(r.Path, r.Width, r.Height, h > 0 ? (double)w / h : 1.777);
            }
            catch (Exception ex)
            {
                if (ex.Message != lastError && onError != null) onError(ex.Message);
                lastError = ex.Message;
                Thread.Sleep(500);
            }
            int wait = interval - (Environment.TickCount - started);
            if (wait > 0) Thread.Sleep(wait);
        }
    }

    /// <summary>One monitor by capture-output index, or the whole desktop for all monitors.</summary>
    private static void MonitorBounds(int monitor, out int x, out int y, out int w, out int h)
    {
        List<NativeDpi.MonitorRect> mons = NativeDpi.TryListMonitorRects();
        if (mons == null || mons.Count == 0) throw new InvalidOperationException("no-monitors");
        if (FfmpegMonitorPlan.IsAll(monitor))
        {
            int l = int.MaxValue, t = int.MaxValue, r = int.MinValue, b = int.MinValue;
            foreach (NativeDpi.MonitorRect m in mons)
            {
                l = Math.Min(l, m.X); t = Math.Min(t, m.Y);
                r = Math.Max(r, m.X + m.W); b = Math.Max(b, m.Y + m.H);
            }
            x = l; y = t; w = r - l; h = b - t;
            return;
        }
        NativeDpi.MonitorRect mon = monitor >= 0 && monitor < mons.Count ? mons[monitor] : mons[0];
        x = mon.X; y = mon.Y; w = mon.W; h = mon.H;
    }

    public void Dispose()
    {
        Stop();
    }
}
