/*
 * Captures one window as raw BGRA video frames and streams them through a single-client outbound
 * named pipe. Start resolves the window through WindowCaptureBind, rounds its size down to even
 * numbers, and picks the WinRT pump when it starts or GDI otherwise. It then launches two
 * background threads: ConnectLoop waits for the pipe client and signals _ready, while CaptureLoop
 * grabs frames on a fixed schedule and writes them only once a client is connected. Stop tears
 * down the pump, the pipe and both threads, and Start calls it first so one instance can be
 * started again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Graphics.Capture;

/// <summary>
/// Video-only capture backend for window mode.
///
/// Binds to the target window, pulls frames through the WinRT frame pump
/// when it can be started and falls back to PrintWindow/BitBlt otherwise,
/// then writes BGRA frames to a named pipe for the encoder to read.
/// Rate is clamped to 10..60 fps (30 by default).
/// </summary>
internal sealed class WgcWindowCapture : IDisposable {
    private const int SRCCOPY = 0x00CC0020;
    private const uint PW_RENDERFULLCONTENT = 2;

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindowDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int w, int h);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdi);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    private readonly string _pipeName;
    private readonly int _fps;
    private readonly ManualResetEvent _ready = new ManualResetEvent(false);
    private readonly object _writeLock = new object();
    private NamedPipeServerStream _pipe;
    private Thread _thread;
    private Thread _connectThread;
    private volatile bool _stop;
    private volatile bool _pipeReady;
    private IntPtr _hwnd;
    private RecordConfig _cfg;
    private int _width;
    private int _height;
    private int _blackStreak;
    private string _lastError;
    private string _pumpKind = "gdi";

    public string PipePath { get { return @"\\.\pipe\" + _pipeName; } }

    public int Width { get { return _width; } }
    public int Height { get { return _height; } }
    public int Fps { get { return _fps; } }
    public bool Running { get; private set; }
    public string LastError { get { return _lastError; } }
    public string PumpKind { get { return _pumpKind; } }

    public WgcWindowCapture(string pipeName, int fps) {
        _pipeName = string.IsNullOrWhiteSpace(pipeName)
            ? "obleno_wgc_" + ProcessId()
            : pipeName.Trim();
        // A zero or negative rate becomes 30, and the rest is clamped: 5 gives 10 and 120 gives
        // 60.
        _fps = Math.Max(10, Math.Min(60, fps <= 0 ? 30 : fps));
    }

    private static string ProcessId() {
        try { return Process.GetCurrentProcess().Id.ToString(); }
        catch { return "0"; }
    }

    /// <summary>
    /// Returns false without starting any thread when the window cannot be resolved or the pipe
    /// cannot be created. In both cases LastError holds the reason.
    /// </summary>
    public bool Start(RecordConfig cfg) {
        // Stopping first releases any previous pump, pipe and threads, so repeated Start calls do
        // not leak them.
        Stop();
        _cfg = cfg ?? new RecordConfig();
        _stop = false;
        _pipeReady = false;
        _lastError = null;
        _blackStreak = 0;
        _pumpKind = "gdi";
        // _ready stays unsignalled until ConnectLoop sees a client, so WaitReady blocks for this
        // session only.
        _ready.Reset();

        WindowCaptureBind.BindResult bind;
        string resolveErr;
        if (!WindowCaptureBind.TryResolve(_cfg, out bind, out resolveErr) || bind == null) {
            // The not-found case gets a user-facing message. Any other resolver error is passed
            // through as is, or "bind-failed" when there is none.
            _lastError = resolveErr == "window-not-found"
                ? "Окно для захвата не найдено (HWND/PID). Откройте игру в оконном/безрамочном режиме."
                : (resolveErr ?? "bind-failed");
            Console.Error.WriteLine("[wgc] bind failed: " + _lastError);
            return false;
        }

        _hwnd = bind.Hwnd;
        _width = Math.Max(2, bind.Width);
        _height = Math.Max(2, bind.Height);
        // Dimensions are rounded down to even numbers, with a floor of 2. For example, a 1365x767
        // window becomes 1364x766, and a width of 1 becomes 2.
        _width -= _width % 2;
        _height -= _height % 2;
        if (_width < 2) _width = 2;
        if (_height < 2) _height = 2;

        WgcWinrtFramePump winrt;
        string winrtErr;
        if (WgcWinrtFramePump.TryStart(_hwnd, out winrt, out winrtErr)) {
            _winrt = winrt;
            _pumpKind = "winrt";
            Console.Error.WriteLine("[wgc] start hwnd=" + WindowCaptureBind.FormatHwnd(_hwnd) +
                " " + _width + "x" + _height + " @" + _fps +
                " via=winrt bind=" + bind.Source + " title=" + (bind.Title ?? ""));
        } else {
            _winrt = null;
            _pumpKind = "gdi";
            Console.Error.WriteLine("[wgc] start hwnd=" + WindowCaptureBind.FormatHwnd(_hwnd) +
                " " + _width + "x" + _height + " @" + _fps +
                " via=gdi (winrt: " + (winrtErr ?? "?") + ") bind=" + bind.Source +
                " title=" + (bind.Title ?? ""));
        }

        try {
            // Creates a one-instance, write-only pipe with 1 MiB in and out buffers. Each frame is
            // written as bare pixel bytes with no header, so the reader must already know the
            // width, height and 4-byte BGRA layout.
            _pipe = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.Out,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                1024 * 1024,
                1024 * 1024);
        } catch (Exception ex) {
            _lastError = "pipe: " + ex.Message;
            // The pump started above is released here because no capture thread will own it after
            // this early return.
            DisposeWinrt();
            return false;
        }

        // Running is set before the threads start. Stop clears it and sets _stop, which ends both
        // loops.
        Running = true;
        _connectThread = new Thread(ConnectLoop) {
            IsBackground = true, Name = "obleno-wgc-connect"
        };
        _connectThread.Start();

        _thread = new Thread(CaptureLoop) {
            IsBackground = true, Name = "obleno-wgc-cap"
        };
        _thread.Start();
        return true;
    }

    /// <summary>
    /// Blocks until a client opens the pipe. Stop disposes the pipe, which makes this wait throw;
    /// _stop is already set by then, so no error is recorded.
    /// </summary>
    private void ConnectLoop() {
        try {
            _pipe.WaitForConnection();
            _pipeReady = true;
            _ready.Set();
            Console.Error.WriteLine("[wgc] ffmpeg connected");
        } catch (Exception ex) {
            if (!_stop) {
                _lastError = "pipe-connect: " + ex.Message;
                Console.Error.WriteLine("[wgc] " + _lastError);
            }
        }
    }

    /// <summary>
    /// Null whenever the GDI path is in use. DisposeWinrt clears it when the WinRT pump fails or is
    /// stopped.
    /// </summary>
    private WgcWinrtFramePump _winrt;

    /// <summary>
    /// Each pass revalidates the window, obtains a frame, checks it for blackness, writes it if a
    /// client is connected, and then sleeps until the next frame is due. For example, at 30 fps
    /// each frame slot is about 33.3 ms.
    /// </summary>
    private void CaptureLoop() {
        TimeSpan frameDur = TimeSpan.FromMilliseconds(1000.0 / _fps);
        DateTime next = DateTime.UtcNow;
        byte[] bgra = null;
        while (!_stop) {
            try {
                // When the window is gone it is resolved again from the same config. If that
                // fails, the loop retries every 200 ms without producing frames.
                if (!WindowCaptureBind.IsUsableWindow(_hwnd)) {
                    WindowCaptureBind.BindResult rebind;
                    string err;
                    if (WindowCaptureBind.TryResolve(_cfg, out rebind, out err) && rebind != null) {
                        _hwnd = rebind.Hwnd;
                        int w2 = Math.Max(2, rebind.Width);
                        w2 -= w2 % 2;
                        int h2 = Math.Max(2, rebind.Height);
                        h2 -= h2 % 2;
                        // _width and _height are not updated here, so every frame keeps the size
                        // chosen in Start; a size change is only logged.
                        if (w2 != _width || h2 != _height) {
                            Console.Error.WriteLine("[wgc] size change " + _width + "x" + _height +
                                " → " + w2 + "x" + h2 +
                                " (ffmpeg keeps initial size; letterbox/crop in blit)");
                        }
                        if (_winrt != null) {
                            string rebindErr;
                            if (!_winrt.TryRebind(_hwnd, out rebindErr)) {
                                Console.Error.WriteLine("[wgc] winrt rebind failed (" +
                                    (rebindErr ?? "?") + "), fallback gdi");
                                DisposeWinrt();
                                _pumpKind = "gdi";
                            }
                        }
                        Console.Error.WriteLine("[wgc] rebound via " + rebind.Source +
                            " pump=" + _pumpKind);
                    } else {
                        _lastError = "Окно потеряно во время записи (exclusive fullscreen?).";
                        Console.Error.WriteLine("[wgc] " + _lastError);
                        Thread.Sleep(200);
                        continue;
                    }
                }

                bool got = false;
                // If the WinRT pump is still running but has no frame ready, got stays false, and
                // this frame is taken through GDI instead.
                if (_winrt != null && _pumpKind == "winrt") {
                    if (_winrt.TryGetLatestBgra(_width, _height, ref bgra)) {
                        got = true;
                    } else if (!_winrt.IsRunning) {
                        Console.Error.WriteLine("[wgc] winrt stopped (" +
                            (_winrt.LastError ?? "?") + "), fallback gdi");
                        DisposeWinrt();
                        _pumpKind = "gdi";
                    }
                }
                if (!got) {
                    // When GDI also fails, the loop waits 16 ms and tries again without advancing
                    // the frame schedule.
                    if (!TryGrabBgra(_hwnd, _width, _height, ref bgra)) {
                        Thread.Sleep(16);
                        continue;
                    }
                }

                if (IsMostlyBlack(bgra)) {
                    _blackStreak++;
                    // The warning is set only when the streak reaches exactly 45 frames. It is not
                    // repeated until a non-black frame resets the count.
                    if (_blackStreak == 45 /* ~1.5s @30 */) {
                        _lastError = "Кадр чёрный — возможен exclusive fullscreen (WGC/GDI его не видят). Включите оконный/безрамочный режим.";
                        Console.Error.WriteLine("[wgc] " + _lastError);
                    }
                } else {
                    _blackStreak = 0;
                }

                if (_pipeReady && _pipe != null && _pipe.IsConnected) {
                    bool locked = false;
                    try {
                        // Monitor.Enter with the ref flag ensures the lock is released only if it
                        // was actually taken.
                        Monitor.Enter(_writeLock, ref locked);
                        try {
                            _pipe.Write(bgra, 0, bgra.Length);
                        } catch {
                            // A failed write clears _pipeReady. Only ConnectLoop sets it again, so
                            // frames stop being written for the rest of this session.
                            if (!_stop) _pipeReady = false;
                        }
                    } finally {
                        if (locked) Monitor.Exit(_writeLock);
                    }
                }

                // Frames are scheduled on an absolute timeline so that sleep jitter does not build
                // up. The sleep lasts until the next frame is due (at most one frame, 100 ms at
                // 10 fps), and falling more than 200 ms behind resets the schedule instead of
                // bursting frames to catch up.
                next = next.Add(frameDur);
                int sleepMs = (int)(next - DateTime.UtcNow).TotalMilliseconds;
                // A sleep of 1 ms or less is skipped. Between 1 ms and 200 ms late, the loop runs
                // immediately to catch up.
                if (sleepMs > 1) Thread.Sleep(sleepMs);
                else if (sleepMs < -200) next = DateTime.UtcNow;
            } catch (Exception ex) {
                if (!_stop) {
                    _lastError = ex.Message;
                    Console.Error.WriteLine("[wgc] loop: " + ex.Message);
                }
                // A 50 ms pause keeps a repeating exception from spinning the loop.
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Sparse luminance probe (cheap).
    /// </summary>
    private static bool IsMostlyBlack(byte[] bgra) {
        // Null or tiny buffers count as black.
        if (bgra == null || bgra.Length < 16) return true;
        // The step is a whole number of pixels, chosen to give about 200 samples with a minimum of
        // 16 pixels. A 1920x1080 frame has 2,073,600 pixels, so the step is 10,368 pixels (41,472
        // bytes). A 40x40 frame uses the 16-pixel floor and gives 100 samples.
        int step = Math.Max(16, bgra.Length / 4 / 200) * 4;
        int lit = 0, sampled = 0;
        for (int i = 0; i + 2 < bgra.Length; i += step) {
            sampled++;
            // A sampled pixel counts as lit if any of its blue, green or red bytes is above 18;
            // alpha is ignored.
            if (bgra[i] > 18 || bgra[i + 1] > 18 || bgra[i + 2] > 18) lit++;
        }
        // The frame is black when fewer than 5% of samples are lit: for example, 9 lit out of 200
        // gives 180 < 200, which is black.
        return sampled > 0 && lit * 20 < sampled;
    }

    /// <summary>
    /// Reuses the caller's buffer when it already holds width*height*4 bytes, and otherwise
    /// replaces it. Returns false on any failure, leaving the buffer contents undefined.
    /// </summary>
    private static bool TryGrabBgra(IntPtr hwnd, int width, int height, ref byte[] bgra) {
        int need = width * height * 4;
        if (bgra == null || bgra.Length != need) bgra = new byte[need];
        IntPtr wdc = IntPtr.Zero, mdc = IntPtr.Zero, hBmp = IntPtr.Zero, old = IntPtr.Zero;
        try {
            wdc = GetWindowDC(hwnd);
            if (wdc == IntPtr.Zero) return false;
            mdc = CreateCompatibleDC(wdc);
            hBmp = CreateCompatibleBitmap(wdc, width, height);
            if (mdc == IntPtr.Zero || hBmp == IntPtr.Zero) return false;
            old = SelectObject(mdc, hBmp);
            // PrintWindow renders into the memory DC; only when it reports failure is the window
            // DC copied with BitBlt.
            bool paint = PrintWindow(hwnd, mdc, PW_RENDERFULLCONTENT);
            if (!paint) {
                BitBlt(mdc, 0, 0, width, height, wdc, 0, 0, SRCCOPY);
            }
            // When the captured bitmap's size differs from the requested size, it is scaled to
            // width x height so the output buffer always matches the pipe frame size.
            using (Bitmap bmp = Image.FromHbitmap(hBmp)) {
                if (bmp.Width != width || bmp.Height != height) {
                    using (Bitmap resized = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
                        using (Graphics g = Graphics.FromImage(resized)) {
                            g.DrawImage(bmp, 0, 0, width, height);
                            CopyBgra(resized, bgra);
                        }
                    }
                } else {
                    CopyBgra(bmp, bgra);
                }
            }
            return true;
        } catch {
            return false;
        } finally {
            // The previous object is selected back before the bitmap is deleted, because GDI
            // cannot delete a bitmap that is still selected into a DC. The remaining handles are
            // then freed in reverse order of creation.
            if (old != IntPtr.Zero && mdc != IntPtr.Zero) SelectObject(mdc, old);
            if (hBmp != IntPtr.Zero) DeleteObject(hBmp);
            if (mdc != IntPtr.Zero) DeleteDC(mdc);
            if (wdc != IntPtr.Zero) ReleaseDC(hwnd, wdc);
        }
    }

    /// <summary>
    /// GDI buffer → BGRA top-down (aligned/unaligned Stride-safe).
    /// </summary>
    private static void CopyBgra(Bitmap bmp, byte[] dst) {
        // dst must hold at least Width*Height*4 bytes. In memory, Format32bppArgb stores each
        // pixel as B, G, R, A, which gives the BGRA byte order directly.
        Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try {
            // Source rows may be padded beyond Width*4, so each row is copied separately into a
            // tightly packed destination row.
            int srcStride = Math.Abs(data.Stride);
            int dstStride = bmp.Width * 4;
            for (int y = 0; y < bmp.Height; y++) {
                Marshal.Copy(data.Scan0 + y * srcStride, dst, y * dstStride, dstStride);
            }
        } finally {
            bmp.UnlockBits(data);
        }
    }

    /// <summary>
    /// Returns true once a pipe client has connected in this session. The timeout is at least 50
    /// ms.
    /// </summary>
    public bool WaitReady(int timeoutMs) {
        return _ready.WaitOne(Math.Max(50, timeoutMs));
    }

    private void DisposeWinrt() {
        if (_winrt != null) {
            try { _winrt.Dispose(); } catch { }
            _winrt = null;
        }
    }

    /// <summary>
    /// The pump and pipe are released before the threads are joined, so a blocked WaitForConnection
    /// or Write can return. The joins are capped at 500 ms and 300 ms, and both threads are
    /// background threads.
    /// </summary>
    public void Stop() {
        _stop = true;
        Running = false;
        DisposeWinrt();
        try {
            if (_pipe != null) {
                try { if (_pipe.IsConnected) _pipe.Disconnect(); } catch { }
                try { _pipe.Dispose(); } catch { }
            }
        } catch { }
        _pipe = null;
        _pipeReady = false;
        Thread t = _thread;
        _thread = null;
        if (t != null && t.IsAlive) {
            try { t.Join(500); } catch { }
        }
        Thread ct = _connectThread;
        _connectThread = null;
        if (ct != null && ct.IsAlive) {
            try { ct.Join(300); } catch { }
        }
    }

    /// <summary>
    /// _ready is disposed here, so Start must not be called after Dispose.
    /// </summary>
    public void Dispose() {
        Stop();
        _ready.Dispose();
    }
}
