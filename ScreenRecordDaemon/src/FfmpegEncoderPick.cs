/*
 * Chooses an ffmpeg video encoder name from a requested codec family and an availability probe
 * supplied by the caller. Select checks the override environment variable first, then the CPU-only
 * flag, then tries NVENC, AMF and QSV in that order for the family, and falls back to software
 * encoders through SoftFallback. IsHardware classifies a name by substring.
 */
using System;

internal static class FfmpegEncoderPick
{
    public static string NormalizeFamily(string raw)
    {
        // Null gives "auto", and so does any unrecognized value such as "vp9".
        var f = (raw ?? "auto").Trim().ToLowerInvariant();
        if (f == "h265" || f == "hevc") return "hevc";
        if (f == "av1") return "av1";
        if (f == "h264" || f == "avc") return "h264";
        return "auto";
    }

    /// <summary>
    /// The OBLENO_REC_ENCODER override beats both family and forceCpu and is returned unchecked. A
    /// null hasEncoder counts as nothing available.
    /// </summary>
    public static string Select(string family, bool forceCpu, Func<string, bool> hasEncoder)
    {
        if (hasEncoder == null)
            hasEncoder = _ => false;

        family = NormalizeFamily(family);
        var forcedEncoder = Environment.GetEnvironmentVariable("OBLENO_REC_ENCODER");
        if (!string.IsNullOrWhiteSpace(forcedEncoder))
            return forcedEncoder.Trim();

        // For family "auto" or "h264" this returns libx264 without probing.
        if (forceCpu)
            return SoftFallback(family, hasEncoder);

        if (family == "hevc")
        {
            if (hasEncoder("hevc_nvenc")) return "hevc_nvenc";
            if (hasEncoder("hevc_amf")) return "hevc_amf";
            if (hasEncoder("hevc_qsv")) return "hevc_qsv";
            return SoftFallback("hevc", hasEncoder);
        }
        if (family == "av1")
        {
            if (hasEncoder("av1_nvenc")) return "av1_nvenc";
            if (hasEncoder("av1_amf")) return "av1_amf";
            if (hasEncoder("av1_qsv")) return "av1_qsv";
            return SoftFallback("av1", hasEncoder);
        }
        if (family == "h264")
        {
            if (hasEncoder("h264_nvenc")) return "h264_nvenc";
            if (hasEncoder("h264_amf")) return "h264_amf";
            if (hasEncoder("h264_qsv")) return "h264_qsv";
            // libx264 is returned without probing it.
            return "libx264";
        }

        // The auto family prefers any H.264 hardware encoder over HEVC hardware and never picks
        // AV1; libx264 comes last.
        if (hasEncoder("h264_nvenc")) return "h264_nvenc";
        if (hasEncoder("h264_amf")) return "h264_amf";
        if (hasEncoder("h264_qsv")) return "h264_qsv";
        if (hasEncoder("hevc_nvenc")) return "hevc_nvenc";
        if (hasEncoder("hevc_amf")) return "hevc_amf";
        if (hasEncoder("hevc_qsv")) return "hevc_qsv";
        return "libx264";
    }

    private static string SoftFallback(string family, Func<string, bool> hasEncoder)
    {
        if (family == "hevc")
            return hasEncoder("libx265") ? "libx265" : "libx264";
        if (family == "av1")
        {
            if (hasEncoder("libsvtav1")) return "libsvtav1";
            if (hasEncoder("libaom-av1")) return "libaom-av1";
            return "libx264";
        }
        return "libx264";
    }

    public static bool IsHardware(string encoder)
    {
        var e = (encoder ?? "").ToLowerInvariant();
        // Matches by substring: "h264_amf" and "hevc_qsv" count as hardware, "libx264" does not.
        return e.Contains("nvenc") || e.Contains("amf") || e.Contains("qsv");
    }
}
