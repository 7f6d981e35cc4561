using System;
using System.Collections.Generic;

/// <summary>BGRA → encoder surface: optional download, fixed crop WxH at (x,y), then even-dim scale.</summary>
internal static class FfmpegVfChain
{
    /// <summary>
    /// Rounds both dimensions down to even, e.g. 1365x767 becomes 1364x766.
    /// </summary>
    private const string EvenScale = "scale=trunc(iw/2)*2:trunc(ih/2)*2";

    /// <summary>Target output height; width follows aspect ratio (even-dim pad).</summary>
    public static string OutputScaleFilter(int outputWidth, int outputHeight)
    {
        // Returns null when no scaling is wanted (height under 240). The caller then applies only
        // the even scale.
        if (outputHeight < 240) return null;
        int oh = outputHeight - (outputHeight % 2);
        if (oh < 240) return null;
        // Aspect preserved via decrease; final even-dim pad.
        if (outputWidth >= 320)
        {
            int ow = outputWidth - (outputWidth % 2);
            if (ow < 320) ow = 320;
            return "scale='min(iw\\," + ow + ")':'min(ih\\," + oh + ")':force_original_aspect_ratio=decrease," +
                   EvenScale;
        }
        // -2 keeps the aspect ratio with an even width, and height is capped at oh.
        return "scale=-2:'min(ih\\," + oh + ")'," + EvenScale;
    }

    /// <summary>VF string for encoders. d3d11Frames: ddagrab or WGC dxgi-d3d11.</summary>
    public static string BuildVf(
        bool d3d11Frames,
        int cropX, int cropY, int cropW, int cropH,
        int outputHeight = 0, int outputWidth = 0)
    {
        var parts = new List<string>();
        // D3D11 frames must be downloaded to system memory as BGRA before crop can run on the CPU.
        if (d3d11Frames)
        {
            parts.Add("hwdownload");
            parts.Add("format=bgra");
        }
        if (cropW >= 2 && cropH >= 2)
        {
            int w = Math.Max(2, cropW - (cropW % 2));
            int h = Math.Max(2, cropH - (cropH % 2));
            int x = Math.Max(0, cropX - (cropX % 2));
            int y = Math.Max(0, cropY - (cropY % 2));
            parts.Add("crop=" + w + ":" + h + ":" + x + ":" + y);
        }
        var outScale = OutputScaleFilter(outputWidth, outputHeight);
        if (!string.IsNullOrEmpty(outScale)) parts.Add(outScale);
        else parts.Add(EvenScale);
        // The even-size scale always comes last in both branches, so the encoder gets even
        // dimensions.
        return string.Join(",", parts.ToArray());
    }
}
