/*
 * Drives an external ffmpeg process to capture the screen, either as a rolling replay buffer of
 * numbered .ts segments in a ring directory or as a direct recording to a chosen file.
 * StartBuffer, StartRecording and SaveReplay build capture arguments, launch ffmpeg through
 * StartFfmpeg and end it through StopProc, with the public operations serialized on one lock
 * object. While buffering, a background thread trims the ring to the configured window. SaveReplay
 * pauses the buffer writer, joins the remaining segments into an MP4 with the concat demuxer, then
 * restarts buffering from an empty ring. Configure replaces the settings that every later start
 * re-applies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// 录屏后端：ffmpeg ddagrab/gdigrab + segment ring buffer
/// </summary>
internal sealed partial class FfmpegRecordBackend : IRecordBackend, IDisposable
{
    /// <summary>
    /// Guards process handles, paths and timestamps; public methods and TrimRing take it. Monitor
    /// locks are reentrant, so SaveReplay can call GetStatus while holding it.
    /// </summary>
    private readonly object _lock = new object();
    private readonly string _workDir;
    /// <summary>
    /// Directory for the buffer segments; StartBuffer and RestartBufferWriter delete its contents,
    /// so it must hold nothing else worth keeping.
    /// </summary>
    private readonly string _ringDir;
    private readonly string _ffmpeg;

    /// <summary>
    /// Replaced wholesale by Configure; ApplyQualityPreset then edits this same instance in place,
    /// so the caller's RecordConfig object is changed too.
    /// </summary>
    private RecordConfig _cfg = new RecordConfig();
    private Process _bufferProc;
    private Process _recordProc;
    private AudioBundle _bufferAudio;
    private AudioBundle _recordAudio;
    private string _recordPath;
    private DateTime _bufferStartedUtc;
    private DateTime _recordStartedUtc;
    /// <summary>
    /// Incremented with Interlocked from ffmpeg's stderr callback, which runs off the lock.
    /// </summary>
    private int _dropped;
    private volatile bool _buffering;
    private volatile bool _recording;
    private Thread _ringGcThread;
    /// <summary>
    /// Read by RingGcLoop outside the lock; volatile so a stop request set under the lock is seen
    /// by that loop.
    /// </summary>
    private volatile bool _gcStop;
    /// <summary>
    /// Overwritten by ApplyQualityPreset on every Configure and start; reported to callers through
    /// GetStatus.
    /// </summary>
    private string _encoder = "libx264";

    private FfmpegRecordBackend(string workDir, string ffmpegPath)
    {
        _workDir = workDir;
        _ringDir = Path.Combine(workDir, "ring");
        _ffmpeg = ffmpegPath;
        // Creating the ring directory up front lets GetRingSegments and TrimRing list it before
        // any buffering has run.
        Directory.CreateDirectory(_ringDir);
    }

    public string Name { get { return "ffmpeg-ddagrab"; } }

    /// <summary>
    /// Returns null instead of throwing when no ffmpeg executable can be found, so callers can fall
    /// back to another backend.
    /// </summary>
    public static FfmpegRecordBackend TryCreate(string workDir)
    {
        string path = ResolveFfmpeg();
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        return new FfmpegRecordBackend(workDir, path);
    }

    /// <summary>
    /// Probes candidates in order and returns the first existing file: the RMRP_FFMPEG variable,
    /// then ffmpeg\ffmpeg.exe and ffmpeg.exe beside the daemon, then a screenRecordNative\ffmpeg
    /// folder three levels up, then the first line printed by the Windows where command. Lookup
    /// failures are swallowed so that the next candidate is still tried.
    /// </summary>
    private static string ResolveFfmpeg()
    {
        // 环境变量优先
        string env = Environment.GetEnvironmentVariable("RMRP_FFMPEG");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env))
        {
            return env;
        }
        // daemon 同目录 ffmpeg.exe
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string ffmpegSub = Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe");
            if (File.Exists(ffmpegSub))
            {
                return ffmpegSub;
            }
            string exe = Path.Combine(baseDir, "ffmpeg.exe");
            if (File.Exists(exe))
            {
                return exe;
            }
            // 父目录常见布局
            string up = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "screenRecordNative", "ffmpeg", "ffmpeg.exe"));
            if (File.Exists(up))
            {
                return up;
            }
        }
        catch
        {
        }
        // 尝试 PATH
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "where";
            psi.Arguments = "ffmpeg";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                string line = p.StandardOutput.ReadLine();
                // The first line has already been read, so waiting here only lets where exit; a
                // timeout does not affect the result.
                p.WaitForExit(3000);
                if (!string.IsNullOrWhiteSpace(line) && File.Exists(line.Trim()))
                {
                    return line.Trim();
                }
            }
        }
        catch
        {
        }
        return null;
    }

    public void Configure(RecordConfig cfg)
    {
        // A null config is ignored, leaving the previous settings and encoder in place.
        if (cfg == null) return;
        _cfg = cfg;
        ApplyQualityPreset();
    }

    /// <summary>
    /// Normalizes fps and bitrate for the quality name, treating a missing name as medium. High
    /// raises fps 30 to 60 but leaves 50, and raises 8000 kbps to 16000; low caps fps 60 to 24 and
    /// 8000 kbps to 4000; medium only fills in 30 fps and 8000 kbps when those values are zero or
    /// negative.
    /// </summary>
    private void ApplyQualityPreset()
    {
        string q = (_cfg.Quality ?? "medium").ToLowerInvariant();
        if (q == "high")
        {
            if (_cfg.Fps < 45) _cfg.Fps = 60;
            if (_cfg.BitrateKbps < 12000) _cfg.BitrateKbps = 16000;
        }
        else if (q == "low")
        {
            _cfg.Fps = Math.Min(_cfg.Fps, 24);
            _cfg.BitrateKbps = Math.Min(_cfg.BitrateKbps, 4000);
        }
        else
        {
            if (_cfg.Fps <= 0) _cfg.Fps = 30;
            if (_cfg.BitrateKbps <= 0) _cfg.BitrateKbps = 8000;
        }
        // The encoder is chosen after fps and bitrate are settled, passing HasEncoder as the probe
        // the picker can use to check what this ffmpeg build supports.
        _encoder = FfmpegEncoderPick.Select(_cfg.VideoCodec, _forceCpu, HasEncoder);
    }

    /// <summary>
    /// Asks ffmpeg for its encoder listing and reports whether the name appears anywhere in stdout,
    /// compared without case; a launch failure counts as absent.
    /// </summary>
    private bool HasEncoder(string name)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = _ffmpeg;
            psi.Arguments = "-hide_banner -encoders";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = Path.GetDirectoryName(_ffmpeg) ?? _workDir;
            // ffmpeg 同目录 DLL 依赖（libxcb.dll 等）
            try
            {
                string ffDir = Path.GetDirectoryName(_ffmpeg);
                if (!string.IsNullOrEmpty(ffDir))
                {
                    string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                    // Puts ffmpeg's own folder first on the child's PATH so that DLLs shipped
                    // beside the executable are found.
                    psi.EnvironmentVariables["PATH"] = ffDir + ";" + path;
                }
            }
            catch { }
            using (Process p = Process.Start(psi))
            {
                string outText = p.StandardOutput.ReadToEnd();
                p.WaitForExit(8000);
                return outText.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        catch
        {
            return false;
        }
    }

    public void StartBuffer()
    {
        lock (_lock)
        {
            if (_buffering)
            {
                return;
            }
            // Each new session clears the GDI and CPU fallback flags before ApplyQualityPreset
            // picks an encoder again.
            _forceGdi = _forceCpu = false;
            ApplyQualityPreset();
            // Segments from an earlier session are deleted so that a replay never mixes two
            // sessions.
            ClearRing();
            Directory.CreateDirectory(_ringDir);

            // ffmpeg expands %05d to a zero-padded counter, so sorting names by ordinal keeps the
            // segments in time order.
            string pattern = Path.Combine(_ringDir, "seg_%05d.ts");
            _bufferAudio = StartAudioPipe("buf");
            string args = BuildCaptureArgs(true, pattern, _bufferAudio);
            _bufferProc = StartFfmpeg(args);
            _buffering = true;
            _bufferStartedUtc = DateTime.UtcNow;
            _gcStop = false;
            // A fresh trim thread is started for each session; RingGcLoop stops any older thread
            // as soon as this field points elsewhere.
            _ringGcThread = new Thread(RingGcLoop);
            _ringGcThread.IsBackground = true;
            _ringGcThread.Name = "rmrp-ring-gc";
            _ringGcThread.Start();
        }
    }

    public void StopBuffer()
    {
        lock (_lock)
        {
            // Setting the stop flag lets the trim thread leave its loop within one sleep period;
            // it is not joined here.
            _gcStop = true;
            StopProc(ref _bufferProc);
            StopAudio(ref _bufferAudio);
            StopWindowCapture(true);
            _buffering = false;
        }
    }

    public void StartRecording(string path)
    {
        lock (_lock)
        {
            // Starting while already recording ends the previous ffmpeg run first, so that file is
            // finalized before the new one begins.
            if (_recording)
            {
                StopProc(ref _recordProc);
                StopAudio(ref _recordAudio);
            }
            _forceGdi = _forceCpu = false;
            ApplyQualityPreset();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            _recordPath = path;
            _recordAudio = StartAudioPipe("rec");
            // The output path is quoted here because it becomes a single ffmpeg command-line
            // argument.
            string args = BuildCaptureArgs(false, Quote(path), _recordAudio);
            _recordProc = StartFfmpeg(args);
            _recording = true;
            _recordStartedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Returns the path of the file just finished, or null if no recording was started; the stored
    /// path is cleared so a second call also returns null.
    /// </summary>
    public string StopRecording()
    {
        lock (_lock)
        {
            StopProc(ref _recordProc);
            StopAudio(ref _recordAudio);
            StopWindowCapture(false);
            _recording = false;
            string p = _recordPath;
            _recordPath = null;
            return p;
        }
    }

    /// <summary>
    /// Writes the buffered segments to path as one MP4 and returns path, or null on failure. If
    /// buffering is stopped but segments remain from the last session, those are saved and
    /// buffering stays off.
    /// </summary>
    public string SaveReplay(string path)
    {
        lock (_lock)
        {
            if (!_buffering && GetRingSegments().Count == 0)
            {
                return null;
            }
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            bool wasBuffering = _buffering;
            RecordStatus st = GetStatus();
            // The buffered length is read before the writer is stopped; it is only used for the
            // log line at the end.
            double durationSec = st.SecondsBuffered;
            // Stopping the buffer writer closes its current segment so that it can be
            // concatenated. The 250 ms sleep gives the file system time to settle before the
            // directory is listed again.
            StopProc(ref _bufferProc);
            StopAudio(ref _bufferAudio);
            Thread.Sleep(250);

            List<string> segments = GetRingSegments();
            if (segments.Count == 0)
            {
                if (wasBuffering)
                {
                    RestartBufferWriter();
                }
                return null;
            }

            string concatFile = Path.Combine(_workDir, "concat.txt");
            StringBuilder sb = new StringBuilder();
            foreach (string seg in segments)
            {
                sb.Append("file '");
                // Concat list lines use forward slashes and single quotes; a quote inside a name
                // is written as '\'' (close, escaped quote, reopen) so the path survives ffmpeg's
                // parser.
                sb.Append(seg.Replace("\\", "/").Replace("'", "'\\''"));
                sb.AppendLine("'");
            }
            File.WriteAllText(concatFile, sb.ToString(), new UTF8Encoding(false));

            // Output goes to a temporary file first so that an existing file at path is only
            // replaced after the concat has succeeded.
            string tmpOut = path + ".tmp.mp4";
            string concatArgs =
                "-y -f concat -safe 0 -i " + Quote(concatFile) +
                " -c copy -movflags +faststart " + Quote(tmpOut);
            bool ok = RunFfmpeg(concatArgs, 120000);

            // Buffering resumes whether or not the concat succeeded, so a failed save does not
            // leave the replay buffer off.
            if (wasBuffering)
            {
                RestartBufferWriter();
            }

            if (!ok || !File.Exists(tmpOut))
            {
                return null;
            }

            try
            {
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmpOut, path);
            }
            catch
            {
                // If the move fails, for example across volumes, the temporary file is copied over
                // the target and then deleted.
                try
                {
                    File.Copy(tmpOut, path, true);
                    File.Delete(tmpOut);
                }
                catch
                {
                    return null;
                }
            }

            Console.Error.WriteLine("[ffmpeg] replay saved durationSec≈" + durationSec.ToString("0.0"));
            return path;
        }
    }

    /// <summary>
    /// Called with the lock already held by SaveReplay. Deletes every segment (keep 0), so the
    /// buffer restarts empty and the saved footage is not counted twice. The existing trim thread
    /// keeps running because _gcStop is still false.
    /// </summary>
    private void RestartBufferWriter()
    {
        ClearRingKeepLatest(0);
        Directory.CreateDirectory(_ringDir);
        string pattern = Path.Combine(_ringDir, "seg_%05d.ts");
        _bufferAudio = StartAudioPipe("buf");
        string args = BuildCaptureArgs(true, pattern, _bufferAudio);
        _bufferProc = StartFfmpeg(args);
        _buffering = true;
        _bufferStartedUtc = DateTime.UtcNow;
    }

    public RecordStatus GetStatus()
    {
        lock (_lock)
        {
            double secondsBuffered = 0;
            if (_buffering)
            {
                // Before any segment exists the estimate is wall time since buffering started.
                // After that it becomes segment count times segment length, capped at the window:
                // 10 segments of 5 s give 50 s, and a 2-minute window caps it at 120 s.
                secondsBuffered = Math.Min(_cfg.BufferMinutes * 60.0,
                    (DateTime.UtcNow - _bufferStartedUtc).TotalSeconds);
                List<string> segs = GetRingSegments();
                if (segs.Count > 0)
                {
                    secondsBuffered = Math.Min(_cfg.BufferMinutes * 60.0,
                        segs.Count * Math.Max(2, _cfg.SegmentSeconds));
                }
            }
            double secondsRec = 0;
            if (_recording && _recordStartedUtc != DateTime.MinValue)
            {
                secondsRec = Math.Max(0, (DateTime.UtcNow - _recordStartedUtc).TotalSeconds);
            }
            // The Recording and Buffering flags also require a live process, so an ffmpeg that
            // exited on its own reports false even while the internal flag is still set.
            RecordStatus status = new RecordStatus
            {
                Recording = _recording && _recordProc != null && !_recordProc.HasExited,
                Buffering = _buffering && _bufferProc != null && !_bufferProc.HasExited,
                SecondsBuffered = secondsBuffered,
                SecondsRecording = secondsRec,
                DroppedFrames = _dropped,
                Encoder = _encoder
            };
            FillCaptureStatus(status);
            return status;
        }
    }

    /// <summary>
    /// Stops buffering before recording; both stop methods tolerate being called when nothing is
    /// running.
    /// </summary>
    public void Dispose()
    {
        StopBuffer();
        StopRecording();
    }

    /// <summary>
    /// Same probe as HasEncoder, but over the filter listing and searching both stdout and stderr.
    /// </summary>
    private bool HasFilter(string name)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = _ffmpeg;
            psi.Arguments = "-hide_banner -filters";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = Path.GetDirectoryName(_ffmpeg) ?? _workDir;
            using (Process p = Process.Start(psi))
            {
                string outText = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(8000);
                return outText.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Launches a long-running capture process. Stdin stays open so StopProc can send q; stderr is
    /// read asynchronously and echoed to the console. Launch exceptions are not caught here, and a
    /// null argument string yields null.
    /// </summary>
    private Process StartFfmpeg(string args)
    {
        if (args == null) return null;
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = _ffmpeg;
        psi.Arguments = args;
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardInput = true;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = Path.GetDirectoryName(_ffmpeg) ?? _workDir;
        // 同目录 libxcb.dll 等
        try
        {
            string ff = Path.GetDirectoryName(_ffmpeg);
            if (!string.IsNullOrEmpty(ff))
            {
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // PATH is only prefixed when ffmpeg's folder is not already in it, so the value
                // does not grow on each start.
                if (path.IndexOf(ff, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    psi.EnvironmentVariables["PATH"] = ff + ";" + path;
                }
            }
        }
        catch { }

        Process proc = new Process();
        proc.StartInfo = psi;
        proc.EnableRaisingEvents = true;
        proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            // Any stderr line containing drop, in any case, adds one to the dropped-frame count.
            if (e.Data.IndexOf("drop", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Interlocked.Increment(ref _dropped);
            }
            Console.Error.WriteLine("[ffmpeg] " + e.Data);
        };
        proc.Start();
        proc.BeginErrorReadLine();
        return proc;
    }

    /// <summary>
    /// Runs a short ffmpeg job to completion and returns true only for exit code 0 within the
    /// timeout; the stderr text is logged on failure.
    /// </summary>
    private bool RunFfmpeg(string args, int timeoutMs)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = _ffmpeg;
            psi.Arguments = args;
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = Path.GetDirectoryName(_ffmpeg) ?? _workDir;
            using (Process p = Process.Start(psi))
            {
                // Stderr is read to the end before waiting, so the child cannot block on a full
                // pipe.
                string err = p.StandardError.ReadToEnd();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    return false;
                }
                if (p.ExitCode != 0)
                {
                    Console.Error.WriteLine("[ffmpeg-run] " + err);
                    return false;
                }
                return true;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[ffmpeg-run] " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Clears the caller's field first, so the handle is dropped even if stopping fails. It sends q
    /// on stdin, which ffmpeg takes as a request to finish and close its output, waits 2.5 s, then
    /// kills the process and waits up to 3 s more.
    /// </summary>
    private static void StopProc(ref Process proc)
    {
        Process p = proc;
        proc = null;
        if (p == null)
        {
            return;
        }
        try
        {
            if (!p.HasExited)
            {
                // 优雅结束：向 stdin 发 q（若仍可用），否则 Kill
                try
                {
                    if (p.StartInfo != null && p.StartInfo.RedirectStandardInput)
                    {
                        p.StandardInput.Write('q');
                        p.StandardInput.Flush();
                    }
                }
                catch
                {
                }
                if (!p.WaitForExit(2500))
                {
                    try { p.Kill(); } catch { }
                    try { p.WaitForExit(3000); } catch { }
                }
            }
        }
        catch
        {
        }
        try { p.Dispose(); } catch { }
    }

    /// <summary>
    /// Lists segment files oldest first and keeps only the newest maxSegments. With a 2-minute
    /// window and 5 s segments that is ceil(120/5)+1 = 25; segment lengths below 2 s are treated as
    /// 2. A listing error yields an empty list.
    /// </summary>
    private List<string> GetRingSegments()
    {
        List<string> list = new List<string>();
        try
        {
            if (!Directory.Exists(_ringDir))
            {
                return list;
            }
            string[] files = Directory.GetFiles(_ringDir, "seg_*.ts");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            double windowSec = _cfg.BufferMinutes * 60.0;
            int segSec = Math.Max(2, _cfg.SegmentSeconds);
            // The extra segment covers the one still being written, so the finished ones can still
            // fill the whole window.
            int maxSegments = Math.Max(1, (int)Math.Ceiling(windowSec / segSec) + 1);
            if (files.Length > maxSegments)
            {
                int start = files.Length - maxSegments;
                for (int j = start; j < files.Length; j++)
                {
                    list.Add(files[j]);
                }
                return list;
            }
            list.AddRange(files);
        }
        catch
        {
        }
        return list;
    }

    /// <summary>
    /// Trims every 2 s until _gcStop is set or StartBuffer starts another thread. Exceptions are
    /// swallowed so the loop survives a file that is briefly locked.
    /// </summary>
    private void RingGcLoop()
    {
        // Comparing with _ringGcThread lets a newer session's thread replace this one without
        // signalling it directly.
        while (!_gcStop && _ringGcThread == Thread.CurrentThread)
        {
            try
            {
                TrimRing();
            }
            catch
            {
            }
            Thread.Sleep(2000);
        }
    }

    /// <summary>
    /// Uses the same window arithmetic as GetRingSegments, but deletes the oldest files beyond the
    /// limit instead of only skipping them.
    /// </summary>
    private void TrimRing()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_ringDir))
            {
                return;
            }
            string[] files = Directory.GetFiles(_ringDir, "seg_*.ts");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            double windowSec = _cfg.BufferMinutes * 60.0;
            int segSec = Math.Max(2, _cfg.SegmentSeconds);
            int maxSegments = Math.Max(1, (int)Math.Ceiling(windowSec / segSec) + 1);
            int toRemove = files.Length - maxSegments;
            for (int i = 0; i < toRemove; i++)
            {
                try { File.Delete(files[i]); } catch { }
            }
        }
    }

    /// <summary>
    /// Deletes every file in the ring directory, not only seg_*.ts. Files that are locked are
    /// skipped silently.
    /// </summary>
    private void ClearRing()
    {
        try
        {
            if (!Directory.Exists(_ringDir))
            {
                return;
            }
            string[] files = Directory.GetFiles(_ringDir);
            foreach (string f in files)
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes all but the newest keep segments by name order; keep 0 removes them all.
    /// </summary>
    private void ClearRingKeepLatest(int keep)
    {
        try
        {
            string[] files = Directory.GetFiles(_ringDir, "seg_*.ts");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            int remove = Math.Max(0, files.Length - keep);
            for (int i = 0; i < remove; i++)
            {
                try { File.Delete(files[i]); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes any embedded double quote with a backslash; an
    /// empty or null value becomes an empty quoted argument.
    /// </summary>
    private static string Quote(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "\"\"";
        }
        return "\"" + path.Replace("\"", "\\\"") + "\"";
    }
}
