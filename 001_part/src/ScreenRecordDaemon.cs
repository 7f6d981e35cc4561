using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ScreenRecordDaemon
{
    private static IRecordBackend Backend;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
    private static readonly object Gate = new object();
    private static volatile bool Running = true;
    private static Timer StatusTimer;

    private static int Main(string[] args)
    {
        // Setting the console encoding can throw when no console is attached, which is why failure
        // here is ignored.
        try { Console.OutputEncoding = Encoding.UTF8; Console.InputEncoding = Encoding.UTF8; } catch { }
        string work = Environment.GetEnvironmentVariable("OBLENO_REC_WORK");
        // With no override from the environment, the work directory is a fixed folder under the
        // user's temp path. CreateDirectory does nothing if it already exists.
        if (string.IsNullOrWhiteSpace(work)) work = Path.Combine(Path.GetTempPath(), "obleno-rec");
        Directory.CreateDirectory(work);
        Backend = RecordBackendFactory.Create(work);
        Emit(new Dictionary<string, object> { { "type", "ready" }, { "backend", Backend.Name }, { "workDir", work } });
        StatusTimer = new Timer((_) =>
        {
            // The timer keeps firing on a pool thread until it is disposed. This check stops
            // status lines once a quit command has cleared Running.
            if (!Running) return;
            try
            {
                RecordStatus st = Backend.GetStatus();
                Emit(new Dictionary<string, object>
                {
                    { "type", "state" },
                    { "recording", st.Recording },
                    { "buffering", st.Buffering },
                    { "secondsBuffered", st.SecondsBuffered },
                    { "droppedFrames", st.DroppedFrames },
                    { "encoder", st.Encoder ?? "" },
                    { "backend", Backend.Name }
                });
            }
            catch { }
        }, null, 1000, 1000);
        string line;
        // The loop ends on a shutdown or quit command, or when standard input reaches end of
        // stream and ReadLine returns null.
        while (Running && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            try { HandleLine(line); }
            catch (Exception e) { EmitError("exception", e.Message); }
        }
        Shutdown();
        return 0;
    }

    private static void HandleLine(string line)
    {
        Dictionary<string, object> cmd;
        try { cmd = Json.Deserialize<Dictionary<string, object>>(line); }
        catch { EmitError("bad-json", "invalid command"); return; }
        string name = Str(cmd, "cmd");
        // Every command runs under Gate, and Shutdown takes the same lock, so the backend is never
        // disposed while a command is still using it.
        lock (Gate)
        {
            switch (name)
            {
                case "ping":
                    Emit(new Dictionary<string, object> { { "type", "pong" } });
                    break;
                case "status":
                {
                    RecordStatus st = Backend.GetStatus();
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "state" },
                        { "recording", st.Recording },
                        { "buffering", st.Buffering },
                        { "secondsBuffered", st.SecondsBuffered },
                        { "droppedFrames", st.DroppedFrames },
                        { "encoder", st.Encoder ?? "" },
                        { "backend", Backend.Name }
                    });
                    break;
                }
                case "configure":
                    Backend.Configure(MergeConfig(cmd));
                    Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "configure" } });
                    break;
                case "start_buffer":
                    Backend.Configure(MergeConfig(cmd));
                    Backend.StartBuffer();
                    Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "start_buffer" } });
                    break;
                case "stop_buffer":
                    Backend.StopBuffer();
                    Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "stop_buffer" } });
                    break;
                case "start_recording":
                {
                    Backend.Configure(MergeConfig(cmd));
                    string path = Str(cmd, "path");
                    if (string.IsNullOrWhiteSpace(path)) { EmitError("bad-path", "path required"); break; }
                    Backend.StartRecording(path);
                    Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "start_recording" }, { "path", path } });
                    break;
                }
                case "stop_recording":
                {
                    // Duration is read before StopRecording, because once recording stops the
                    // backend status no longer describes the finished clip.
                    double dur = Backend.GetStatus().SecondsRecording;
                    string outPath = Backend.StopRecording();
                    Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "stop_recording" }, { "path", outPath ?? "" } });
                    if (!string.IsNullOrEmpty(outPath))
                        Emit(new Dictionary<string, object> { { "type", "saved" }, { "path", outPath }, { "kind", "recording" }, { "durationSec", dur } });
                    break;
                }
                case "save_replay":
                {
                    string path = Str(cmd, "path");
                    if (string.IsNullOrWhiteSpace(path)) { EmitError("bad-path", "path required"); break; }
                    string outPath = Backend.SaveReplay(path);
                    if (string.IsNullOrEmpty(outPath)) { EmitError("save-failed", "replay buffer empty or save failed"); break; }
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "saved" }, { "path", outPath }, { "kind", "replay" },
                        { "durationSec", Backend.GetStatus().SecondsBuffered }
                    });
                    break;
                }
                case "shutdown":
                case "quit":
                    // A shutdown command sends no ok reply. The caller sees the process exit once
                    // the read loop ends and Shutdown runs.
                    Running = false;
                    break;
                default:
                    // A line with no "cmd" key gives a null name, so it is reported as unknown-cmd
                    // with an empty message.
                    EmitError("unknown-cmd", name ?? "");
                    break;
            }
        }
    }

    /// <summary>
    /// Every call builds a full config from defaults plus the keys present in this command, so
    /// values sent in earlier commands are not kept.
    /// </summary>
    private static RecordConfig MergeConfig(Dictionary<string, object> cmd)
    {
        bool cap = true;
        // A captureAudio value that cannot be converted, such as a non-boolean string, falls back
        // to true instead of failing the command.
        try { if (cmd != null && cmd.ContainsKey("captureAudio") && cmd["captureAudio"] != null) cap = Convert.ToBoolean(cmd["captureAudio"]); }
        catch { cap = true; }
        return new RecordConfig
        {
            Fps = ClampInt(cmd, "fps", 30, 10, 60),
            BitrateKbps = ClampInt(cmd, "bitrate", 8000, 1000, 40000),
            Quality = Str(cmd, "quality") ?? "medium",
            BufferMinutes = ClampDouble(cmd, "minutes", 5, 0.5, 30),
            SegmentSeconds = ClampInt(cmd, "segmentSeconds", 3, 2, 10),
            Monitor = ClampInt(cmd, "monitor", 0, 0, 8),
            CaptureAudio = cap
        };
    }

    private static void Shutdown()
    {
        // The timer is disposed first so no status callback touches the backend while it is being
        // disposed.
        try { if (StatusTimer != null) StatusTimer.Dispose(); } catch { }
        lock (Gate)
        {
            try { if (Backend != null) Backend.Dispose(); } catch { }
        }
    }

    private static void Emit(Dictionary<string, object> obj)
    {
        Console.WriteLine(Json.Serialize(obj));
    }

    private static void EmitError(string code, string message)
    {
        Emit(new Dictionary<string, object> { { "type", "error" }, { "code", code ?? "" }, { "message", message ?? "" } });
    }

    private static string Str(Dictionary<string, object> d, string key)
    {
        if (d == null || !d.ContainsKey(key) || d[key] == null) return null;
        return Convert.ToString(d[key]);
    }

    private static int ClampInt(Dictionary<string, object> d, string key, int def, int min, int max)
    {
        // Convert.ToInt32 rounds fractional JSON numbers, so 29.6 becomes 30. Strings that cannot
        // be parsed fall back to the default.
        try { if (d != null && d.ContainsKey(key) && d[key] != null) { int v = Convert.ToInt32(d[key]); if (v < min) return min; if (v > max) return max; return v; } }
        catch { }
        return def;
    }

    private static double ClampDouble(Dictionary<string, object> d, string key, double def, double min, double max)
    {
        try { if (d != null && d.ContainsKey(key) && d[key] != null) { double v = Convert.ToDouble(d[key]); if (v < min) return min; if (v > max) return max; return v; } }
        catch { }
        return def;
    }
}

internal sealed class RecordConfig
{
    public int Fps = 30;
    public int BitrateKbps = 8000;
    public string Quality = "medium";
    public double BufferMinutes = 5;
    public int SegmentSeconds = 3;
    public int Monitor;
    public bool CaptureAudio = true;
}

internal sealed class RecordStatus
{
    public bool Recording;
    public bool Buffering;
    public double SecondsBuffered;
    public double SecondsRecording;
    public int DroppedFrames;
    public string Encoder;
}

internal static class RecordBackendFactory
{
    /// <summary>
    /// Backends are tried in a fixed order. DxgiMfRecordBackend is the last fallback and is built
    /// without a TryCreate check.
    /// </summary>
    public static IRecordBackend Create(string workDir)
    {
        NativeRecordBackend native = NativeRecordBackend.TryCreate(workDir);
        if (native != null) return native;
        FfmpegRecordBackend ffmpeg = FfmpegRecordBackend.TryCreate(workDir);
        if (ffmpeg != null) return ffmpeg;
        return new DxgiMfRecordBackend(workDir);
    }
}
