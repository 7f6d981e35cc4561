/*
 * Bridges the recording backend interface to a native library through P/Invoke. TryCreate looks
 * for the DLL next to the executable and then in a native subfolder. It adds that folder to the
 * DLL search path and calls sr_init, returning null on any failure. The start calls push the
 * stored config before starting. GetStatus reads state back through out parameters and a
 * caller-sized StringBuilder, and both health checks are derived from that status. Dispose calls
 * sr_shutdown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class NativeRecordBackend : IRecordBackend
{
    private readonly string _workDir;
    private RecordConfig _cfg = new RecordConfig();

    private const string Dll = "ScreenRecordNative.dll";

    /// <summary>
    /// Marshals workDir as an ANSI string, whereas the path-taking recording functions below pass
    /// UTF-16.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "sr_init")]
    private static extern int sr_init(string workDir);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sr_configure")]
    private static extern int sr_configure(int fps, int bitrateKbps, double bufferMinutes, int segmentSeconds, int monitor);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sr_start_buffer")]
    private static extern int sr_start_buffer();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sr_stop_buffer")]
    private static extern int sr_stop_buffer();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "sr_start_recording")]
    private static extern int sr_start_recording(string path);
    /// <summary>
    /// Returns a pointer to a UTF-16 string, which StopRecording reads. Zero means no file.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "sr_stop_recording")]
    private static extern IntPtr sr_stop_recording();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "sr_save_replay")]
    private static extern int sr_save_replay(string path);
    /// <summary>
    /// The encoder name is written into the caller's buffer, limited to encoderCap characters.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sr_get_status")]
    private static extern int sr_get_status(out int recording, out int buffering, out double secondsBuffered, out int dropped,
        StringBuilder encoder, int encoderCap);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sr_shutdown")]
    private static extern void sr_shutdown();
    /// <summary>
    /// The DllImport names only the file, and the library is loaded on the first P/Invoke call. A
    /// copy in the native subfolder is therefore found only if SetDllDirectory adds that folder
    /// before sr_init runs.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// Private, so every instance comes from TryCreate and has passed sr_init.
    /// </summary>
    private NativeRecordBackend(string workDir) { _workDir = workDir; }

    public string Name { get { return "native-dxgi"; } }

    public static NativeRecordBackend TryCreate(string workDir)
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var dll = Path.Combine(baseDir, Dll);
            if (!File.Exists(dll))
                dll = Path.Combine(baseDir, "native", Dll);
            if (!File.Exists(dll))
                return null;

            SetDllDirectory(Path.GetDirectoryName(dll));
            var bridge = new NativeRecordBackend(workDir);
            // Any nonzero result counts as failure.
            if (sr_init(workDir) != 0)
                return null;
            return bridge;
        }
        catch
        {
            return null;
        }
    }

    public void Configure(RecordConfig cfg)
    {
        // A null cfg keeps the previous config. The config is sent to the library on every call,
        // and sr_configure's result is not checked.
        _cfg = cfg ?? _cfg;
        sr_configure(_cfg.Fps, _cfg.BitrateKbps, _cfg.BufferMinutes, _cfg.SegmentSeconds, _cfg.Monitor);
    }

    public void StartBuffer()
    {
        // Re-sends the current settings before starting. If Configure was never called, these are
        // the defaults from new RecordConfig().
        Configure(_cfg);
        if (sr_start_buffer() != 0)
            throw new InvalidOperationException("sr_start_buffer failed");
    }

    public void StopBuffer() { sr_stop_buffer(); }

    public void StartRecording(string path)
    {
        Configure(_cfg);
        // Any nonzero result from the native start throws, so callers learn of the failure at
        // once.
        if (sr_start_recording(path) != 0)
            throw new InvalidOperationException("sr_start_recording failed");
    }

    public string StopRecording()
    {
        var p = sr_stop_recording();
        // A zero pointer means the native side returned no path, and null is reported.
        if (p == IntPtr.Zero) return null;
        return Marshal.PtrToStringUni(p);
    }

    public string SaveReplay(string path)
    {
        // Success needs both a zero result and the file actually existing at path.
        if (sr_save_replay(path) != 0) return null;
        return File.Exists(path) ? path : null;
    }

    public RecordStatus GetStatus()
    {
        int rec, buf, dropped;
        double secs;
        // The buffer capacity of 64 characters is passed as encoderCap.
        var enc = new StringBuilder(64);
        sr_get_status(out rec, out buf, out secs, out dropped, enc, enc.Capacity);
        // The native status has no byte counts or write age, so CaptureBytes is 0 and
        // LastWriteAgeMs is -1. Capture counts as healthy whenever either recording or buffering
        // is active.
        return new RecordStatus
        {
            Recording = rec != 0,
            Buffering = buf != 0,
            SecondsBuffered = secs,
            DroppedFrames = dropped,
            Encoder = enc.ToString(),
            CaptureHealthy = rec != 0 || buf != 0,
            CaptureBytes = 0,
            LastWriteAgeMs = -1,
            CaptureFault = null
        };
    }

    /// <summary>
    /// Healthy means every requested mode is active. With wantBuffer true and Buffering false the
    /// result is false, and with both flags false it is true.
    /// </summary>
    public bool EnsureCaptureHealthy(bool wantBuffer, bool wantRecording)
    {
        var s = GetStatus();
        if (wantBuffer && !s.Buffering) return false;
        if (wantRecording && !s.Recording) return false;
        return true;
    }

    public bool QuickCaptureStarted(bool wantBuffer, bool wantRecording)
    {
        return EnsureCaptureHealthy(wantBuffer, wantRecording);
    }

    public void Dispose()
    {
        // Exceptions are swallowed so Dispose does not throw, for example when the library cannot
        // be loaded.
        try { sr_shutdown(); } catch { }
    }
}
