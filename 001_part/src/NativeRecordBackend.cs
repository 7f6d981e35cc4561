using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// 录屏后端 B：ScreenRecordNative.dll（DXGI + IMF + ring）
/// </summary>
internal sealed class NativeRecordBackend : IRecordBackend, IDisposable
{
    private const string Dll = "ScreenRecordNative.dll";

    /// <summary>
    /// The work dir is marshalled as ANSI, while the record and replay paths use Unicode.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int sr_init(string workDir);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sr_configure(int fps, int bitrateKbps, double bufferMinutes, int segmentSeconds, int monitor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sr_start_buffer();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sr_stop_buffer();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int sr_start_recording(string path);

    /// <summary>
    /// The returned string is copied without being freed here, so the native side owns that memory.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern IntPtr sr_stop_recording();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int sr_save_replay(string path);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sr_get_status(
        out int recording,
        out int buffering,
        out double secondsBuffered,
        out int dropped,
        StringBuilder encoder,
        int encoderCap);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void sr_shutdown();

    private readonly string _workDir;
    private RecordConfig _cfg = new RecordConfig();

    private NativeRecordBackend(string workDir)
    {
        _workDir = workDir;
    }

    public string Name { get { return "native-dxgi"; } }

    /// <summary>
    /// Looks for the DLL beside the daemon, then in a native subfolder. SetDllDirectory must run
    /// before the first P/Invoke so that load and its dependencies resolve from that folder. A
    /// non-zero init code, or a load failure, returns null.
    /// </summary>
    public static NativeRecordBackend TryCreate(string workDir)
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dll = System.IO.Path.Combine(baseDir, Dll);
            if (!System.IO.File.Exists(dll))
            {
                dll = System.IO.Path.Combine(baseDir, "native", Dll);
            }
            if (!System.IO.File.Exists(dll))
            {
                return null;
            }
            SetDllDirectory(System.IO.Path.GetDirectoryName(dll));
            NativeRecordBackend b = new NativeRecordBackend(workDir);
            int rc = sr_init(workDir);
            if (rc != 0)
            {
                return null;
            }
            return b;
        }
        catch
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// A null config keeps the current one. The sr_configure result is ignored, and unlike the
    /// ffmpeg backend no quality preset is applied.
    /// </summary>
    public void Configure(RecordConfig cfg)
    {
        _cfg = cfg ?? _cfg;
        sr_configure(_cfg.Fps, _cfg.BitrateKbps, _cfg.BufferMinutes, _cfg.SegmentSeconds, _cfg.Monitor);
    }

    public void StartBuffer()
    {
        Configure(_cfg);
        if (sr_start_buffer() != 0)
        {
            throw new InvalidOperationException("sr_start_buffer failed");
        }
    }

    public void StopBuffer()
    {
        sr_stop_buffer();
    }

    public void StartRecording(string path)
    {
        Configure(_cfg);
        if (sr_start_recording(path) != 0)
        {
            throw new InvalidOperationException("sr_start_recording failed");
        }
    }

    public string StopRecording()
    {
        // A null pointer means nothing was recorded, so null is returned.
        IntPtr p = sr_stop_recording();
        if (p == IntPtr.Zero)
        {
            return null;
        }
        return Marshal.PtrToStringUni(p);
    }

    public string SaveReplay(string path)
    {
        int rc = sr_save_replay(path);
        if (rc != 0)
        {
            return null;
        }
        // A zero return code is not trusted alone; the output file must also exist.
        if (!System.IO.File.Exists(path))
        {
            return null;
        }
        return path;
    }

    public RecordStatus GetStatus()
    {
        int rec, buf, dropped;
        double secs;
        // 64 chars is the capacity passed to native code as the encoder buffer limit. The status
        // return code is ignored, so the out values are used as given.
        StringBuilder enc = new StringBuilder(64);
        sr_get_status(out rec, out buf, out secs, out dropped, enc, enc.Capacity);
        return new RecordStatus
        {
            Recording = rec != 0,
            Buffering = buf != 0,
            SecondsBuffered = secs,
            DroppedFrames = dropped,
            Encoder = enc.ToString()
        };
    }

    /// <summary>
    /// Native errors during shutdown are swallowed so disposal never throws.
    /// </summary>
    public void Dispose()
    {
        try { sr_shutdown(); } catch { }
    }
}
