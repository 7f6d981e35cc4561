using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// The capture daemon's side of the ffmpeg backend: video input, encoder and encode arguments from
/// the FfmpegVideoInput, FfmpegEncoderPick and FfmpegEncodeArgs helpers, audio tracks from an
/// AudioBundle mapped with FfmpegAudioMixPlan, and capture health and status.
/// </summary>
internal sealed partial class FfmpegRecordBackend
{
    /// <summary>No new bytes for this long while capturing counts as a stall.</summary>
    private const int StallMs = 5000;

    private bool _forceCpu;
    private bool _forceGdi;
    private WgcWindowCapture _bufferWgc;
    private WgcWindowCapture _recordWgc;
    private string _bufferInput = "";
    private string _recordInput = "";
    private string _captureFault;
    private bool _stallReported;
    private long _lastCaptureBytes = -1;
    private DateTime _lastWriteUtc = DateTime.MinValue;
    private DateTime _captureStartedUtc = DateTime.MinValue;

    /// <summary>
    /// ffmpeg arguments for the buffer ring (segment) or a recording: the configured video source
    /// first, then one raw PCM input per audio source, the encoder and the track maps. Null when
    /// the source has no video input: its Fault becomes the capture fault and no ffmpeg starts.
    /// </summary>
    private string BuildCaptureArgs(bool segment, string output, AudioBundle audio)
    {
        int fps = Math.Max(10, _cfg.Fps);
        StopWindowCapture(segment);
        WgcWindowCapture wgc;
        FfmpegVideoInput.Spec spec = FfmpegVideoInput.Build(_cfg, fps, _forceGdi, HasFilter, null, out wgc);
        if (segment) { _bufferWgc = wgc; _bufferInput = spec.Kind; }
        else { _recordWgc = wgc; _recordInput = spec.Kind; }
        if (!string.IsNullOrEmpty(spec.Fault)) Console.Error.WriteLine("[ffmpeg] capture source: " + spec.Fault);
        _lastCaptureBytes = -1;
        _lastWriteUtc = DateTime.MinValue;
        _captureStartedUtc = DateTime.UtcNow;
        // With no video input the input's fault is the one reported, not a generic stall.
        _stallReported = string.IsNullOrEmpty(spec.Args);
        if (_stallReported)
        {
            _captureFault = spec.Fault;
            return null;
        }

        bool d3d11Frames = spec.Kind.IndexOf("ddagrab", StringComparison.OrdinalIgnoreCase) >= 0;
        string encoderArgs = FfmpegEncodeArgs.Build(_encoder, _cfg, d3d11Frames, spec.CropX, spec.CropY, spec.CropW, spec.CropH);
        List<AudioSource> sources = audio != null ? audio.Sources : new List<AudioSource>();
        string audioInputs;
        string audioMaps = AudioArgs(sources, audio == null || audio.MixOnly, audio != null && audio.MixTrack, out audioInputs);

        string prefix = "-hide_banner -loglevel error -y " + spec.Args + audioInputs + " " + encoderArgs + audioMaps + " ";
        if (segment)
        {
            int segSec = Math.Max(2, _cfg.SegmentSeconds);
            return prefix +
                   "-f segment -segment_time " + segSec + " -reset_timestamps 1 -strftime 0 " +
                   Quote(output);
        }
        return prefix +
               "-movflags +frag_keyframe+empty_moov+default_base_moof+faststart " + output;
    }

