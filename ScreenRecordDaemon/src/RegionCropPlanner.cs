/*
 * Turns a virtual-desktop crop rectangle into a ddagrab plan: which monitor output to capture and
 * the crop offset within it. PlanCrop picks the monitor that overlaps the crop most, requires the
 * crop to fit inside it within 2 pixels, then clamps the size and makes size and offset even. Each
 * refusal sets UseGdiFallback with a Reason string. PlanFromConfig supplies the monitor list from
 * NativeDpi.
 */
using System;
using System.Collections.Generic;

/// <summary>Map virtual-desktop crop to ddagrab output index + local offset (unit-testable).</summary>
internal static class RegionCropPlanner
{
    internal sealed class Plan
    {
        public bool UseGdiFallback;
        public int OutputIdx;
        public int LocalX;
        public int LocalY;
        public int Width;
        public int Height;
        public string Reason = "";
    }

    public static Plan PlanFromConfig(RecordConfig cfg)
    {
        if (cfg == null || cfg.CropW < 2 || cfg.CropH < 2)
            return new Plan { UseGdiFallback = true, Reason = "no-crop" };

        var monitors = NativeDpi.TryListMonitorRects();
        return PlanCrop(monitors, cfg.CropX, cfg.CropY, cfg.CropW, cfg.CropH);
    }

    public static Plan PlanCrop(IList<NativeDpi.MonitorRect> monitors, int cropX, int cropY, int cropW, int cropH)
    {
        var fail = new Plan { UseGdiFallback = true, Reason = "no-monitors" };
        if (monitors == null || monitors.Count == 0)
            return fail;

        // Sizes are evened down with a floor of 2: 1279 gives 1278, and 1 gives 2.
        int w = EvenSize(cropW);
        int h = EvenSize(cropH);
        if (w < 2 || h < 2)
            return new Plan { UseGdiFallback = true, Reason = "crop-too-small" };

        int gl = cropX, gt = cropY, gr = cropX + w, gb = cropY + h;
        NativeDpi.MonitorRect best = null;
        int bestArea = 0;
        // The largest intersection wins, and ties keep the earlier monitor. For a 100x100 crop at
        // (1900,0) over two 1920-wide monitors at x=0 and x=1920, the overlaps are 20x100=2000 and
        // 80x100=8000, so the second monitor is chosen.
        for (int mi = 0; mi < monitors.Count; mi++)
        {
            var m = monitors[mi];
            if (m == null || m.W < 1 || m.H < 1) continue;
            int ix = Math.Max(gl, m.X);
            int iy = Math.Max(gt, m.Y);
            int jx = Math.Min(gr, m.X + m.W);
            int jy = Math.Min(gb, m.Y + m.H);
            int iw = Math.Max(0, jx - ix);
            int ih = Math.Max(0, jy - iy);
            int ia = iw * ih;
            if (ia > bestArea)
            {
                bestArea = ia;
                best = m;
            }
        }
        if (best == null || bestArea <= 0)
            return new Plan { UseGdiFallback = true, Reason = "no-intersection" };

        // The crop may overhang the monitor by up to 2 pixels. In the example above the crop
        // starts at 1900, which is below 1920-2, so the plan is span-monitors.
        bool fits = gl >= best.X - 2 && gt >= best.Y - 2 &&
                    gr <= best.X + best.W + 2 && gb <= best.Y + best.H + 2;
        if (!fits)
            return new Plan { UseGdiFallback = true, Reason = "span-monitors" };

        // An overhang clamps the local offset to 0 and shrinks the size. On a 1920-wide monitor
        // with localX 1800 and w 122, 1800+122 is over 1920, so w becomes 120.
        int localX = Math.Max(0, gl - best.X);
        int localY = Math.Max(0, gt - best.Y);
        if (localX + w > best.W)
            w = EvenSize(best.W - localX);
        if (localY + h > best.H)
            h = EvenSize(best.H - localY);
        if (w < 2 || h < 2)
            return new Plan { UseGdiFallback = true, Reason = "clamp-too-small" };

        return new Plan
        {
            UseGdiFallback = false,
            OutputIdx = best.Index,
            LocalX = localX - (localX % 2),
            LocalY = localY - (localY % 2),
            Width = w,
            Height = h,
            Reason = "dda-crop"
        };
    }

    /// <summary>
    /// Gives a floor of 2 and drops odd values by one: 7 gives 6, and -3 gives 2.
    /// </summary>
    private static int EvenSize(int n)
    {
        int v = Math.Max(2, n);
        if ((v % 2) != 0) v--;
        return Math.Max(2, v);
    }
}
