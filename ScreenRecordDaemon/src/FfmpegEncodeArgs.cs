/*
 * Builds the ffmpeg video-encode argument string from a RecordConfig and an encoder name. Build
 * normalizes the rate-control mode, bitrate, quality value and preset, gets the -vf chain from
 * FfmpegVfChain, then dispatches on the exact encoder name to a per-family helper and appends
 * keyframe arguments from GopArgs. Encoder names matching none of the listed branches fall through
 * to the libx264 path, so any string yields an x264-style argument tail.
 */
using System;

internal static class FfmpegEncodeArgs
{
    public static string NormalizeRateControl(string raw)
    {
        // Null becomes "cbr"; "crf", "cqp", "constqp" and "cq" all collapse to "cq", so " CRF "
        // gives "cq"; any other value, including empty, falls back to "cbr".
        var rc = (raw ?? "cbr").Trim().ToLowerInvariant();
        if (rc == "crf" || rc == "cqp" || rc == "constqp" || rc == "cq")
            return "cq";
        if (rc == "vbr") return "vbr";
        return "cbr";
    }

    /// <summary>CQ/QP range 0–51 (x264/NVENC/AMF/QSV all accept this range).</summary>
    public static int ClampCq(int cq, string encoder)
    {
        // Zero or negative counts as unset and takes the default, so 0 gives 23; values above the
        // range are cut, so 60 gives 51.
        if (cq <= 0)
            cq = DefaultCq(encoder);

        // All supported toolchains share 0–51; the same clamp also holds for odd ffmpeg builds.
        return Math.Min(51, Math.Max(0, cq));
    }

    public static int DefaultCq(string encoder)
    {
        return 23;
    }

    public static string NormalizeHwPreset(string raw, string encoder)
    {
        var enc = (encoder ?? "").ToLowerInvariant();
        var p = (raw ?? "").Trim().ToLowerInvariant();
        // NVENC accepts only "p1" to "p7"; anything else, such as "p9" or "fast", becomes "p4".
        if (enc.Contains("nvenc"))
        {
            if (p.Length == 2 && p[0] == 'p' && p[1] >= '1' && p[1] <= '7')
                return p;
            return "p4";
        }
        if (enc.Contains("amf"))
        {
            if (p == "speed" || p == "balanced" || p == "quality") return p;
            return "balanced";
        }
        // x264 and x265 keep only the listed presets from "ultrafast" to "slow"; any other value,
        // such as "veryslow", becomes "veryfast".
        if (enc.Contains("x264") || enc.Contains("x265"))
        {
            if (p == "ultrafast" || p == "superfast" || p == "veryfast" ||
                p == "faster" || p == "fast" || p == "medium" || p == "slow")
                return p;
            return "veryfast";
        }
        // Other encoder names get the preset back as given; only an empty value becomes "p4".
        return string.IsNullOrEmpty(p) ? "p4" : p;
    }

    /// <summary>Full FFmpeg encode argument tail (after mux flags added by caller).</summary>
    public static string Build(
        string encoder,
        RecordConfig cfg,
        bool d3d11Frames,
        int cropX = 0, int cropY = 0, int cropW = 0, int cropH = 0)
    {
        // Null or blank means libx264; trimming lets the exact-name comparisons below match.
        encoder = string.IsNullOrWhiteSpace(encoder) ? "libx264" : encoder.Trim();
        cfg = cfg ?? new RecordConfig();
        var vf = FfmpegVfChain.BuildVf(d3d11Frames, cropX, cropY, cropW, cropH, cfg.OutputHeight, cfg.OutputWidth);
        var rate = NormalizeRateControl(cfg.RateControl);
        // Bitrate has a floor of 1000 kbps: 0 gives "1000k", 8000 gives "8000k".
        var br = Math.Max(1000, cfg.BitrateKbps) + "k";
        int cq = ClampCq(cfg.Cq, encoder);
        var preset = NormalizeHwPreset(cfg.HwPreset, encoder);
        var enc = encoder.ToLowerInvariant();
        var gop = GopArgs(cfg, encoder);

        // Dispatch compares exact lowercase names, while NormalizeHwPreset and GopArgs match by
        // substring.
        if (enc == "h264_nvenc" || enc == "hevc_nvenc" || enc == "av1_nvenc")
            return Nvenc(vf, encoder, rate, br, cq, preset) + gop;
        if (enc == "h264_amf" || enc == "hevc_amf" || enc == "av1_amf")
            return Amf(vf, encoder, rate, br, cq, preset) + gop;
        if (enc == "h264_qsv" || enc == "hevc_qsv" || enc == "av1_qsv")
            return Qsv(vf, encoder, rate, br, cq) + gop;
        if (enc == "libx265")
            return SoftX26x(vf, "libx265", rate, br, cq, preset) + gop;
        if (enc == "libsvtav1")
        {
            // SVT-AV1 uses -crf in cq mode; vbr and cbr both become a plain -b:v target.
            var rcArg = rate == "cq" ? " -crf " + cq : " -b:v " + br;
            return "-vf " + vf + " -c:v libsvtav1" + rcArg + " -pix_fmt yuv420p" + gop;
        }
        if (enc == "libaom-av1")
        {
            // In cq mode libaom gets -crf together with -b:v 0.
            var rcArg = rate == "cq" ? " -crf " + cq + " -b:v 0" : " -b:v " + br;
            return "-vf " + vf + " -c:v libaom-av1" + rcArg + " -pix_fmt yuv420p" + gop;
        }
        // libx264
        return SoftX26x(vf, "libx264", rate, br, cq, preset) + gop;
    }

