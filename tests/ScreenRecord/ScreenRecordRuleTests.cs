/*
 * Covers the pure rules of the screen-recording side without a daemon. MergeConfigPublic turns a
 * loose command map into a clamped RecordConfig, and FfmpegVideoInput.Build and RegionCropPlanner
 * choose the ffmpeg capture input from it. FfmpegRecordBackend.AudioArgs builds the audio inputs
 * and stream maps. DenoiseTune and VoiceProfileIsolator hold denoise settings and voice profiles.
 * Only ReplayRingTests and the profile round trip touch disk, and only the ring test runs ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class MergeConfigTests
{
    [Fact]
    public void Defaults_fill_absent_keys()
    {
        RecordConfig c = ScreenRecordDaemon.MergeConfigPublic(new Dictionary<string, object>());
        Assert.Equal(30, c.Fps);
        Assert.Equal(5.0, c.BufferMinutes);
        Assert.True(c.CaptureAudio && c.CaptureSystemAudio && c.AudioMixOnly);
        Assert.False(c.CaptureMic);
        Assert.Equal("monitor", c.VideoSource);
        Assert.Equal("Игра", c.GameProcessTitle);
    }

    [Fact]
    public void Numbers_are_clamped_and_names_normalised()
    {
        RecordConfig c = ScreenRecordDaemon.MergeConfigPublic(new Dictionary<string, object>
        {
            { "fps", 144 }, { "bitrate", 500 }, { "minutes", 500 }, { "monitor", -3 }, { "cropW", 1 }, { "cropH", 300 },
            { "videoCodec", "AVC" }, { "rateControl", "crf" }, { "micDenoise", "rnnoise" }, { "videoSource", "Region" },
            { "captureAudio", false }, { "audioMode", "advanced" }
        });
        // Each value is expected at its bound: fps 144 to 60, bitrate 500 to 1000 kbps, minutes
        // 500 to 120, monitor -3 to AllMonitors.
        Assert.Equal(60, c.Fps);
        Assert.Equal(1000, c.BitrateKbps);
        Assert.Equal(120.0, c.BufferMinutes);
        Assert.Equal(FfmpegMonitorPlan.AllMonitors, c.Monitor);
        // A 1-pixel width drops the whole crop, so the valid height of 300 is zeroed too.
        Assert.Equal(0, c.CropW);
        Assert.Equal(0, c.CropH);
        // Aliases map to canonical names: AVC to h264, crf to cq, rnnoise to deepfilter, and
        // Region is lower-cased.
        Assert.Equal("h264", c.VideoCodec);
        Assert.Equal("cq", c.RateControl);
        Assert.Equal("deepfilter", c.MicDenoise);
        Assert.Equal("region", c.VideoSource);
        Assert.False(c.CaptureSystemAudio);
        Assert.False(c.AudioMixOnly);
    }

    [Fact]
    public void Process_tracks_skip_disabled_and_unidentified_entries()
    {
        var tracks = new System.Collections.ArrayList
        {
            new Dictionary<string, object> { { "exe", "Discord.exe" }, { "volume", 3 } },
            new Dictionary<string, object> { { "exe", "a.exe" }, { "enabled", false } },
            new Dictionary<string, object> { { "title", "nothing" } },
        };
        RecordConfig c = ScreenRecordDaemon.MergeConfigPublic(new Dictionary<string, object> { { "processTracks", tracks } });
        // The disabled entry and the one without exe are skipped; volume 3 is clamped to 1.0 and
        // the missing title gets a default.
        Assert.Single(c.ProcessTracks);
        Assert.Equal(1.0, c.ProcessTracks[0].Volume);
        Assert.Equal("Процесс", c.ProcessTracks[0].Title);
    }
}

public class CaptureArgumentTests
{
    [Fact]
    public void Monitor_sources_use_ddagrab_when_present_and_gdigrab_for_all_monitors()
    {
        WgcWindowCapture wgc;
        // The predicate tells Build which ffmpeg input devices exist; with ddagrab present,
        // monitor 2 becomes its output_idx.
        var spec = FfmpegVideoInput.Build(new RecordConfig { Monitor = 2 }, 30, false, f => f == "ddagrab", null, out wgc);
        Assert.Equal("-f lavfi -i ddagrab=framerate=30:output_idx=2", spec.Args);
        spec = FfmpegVideoInput.Build(new RecordConfig { Monitor = -1 }, 5, false, f => true, null, out wgc);
        Assert.Equal("gdigrab-desktop", spec.Kind);
        // All monitors go through gdigrab's desktop, and the requested 5 fps is raised to 10.
        Assert.Equal("-f gdigrab -framerate 10 -draw_mouse 1 -i desktop", spec.Args);
        spec = FfmpegVideoInput.Build(new RecordConfig(), 30, true, f => true, null, out wgc);
        Assert.Equal("gdigrab", spec.Kind);
    }

    [Fact]
    public void Region_without_ddagrab_is_an_even_gdigrab_rectangle()
    {
        WgcWindowCapture wgc;
        // The size is made even by rounding down, 321x241 to 320x240, while the negative offset
        // passes through unchanged.
        var spec = FfmpegVideoInput.Build(new RecordConfig { CropX = -10, CropY = 7, CropW = 321, CropH = 241 }, 30, false, f => false, null, out wgc);
        Assert.Equal("region", spec.Kind);
        Assert.Equal("-f gdigrab -framerate 30 -offset_x -10 -offset_y 7 -video_size 320x240 -draw_mouse 1 -i desktop", spec.Args);
    }

    [Fact]
    public void Window_source_falls_back_to_the_window_title_or_reports_a_fault()
    {
        WgcWindowCapture wgc;
        var cfg = new RecordConfig { VideoSource = "window", WindowTitle = "My \"Game\"" };
        var spec = FfmpegVideoInput.Build(cfg, 30, false, f => false, null, out wgc);
        Assert.Null(wgc);
        Assert.Equal("gdigrab-title", spec.Kind);
        // Quotes are removed from the title inside the quoted argument; with no title there are no
        // arguments at all, only a Fault text.
        Assert.Equal("-f gdigrab -framerate 30 -draw_mouse 1 -i title=\"My Game\"", spec.Args);
        spec = FfmpegVideoInput.Build(new RecordConfig { VideoSource = "window" }, 30, false, f => false, null, out wgc);
        Assert.Equal("", spec.Args);
        Assert.NotEqual("", spec.Fault);
    }

    [Fact]
    public void Region_crop_picks_the_monitor_it_overlaps_most_in_local_coordinates()
    {
        var mons = new List<NativeDpi.MonitorRect>
        {
            new NativeDpi.MonitorRect { Index = 0, X = 0, Y = 0, W = 1920, H = 1080 },
            new NativeDpi.MonitorRect { Index = 1, X = 1920, Y = 0, W = 1280, H = 1024 },
        };
        // Monitor 1 starts at x 1920, so x 2001 becomes local 81 and rounds down to an even 80; y
        // 101 becomes 100 and width 641 becomes 640.
        var plan = RegionCropPlanner.PlanCrop(mons, 2001, 101, 641, 480);
        Assert.False(plan.UseGdiFallback);
        Assert.Equal(1, plan.OutputIdx);
        Assert.Equal(80, plan.LocalX);
        Assert.Equal(100, plan.LocalY);
        Assert.Equal(640, plan.Width);
        // A rectangle from x 1800 to 2200 crosses the boundary at 1920 and is refused as
        // span-monitors; one at 5000,5000 touches no monitor.
        Assert.Equal("span-monitors", RegionCropPlanner.PlanCrop(mons, 1800, 0, 400, 300).Reason);
        Assert.Equal("no-intersection", RegionCropPlanner.PlanCrop(mons, 5000, 5000, 400, 300).Reason);
    }
}

public class AudioTrackMapTests
{
    /// <summary>
    /// Three pipe sources: system audio, a 44.1 kHz microphone at half volume, and a third process
    /// source.
    /// </summary>
    private static List<AudioSource> Sources() => new List<AudioSource>
    {
        new AudioSource { Title = "Система", PipePath = @"\\.\pipe\sys", SampleRate = 48000, Channels = 2 },
        new AudioSource { Title = "Микрофон", PipePath = @"\\.\pipe\mic", SampleRate = 44100, Channels = 2, IsMic = true, Volume = 0.5 },
        new AudioSource { Title = "Discord", PipePath = @"\\.\pipe\dc", SampleRate = 48000, Channels = 2 },
    };

    [Fact]
    public void Mix_only_mixes_system_and_mic_into_one_track()
    {
        string inputs;
        string maps = FfmpegRecordBackend.AudioArgs(Sources(), true, false, out inputs);
        Assert.Contains(" -ar 44100 -ac 2 -thread_queue_size 1024 -i \"\\\\.\\pipe\\mic\"", inputs);
        // Input 0 is the video, so audio pipes are numbered from 1; mix-only mixes just the system
        // and microphone inputs, leaving the third source unused.
        Assert.Contains("\"[1:a]volume=1[m0];[2:a]volume=0.5[m1];[m0][m1]amix=inputs=2:duration=longest:normalize=0[mix]\"", maps);
        Assert.Contains(" -map 0:v:0 -map [mix] -c:a aac", maps);
        Assert.DoesNotContain("[3:a]", maps);
    }

    [Fact]
    public void Separate_tracks_follow_the_mix_track_one_per_source()
    {
        string inputs;
        string maps = FfmpegRecordBackend.AudioArgs(Sources(), false, true, out inputs);
        Assert.Contains(" -map 0:v:0 -map [mix] -map [a0] -map [a1] -map [a2]", maps);
        // Audio track 0 is the mix, and tracks 1 to 3 follow in source order, each titled after
        // its source.
        Assert.Contains(" -metadata:s:a:0 title=\"Микс\" -metadata:s:a:1 title=\"Система\" -metadata:s:a:2 title=\"Микрофон\" -metadata:s:a:3 title=\"Discord\"", maps);
        maps = FfmpegRecordBackend.AudioArgs(Sources(), false, false, out inputs);
        Assert.DoesNotContain("[mix]", maps);
        Assert.Equal(" -map 0:v:0", FfmpegRecordBackend.AudioArgs(new List<AudioSource>(), true, true, out inputs));
    }
}

public class ReplayRingTests
{
    [Fact]
    public void Replay_concatenates_only_the_segments_inside_the_buffer_window()
    {
        string work = Path.Combine(Path.GetTempPath(), "ring-test-" + Guid.NewGuid().ToString("N"));
        // Set before TryCreate, since the backend is created from this ffmpeg path.
        Environment.SetEnvironmentVariable("RMRP_FFMPEG", "/usr/bin/ffmpeg");
        FfmpegRecordBackend backend = FfmpegRecordBackend.TryCreate(work);
        // 0.05 min = 3 s of 2 s segments: ceil(1.5) + 1 = 3 segments are kept.
        backend.Configure(new RecordConfig { BufferMinutes = 0.05, SegmentSeconds = 2 });
        // Five one-second segments are written under the ring's own naming, so a replay of about 3
        // s shows that only three were joined.
        for (int i = 0; i < 5; i++)
            Media.Run("ffmpeg", "-v error -y -f lavfi -i testsrc=size=160x120:rate=10:duration=1 -c:v libx264 -f mpegts \"" +
                Path.Combine(work, "ring", "seg_" + i.ToString("00000") + ".ts") + "\"");
        string outPath = Path.Combine(work, "replay.mp4");
        Assert.Equal(outPath, backend.SaveReplay(outPath));
        var probe = Media.Probe(outPath);
        Assert.Equal(160, probe.Width);
        Assert.InRange(probe.Duration, 2.5, 3.5);
        Directory.Delete(work, true);
    }
}

public class DenoiseRuleTests
{
    [Fact]
    public void Sliders_override_the_preset_and_custom_is_read_only_without_them()
    {
        // noise 150 is clamped to 100, the string 20.6 rounds to 21, and clicks keeps the strong
        // preset's 88.
        var t = DenoiseTune.FromCmd(new Dictionary<string, object> { { "noise", 150 }, { "voice", "20.6" } }, "strong");
        Assert.Equal(100, t.Noise);
        Assert.Equal(21, t.Voice);
        Assert.Equal(88, t.Clicks);
        var custom = new Dictionary<string, object> { { "custom", new Dictionary<string, object> { { "clicks", 10 } } } };
        Assert.Equal(10, DenoiseTune.FromCmd(custom, null).Clicks);
        Assert.Equal(42, DenoiseTune.FromCmd(null, "light").Noise);
        var spectral = new DenoiseTune { Noise = 10, Voice = 90, Clicks = 20 }.ForSpectralBeforeFullDf();
        Assert.Equal(12, spectral.Noise);
        Assert.Equal(100, spectral.Voice);
        Assert.Equal(72, spectral.Clicks);
    }

    [Fact]
    public void Mode_selection_falls_back_to_ffmpeg_without_deepfilter()
    {
        Assert.Equal("voice", FfmpegRecordBackend.SelectDenoiseMode("Isolate", false));
        // Isolate matches voice case-insensitively and spectral means ffmpeg; no name picks
        // deepfilter when it is available, and deepfilter asked for without it falls back to
        // ffmpeg.
        Assert.Equal("ffmpeg", FfmpegRecordBackend.SelectDenoiseMode("spectral", true));
        Assert.Equal("deepfilter", FfmpegRecordBackend.SelectDenoiseMode(null, true));
        Assert.Equal("ffmpeg", FfmpegRecordBackend.SelectDenoiseMode("deepfilter", false));
    }

    [Fact]
    public void A_profile_survives_save_and_load_and_a_wrong_version_is_refused()
    {
        var rnd = new Random(3);
        var pcm = new float[48000];
        // The fixed seed makes this one second of swelling tone and faint noise identical on every
        // run.
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (float)(0.3 * Math.Sin(i * 0.03) * Math.Abs(Math.Sin(i * 0.0004)) + 0.01 * (rnd.NextDouble() - 0.5));
        var p = VoiceProfileIsolator.BuildFromPcm(pcm, pcm.Length);
        string path = Path.GetTempFileName();
        VoiceProfileIsolator.Save(p, path);
        var back = VoiceProfileIsolator.Load(path);
        Assert.Equal(p.FrameCount, back.FrameCount);
        Assert.Equal(p.EnergyP50, back.EnergyP50);
        Assert.Equal(p.MagMean, back.MagMean);
        // A four-byte file the loader does not accept must load as null rather than throw.
        File.WriteAllBytes(path, new byte[] { 2, 0, 0, 0 });
        Assert.Null(VoiceProfileIsolator.Load(path));
        File.Delete(path);
        // 4000 samples, about 83 ms at 48 kHz, are too few for a profile.
        Assert.Null(VoiceProfileIsolator.BuildFromPcm(pcm, 4000));
    }
}