    /// <summary>
    /// Raw PCM inputs (ffmpeg input 1 onwards) and the maps: the mix alone, or the mix track (when
    /// wanted) followed by one track per source; video is input 0.
    /// </summary>
    internal static string AudioArgs(IList<AudioSource> sources, bool mixOnly, bool mixTrack, out string inputs)
    {
        var sbIn = new StringBuilder();
        if (sources == null || sources.Count == 0)
        {
            inputs = "";
            return " -map 0:v:0";
        }
        for (int i = 0; i < sources.Count; i++)
        {
            AudioSource s = sources[i];
            sbIn.Append(" -f s16le -ar " + s.SampleRate + " -ac " + s.Channels + " -thread_queue_size 1024 -i " + Quote(s.PipePath));
        }
        inputs = sbIn.ToString();

        var filters = new List<string>();
        var maps = new StringBuilder(" -map 0:v:0");
        var titles = new List<string>();
        if (mixOnly || mixTrack)
        {
            List<int> mix = FfmpegAudioMixPlan.MixIndices(sources, !mixOnly);
            if (mix.Count > 0)
            {
                var labels = new StringBuilder();
                foreach (int i in mix)
                {
                    filters.Add("[" + (i + 1) + ":a]" + VolumeFilter(sources[i].Volume) + "[m" + i + "]");
                    labels.Append("[m" + i + "]");
                }
                filters.Add(labels + "amix=inputs=" + mix.Count + ":duration=longest:normalize=0[mix]");
                maps.Append(" -map [mix]");
                titles.Add("Микс");
            }
        }
        if (!mixOnly)
        {
            for (int i = 0; i < sources.Count; i++)
            {
                if (!sources[i].SeparateTrack) continue;
                filters.Add("[" + (i + 1) + ":a]" + VolumeFilter(sources[i].Volume) + "[a" + i + "]");
                maps.Append(" -map [a" + i + "]");
                titles.Add(sources[i].Title ?? "");
            }
        }
        if (titles.Count == 0) return " -map 0:v:0";
        var sb = new StringBuilder(" -filter_complex " + Quote(string.Join(";", filters.ToArray())));
        sb.Append(maps);
        sb.Append(" -c:a aac -b:a 192k -ac 2");
        for (int k = 0; k < titles.Count; k++)
            sb.Append(" -metadata:s:a:" + k + " title=" + Quote(titles[k].Replace("\"", "")));
        return sb.ToString();
    }

