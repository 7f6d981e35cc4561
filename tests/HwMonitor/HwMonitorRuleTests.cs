/*
 * Checks pure rules of the hardware monitor without starting a process.
 * MonitorConfigStore.MergeInto turns a loose key-value map into MonitorConfig.
 * OverlayMetrics.Build lays out overlay text from a config and optional sensor and fps snapshots.
 * PresentMonFps.Compute reduces timestamped frames to averages, lows and a frame-generation ratio.
 * The expected strings are exact, so spacing and rounding are part of each rule.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

public class MonitorConfigStoreTests
{
    [Fact]
    public void Merge_keeps_valid_values_and_normalises_the_rest()
    {
        var cfg = new MonitorConfig();
        MonitorConfigStore.MergeInto(cfg, new Dictionary<string, object>
        {
            { "opacity", 0.2 }, { "fontSize", 8 }, { "corner", "middle" }, { "layout", "Grid" },
            { "colorPreset", "purple" }, { "showCpuClock", true }, { "enabled", "TRUE" },
            { "processNames", new ArrayList() }
        });
        // Unusable values are expected to become the ones shown: opacity 0.2 gives 0.92, fontSize
        // 8 gives 13, corner middle gives tl. showCpuClock stays false although true was passed.
        // The string TRUE enables, and an empty name list keeps the default list.
        Assert.Equal(0.92, cfg.Opacity);
        Assert.Equal(13.0, cfg.FontSize);
        Assert.Equal("tl", cfg.Corner);
        Assert.Equal("rows", cfg.Layout);
        Assert.Equal("green", cfg.ColorPreset);
        Assert.False(cfg.ShowCpuClock);
        Assert.True(cfg.Enabled);
        Assert.Contains("GTA5.exe", cfg.ProcessNames);
    }

    [Fact]
    public void Merge_clamps_font_size_and_splits_a_name_string()
    {
        var cfg = new MonitorConfig();
        MonitorConfigStore.MergeInto(cfg, new Dictionary<string, object>
        {
            { "fontSize", 20 }, { "layout", "INLINE" }, { "processNames", "a.exe;b.exe" }
        });
        // Unlike 8, a too-large 20 is clamped to 16; layout matches case-insensitively and a name
        // string is split on semicolons.
        Assert.Equal(16.0, cfg.FontSize);
        Assert.Equal("inline", cfg.Layout);
        Assert.Equal(new[] { "a.exe", "b.exe" }, cfg.ProcessNames);
    }
}

public class OverlayMetricsTests
{
    private static MonitorConfig Only(System.Action<MonitorConfig> set)
    {
        // Turns off the flags listed and then applies set, so each test switches on only what it
        // checks; flags not listed keep their defaults.
        var c = new MonitorConfig
        {
            ShowFps = false, ShowFrametime = false, ShowFpsLows = false, ShowCpu = false, ShowCpuCores = false,
            ShowCpuName = false, ShowGpu = false, ShowGpuClock = false, ShowGpuPower = false, ShowGpuFan = false,
            ShowGpuName = false, ShowVram = false, ShowRam = false, ShowCommit = false, ShowTemps = false
        };
        set(c);
        return c;
    }

    [Fact]
    public void Fps_line_shows_placeholders_without_frames_and_values_with_them()
    {
        var cfg = Only(c => { c.ShowFps = true; c.ShowFpsLows = true; c.ShowFrametime = true; });
        // Without an fps snapshot each field shows --; with one, 45.4 rounds to 45 and the
        // frametime is 1000 / 60 = 16.7 ms.
        Assert.Equal("FPS --  1% --  0.1% --  FT --", OverlayMetrics.Build(cfg, null, null));
        var fps = new FpsSnapshot { Avg = 60, OnePercent = 45.4, PointOnePercent = 30 };
        Assert.Equal("FPS 60  1% 45  0.1% 30  FT 16.7 ms", OverlayMetrics.Build(cfg, null, fps));
    }

    [Fact]
    public void Inline_layout_joins_groups_unless_cores_are_shown()
    {
        var s = new SensorSnapshot { CpuLoad = 12, CpuTemp = 50, CpuPowerW = 30 };
        var inline = Only(c => { c.Layout = "inline"; c.ShowCpu = true; c.ShowTemps = true; c.ShowCpuPower = true; });
        // Groups on one inline line are joined by a middle dot; once cores are shown the dot goes
        // and core rows follow on new lines.
        Assert.Equal("CPU 12%  50°C  ·   30.0 W", OverlayMetrics.Build(inline, s, null));

        s.EnsureCore(0).Load = 40;
        s.FinalizeCores();
        inline.ShowCpuCores = true;
        Assert.Equal("CPU 12%  50°C   30.0 W\nC00  40%", OverlayMetrics.Build(inline, s, null));
    }

    [Fact]
    public void Hybrid_cpu_puts_p_and_e_cores_side_by_side_without_smt_threads()
    {
        var s = new SensorSnapshot();
        var p0 = s.EnsureCore(0); p0.Kind = CoreEfficiencyKind.Performance; p0.Load = 50;
        var p0b = s.EnsureCore(1); p0b.Kind = CoreEfficiencyKind.Performance; p0b.IsSmtThread = true; p0b.Load = 99;
        var e0 = s.EnsureCore(2); e0.Kind = CoreEfficiencyKind.Efficient; e0.Load = 5;
        var e1 = s.EnsureCore(3); e1.Kind = CoreEfficiencyKind.Efficient; e1.DisplayIndex = 1; e1.Load = 7;
        s.FinalizeCores();
        var cfg = Only(c => c.ShowCpuCores = true);
        // The SMT thread at 99% is left out; P and E cores pair up row by row, so the single P
        // core sits beside E00 and E01 gets a row alone.
        Assert.Equal("— P / E —\nP00  50%   E00   5%\nE01   7%", OverlayMetrics.Build(cfg, s, null));
    }

    [Fact]
    public void Memory_lines_fall_back_from_load_to_used_over_total_to_dashes()
    {
        var cfg = Only(c => { c.ShowRam = true; c.ShowCommit = true; c.ShowVram = true; });
        var s = new SensorSnapshot { RamUsedGb = 8, RamTotalGb = 32, CommitUsedGb = 12, VramUsedMb = 2048, VramTotalMb = 0 };
        // VRAM has no total, so only 2048 MB = 2.0 GB is shown; RAM 8 of 32 GB gives 25%; an empty
        // snapshot drops VRAM and shows dashes.
        Assert.Equal("VRAM 2.0 GB\nRAM  8.0/32.0 GB   25%\nCommit 12.0 GB",
            OverlayMetrics.Build(cfg, s, null));
        Assert.Equal("RAM --\nCommit --", OverlayMetrics.Build(cfg, new SensorSnapshot(), null));
    }
}

public class PresentMonFpsTests
{
    private static List<PresentMonFps.Frame> Frames(int count, double ms, double endAt)
    {
        var list = new List<PresentMonFps.Frame>();
        for (int i = 0; i < count; i++)
            list.Add(new PresentMonFps.Frame { At = endAt - (count - 1 - i) * ms / 1000.0, MsBetweenPresents = ms, MsBetweenDisplayChange = ms });
        return list;
    }

    [Fact]
    public void Average_covers_the_last_second_and_lows_the_slowest_frames()
    {
        var frames = Frames(600, 10, 10.0);
        frames[100] = new PresentMonFps.Frame { At = frames[100].At, MsBetweenPresents = 100 };
        var snap = PresentMonFps.Compute(frames, 10.0);
        // Frame 100 sits at 5.01 s, outside the last second from 9.0 to 10.0 s, so the average
        // stays 100 fps while the lows still see it.
        Assert.Equal(100.0, snap.Avg.Value, 3);
        Assert.Equal(100.0, snap.DisplayAvg.Value, 3);
        // The slowest 1 % of 600 frames is 6 frames: one of 100 ms and five of 10 ms.
        Assert.Equal(1000.0 / (150.0 / 6), snap.OnePercent.Value, 3);
        Assert.Equal(10.0, snap.PointOnePercent.Value, 3);
        Assert.Null(snap.FrameGenRatio);
    }

    [Fact]
    public void Generated_frames_give_the_frame_generation_ratio_and_stale_frames_no_average()
    {
        var frames = Frames(100, 10, 5.0);
        for (int i = 0; i < frames.Count; i += 2)
            frames[i] = new PresentMonFps.Frame { At = frames[i].At, MsBetweenPresents = 10, Generated = true };
        Assert.Equal(2.0, PresentMonFps.Compute(frames, 5.0).FrameGenRatio.Value, 3);
        // At time 8.0 the newest frame is 3 s old, and no average is expected at all.
        Assert.Null(PresentMonFps.Compute(frames, 8.0).Avg);
    }
}
