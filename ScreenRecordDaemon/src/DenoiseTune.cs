/*
 * Turns a strength preset name or a command dictionary into three 0-100 settings (Noise, Voice,
 * Clicks) and derives every DSP parameter from them as read-only properties. FromCmd reads
 * explicit percentages, falls back to a nested "custom" dictionary, and fills any missing setting
 * from the preset chosen by the fallback strength. Each property interpolates between two fixed
 * endpoints, using one setting as a fraction clamped to 0..1.
 */
using System;
using System.Collections.Generic;

// Maps UI sliders (0-100) to per-stage DSP parameters.
internal sealed class DenoiseTune
{
    public int Noise = 50;   // strength of background suppression (higher = more)
    public int Voice = 55;   // how strongly to preserve detected human speech
    public int Clicks = 55;  // keyboard/mouse transient suppression

    /// <summary>
    /// Matching ignores case and surrounding spaces. Null or any unrecognised text, including
    /// "medium" or "2", gives the middle preset 60/66/74.
    /// </summary>
    public static DenoiseTune FromPreset(string strength)
    {
        string s = (strength ?? "medium").Trim().ToLowerInvariant();
        if (s == "light" || s == "low" || s == "1")
            return new DenoiseTune { Noise = 42, Voice = 78, Clicks = 55 };
        if (s == "strong" || s == "high" || s == "3")
            return new DenoiseTune { Noise = 78, Voice = 48, Clicks = 88 };
        return new DenoiseTune { Noise = 60, Voice = 66, Clicks = 74 };
    }

    /// <summary>
    /// Top-level keys win, and the nested "custom" dictionary is read only when none of the three
    /// keys is at the top. Example: {"voice":90} with fallback "strong" gives Noise 78, Voice 90,
    /// Clicks 88.
    /// </summary>
    public static DenoiseTune FromCmd(Dictionary<string, object> cmd, string strengthFallback)
    {
        if (cmd == null) return FromPreset(strengthFallback);
        int? n = ReadPercent(cmd, "noise");
        int? v = ReadPercent(cmd, "voice");
        int? c = ReadPercent(cmd, "clicks");
        if (!n.HasValue && !v.HasValue && !c.HasValue)
        {
            object custom;
            if (cmd.TryGetValue("custom", out custom) && custom is Dictionary<string, object>)
            {
                var d = (Dictionary<string, object>)custom;
                n = ReadPercent(d, "noise"); v = ReadPercent(d, "voice"); c = ReadPercent(d, "clicks");
            }
        }
        if (!n.HasValue && !v.HasValue && !c.HasValue) return FromPreset(strengthFallback);
        var fb = FromPreset(strengthFallback);
        return new DenoiseTune
        {
            Noise = n ?? fb.Noise,
            Voice = v ?? fb.Voice,
            Clicks = c ?? fb.Clicks
        };
    }

    // Milder noise suppression with stronger voice and click protection for a spectral pass.
    public DenoiseTune ForSpectralBeforeFullDf()
    {
        // With Noise 60, Voice 66 and Clicks 74 this gives Noise 25 (60*0.42 rounded, never below
        // 12), Voice 88 (capped at 100) and Clicks 74. A Clicks value below 72 is raised to 72.
        return new DenoiseTune
        {
            Noise = Math.Max(12, (int)Math.Round(Noise * 0.42)),
            Voice = Math.Min(100, Voice + 22),
            Clicks = Math.Min(100, Math.Max(Clicks, 72))
        };
    }

    private static int? ReadPercent(Dictionary<string, object> d, string key)
    {
        if (d == null || !d.ContainsKey(key) || d[key] == null) return null;
        try
        {
            double v = Convert.ToDouble(d[key]);
            if (double.IsNaN(v) || double.IsInfinity(v)) return null;
            return ClampPercent((int)Math.Round(v));
        }
        catch { return null; }
    }

    private static int ClampPercent(int v) { if (v < 0) return 0; if (v > 100) return 100; return v; }

    private static float Fraction(int v) { return ClampPercent(v) / 100f; }
    private static float Lerp(float a, float b, float t) { if (t < 0) t = 0; if (t > 1) t = 1; return a + (b - a) * t; }

    /// <summary>
    /// At Noise 60 the fraction is 0.6, so Atten = 22 + 33*0.6 = 41.8.
    /// </summary>
    public float Atten { get { return Lerp(22f, 55f, Fraction(Noise)); } }
    public float MaxDf { get { return Lerp(12f, 26f, Fraction(Noise)); } }
    public float MaxErb { get { return Lerp(22f, 32f, Fraction(Noise)); } }
    public float PfBeta { get { return Lerp(0.020f, 0.006f, Fraction(Voice)); } }
    public float MinThresh { get { return -11f; } }

    public float Aggress { get { return Lerp(0.75f, 1.55f, Fraction(Noise)); } }
    public float Floor { get { return Lerp(0.05f, 0.20f, Fraction(Voice)); } }
    public float SpeechBoost { get { return Lerp(1.02f, 1.10f, Fraction(Noise)); } }
    public float BinSharp { get { return Lerp(0.85f, 1.25f, Fraction(Noise)); } }
    public float EmaAlpha { get { return Lerp(0.26f, 0.40f, Fraction(Noise)); } }

    /// <summary>
    /// Several click endpoints run downward. At Clicks 74, ClickAtt is 0.40 - 0.36*0.74 ≈ 0.13, so
    /// a higher setting leaves less gain on detected clicks.
    /// </summary>
    public float ClickAtt { get { return Lerp(0.40f, 0.04f, Fraction(Clicks)); } }
    public float ClickHfMul { get { return Lerp(0.60f, 0.95f, Fraction(Clicks)); } }
    public float ClickRiseThresh { get { return Lerp(2.4f, 1.35f, Fraction(Clicks)); } }
    public float ClickHfRatio { get { return Lerp(0.28f, 0.14f, Fraction(Clicks)); } }
    public float ClickMidRatio { get { return Lerp(0.32f, 0.18f, Fraction(Clicks)); } }
    public float ClickSimMax { get { return Lerp(0.78f, 0.52f, Fraction(Clicks)); } }

    public float AfftdnNr { get { return Lerp(8f, 16f, Fraction(Noise)); } }
    public float AfftdnNf { get { return Lerp(-45f, -52f, Fraction(Noise)); } }
    public float AgateThresh { get { return Lerp(0.0028f, 0.009f, Fraction(Clicks)); } }
    public float AgateRatio { get { return Lerp(2.2f, 6.0f, Fraction(Clicks)); } }
}
