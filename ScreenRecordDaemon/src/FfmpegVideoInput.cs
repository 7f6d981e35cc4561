/*
 * Decides how ffmpeg captures video and returns the input arguments in a Spec. Build takes one of
 * several paths: GDI desktop capture, region capture through ddagrab with a later crop or through
 * GDI offsets, a window captured by WgcWindowCapture and fed as raw BGRA over a pipe, or monitor
 * capture planned by FfmpegMonitorPlan. The window path can reuse or replace a capture object
 * passed in and hands the live one back through an out parameter. FfmpegMonitorPlan holds the
 * monitor-index rules.
 */
using System;

internal static class FfmpegVideoInput
{
    internal sealed class Spec
    {
        /// <summary>
        /// Set only by SpecFromWgc, together with PipePath.
        /// </summary>
        public bool NeedsWgcPipe;
        /// <summary>
        /// Filled by the region and window paths; stays 0 for desktop and monitor capture.
        /// </summary>
        public int Width;
        public int Height;
        public int Fps;
        /// <summary>DDA region: crop after ddagrab.</summary>
        public int CropX;
        public int CropY;
        public int CropW;
        public int CropH;
        /// <summary>
        /// Empty when a window capture failed and no title was available.
        /// </summary>
        public string Args = "";
        public string Kind = "gdigrab";
        public string PipePath = "";
        /// <summary>
        /// Holds the WGC start error text when the window path falls back.
        /// </summary>
        public string Fault = "";
    }

    /// <summary>
    /// Precedence runs from the OBLENO_REC_INPUT=gdigrab override, then region crop, then
    /// forceGdiCapture, then window, then monitor. A region crop wins over the window source.
    /// wgcOut always leaves holding either existingWgc, a new capture or null, and the caller owns
    /// disposing it.
    /// </summary>
    public static Spec Build(
        RecordConfig cfg,
        int fps,
        bool forceGdiCapture,
        Func<string, bool> hasFilter,
        WgcWindowCapture existingWgc,
        out WgcWindowCapture wgcOut)
    {
        // Assigned before any return; every non-window path hands existingWgc back untouched.
        wgcOut = existingWgc;
        // Frame rate has a floor of 10, so 0 becomes 10.
        var spec = new Spec { Fps = Math.Max(10, fps) };
        cfg = cfg ?? new RecordConfig();

        var fromEnv = Environment.GetEnvironmentVariable("OBLENO_REC_INPUT");
        // Only an exact "gdigrab" value, in any case, is honoured. A region is still recorded, but
        // always through GDI offsets.
        if (!string.IsNullOrWhiteSpace(fromEnv) &&
            string.Equals(fromEnv, "gdigrab", StringComparison.OrdinalIgnoreCase))
        {
            if (HasRegionCrop(cfg))
                return BuildRegionGdi(cfg, spec.Fps);

            spec.Kind = "gdigrab";
            spec.Args = "-f gdigrab -framerate " + spec.Fps + " -draw_mouse 1 -i desktop";
            return spec;
        }

        if (HasRegionCrop(cfg))
            return BuildRegion(cfg, spec.Fps, forceGdiCapture, hasFilter);

        if (forceGdiCapture)
        {
            spec.Kind = "gdigrab";
            spec.Args = "-f gdigrab -framerate " + spec.Fps + " -draw_mouse 1 -i desktop";
            return spec;
        }

        // Any value other than "window", including null, takes the monitor path.
        var src = (cfg.VideoSource ?? "monitor").ToLowerInvariant();
        if (src == "window")
            return BuildWindow(cfg, spec.Fps, existingWgc, out wgcOut);

        var plan = FfmpegMonitorPlan.Build(
            cfg.Monitor,
            spec.Fps,
            hasFilter != null && hasFilter("ddagrab"));

        spec.Kind = plan.Kind;
        spec.Args = plan.Args;
        return spec;
    }

