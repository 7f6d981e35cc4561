using System;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

/// <summary>Оценка громкости микрофона (0..1) без WAV при записи — короткий capture по запросу.</summary>
internal static class MicVuMeter
{
    private static readonly object Gate = new object();
    private static WasapiCapture Capture;
    private static string DeviceId = "";
    private static double PcmPeak;
    private static long LastTouchMs;
    private static System.Threading.Timer Watchdog;
    private static bool IsFloatFormat;

    private static long MonoMs()
    {
        // Stopwatch ticks give a monotonic millisecond clock, unaffected by wall-clock changes or
        // TickCount wraparound.
        return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    /// <summary>
    /// Each call keeps the meter alive. Without Touch for 4 s, the 2 s watchdog stops the capture.
    /// </summary>
    public static void Touch(string deviceId, MMDevice deviceHint)
    {
        lock (Gate)
        {
            LastTouchMs = MonoMs();
            if (Watchdog == null)
                Watchdog = new System.Threading.Timer(WatchdogTick, null, 2000, 2000);

            string wantId = (deviceId ?? "").Trim();
            // Device ids compare case-insensitively. An empty id selects the default capture
            // endpoint.
            if (Capture != null && string.Equals(DeviceId, wantId, StringComparison.OrdinalIgnoreCase))
                return;
            Stop_NoLock();
            try
            {
                MMDevice dev = deviceHint;
                // The hint is used only when no id is requested or when its ID matches the
                // requested one.
                if (dev == null || (!string.IsNullOrEmpty(wantId) &&
                    !string.Equals(dev.ID ?? "", wantId, StringComparison.OrdinalIgnoreCase)))
                {
                    MMDeviceEnumerator en = new MMDeviceEnumerator();
                    if (!string.IsNullOrWhiteSpace(wantId)) dev = en.GetDevice(wantId);
                    else dev = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                }
                if (dev == null) return;
                WasapiCapture cap = new WasapiCapture(dev, true, 50);
                // Held at once, so the catch below disposes it if subscribing or starting throws.
                Capture = cap;
                // Only the IeeeFloat tag selects float parsing. Every other format is read as
                // 16-bit samples.
                IsFloatFormat = cap.WaveFormat != null && cap.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat;
                cap.DataAvailable += OnData;
                cap.StartRecording();
                DeviceId = wantId;
                PcmPeak = 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[wasapi] mic vu start: " + ex.Message);
                Stop_NoLock();
            }
        }
    }

    public static double ReadPeak()
    {
        lock (Gate)
        {
            return Math.Max(0, Math.Min(1, PcmPeak));
        }
    }

    public static void Shutdown()
    {
        lock (Gate)
        {
            Stop_NoLock();
            if (Watchdog != null) { try { Watchdog.Dispose(); } catch { } Watchdog = null; }
        }
    }

    private static void WatchdogTick(object state)
    {
        try { StopIfIdle(); } catch { }
    }

    private static void OnData(object sender, WaveInEventArgs e)
    {
        try
        {
            if (e == null || e.Buffer == null || e.BytesRecorded < 2) return;
            int n = e.BytesRecorded;
            byte[] buf = e.Buffer;
            double mx = 0;
            if (IsFloatFormat)
            {
                float pk = 0f;
                for (int i = 0; i + 3 < n; i += 4)
                {
                    float f = BitConverter.ToSingle(buf, i);
                    float a = f < 0 ? -f : f;
                    if (a > pk) pk = a;
                }
                mx = Math.Min(1.0, pk);
            }
            else
            {
                int pk = 0;
                for (int i = 0; i + 1 < n; i += 2)
                {
                    short s = (short)(buf[i] | (buf[i + 1] << 8));
                    int a = s < 0 ? -s : s;
                    if (a > pk) pk = a;
                }
                mx = Math.Min(1, pk / 32767.0);
            }

            lock (Gate)
            {
                // The meter decays geometrically instead of dropping to each new block's peak, so
                // it falls smoothly. After a loud block at 1.0, three quiet blocks leave about
                // 0.72^3 ≈ 0.37.
                PcmPeak = Math.Max(mx, PcmPeak * 0.72);
            }
        }
        catch { }
    }

    private static void Stop_NoLock()
    {
        WasapiCapture cap = Capture;
        Capture = null;
        DeviceId = "";
        PcmPeak = 0;
        if (cap == null) return;
        try { cap.DataAvailable -= OnData; } catch { }
        try { cap.StopRecording(); } catch { }
        try { cap.Dispose(); } catch { }
    }

    private static void StopIfIdle()
    {
        lock (Gate)
        {
            if (Capture == null) return;
            // The capture is stopped after 4 s without Touch, and it is checked every 2 s, so it
            // runs for at most about 6 s after the last Touch.
            if (MonoMs() - LastTouchMs < 4000) return;
            Stop_NoLock();
        }
    }
}