    private static string VolumeFilter(double volume)
    {
        return "volume=" + Math.Max(0.0, Math.Min(1.0, volume)).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The audio sources for one capture: system sound and microphone through WasapiLoopbackPipe,
    /// the game process and each process track through WasapiProcessLoopbackPipe. A source that
    /// fails to start is left out; RMRP_REC_NO_AUDIO=1 turns audio off.
    /// </summary>
    private AudioBundle StartAudioPipe(string tag)
    {
        var bundle = new AudioBundle { MixOnly = _cfg.AudioMixOnly, MixTrack = _cfg.CaptureMixTrack };
        if (!_cfg.CaptureAudio ||
            string.Equals(Environment.GetEnvironmentVariable("RMRP_REC_NO_AUDIO"), "1", StringComparison.OrdinalIgnoreCase))
            return bundle;
        string id = "rmrp_" + tag + "_" + Process.GetCurrentProcess().Id;
        if (_cfg.CaptureSystemAudio)
            AddLoopback(bundle, new WasapiLoopbackPipe(id + "_sys", WasapiPipeMode.Loopback, _cfg.SystemAudioDeviceId, "Система"),
                false, _cfg.SystemAudioVolume, "off");
        if (_cfg.CaptureMic)
            AddLoopback(bundle, new WasapiLoopbackPipe(id + "_mic", WasapiPipeMode.Capture, _cfg.MicDeviceId, "Микрофон", _cfg.MicDenoise),
                true, _cfg.MicVolume, _cfg.MicDenoise);
        if (_cfg.CaptureGameProcess)
            AddProcess(bundle, id + "_game", _cfg.GameProcessId, _cfg.GameProcessExe, _cfg.GameProcessTitle, 1.0);
        ProcessAudioTrackConfig[] tracks = _cfg.ProcessTracks ?? new ProcessAudioTrackConfig[0];
        for (int i = 0; i < tracks.Length; i++)
            if (tracks[i] != null && tracks[i].Enabled)
                AddProcess(bundle, id + "_p" + i, tracks[i].Pid, tracks[i].Exe, tracks[i].Title, tracks[i].Volume);
        return bundle;
    }

    private static void AddLoopback(AudioBundle bundle, WasapiLoopbackPipe pipe, bool mic, double volume, string denoise)
    {
        try
        {
            if (!pipe.Start())
            {
                Console.Error.WriteLine("[ffmpeg] wasapi unavailable (" + pipe.Title + "): " + (pipe.LastError ?? "unknown"));
                pipe.Dispose();
                return;
            }
            bundle.Sources.Add(new AudioSource
            {
                Title = pipe.Title, PipePath = pipe.PipePath, SampleRate = pipe.SampleRate, Channels = pipe.Channels,
                Lifetime = pipe, IsMic = mic, Volume = volume, DenoiseMode = denoise ?? "off"
            });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[ffmpeg] wasapi start: " + ex.Message);
            try { pipe.Dispose(); } catch { }
        }
    }

    private static void AddProcess(AudioBundle bundle, string pipeName, int pid, string exe, string title, double volume)
    {
        if (pid <= 0) pid = AudioProcessLister.FindPidByExe(exe);
        if (pid <= 0)
        {
            Console.Error.WriteLine("[ffmpeg] process audio: no process for " + (exe ?? ""));
            return;
        }
        var pipe = new WasapiProcessLoopbackPipe(pipeName, pid, title);
        if (!pipe.Start(2000))
        {
            Console.Error.WriteLine("[ffmpeg] process audio unavailable (" + pipe.Title + "): " + (pipe.LastError ?? "unknown"));
            pipe.Dispose();
            return;
        }
        bundle.Sources.Add(new AudioSource
        {
            Title = pipe.Title, PipePath = pipe.PipePath, SampleRate = pipe.SampleRate, Channels = pipe.Channels,
            Lifetime = pipe, Volume = volume
        });
    }

    private static void StopAudio(ref AudioBundle audio)
    {
        AudioBundle bundle = audio;
        audio = null;
        if (bundle == null) return;
        foreach (AudioSource s in bundle.Sources)
        {
            try { if (s.Lifetime != null) s.Lifetime.Dispose(); } catch { }
        }
    }

    private void StopWindowCapture(bool buffer)
    {
        WgcWindowCapture wgc = buffer ? _bufferWgc : _recordWgc;
        if (buffer) _bufferWgc = null; else _recordWgc = null;
        if (wgc != null)
        {
            try { wgc.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Fills the capture fields of a status (lock held) and raises the capture fault once when a
    /// wanted ffmpeg died or stopped writing.
    /// </summary>
    private void FillCaptureStatus(RecordStatus status)
    {
        long buf = _buffering ? RingBytes() : 0;
        long rec = _recording ? RecordingFileBytes() : 0;
        long total = buf + rec;
        DateTime now = DateTime.UtcNow;
        if (total != _lastCaptureBytes)
        {
            if (_lastCaptureBytes >= 0 || total > 0) _lastWriteUtc = now;
            _lastCaptureBytes = total;
        }
        status.BufferBytes = buf;
        status.RecordingBytes = rec;
        status.CaptureBytes = total;
        status.LastWriteAgeMs = _lastWriteUtc == DateTime.MinValue ? -1 : (int)Math.Min(int.MaxValue, (now - _lastWriteUtc).TotalMilliseconds);
        status.Mode = _buffering && _recording ? "buffer+recording" : _buffering ? "buffer" : _recording ? "recording" : "idle";
        status.CaptureInput = _buffering && _recording && _bufferInput != _recordInput
            ? _bufferInput + "+" + _recordInput
            : _recording ? _recordInput : _buffering ? _bufferInput : "";

        bool wanted = _buffering || _recording;
        bool died = (_buffering && !status.Buffering) || (_recording && !status.Recording);
        bool silent = status.LastWriteAgeMs >= StallMs ||
                      (status.LastWriteAgeMs < 0 && (now - _captureStartedUtc).TotalMilliseconds >= StallMs);
        status.CaptureHealthy = wanted && !died && !silent;
        if (wanted && (died || silent) && !_stallReported && _captureStartedUtc != DateTime.MinValue)
        {
            _stallReported = true;
            _captureFault = died ? "ffmpeg завершился — захват остановлен" : "Захват не пишет кадры " + (StallMs / 1000) + " с";
        }
        status.CaptureFault = _captureFault;
    }

    public void ClearCaptureFault()
    {
        lock (_lock) { _captureFault = null; }
    }

    /// <summary>True when each wanted ffmpeg runs and has written within 0.8 s.</summary>
    public bool QuickCaptureStarted(bool wantBuffer, bool wantRecording)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 800)
        {
            lock (_lock)
            {
                if (!WantedAlive(wantBuffer, wantRecording)) return false;
                if ((!wantBuffer || RingBytes() > 0) && (!wantRecording || RecordingFileBytes() > 0)) return true;
            }
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// Waits up to 6 s for each wanted capture to write; a capture whose ffmpeg died is started
    /// again once with GDI capture and, after a hardware encoder, a software one, until the next
    /// start. A capture that started no ffmpeg (no video input) is not retried.
    /// </summary>
    public bool EnsureCaptureHealthy(bool wantBuffer, bool wantRecording)
    {
        if (!wantBuffer && !wantRecording) return true;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 6000)
        {
            lock (_lock)
            {
                if ((wantBuffer && !_buffering) || (wantRecording && !_recording)) return false;
                if (!WantedAlive(wantBuffer, wantRecording))
                {
                    if (_forceGdi || (wantBuffer && _bufferProc == null) || (wantRecording && _recordProc == null)) return false;
                    RetryWithGdi(wantBuffer, wantRecording);
                }
                else if ((!wantBuffer || RingBytes() > 0) && (!wantRecording || RecordingFileBytes() > 0))
                {
                    RecordStatus st = GetStatus();
                    if (st.LastWriteAgeMs >= 0 && st.LastWriteAgeMs < StallMs) return true;
                }
            }
            Thread.Sleep(200);
        }
        return false;
    }

    private bool WantedAlive(bool wantBuffer, bool wantRecording)
    {
        return (!wantBuffer || (_bufferProc != null && !_bufferProc.HasExited)) &&
               (!wantRecording || (_recordProc != null && !_recordProc.HasExited));
    }

    private void RetryWithGdi(bool wantBuffer, bool wantRecording)
    {
        _forceGdi = true;
        _forceCpu = FfmpegEncoderPick.IsHardware(_encoder);
        ApplyQualityPreset();
        Console.Error.WriteLine("[ffmpeg] capture died — retry with gdigrab, encoder " + _encoder);
        if (wantBuffer && _bufferProc != null && _bufferProc.HasExited)
        {
            StopProc(ref _bufferProc);
            StopAudio(ref _bufferAudio);
            ClearRing();
            _bufferAudio = StartAudioPipe("buf");
            _bufferProc = StartFfmpeg(BuildCaptureArgs(true, Path.Combine(_ringDir, "seg_%05d.ts"), _bufferAudio));
        }
        if (wantRecording && _recordProc != null && _recordProc.HasExited && !string.IsNullOrEmpty(_recordPath))
        {
            StopProc(ref _recordProc);
            StopAudio(ref _recordAudio);
            _recordAudio = StartAudioPipe("rec");
            _recordProc = StartFfmpeg(BuildCaptureArgs(false, Quote(_recordPath), _recordAudio));
        }
    }

    private long RingBytes()
    {
        long sum = 0;
        try
        {
            if (!Directory.Exists(_ringDir)) return 0;
            foreach (string f in Directory.GetFiles(_ringDir, "seg_*.ts"))
            {
                try { sum += new FileInfo(f).Length; } catch { }
            }
        }
        catch { }
        return sum;
    }

    private long RecordingFileBytes()
    {
        try { return !string.IsNullOrEmpty(_recordPath) && File.Exists(_recordPath) ? new FileInfo(_recordPath).Length : 0; }
        catch { return 0; }
    }
}