    /// <summary>Region record via ddagrab + crop; gdigrab fallback when ddagrab missing.</summary>
    private static Spec BuildRegion(RecordConfig cfg, int fps, bool forceGdiCapture, Func<string, bool> hasFilter)
    {
        // GDI is used when it is forced, when there is no probe, or when ddagrab is missing.
        if (forceGdiCapture || hasFilter == null || !hasFilter("ddagrab"))
            return BuildRegionGdi(cfg, fps);

        var plan = RegionCropPlanner.PlanFromConfig(cfg);
        if (plan.UseGdiFallback)
        {
            Console.Error.WriteLine("[ffmpeg] region planner → gdigrab (" + plan.Reason + ")");
            return BuildRegionGdi(cfg, fps);
        }

        Console.Error.WriteLine("[ffmpeg] region ddagrab-crop mon=" + plan.OutputIdx + " " +
                                plan.Width + "x" + plan.Height + " @ local " + plan.LocalX + "," + plan.LocalY);

        // Output index 0 leaves out output_idx, so ddagrab uses its default output.
        var ddaArgs = plan.OutputIdx > 0
            ? "-f lavfi -i ddagrab=framerate=" + fps + ":output_idx=" + plan.OutputIdx
            : "-f lavfi -i ddagrab=framerate=" + fps;

        // The crop fields carry offsets local to the chosen monitor, and the size equals the crop
        // size.
        return new Spec
        {
            Kind = "ddagrab-crop",
            Fps = fps,
            Width = plan.Width,
            Height = plan.Height,
            CropX = plan.LocalX,
            CropY = plan.LocalY,
            CropW = plan.Width,
            CropH = plan.Height,
            Args = ddaArgs
        };
    }

    /// <summary>
    /// Desktop GDI — one full virtual-screen pass, region via -offset_x/-offset_y on demuxer.
    /// </summary>
    private static Spec BuildRegionGdi(RecordConfig cfg, int fps)
    {
        // Offsets pass through unchanged; only the size is made even with a floor of 2, so 301x201
        // gives 300x200.
        int x = cfg.CropX, y = cfg.CropY;
        int w = Math.Max(2, cfg.CropW);
        int h = Math.Max(2, cfg.CropH);
        // RGB24 / H.264 require even dimensions; no 32px grid, no desktop resize.
        w -= w % 2;
        h -= h % 2;
        if (w < 2) w = 2;
        if (h < 2) h = 2;

        Console.Error.WriteLine("[ffmpeg] region gdigrab " + w + "x" + h + " @ " + x + "," + y);

        return new Spec
        {
            Kind = "region",
            Fps = fps,
            Width = w,
            Height = h,
            Args = "-f gdigrab -framerate " + fps +
                   " -offset_x " + x + " -offset_y " + y +
                   " -video_size " + w + "x" + h +
                   " -draw_mouse 1 -i desktop"
        };
    }

    private static Spec BuildWindow(RecordConfig cfg, int fps, WgcWindowCapture existing, out WgcWindowCapture wgcOut)
    {
        wgcOut = existing;
        // An existing capture is reused only while it is running with a frame of at least 2x2;
        // otherwise it is disposed, ignoring any errors, and a new one is started.
        if (wgcOut != null && wgcOut.Running && wgcOut.Width >= 2 && wgcOut.Height >= 2)
            return SpecFromWgc(wgcOut, fps);

        if (wgcOut != null)
        {
            try { wgcOut.Dispose(); } catch { }
            wgcOut = null;
        }

        // A random 8-hex-digit suffix keeps pipe names from clashing between captures.
        var pipeName = "obleno_wgc_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var cap = new WgcWindowCapture(pipeName, fps);
        if (!cap.Start(cfg))
        {
            var wgcErr = cap.LastError ?? "wgc-start-failed";
            try { cap.Dispose(); } catch { }
            // Quotes are stripped before Quote, so a title of My "App" becomes the argument
            // title="My App".
            var title = (cfg.WindowTitle ?? "").Trim().Replace("\"", "");
            if (title.Length > 0)
            {
                Console.Error.WriteLine("[ffmpeg] wgc failed (" + wgcErr + "), fallback gdigrab title");
                return new Spec
                {
                    Kind = "gdigrab-title",
                    Fps = fps,
                    Fault = wgcErr,
                    Args = "-f gdigrab -framerate " + fps + " -draw_mouse 1 -i title=" + Quote(title)
                };
            }
            // With no title there is no usable input: Args stays empty, NeedsWgcPipe stays false,
            // and Fault holds the error.
            return new Spec { Kind = "hwnd-pipe", Fps = fps, Fault = wgcErr, Args = "" };
        }

        // Only a capture that started successfully goes out; the caller then owns it.
        wgcOut = cap;
        return SpecFromWgc(cap, fps);
    }

