/*
 * Runs a long-lived capture process that takes one JSON command per line and answers with JSON
 * lines. It dispatches each command to a recording backend, a preview capturer, or the screenshot,
 * OCR, window-listing and audio-meter helpers. Main reads commands from stdin, and with --service
 * a background thread also serves a named pipe; both paths feed HandleLine, which runs most
 * commands under the Gate lock so backend calls do not overlap. Every reply and event goes through
 * Emit, which writes the same line to stdout and to the connected pipe client, so neither side
 * sees only its own replies. A timer pushes backend state every 500 ms without taking Gate, and
 * start commands queue a delayed health check that reports capture that did not begin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Persistent capture daemon with mic/system/process audio tracks.
/// NDJSON commands on stdin and/or named pipe \\.\pipe\obleno-capture.
/// </summary>
internal static class ScreenRecordDaemon
{
    /// <summary>
    /// Name of the pipe that PipeServerLoop opens for clients in service mode.
    /// </summary>
    private const string PipeName = "obleno-capture";
    /// <summary>
    /// One serializer both parses commands and writes every output line; MaxJsonLength set to
    /// int.MaxValue removes the serializer's length limit in both directions.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Held by the stdin and pipe threads while they run a synchronous command, by the queued
    /// health checks around each check, and by Shutdown around Backend disposal, so those backend
    /// calls never run at the same time.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Guards PipeWriter and the two output writes, so lines emitted from the timer, worker threads
    /// and command threads are written whole and in the same order to both sinks.
    /// </summary>
    private static readonly object EmitGate = new object();
    /// <summary>
    /// Cleared by a shutdown command or by Shutdown; volatile because the timer, the pipe thread,
    /// the health checks and the stdin loop all read it from different threads.
    /// </summary>
    private static volatile bool Running = true;
    /// <summary>
    /// Assigned once in Main before the timer or pipe thread start; switch commands use it under
    /// Gate, while the status timer and get_audio_levels read it without the lock.
    /// </summary>
    private static IRecordBackend Backend;
    private static bool ServiceMode;
    private static System.Threading.Timer StatusTimer;
    private static PreviewCapturer Preview;
    private static string WorkDir;
    /// <summary>
    /// Writer of the currently connected pipe client, or null; it is replaced and disposed only
    /// under EmitGate, so Emit never writes to it while it is being torn down.
    /// </summary>
    private static StreamWriter PipeWriter;

    /// <summary>
    /// Startup runs in a fixed order: work directory, backend, preview, saved config, then the
    /// ready line, so that the ready line can already name the backend and config path. Only after
    /// that do the timer and pipe thread begin emitting. Returns 0 once the command loops have
    /// ended and Shutdown has run.
    /// </summary>
    private static int Main(string[] args)
    {
        // DPI awareness is best-effort; if it throws, capture keeps the default scaling and
        // startup continues.
        try { NativeDpi.EnablePerMonitorV2(); } catch { }
        try
        {
            // Setting console encodings can throw when no console is attached; output then keeps
            // the default encoding.
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;
        }
        catch { }

        // Any argument equal to --service, in any letter case, turns on service mode; every other
        // argument is ignored.
        for (var i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--service", StringComparison.OrdinalIgnoreCase))
                ServiceMode = true;
        }

        // An unset, empty or whitespace-only variable falls back to the temp folder plus
        // obleno-rec. CreateDirectory does nothing when the folder already exists.
        WorkDir = Environment.GetEnvironmentVariable("OBLENO_REC_WORK") ?? "";
        if (string.IsNullOrWhiteSpace(WorkDir))
            WorkDir = Path.Combine(Path.GetTempPath(), "obleno-rec");
        Directory.CreateDirectory(WorkDir);

        // The backend chosen here decides later whether start commands are refused, through its
        // Name in RefuseIfStubBackend.
        Backend = RecordBackendFactory.Create(WorkDir);
        Preview = new PreviewCapturer(WorkDir);

        // A saved config that fails to load or apply is only logged to stderr; the daemon still
        // starts and announces itself.
        try
        {
            var saved = CaptureConfigStore.LoadOrDefault();
            Backend.Configure(saved);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[config] apply failed: " + ex.Message);
        }

        // The ready line is queued before the timer exists, so a client sees it before the first
        // state line.
        Emit(new Dictionary<string, object>
        {
            { "type", "ready" },
            { "backend", Backend.Name },
            { "workDir", WorkDir },
            { "service", ServiceMode },
            { "configPath", CaptureConfigStore.ConfigPath }
        });

        // The first tick comes after 400 ms and later ticks every 500 ms. The Running check stops
        // state output once shutdown starts, and the catch keeps a throwing tick from escaping
        // onto the thread pool.
        StatusTimer = new System.Threading.Timer(_ =>
        {
            if (!Running) return;
            try { EmitBackendState(); }
            catch { }
        }, null, 400, 500);

        Thread pipeThread = null;
        if (ServiceMode)
        {
            // The pipe thread is a background thread, so it does not keep the process alive while
            // it is blocked waiting for a client.
            pipeThread = new Thread(PipeServerLoop) { IsBackground = true, Name = "obleno-pipe" };
            pipeThread.Start();
        }

        string line;
        try
        {
            // Running is checked only between lines. A quit that arrives over the pipe while this
            // thread is blocked in ReadLine is therefore handled by the shutdown case itself.
            while (Running && (line = Console.ReadLine()) != null)
            {
                // Lines are trimmed and blank lines are skipped. A command that throws is reported
                // as an exception error, and the loop keeps reading.
                line = line.Trim();
                if (line.Length == 0) continue;
                try { HandleLine(line); }
                catch (Exception ex) { EmitError("exception", ex.Message); }
            }
        }
        catch (Exception ex)
        {
            // A stdin read failure ends the loop the same way end of input does.
            Console.Error.WriteLine("[stdin] " + ex.Message);
        }

        // With stdin closed in service mode, the main thread only polls Running every 500 ms until
        // a shutdown command clears it. Without service mode, end of stdin goes straight to
        // Shutdown.
        if (ServiceMode && Running)
        {
            Console.Error.WriteLine("[daemon] stdin closed — service mode keeps running on pipe");
            while (Running) { try { Thread.Sleep(500); } catch { break; } }
        }

        Shutdown();
        return 0;
    }

    /// <summary>
    /// Each call builds a new pipe instance with its own access list. Normally the current user's
    /// SID gets full control; only when reading the current identity throws is read/write granted
    /// to the built-in Users group instead.
    /// </summary>
    private static NamedPipeServerStream CreateCapturePipe()
    {
        var ps = new PipeSecurity();
        try
        {
            var sid = WindowsIdentity.GetCurrent().User;
            if (sid != null)
            {
                ps.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            }
        }
        catch
        {
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadWrite,
                System.Security.AccessControl.AccessControlType.Allow));
        }

        // This allows up to two instances under the name. Byte mode means lines are framed only by
        // newlines, and buffer sizes of 0 leave sizing to the system.
        return new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            2,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            ps);
    }

    /// <summary>
    /// Serves one client at a time: it creates a pipe, waits, reads lines until disconnect, tears
    /// down, pauses 200 ms, and repeats while Running. Pipe lines go to the same HandleLine as
    /// stdin, so Gate orders them against stdin commands.
    /// </summary>
    private static void PipeServerLoop()
    {
        while (Running)
        {
            NamedPipeServerStream ns = null;
            try
            {
                ns = CreateCapturePipe();
                ns.WaitForConnection();
                // Shutdown may have begun while WaitForConnection was blocked, so Running is
                // checked again before the client is served.
                if (!Running) break;

                Console.Error.WriteLine("[pipe] client connected");
                // leaveOpen is true so disposing the reader does not close the pipe; the finally
                // block owns closing it.
                var reader = new StreamReader(ns, Encoding.UTF8, false, 4096, true);
                // UTF8Encoding(false) writes no byte-order mark, so the client's first line starts
                // with JSON. AutoFlush sends each emitted line at once.
                var writer = new StreamWriter(ns, new UTF8Encoding(false));
                writer.AutoFlush = true;
                // Once published, the writer receives every emitted line, including replies to
                // stdin commands and timer state, not only replies to this client.
                lock (EmitGate) PipeWriter = writer;
                string line;
                // Reading ends on end of stream, on a disconnect noticed between lines, or when
                // Running is cleared.
                while (Running && ns.IsConnected && (line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    try { HandleLine(line); }
                    catch (Exception ex) { EmitError("exception", ex.Message); }
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised after shutdown has begun are expected from the teardown and
                // are not logged.
                if (Running) Console.Error.WriteLine("[pipe] " + ex.Message);
            }
            finally
            {
                // The writer is cleared under EmitGate before the pipe is disposed, so a
                // concurrent Emit sees either the live writer or null.
                lock (EmitGate)
                {
                    if (PipeWriter != null)
                    {
                        try { PipeWriter.Dispose(); } catch { }
                        PipeWriter = null;
                    }
                }
                if (ns != null) { try { ns.Dispose(); } catch { } }
            }
            // The pause also applies after a failed create or wait, so repeated failures do not
            // spin the loop.
            try { Thread.Sleep(200); } catch { }
        }
    }

    /// <summary>Snapshot backend state and emit. No lock — StatusTimer cannot queue behind slow grab/configure.</summary>
    private static void EmitBackendState()
    {
        // Backend is null only before Main assigns it; a tick or status request in that window
        // emits nothing.
        if (Backend == null) return;
        var s = Backend.GetStatus();
        // A reported capture fault goes out as a separate capture-stalled error before the state
        // line of the same call.
        if (!string.IsNullOrEmpty(s.CaptureFault))
        {
            EmitError("capture-stalled", s.CaptureFault);
            try
            {
                // Only an FfmpegRecordBackend has its fault cleared here; for any other backend
                // the error repeats on each tick while GetStatus keeps returning it.
                var ff = Backend as FfmpegRecordBackend;
                if (ff != null) ff.ClearCaptureFault();
            }
            catch { }
        }
        // The state line is emitted on every call whether or not there was a fault. Null string
        // fields are sent as "" so clients always get strings.
        Emit(new Dictionary<string, object>
        {
            { "type", "state" },
            { "recording", s.Recording },
            { "buffering", s.Buffering },
            { "secondsBuffered", s.SecondsBuffered },
            { "secondsRecording", s.SecondsRecording },
            { "droppedFrames", s.DroppedFrames },
            { "encoder", s.Encoder ?? "" },
            { "captureInput", s.CaptureInput ?? "" },
            { "mode", s.Mode ?? "" },
            { "backend", Backend.Name },
            { "captureHealthy", s.CaptureHealthy },
            { "captureBytes", s.CaptureBytes },
            { "bufferBytes", s.BufferBytes },
            { "recordingBytes", s.RecordingBytes },
            { "lastWriteAgeMs", s.LastWriteAgeMs }
        });
    }

    /// <summary>
    /// Runs on the thread pool so the start command can reply ok at once. It checks twice: right
    /// away, and again 2200 ms later. Gate is taken only for each check, so other commands can run
    /// during the wait.
    /// </summary>
    private static void QueueCaptureHealthCheck(bool wantBuffer, bool wantRecording)
    {
        ThreadPool.QueueUserWorkItem(delegate(object ignored)
        {
            try
            {
                bool captureAlive;
                lock (Gate)
                {
                    if (!Running || Backend == null) return;
                    captureAlive = Backend.EnsureCaptureHealthy(wantBuffer, wantRecording);
                    EmitBackendState();
                    // When EnsureCaptureHealthy returns false but a wanted mode is already on,
                    // capture is treated as still starting and the delayed check decides.
                    // Otherwise start-failed is emitted now and the delayed check is skipped.
                    if (captureAlive) return;
                    var s = Backend.GetStatus();
                    var keepAlive = (wantBuffer && s.Buffering) || (wantRecording && s.Recording);
                    if (keepAlive)
                    {
                        captureAlive = true;
                    }
                    else
                    {
                        // The recording message is used whenever wantRecording is set, even when
                        // the buffer was also wanted.
                        EmitError("start-failed",
                            wantRecording
                                ? "Запись не пишет видео в файл — проверьте монитор/окно и права"
                                : "Буфер не пишет кадры на диск");
                    }
                }
                if (!captureAlive) return;
                // The sleep happens outside Gate, so commands queued behind the first check are
                // not held for 2.2 s.
                try { Thread.Sleep(2200); } catch { }
                lock (Gate)
                {
                    // Shutdown may have run during the wait; the check then ends without output.
                    if (!Running || Backend == null) return;
                    var stillOk = Backend.EnsureCaptureHealthy(wantBuffer, wantRecording);
                    EmitBackendState();
                    if (stillOk) return;
                    var s2 = Backend.GetStatus();
                    // At the second check a false result alone does not raise an error. An error
                    // needs a wanted mode to have stopped or status to say capture is unhealthy.
                    // For example, wantRecording with Recording true and CaptureHealthy true emits
                    // no error even when stillOk is false.
                    if ((wantRecording && !s2.Recording) || (wantBuffer && !s2.Buffering) || !s2.CaptureHealthy)
                    {
                        EmitError("start-failed",
                            wantRecording
                                ? "Запись не пишет видео в файл — проверьте монитор/окно и права"
                                : "Буфер не пишет кадры на диск");
                    }
                }
            }
            catch (Exception ex)
            {
                // Even the error report is wrapped so nothing escapes the pool thread.
                try { EmitError("exception", ex.Message); } catch { }
            }
        });
    }

    /// <summary>
    /// Parses one line and dispatches on its cmd field. get_audio_levels runs inline without Gate.
    /// test_audio_source, denoise_audio_file and build_voice_profile each start their own
    /// background thread and return at once. Every other command runs to completion under Gate on
    /// the calling thread.
    /// </summary>
    private static void HandleLine(string line)
    {
        Dictionary<string, object> cmd;
        // Text that is not JSON, or JSON that is not an object, fails here and yields bad-json
        // with no further handling.
        try { cmd = Json.Deserialize<Dictionary<string, object>>(line); }
        catch { EmitError("bad-json", "invalid command"); return; }

        var name = Str(cmd, "cmd");
        // Meter polling skips Gate, so level requests are not held up while a slow command owns
        // the lock.
        if (name == "get_audio_levels")
        {
            Emit(GetAudioLevels(cmd));
            return;
        }

        if (name == "test_audio_source")
        {
            FfmpegRecordBackend ff;
            var testCmd = cmd;
            var testReqId = Str(cmd, "reqId") ?? "";
            // Backend is read under Gate only to pick it up. The long work then runs on a new
            // background thread outside the lock, so other commands keep flowing while it runs.
            lock (Gate)
            {
                ff = Backend as FfmpegRecordBackend;
            }
            var worker = new Thread(() =>
            {
                try
                {
                    if (ff == null)
                    {
                        var outFail = new Dictionary<string, object>
                        {
                            { "type", "audio_test_result" },
                            { "ok", false },
                            { "reason", "no-ffmpeg-backend" }
                        };
                        // reqId is added only when the client sent a non-empty one, so a request
                        // without it gets a reply without the key.
                        if (!string.IsNullOrEmpty(testReqId)) outFail["reqId"] = testReqId;
                        Emit(outFail);
                    }
                    else
                    {
                        // The whole command dictionary is handed to the backend, which builds the
                        // full result message.
                        Emit(ff.TestAudioSource(testCmd));
                    }
                }
                catch (Exception ex)
                {
                    // Failure replies keep the same type as successful ones, so the client can
                    // treat both as the answer to its request.
                    var outFail = new Dictionary<string, object>
                    {
                        { "type", "audio_test_result" },
                        { "ok", false },
                        { "reason", ex.Message ?? "test-failed" }
                    };
                    if (!string.IsNullOrEmpty(testReqId)) outFail["reqId"] = testReqId;
                    Emit(outFail);
                }
            }) { IsBackground = true, Name = "obleno-audio-test" };
            worker.Start();
            return;
        }

        if (name == "denoise_audio_file")
        {
            Console.Error.WriteLine("[denoise] HandleLine denoise_audio_file mode=" + Str(cmd, "mode") + " reqId=" + Str(cmd, "reqId"));
            // Flushing stderr at once makes the log entry visible even if the worker later hangs
            // or the process ends.
            try { Console.Error.Flush(); } catch { }
            FfmpegRecordBackend ff;
            var denoiseCmd = cmd;
            lock (Gate)
            {
                ff = Backend as FfmpegRecordBackend;
            }
            var worker = new Thread(() =>
            {
                try
                {
                    if (ff == null)
                    {
                        // Unlike the other two worker commands, denoise failure replies always
                        // carry reqId, sent as "" when none was given.
                        Emit(new Dictionary<string, object>
                        {
                            { "type", "denoise_file_result" },
                            { "ok", false },
                            { "reason", "no-ffmpeg-backend" },
                            { "reqId", Str(denoiseCmd, "reqId") ?? "" }
                        });
                    }
                    else
                    {
                        Emit(ff.DenoiseAudioFile(denoiseCmd));
                    }
                }
                catch (Exception ex)
                {
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "denoise_file_result" },
                        { "ok", false },
                        { "reason", ex.Message ?? "denoise-failed" },
                        { "reqId", Str(denoiseCmd, "reqId") ?? "" }
                    });
                }
            }) { IsBackground = true, Name = "obleno-denoise-file" };
            worker.Start();
            return;
        }

        if (name == "build_voice_profile")
        {
            FfmpegRecordBackend ff;
            var profileCmd = cmd;
            var profileReqId = Str(cmd, "reqId") ?? "";
            lock (Gate)
            {
                ff = Backend as FfmpegRecordBackend;
            }
            var worker = new Thread(() =>
            {
                try
                {
                    if (ff == null)
                    {
                        var outFail = new Dictionary<string, object>
                        {
                            { "type", "voice_profile_result" },
                            { "ok", false },
                            { "reason", "no-ffmpeg-backend" }
                        };
                        // Same reqId rule as audio tests: the key is present only when a non-empty
                        // reqId was sent.
                        if (!string.IsNullOrEmpty(profileReqId)) outFail["reqId"] = profileReqId;
                        Emit(outFail);
                    }
                    else
                    {
                        Emit(ff.BuildVoiceProfile(profileCmd));
                    }
                }
                catch (Exception ex)
                {
                    var outFail = new Dictionary<string, object>
                    {
                        { "type", "voice_profile_result" },
                        { "ok", false },
                        { "reason", ex.Message ?? "profile-failed" }
                    };
                    if (!string.IsNullOrEmpty(profileReqId)) outFail["reqId"] = profileReqId;
                    Emit(outFail);
                }
            }) { IsBackground = true, Name = "obleno-voice-profile" };
            worker.Start();
            return;
        }

        lock (Gate)
        {
            switch (name)
            {
                case "ping":
                    Emit(new Dictionary<string, object> { { "type", "pong" } });
                    break;
                case "status":
                    EmitBackendState();
                    break;
                case "configure":
                    // The merged config is applied first, then the raw command dictionary is saved
                    // rather than the merged result, and only then is ok sent.
                    Backend.Configure(MergeConfig(cmd));
                    CaptureConfigStore.SaveFromDict(cmd);
                    Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "configure" } });
                    break;
                case "reload_config":
                    {
                        // Reloading reapplies the stored file to the backend without writing
                        // anything back.
                        var fileCfg = CaptureConfigStore.LoadOrDefault();
                        Backend.Configure(fileCfg);
                        Emit(new Dictionary<string, object>
                        {
                            { "type", "ok" },
                            { "cmd", "reload_config" },
                            { "configPath", CaptureConfigStore.ConfigPath }
                        });
                        break;
                    }
                case "get_config":
                    // The raw stored text is returned as read, so the client sees exactly what is
                    // on disk.
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "config" },
                        { "path", CaptureConfigStore.ConfigPath },
                        { "data", CaptureConfigStore.ReadRaw() }
                    });
                    break;
                case "preview_start":
                    HandlePreviewStart(cmd);
                    break;
                case "preview_stop":
                    // preview_stop replies ok even when Preview is null or no preview is running.
                    if (Preview != null) Preview.Stop();
                    Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "preview_stop" } });
                    break;
                case "start_buffer":
                    // The stub check comes before any config change, so a refused start leaves the
                    // backend config and the saved file untouched.
                    if (RefuseIfStubBackend("start_buffer")) break;
                    // MergeConfig fills absent keys with defaults, so the applied config comes
                    // only from this command, not from earlier configure calls.
                    Backend.Configure(MergeConfig(cmd));
                    CaptureConfigStore.SaveFromDict(cmd);
                    Backend.StartBuffer();
                    // Status is read after StartBuffer so that a recording already running is
                    // included in the health checks and not expected to stop.
                    var recordingAlso = Backend.GetStatus().Recording;
                    EmitBackendState();
                    // On the fast path ok is sent now and capture is verified in the background.
                    // Otherwise capture is verified synchronously under Gate before any reply,
                    // which delays this reply and other commands.
                    if (Backend.QuickCaptureStarted(true, recordingAlso))
                    {
                        Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "start_buffer" } });
                        QueueCaptureHealthCheck(true, recordingAlso);
                    }
                    else
                    {
                        var bufHealthy = Backend.EnsureCaptureHealthy(true, recordingAlso);
                        EmitBackendState();
                        // The slow path needs both a healthy capture and Buffering on; a healthy
                        // capture that is not buffering still fails.
                        if (!bufHealthy || !Backend.GetStatus().Buffering)
                        {
                            EmitError("start-failed", "Буфер не пишет кадры на диск");
                        }
                        else
                        {
                            Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "start_buffer" } });
                        }
                    }
                    break;
                case "stop_buffer":
                    // stop_buffer has no stub check and always replies ok after the state line.
                    Backend.StopBuffer();
                    EmitBackendState();
                    Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "stop_buffer" } });
                    break;
                case "start_recording":
                {
                    if (RefuseIfStubBackend("start_recording")) break;
                    // Config is applied and saved before the path check, so a start_recording with
                    // no path still changes settings and then fails with bad-path.
                    Backend.Configure(MergeConfig(cmd));
                    CaptureConfigStore.SaveFromDict(cmd);
                    var path = Str(cmd, "path");
                    if (string.IsNullOrWhiteSpace(path)) { EmitError("bad-path", "path required"); break; }
                    // hadBuffer is read before StartRecording. If a buffer was running before,
                    // keepBuffer stays true even when status no longer reports it, and the health
                    // checks still expect the buffer.
                    bool hadBuffer = Backend.GetStatus().Buffering;
                    Backend.StartRecording(path);
                    bool keepBuffer = hadBuffer || Backend.GetStatus().Buffering;
                    EmitBackendState();
                    if (Backend.QuickCaptureStarted(keepBuffer, true))
                    {
                        Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "start_recording" }, { "path", path } });
                        QueueCaptureHealthCheck(keepBuffer, true);
                    }
                    else
                    {
                        var recHealthy = Backend.EnsureCaptureHealthy(keepBuffer, true);
                        EmitBackendState();
                        if (!recHealthy || !Backend.GetStatus().Recording)
                        {
                            EmitError("start-failed", "Запись не пишет видео в файл — проверьте монитор/окно и права");
                        }
                        else
                        {
                            Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "start_recording" }, { "path", path } });
                        }
                    }
                    break;
                }
                case "stop_recording":
                {
                    // The duration is read before StopRecording, while the recording is still
                    // running, and is reported in the saved message.
                    var secs = Backend.GetStatus().SecondsRecording;
                    var savedPath = Backend.StopRecording();
                    EmitBackendState();
                    // ok is always sent, with "" as path when nothing was saved; the saved message
                    // follows only for a non-empty path.
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "ok" },
                        { "cmd", "stop_recording" },
                        { "path", savedPath ?? "" }
                    });
                    if (!string.IsNullOrEmpty(savedPath))
                    {
                        Emit(new Dictionary<string, object>
                        {
                            { "type", "saved" },
                            { "path", savedPath },
                            { "kind", "recording" },
                            { "durationSec", secs }
                        });
                    }
                    break;
                }
                case "save_replay":
                {
                    if (RefuseIfStubBackend("save_replay")) break;
                    var path = Str(cmd, "path");
                    if (string.IsNullOrWhiteSpace(path)) { EmitError("bad-path", "path required"); break; }
                    // The buffered length is taken before saving. A null or empty result gives
                    // save-failed and no saved message.
                    var secs = Backend.GetStatus().SecondsBuffered;
                    var saved = Backend.SaveReplay(path);
                    if (string.IsNullOrEmpty(saved))
                    { EmitError("save-failed", "replay buffer empty or save failed"); break; }
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "saved" },
                        { "path", saved },
                        { "kind", "replay" },
                        { "durationSec", secs }
                    });
                    break;
                }
                case "list_audio_devices":
                    // Render endpoints, listed as render, and capture endpoints, listed as
                    // capture, are enumerated separately, each with its own default.
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "audio_devices" },
                        { "render", ListAudioDevices(false) },
                        { "capture", ListAudioDevices(true) }
                    });
                    break;
                case "list_audio_processes":
                    Emit(new Dictionary<string, object>
                    {
                        { "type", "audio_processes" },
                        { "items", AudioProcessLister.List() }
                    });
                    break;
                case "grab_frame":
                    // grab_frame, ocr_image and list_windows run under Gate, so their work blocks
                    // other lock-taking commands until it ends.
                    HandleGrabFrame(cmd);
                    break;
                case "ocr_image":
                    HandleOcrImage(cmd);
                    break;
                case "list_windows":
                    HandleListWindows();
                    break;
                // Clearing Running ends the loops. In service mode the main thread may still be
                // blocked reading stdin, so Shutdown runs here and the process ends.
                case "shutdown":
                case "quit":
                    Running = false;
                    // Shutdown is called while Gate is still held by this thread; its own lock on
                    // Gate re-enters the monitor instead of waiting. Outside service mode, Main
                    // runs Shutdown after the stdin loop sees Running cleared.
                    if (ServiceMode) { Shutdown(); Environment.Exit(0); }
                    break;
                default:
                    // A missing cmd also lands here, reported with an empty message.
                    EmitError("unknown-cmd", name ?? "");
                    break;
            }
        }
    }

    /// <summary>
    /// Always answers with an ocr_result that carries reqId, sent as "" when none was given; lang
    /// defaults to "ru".
    /// </summary>
    private static void HandleOcrImage(Dictionary<string, object> cmd)
    {
        var reqId = Str(cmd, "reqId") ?? "";
        try
        {
            var path = Str(cmd, "path") ?? "";
            var lang = Str(cmd, "lang") ?? "ru";
            // A whitespace-only path is rejected as bad-path without calling the OCR engine.
            if (string.IsNullOrWhiteSpace(path))
            {
                Emit(new Dictionary<string, object>
                {
                    { "type", "ocr_result" },
                    { "ok", false },
                    { "reason", "bad-path" },
                    { "reqId", reqId }
                });
                return;
            }

            // A null text result is sent as "" with ok true.
            var text = NativeOcr.RecognizeFile(path, lang);
            Emit(new Dictionary<string, object>
            {
                { "type", "ocr_result" },
                { "ok", true },
                { "text", text ?? "" },
                { "reqId", reqId }
            });
        }
        catch (Exception ex)
        {
            var msg = ex.Message ?? "ocr-failed";
            // Any message containing ocr-engine-unavailable, in any case, is reduced to exactly
            // that code so clients can test for it with equality; other messages pass through
            // unchanged.
            if (msg.IndexOf("ocr-engine-unavailable", StringComparison.OrdinalIgnoreCase) >= 0)
                msg = "ocr-engine-unavailable";
            Emit(new Dictionary<string, object>
            {
                { "type", "ocr_result" },
                { "ok", false },
                { "reason", msg },
                { "reqId", reqId }
            });
        }
    }

    /// <summary>
    /// Probes each visible window from ListVisible(120) for exclusive fullscreen and sends all
    /// windows in one windows message. Any exception yields list-windows-failed and no partial
    /// list.
    /// </summary>
    private static void HandleListWindows()
    {
        try
        {
            var items = new List<object>();
            foreach (var w in NativeWindowEnum.ListVisible(120))
            {
                var probe = ExclusiveFullscreenProbe.Probe(w.Hwnd);
                items.Add(new Dictionary<string, object>
                {
                    { "title", w.Title },
                    { "className", w.ClassName ?? "" },
                    { "x", w.X },
                    { "y", w.Y },
                    { "width", w.Width },
                    { "height", w.Height },
                    { "hwnd", WindowCaptureBind.FormatHwnd(w.Hwnd) },
                    { "pid", w.Pid },
                    { "exe", w.Exe ?? "" },
                    { "isGame", w.IsGame },
                    { "likelyExclusive", probe.LikelyExclusive },
                    { "monitorW", probe.MonitorW },
                    { "monitorH", probe.MonitorH },
                    { "exclusiveCoverage", Math.Round(probe.Coverage, 4) }
                });
            }
            Emit(new Dictionary<string, object>
            {
                { "type", "windows" },
                { "items", items }
            });
        }
        catch (Exception ex)
        {
            EmitError("list-windows-failed", ex.Message);
        }
    }

    /// <summary>FFmpeg not installed — do not pretend to record.</summary>
    private static bool RefuseIfStubBackend(string cmd)
    {
        // A backend counts as a stub when its Name contains stub in any case. In that case it
        // emits ffmpeg-missing plus a state line and returns true. A null backend or name, or any
        // exception here, returns false and lets the command proceed.
        try
        {
            var n = Backend == null ? "" : (Backend.Name ?? "");
            if (n.IndexOf("stub", StringComparison.OrdinalIgnoreCase) < 0) return false;
            EmitError("ffmpeg-missing", "ffmpeg не найден — запись и откат недоступны");
            EmitBackendState();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Chooses the capture rectangle in a fixed priority: first the game window when target is game
    /// or gta or the game flag is set, then a window found by title, then explicit x, y, width and
    /// height. It then grabs to a file. Every failure becomes a frame message with ok false rather
    /// than an error message.
    /// </summary>
    private static void HandleGrabFrame(Dictionary<string, object> cmd)
    {
        var reqId = Str(cmd, "reqId") ?? "";
        try
        {
            var path = Str(cmd, "path");
            if (string.IsNullOrWhiteSpace(path))
            {
                // Unlike WorkDir, an empty OBLENO_REC_WORK is not replaced here, so Path.Combine
                // gives a relative file name.
                var dir = Environment.GetEnvironmentVariable("OBLENO_REC_WORK") ?? Path.GetTempPath();
                path = Path.Combine(dir, "shot_" + DateTime.UtcNow.Ticks + ".jpg");
            }

            var winTitle = Str(cmd, "windowTitle");
            // target is trimmed and lowercased, so " GTA " matches the game case.
            var target = (Str(cmd, "target") ?? "").Trim().ToLowerInvariant();
            var wantGame = target == "game" || target == "gta" || Bool(cmd, "game");
            int x, y, w, h;
            string resolvedTitle = null;
            if (wantGame)
            {
                NativeWindowEnum.WindowInfo gw;
                if (!NativeWindowEnum.TryFindGame(out gw))
                {
                    EmitFrameFail(reqId, "game-not-found", "Окно GTA/RAGE не найдено");
                    return;
                }
                x = gw.X; y = gw.Y; w = gw.Width; h = gw.Height; resolvedTitle = gw.Title;
            }
            else if (!string.IsNullOrWhiteSpace(winTitle))
            {
                NativeWindowEnum.WindowInfo byTitle;
                if (!NativeWindowEnum.TryFind(winTitle, out byTitle))
                {
                    EmitFrameFail(reqId, "window-not-found", "Окно не найдено или свёрнуто");
                    return;
                }
                x = byTitle.X; y = byTitle.Y; w = byTitle.Width; h = byTitle.Height;
                resolvedTitle = byTitle.Title;
            }
            else
            {
                // Explicit coordinates are clamped to ±100000 and sizes to 0..100000 with a
                // default of 0, so a command without width or height ends in bad-rect.
                x = ClampInt(cmd, "x", 0, -100000, 100000);
                y = ClampInt(cmd, "y", 0, -100000, 100000);
                w = ClampInt(cmd, "width", 0, 0, 100000);
                h = ClampInt(cmd, "height", 0, 0, 100000);
            }
            // quality defaults to 92 within 40..100 and is passed only to the JPEG grab; maxWidth
            // defaults to 0 within 0..7680.
            var quality = ClampInt(cmd, "quality", 92, 40, 100);
            var maxWidth = ClampInt(cmd, "maxWidth", 0, 0, 7680);
            // Only "png" selects PNG; any other value, known or not, produces JPEG.
            var format = (Str(cmd, "format") ?? "jpeg").Trim().ToLowerInvariant();

            // This also rejects a found window whose reported size is zero.
            if (w <= 0 || h <= 0)
            {
                EmitFrameFail(reqId, "bad-rect", "width/height required");
                return;
            }

            NativeScreenshot.GrabResult r;
            if (format == "png")
                r = NativeScreenshot.GrabPng(path, x, y, w, h, maxWidth);
            else
                r = NativeScreenshot.GrabJpeg(path, x, y, w, h, quality, maxWidth);

            // width and height come from the grab result, while srcWidth, srcHeight and aspect
            // come from the requested rectangle. For example, 1920 by 1080 gives an aspect of
            // about 1.7778.
            var okMsg = new Dictionary<string, object>
            {
                { "type", "frame" },
                { "ok", true },
                { "path", r.Path },
                { "width", r.Width },
                { "height", r.Height },
                { "aspect", h > 0 ? (double)w / h : 1.777 },
                { "x", x },
                { "y", y },
                { "srcWidth", w },
                { "srcHeight", h }
            };
            // reqId and windowTitle are added only when non-empty.
            if (!string.IsNullOrEmpty(reqId)) okMsg["reqId"] = reqId;
            if (!string.IsNullOrEmpty(resolvedTitle)) okMsg["windowTitle"] = resolvedTitle;
            Emit(okMsg);
        }
        catch (Exception ex)
        {
            EmitFrameFail(reqId, "grab-failed", ex.Message);
        }
    }

    private static void EmitFrameFail(string reqId, string code, string message)
    {
        // reason falls back from message to code to grab-failed, so it is never null, while
        // message falls back to "".
        var m = new Dictionary<string, object>
        {
            { "type", "frame" },
            { "ok", false },
            { "code", code ?? "grab-failed" },
            { "reason", message ?? code ?? "grab-failed" },
            { "message", message ?? "" }
        };
        if (!string.IsNullOrEmpty(reqId)) m["reqId"] = reqId;
        Emit(m);
    }

    /// <summary>
    /// Starts the preview and replies ok once Start returns. Frames and errors arrive later as
    /// preview_frame messages from the callbacks, on whichever thread Preview invokes them, and
    /// Emit serializes their output.
    /// </summary>
    private static void HandlePreviewStart(Dictionary<string, object> cmd)
    {
        if (Preview == null) { EmitError("preview-failed", "preview unavailable"); return; }
        // videoSource is passed as given here, without the normalization MergeConfig applies.
        var videoSource = Str(cmd, "videoSource") ?? "monitor";
        var monitor = ParseMonitor(cmd);
        var winTitle = Str(cmd, "windowTitle") ?? "";
        // maxWidth defaults to 2560 within 640..7680, quality to 92 within 70..100, and fps to 60
        // within 12..60; for example, fps 5 becomes 12.
        var maxW = ClampInt(cmd, "maxWidth", 2560, 640, 7680);
        var quality = ClampInt(cmd, "quality", 92, 70, 100);
        var fps = ClampInt(cmd, "fps", 60, 12, 60);
        int? rectX = null, rectY = null, rectW = null, rectH = null;
        // A region is passed only when all four keys are present and width and height are both
        // positive; otherwise all four stay null. For example, width 0 drops the region even
        // though x and y were sent.
        if (cmd.ContainsKey("x") && cmd.ContainsKey("y") && cmd.ContainsKey("width") && cmd.ContainsKey("height"))
        {
            var rw = ClampInt(cmd, "width", 0, 0, 100000);
            var rh = ClampInt(cmd, "height", 0, 0, 100000);
            if (rw > 0 && rh > 0)
            {
                rectX = ClampInt(cmd, "x", 0, -100000, 100000);
                rectY = ClampInt(cmd, "y", 0, -100000, 100000);
                rectW = rw;
                rectH = rh;
            }
        }
        Preview.Start(videoSource, monitor, winTitle, maxW, quality, fps, rectX, rectY, rectW, rectH,
            delegate(string path, int w, int h, double aspect)
            {
                Emit(new Dictionary<string, object>
                {
                    { "type", "preview_frame" },
                    { "ok", true },
                    { "path", path }, { "width", w }, { "height", h }, { "aspect", aspect }
                });
            },
            delegate(string err)
            {
                Emit(new Dictionary<string, object>
                {
                    { "type", "preview_frame" },
                    { "ok", false },
                    { "reason", err ?? "error" }
                });
            });
        Emit(new Dictionary<string, object> { { "type", "ok" }, { "cmd", "preview_start" } });
    }

    /// <summary>
    /// Gives other types in the assembly the same command-to-config merge with no changes.
    /// </summary>
    internal static RecordConfig MergeConfigPublic(Dictionary<string, object> cmd)
    {
        return MergeConfig(cmd);
    }

    /// <summary>
    /// Builds a complete RecordConfig from one command. Each present key is converted and clamped,
    /// and each absent or unconvertible key takes its default, regardless of any earlier command.
    /// </summary>
    private static RecordConfig MergeConfig(Dictionary<string, object> cmd)
    {
        // Defaults when keys are absent (full configure) — JSON false must override.
        var captureAudio = true;
        var captureSystemAudio = true;
        var captureMic = false;
        var captureMixTrack = true;
        try
        {
            // Convert.ToBoolean accepts bools, numbers and "true"/"false" text; anything else
            // throws and the default is restored.
            if (cmd != null && cmd.ContainsKey("captureAudio") && cmd["captureAudio"] != null)
                captureAudio = Convert.ToBoolean(cmd["captureAudio"]);
        }
        catch { captureAudio = true; }
        try
        {
            // An absent captureSystemAudio follows captureAudio. For example, {"captureAudio":
            // false} turns system audio off, and the mic stays off by its own default.
            if (cmd != null && cmd.ContainsKey("captureSystemAudio") && cmd["captureSystemAudio"] != null)
                captureSystemAudio = Convert.ToBoolean(cmd["captureSystemAudio"]);
            else
                captureSystemAudio = captureAudio;
        }
        catch { captureSystemAudio = captureAudio; }
        try
        {
            if (cmd != null && cmd.ContainsKey("captureMic") && cmd["captureMic"] != null)
                captureMic = Convert.ToBoolean(cmd["captureMic"]);
        }
        catch { captureMic = false; }
        try
        {
            if (cmd != null && cmd.ContainsKey("captureMixTrack") && cmd["captureMixTrack"] != null)
                captureMixTrack = Convert.ToBoolean(cmd["captureMixTrack"]);
        }
        catch { captureMixTrack = true; }
        // Priority is the audioMixOnly key, then singleAudioTrack, then audioMode: "advanced"
        // gives false and "simple" gives true. Any other or missing mode keeps true.
        var audioMixOnly = true; // default Simple: one mixed track
        try
        {
            if (cmd != null && cmd.ContainsKey("audioMixOnly") && cmd["audioMixOnly"] != null)
                audioMixOnly = Convert.ToBoolean(cmd["audioMixOnly"]);
            else if (cmd != null && cmd.ContainsKey("singleAudioTrack") && cmd["singleAudioTrack"] != null)
                audioMixOnly = Convert.ToBoolean(cmd["singleAudioTrack"]);
            else
            {
                var am = Str(cmd, "audioMode");
                if (string.Equals(am, "advanced", StringComparison.OrdinalIgnoreCase)) audioMixOnly = false;
                else if (string.Equals(am, "simple", StringComparison.OrdinalIgnoreCase)) audioMixOnly = true;
            }
        }
        catch { audioMixOnly = true; }
        // "region" in any case becomes lowercase "region". A value equal to "window" in any case
        // is kept exactly as written. Anything else, including a missing value, becomes "monitor".
        var videoSource = Str(cmd, "videoSource") ?? "monitor";
        if (string.Equals(videoSource, "region", StringComparison.OrdinalIgnoreCase))
            videoSource = "region";
        else if (!string.Equals(videoSource, "window", StringComparison.OrdinalIgnoreCase))
            videoSource = "monitor";

        var captureGameProcess = false;
        try
        {
            if (cmd != null && cmd.ContainsKey("captureGameProcess") && cmd["captureGameProcess"] != null)
                captureGameProcess = Convert.ToBoolean(cmd["captureGameProcess"]);
        }
        catch { captureGameProcess = false; }

        var cropW = ClampInt(cmd, "cropW", 0, 0, 16384);
        var cropH = ClampInt(cmd, "cropH", 0, 0, 16384);
        // A crop needs both sides to be at least 2. For example, cropW 1920 with cropH 1 sets both
        // to 0.
        if (cropW < 2 || cropH < 2) { cropW = 0; cropH = 0; }

        // Numeric ranges apply here: fps 10..60 with default 30, bitrate 1000..40000 with default
        // 8000, minutes 0.5..120 with default 5, segment 2..10 with default 3, and cq 0..51 with
        // default 23. quality and hwPreset pass through unchecked, defaulting to "medium" and
        // "p4".
        return new RecordConfig
        {
            Fps = ClampInt(cmd, "fps", 30, 10, 60),
            BitrateKbps = ClampInt(cmd, "bitrate", 8000, 1000, 40000),
            Quality = Str(cmd, "quality") ?? "medium",
            BufferMinutes = ClampDouble(cmd, "minutes", 5.0, 0.5, 120.0),
            SegmentSeconds = ClampInt(cmd, "segmentSeconds", 3, 2, 10),
            Monitor = ParseMonitor(cmd),
            CaptureAudio = captureAudio,
            CaptureSystemAudio = captureSystemAudio,
            CaptureMic = captureMic,
            CaptureMixTrack = captureMixTrack,
            AudioMixOnly = audioMixOnly,
            VideoSource = videoSource,
            WindowTitle = Str(cmd, "windowTitle") ?? "",
            WindowHwnd = Str(cmd, "windowHwnd") ?? "",
            WindowPid = ClampInt(cmd, "windowPid", 0, 0, int.MaxValue),
            WindowExe = Str(cmd, "windowExe") ?? "",
            CropX = ClampInt(cmd, "cropX", 0, -32768, 32767),
            CropY = ClampInt(cmd, "cropY", 0, -32768, 32767),
            CropW = cropW,
            CropH = cropH,
            VideoCodec = NormalizeVideoCodec(Str(cmd, "videoCodec")),
            RateControl = NormalizeRateControl(Str(cmd, "rateControl")),
            Cq = ClampInt(cmd, "cq", 23, 0, 51),
            HwPreset = Str(cmd, "hwPreset") ?? "p4",
            OutputHeight = ClampInt(cmd, "outputHeight", 0, 0, 4320),
            OutputWidth = ClampInt(cmd, "outputWidth", 0, 0, 7680),
            SystemAudioDeviceId = Str(cmd, "systemAudioDeviceId") ?? "",
            MicDeviceId = Str(cmd, "micDeviceId") ?? "",
            SystemAudioVolume = ClampDouble(cmd, "systemAudioVolume", 1.0, 0.0, 1.0),
            MicVolume = ClampDouble(cmd, "micVolume", 1.0, 0.0, 1.0),
            MicDenoise = NormalizeMicDenoise(Str(cmd, "micDenoise")),
            CaptureGameProcess = captureGameProcess,
            GameProcessId = ClampInt(cmd, "gameProcessId", 0, 0, int.MaxValue),
            GameProcessExe = Str(cmd, "gameProcessExe") ?? "",
            GameProcessTitle = Str(cmd, "gameProcessTitle") ?? "Игра",
            ProcessTracks = ParseProcessTracks(cmd)
        };
    }

    /// <summary>
    /// Converts monitor to an int and passes it through FfmpegMonitorPlan.Normalize. An absent,
    /// null or unconvertible value returns 0 without calling Normalize.
    /// </summary>
    private static int ParseMonitor(Dictionary<string, object> cmd)
    {
        try
        {
            if (cmd != null && cmd.ContainsKey("monitor") && cmd["monitor"] != null)
            {
                var raw = Convert.ToInt32(cmd["monitor"]);
                return FfmpegMonitorPlan.Normalize(raw);
            }
        }
        catch { }
        return 0;
    }

    private static string NormalizeVideoCodec(string raw)
    {
        return FfmpegEncoderPick.NormalizeFamily(raw);
    }

    private static string NormalizeRateControl(string raw)
    {
        return FfmpegEncodeArgs.NormalizeRateControl(raw);
    }

    /// <summary>
    /// Reads processTracks into at most eight enabled track configs. A missing, non-array or
    /// failing value yields an empty array, and the outcome is logged to stderr.
    /// </summary>
    private static ProcessAudioTrackConfig[] ParseProcessTracks(Dictionary<string, object> cmd)
    {
        if (cmd == null || !cmd.ContainsKey("processTracks") || cmd["processTracks"] == null)
            return new ProcessAudioTrackConfig[0];
        var raw = cmd["processTracks"];
        // Strings and objects are rejected here because both are enumerable, as characters and
        // key-value pairs, and would otherwise pass the IEnumerable check below.
        if (raw is string || raw is Dictionary<string, object>)
        {
            Console.Error.WriteLine("[cfg] processTracks: expected array");
            return new ProcessAudioTrackConfig[0];
        }
        var list = new List<ProcessAudioTrackConfig>();
        try
        {
            var arr = raw as System.Collections.IEnumerable;
            if (arr == null) return new ProcessAudioTrackConfig[0];
            foreach (var item in arr)
            {
                if (item == null) continue;
                var d = item as Dictionary<string, object>;
                if (d == null)
                {
                    try
                    {
                        // An item that is not already a dictionary is serialized and parsed back
                        // as one; an item that does not round-trip to an object is skipped.
                        var j = Json.Serialize(item);
                        d = Json.Deserialize<Dictionary<string, object>>(j);
                    }
                    catch { continue; }
                }
                if (d == null) continue;
                var enabled = true;
                try { if (d.ContainsKey("enabled") && d["enabled"] != null) enabled = Convert.ToBoolean(d["enabled"]); }
                catch { enabled = true; }
                // Disabled tracks are dropped, so every kept track has Enabled true. An enabled
                // value that cannot be converted counts as true.
                if (!enabled) continue;
                var track = new ProcessAudioTrackConfig
                {
                    Id = Str(d, "id") ?? "",
                    Title = Str(d, "title") ?? "Процесс",
                    Exe = Str(d, "exe") ?? "",
                    Enabled = true,
                    Volume = 1.0
                };
                try
                {
                    if (d.ContainsKey("pid") && d["pid"] != null)
                        track.Pid = Convert.ToInt32(Convert.ToDouble(d["pid"]));
                }
                catch { track.Pid = 0; }
                try
                {
                    if (d.ContainsKey("volume") && d["volume"] != null)
                    {
                        // Volume is clamped to 0..1; for example, 1.5 becomes 1 and -0.2 becomes
                        // 0. An unconvertible value keeps 1.0.
                        var v = Convert.ToDouble(d["volume"]);
                        if (v < 0) v = 0;
                        if (v > 1) v = 1;
                        track.Volume = v;
                    }
                }
                catch { track.Volume = 1.0; }
                // A track needs an exe or a positive pid; an entry with only a title is skipped.
                if (string.IsNullOrWhiteSpace(track.Exe) && track.Pid <= 0) continue;
                list.Add(track);
                // Entries after the eighth kept track are ignored, even if they are valid.
                if (list.Count >= 8) break;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[cfg] processTracks: " + ex.Message);
            return new ProcessAudioTrackConfig[0];
        }
        Console.Error.WriteLine("[cfg] processTracks parsed: " + list.Count);
        return list.ToArray();
    }

    /// <summary>
    /// Lists active endpoints for one direction and marks the one whose id matches the default
    /// Multimedia endpoint, ignoring case. With no default, none is marked. An error is logged, and
    /// whatever was collected so far is returned.
    /// </summary>
    private static System.Collections.ArrayList ListAudioDevices(bool capture)
    {
        var list = new System.Collections.ArrayList();
        try
        {
            var en = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            var flow = capture
                ? NAudio.CoreAudioApi.DataFlow.Capture
                : NAudio.CoreAudioApi.DataFlow.Render;
            var defaultId = "";
            try
            {
                var def = en.GetDefaultAudioEndpoint(flow, NAudio.CoreAudioApi.Role.Multimedia);
                if (def != null) defaultId = def.ID ?? "";
            }
            catch { }
            var coll = en.EnumerateAudioEndPoints(flow, NAudio.CoreAudioApi.DeviceState.Active);
            for (var i = 0; i < coll.Count; i++)
            {
                var d = coll[i];
                var id = d.ID ?? "";
                list.Add(new Dictionary<string, object>
                {
                    { "id", id },
                    { "name", d.FriendlyName ?? ("Device " + i) },
                    { "isDefault", (!string.IsNullOrEmpty(defaultId) && string.Equals(id, defaultId, StringComparison.OrdinalIgnoreCase)) }
                });
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[wasapi] list devices: " + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// Returns a peak for the device with the given id. It falls back to the default Multimedia
    /// endpoint of that direction when the id is blank or the lookup fails. Any exception returns
    /// 0.
    /// </summary>
    private static double DevicePeak(bool capture, string deviceId)
    {
        NAudio.CoreAudioApi.MMDeviceEnumerator en = null;
        NAudio.CoreAudioApi.MMDevice d = null;
        try
        {
            en = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            if (!String.IsNullOrWhiteSpace(deviceId))
            {
                try { d = en.GetDevice(deviceId.Trim()); } catch { d = null; }
            }
            if (d == null)
            {
                var flow = capture
                    ? NAudio.CoreAudioApi.DataFlow.Capture
                    : NAudio.CoreAudioApi.DataFlow.Render;
                d = en.GetDefaultAudioEndpoint(flow, NAudio.CoreAudioApi.Role.Multimedia);
            }
            if (d == null) return 0.0;
            // For capture devices, MicVuMeter is touched with this device and the result is the
            // larger of its peak and the endpoint meter. Render devices use only the endpoint
            // meter.
            if (capture)
            {
                MicVuMeter.Touch(d.ID ?? "", d);
                var watcher = MicVuMeter.ReadPeak();
                double meter = 0.0;
                try
                {
                    if (d.AudioMeterInformation != null)
                        meter = Math.Max(0.0, Math.Min(1.0, d.AudioMeterInformation.MasterPeakValue));
                }
                catch { meter = 0.0; }
                return watcher > meter ? watcher : meter;
            }
            if (d.AudioMeterInformation == null) return 0.0;
            // The endpoint value is clamped to 0..1 before it is returned.
            return Math.Max(0.0, Math.Min(1.0, d.AudioMeterInformation.MasterPeakValue));
        }
        catch { return 0.0; }
        finally
        {
            // A capture that MicVuMeter started holds its own audio client, not this device.
            try { if (d != null) d.Dispose(); } catch { }
            try { if (en != null) en.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Builds the audio_levels reply from the system and mic peaks of the selected devices, plus a
    /// peak for each listed process track. Called inline from HandleLine without Gate.
    /// </summary>
    private static Dictionary<string, object> GetAudioLevels(Dictionary<string, object> cmd)
    {
        var systemSelected = DevicePeak(false, Str(cmd, "systemAudioDeviceId") ?? "");
        var micSelected = DevicePeak(true, Str(cmd, "micDeviceId") ?? "");
        var procs = new System.Collections.ArrayList();
        try
        {
            var trackIds = new List<string>();
            var trackExes = new List<string>();
            var trackPids = new List<int>();
            if (cmd != null && cmd.ContainsKey("processTracks") && cmd["processTracks"] != null)
            {
                var arr = cmd["processTracks"] as System.Collections.IEnumerable;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        if (item == null) continue;
                        var d = item as Dictionary<string, object>;
                        if (d == null)
                        {
                            try { d = Json.Deserialize<Dictionary<string, object>>(Json.Serialize(item)); }
                            catch { d = null; }
                        }
                        if (d == null) continue;
                        var id = Str(d, "id") ?? "";
                        var exe = Str(d, "exe") ?? "";
                        // An entry needs an id or an exe. Here the pid is converted directly,
                        // without the double step used in ParseProcessTracks, and a failure gives
                        // 0.
                        if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(exe)) continue;
                        int pid = 0;
                        try { pid = Convert.ToInt32(d.ContainsKey("pid") ? d["pid"] : 0); } catch { pid = 0; }
                        trackIds.Add(id);
                        trackExes.Add(exe);
                        trackPids.Add(pid);
                    }
                }
            }
            
            // Only fetch peaks if there ARE tracks to evaluate
            if (trackExes.Count > 0) {
                var map = AudioProcessLister.PeaksForExes(trackExes);
                // exe -> peak
                for (int i = 0; i < trackExes.Count; i++)
                {
                    var exe = trackExes[i] ?? "";
                    var id = trackIds[i] ?? "";
                    
                    // The exe is lowercased and a trailing .exe removed before lookup; for
                    // example, "Game.EXE" is looked up as "game".
                    var baseExe = (exe ?? "").ToLowerInvariant();
                    if (baseExe.EndsWith(".exe")) baseExe = baseExe.Substring(0, baseExe.Length - 4);
                    
                    float baseline = 0.0f;
                    if (!String.IsNullOrWhiteSpace(baseExe) && map.ContainsKey(baseExe))
                        baseline = map[baseExe];
                        
                    // The process meter is touched for every track on every poll, and errors are
                    // ignored. The reported peak is the larger of the map value and the meter, so
                    // a track with only an id relies on the meter alone.
                    try { ProcessVuMeter.Touch(id, exe, trackPids[i]); } catch { }
                    
                    double watcher = 0.0;
                    try { watcher = ProcessVuMeter.ReadPeak(id, exe); } catch { watcher = 0.0; }
                    
                    double pPeak = Math.Max(baseline, watcher);
                    
                    procs.Add(new Dictionary<string, object>
                    {
                        { "id", id },
                        { "exe", exe ?? "" },
                        { "peak", pPeak }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception the process list may be partial; the system and mic levels are still
            // sent.
            Console.Error.WriteLine("[wasapi] audio levels: " + ex.Message);
        }
        return new Dictionary<string, object>
        {
            { "type", "audio_levels" },
            { "system", systemSelected },
            { "mic", micSelected },
            { "processes", procs }
        };
    }

    /// <summary>
    /// Stops the meters, preview and timer first, then disposes the backend under Gate, which waits
    /// for a running command or health check. The pipe writer is closed last under EmitGate, so any
    /// later Emit writes only to stdout.
    /// </summary>
    private static void Shutdown()
    {
        Running = false;
        try { MicVuMeter.Shutdown(); } catch { }
        try { ProcessVuMeter.Shutdown(); } catch { }
        try { if (Preview != null) Preview.Dispose(); } catch { }
        try { if (StatusTimer != null) StatusTimer.Dispose(); } catch { }
        lock (Gate)
        {
            try { if (Backend != null) Backend.Dispose(); } catch { }
        }
        lock (EmitGate)
        {
            try { if (PipeWriter != null) PipeWriter.Dispose(); } catch { }
            PipeWriter = null;
        }
    }

    /// <summary>
    /// Serializes outside the lock, then writes the line to stdout with a flush and to the pipe
    /// writer if one is set. A failure in one sink is ignored, so a closed stdout does not stop
    /// pipe output and a broken pipe does not stop stdout.
    /// </summary>
    private static void Emit(Dictionary<string, object> obj)
    {
        var line = Json.Serialize(obj);
        lock (EmitGate)
        {
            try { Console.Out.WriteLine(line); Console.Out.Flush(); }
            catch { }
            try
            {
                if (PipeWriter != null) PipeWriter.WriteLine(line);
            }
            catch { }
        }
    }

    private static void EmitError(string code, string message)
    {
        // A null code or message is sent as "", so error lines always carry both strings.
        Emit(new Dictionary<string, object>
        {
            { "type", "error" },
            { "code", code ?? "" },
            { "message", message ?? "" }
        });
    }

    /// <summary>
    /// Returns null when the dictionary is null, the key is missing or the value is null. Otherwise
    /// the value is converted to text, so numbers and bools come back as strings; for example, 3
    /// becomes "3".
    /// </summary>
    private static string Str(Dictionary<string, object> d, string key)
    {
        if (d == null || !d.ContainsKey(key) || d[key] == null) return null;
        return Convert.ToString(d[key]);
    }

    /// <summary>
    /// Accepts a real bool, "1"/"0" and "true"/"false" in any case. Other values go to
    /// Convert.ToBoolean, where a number like 2 is true and text like "yes" throws and returns
    /// false. Missing, null and blank values are false.
    /// </summary>
    private static bool Bool(Dictionary<string, object> d, string key)
    {
        try
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
            var v = d[key];
            if (v is bool) return (bool)v;
            var s = Convert.ToString(v);
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return Convert.ToBoolean(v);
        }
        catch { return false; }
    }

    /// <summary>
    /// Convert.ToInt32 rounds fractional values to the nearest integer with ties to even, so 29.5
    /// becomes 30 and 30.5 also becomes 30. Values outside the Int32 range, or text that is not a
    /// number, throw and return the default rather than the nearest bound; for example, fps 1e10
    /// gives 30, not 60.
    /// </summary>
    private static int ClampInt(Dictionary<string, object> d, string key, int def, int min, int max)
    {
        try
        {
            if (d != null && d.ContainsKey(key) && d[key] != null)
            {
                var v = Convert.ToInt32(d[key]);
                if (v < min) return min;
                if (v > max) return max;
                return v;
            }
        }
        catch { }
        return def;
    }

    /// <summary>
    /// Text values are parsed with the current culture's number format. Unconvertible values return
    /// the default, and the others are clamped to min..max.
    /// </summary>
    private static double ClampDouble(Dictionary<string, object> d, string key, double def, double min, double max)
    {
        try
        {
            if (d != null && d.ContainsKey(key) && d[key] != null)
            {
                var v = Convert.ToDouble(d[key]);
                if (v < min) return min;
                if (v > max) return max;
                return v;
            }
        }
        catch { }
        return def;
    }

    /// <summary>
    /// Every recognized alias returns "deepfilter"; anything else, including null, empty or unknown
    /// text, returns "off". For example, " RNNoise " becomes "deepfilter".
    /// </summary>
    private static string NormalizeMicDenoise(string mode)
    {
        var m = (mode ?? "").Trim().ToLowerInvariant();
        if (m == "deepfilter" || m == "deepfilternet" || m == "df" || m == "dfn") return "deepfilter";
        if (m == "isolate" || m == "voice" || m == "voiceisolate" || m == "pse") return "deepfilter";
        if (m == "rnnoise" || m == "arnndn" || m == "rn") return "deepfilter";
        return "off";
    }
}