    /// <summary>GOP / keyframe interval for cleaner editor cuts (seconds × fps).</summary>
    public static string GopArgs(RecordConfig cfg, string encoder)
    {
        cfg = cfg ?? new RecordConfig();
        // fps has a floor of 10 and defaults to 30; seconds have a floor of 2 and default to 3.
        // Fps 60 with SegmentSeconds 0 gives 60*3=180 frames; fps 5 with seconds 1 gives 10*2=20.
        int fps = Math.Max(10, cfg.Fps > 0 ? cfg.Fps : 30);
        int sec = Math.Max(2, cfg.SegmentSeconds > 0 ? cfg.SegmentSeconds : 3);
        int gop = Math.Max(1, fps * sec);
        var enc = (encoder ?? "").ToLowerInvariant();
        // NVENC forces an IDR at each keyframe; x264 and x265 also pin the minimum interval and
        // set -sc_threshold 0, so keyframes fall exactly every gop frames.
        if (enc.Contains("nvenc"))
            return " -g " + gop + " -forced-idr 1";
        if (enc.Contains("x264") || enc.Contains("x265"))
            return " -g " + gop + " -keyint_min " + gop + " -sc_threshold 0";
        return " -g " + gop;
    }

    private static string Nvenc(string vf, string encoder, string rate, string br, int cq, string preset)
    {
        var a = "-vf " + vf + " -c:v " + encoder + " -preset " + preset;
        // In vbr mode maxrate and bufsize both equal the target bitrate.
        if (rate == "cq")
            a += " -rc constqp -qp " + cq;
        else if (rate == "vbr")
            a += " -rc vbr -b:v " + br + " -maxrate " + br + " -bufsize " + br;
        else
            a += " -rc cbr -b:v " + br;
        return a + " -pix_fmt yuv420p";
    }

    private static string Amf(string vf, string encoder, string rate, string br, int cq, string preset)
    {
        var a = "-vf " + vf + " -c:v " + encoder + " -quality " + preset;
        if (rate == "cq")
            a += " -rc cqp -qp_i " + cq + " -qp_p " + cq;
        else if (rate == "vbr")
            a += " -rc vbr_peak -b:v " + br;
        else
            a += " -rc cbr -b:v " + br;
        return a + " -pix_fmt yuv420p";
    }

    private static string Qsv(string vf, string encoder, string rate, string br, int cq)
    {
        var a = "-vf " + vf + " -c:v " + encoder;
        // QSV distinguishes only cq from bitrate modes; vbr and cbr both emit -b:v.
        if (rate == "cq")
            a += " -global_quality " + cq;
        else
            a += " -b:v " + br;
        return a + " -pix_fmt yuv420p";
    }

    private static string SoftX26x(string vf, string codec, string rate, string br, int cq, string preset)
    {
        var a = "-vf " + vf + " -c:v " + codec + " -preset " + preset;
        if (rate == "cq")
            a += " -crf " + cq;
        else
            a += " -b:v " + br;
        return a + " -pix_fmt yuv420p";
    }
}