    private static Spec SpecFromWgc(WgcWindowCapture cap, int fps)
    {
        return new Spec
        {
            Kind = "hwnd-pipe",
            NeedsWgcPipe = true,
            PipePath = cap.PipePath,
            Width = cap.Width,
            Height = cap.Height,
            Fps = fps,
            Args = "-f rawvideo -pixel_format bgra -video_size " + cap.Width + "x" + cap.Height +
                   " -framerate " + fps + " -thread_queue_size 64 -i " + Quote(cap.PipePath)
        };
    }

    private static bool HasRegionCrop(RecordConfig cfg)
    {
        // Uses the same 2-pixel minimum as RegionCropPlanner.
        return cfg != null && cfg.CropW >= 2 && cfg.CropH >= 2;
    }

    private static string Quote(string path)
    {
        if (string.IsNullOrEmpty(path)) return "\"\"";
        // Paths without spaces or quotes are returned bare; otherwise the path is wrapped in
        // quotes and embedded quotes are escaped with a backslash.
        if (path.IndexOf(' ') < 0 && path.IndexOf('"') < 0) return path;
        return "\"" + path.Replace("\"", "\\\"") + "\"";
    }
}

/// <summary>Pure monitor / capture routing (unit-testable).</summary>
internal static class FfmpegMonitorPlan
{
    public const int AllMonitors = -1;

    /// <summary>
    /// Any negative value means all monitors (-1), and values above 8 become 8, so -5 gives -1 and
    /// 12 gives 8.
    /// </summary>
    public static int Normalize(int monitor)
    {
        if (monitor < 0) return AllMonitors;
        if (monitor > 8) return 8;
        return monitor;
    }

    public static bool IsAll(int monitor) => Normalize(monitor) == AllMonitors;

    public static Plan Build(int monitor, int fps, bool hasDdagrab)
    {
        fps = Math.Max(10, fps);
        monitor = Normalize(monitor);

        // An all-monitors request always uses GDI full-desktop capture, even when ddagrab exists.
        if (IsAll(monitor))
        {
            return new Plan
            {
                Kind = "gdigrab-desktop",
                Reason = "all-monitors",
                Args = "-f gdigrab -framerate " + fps + " -draw_mouse 1 -i desktop"
            };
        }

        if (hasDdagrab)
        {
            // Monitor 0 and a positive index differ only in whether output_idx is emitted.
            if (monitor > 0)
                return new Plan
                {
                    Kind = "ddagrab",
                    Reason = "single-monitor",
                    Args = "-f lavfi -i ddagrab=framerate=" + fps + ":output_idx=" + monitor
                };

            return new Plan
            {
                Kind = "ddagrab",
                Reason = "primary-monitor",
                Args = "-f lavfi -i ddagrab=framerate=" + fps
            };
        }

        // Without ddagrab even a single monitor is captured as the whole GDI desktop.
        return new Plan
        {
            Kind = "gdigrab-desktop",
            Reason = "no-ddagrab",
            Args = "-f gdigrab -framerate " + fps + " -draw_mouse 1 -i desktop"
        };
    }

    public sealed class Plan
    {
        public string Kind = "ddagrab";
        public string Args = "";
        public string Reason = "";
    }
}
