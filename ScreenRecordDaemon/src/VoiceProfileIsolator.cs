/*
 * Learns an average magnitude spectrum from speech-level audio, then uses it to gate other mono
 * audio frame by frame in the frequency domain. BuildFromPcm produces a Profile whose MagMean has
 * unit length, and Save and Load write and read it as a small binary file. Process compares each
 * 1024-sample Hann-windowed frame with that profile, detects click-like transients, computes and
 * time-smooths a per-bin gain, and rebuilds the signal by weighted overlap-add. All stages share
 * the fixed frame size, 256-sample hop and 513-bin layout, so a loaded profile is accepted only
 * when its bin count matches.
 */
using System;
using System.Collections.Generic;
using System.IO;

// STFT spectral gating driven by a per-session voice profile.
internal static class VoiceProfileIsolator
{
    /// <summary>
    /// Used to convert Hz to bins (48000/1024 = 46.875 Hz per bin) and written into saved profiles.
    /// Input is not resampled, so audio at another rate shifts every band edge.
    /// </summary>
    public const int SampleRate = 48000;
    /// <summary>
    /// Must be a power of two because Fft is radix-2. With the 256-sample hop, frames overlap by
    /// 75%.
    /// </summary>
    private const int FftSize = 1024;
    private const int Hop = 256;
    private const int Bins = FftSize / 2 + 1;

    public sealed class Profile
    {
        /// <summary>
        /// Mean magnitude of the kept frames, scaled to unit Euclidean length so that Process's dot
        /// product with it becomes a cosine similarity.
        /// </summary>
        public float[] MagMean = new float[Bins];
        /// <summary>
        /// The median is taken over all frames before gating. Process treats 55% of it as full
        /// loudness.
        /// </summary>
        public float EnergyP50;   // median frame energy
        public int FrameCount;
    }

    // Build profile from mono float PCM.
    public static Profile BuildFromPcm(float[] mono, int length)
    {
        // Needs at least 4096 samples. Later checks also require 8 analysed frames and 4 kept
        // frames, otherwise the result is null.
        if (mono == null || length < FftSize * 4) return null;
        var win = Hann(FftSize);
        var re = new float[FftSize];
        var im = new float[FftSize];
        var energies = new List<float>(length / Hop);
        var mag = new float[Bins];
        // This pass only needs the frame energies to find the median. Its magnitude sums are
        // zeroed before the second pass.
        for (int pos = 0; pos + FftSize <= length; pos += Hop)
        {
            float e = 0;
            for (int i = 0; i < FftSize; i++)
            {
                float v = mono[pos + i] * win[i];
                re[i] = v;
                im[i] = 0;
                e += v * v;
            }
            energies.Add(e / FftSize);
            Fft(re, im, false);
            for (int k = 0; k < Bins; k++)
                mag[k] += (float)Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
        }
        if (energies.Count < 8) return null;
        energies.Sort();
        // For an even count this takes the upper middle value; with 10 energies it is index 5.
        float p50 = energies[energies.Count / 2];
        // Drop analysis-quiet frames, keep voice-dominant speech frames only
        float gate = Math.Max(p50 * 1.35f, 1e-8f);
        for (int k = 0; k < Bins; k++) mag[k] = 0;
        int kept = 0;
        for (int pos = 0; pos + FftSize <= length; pos += Hop)
        {
            float e = 0;
            for (int i = 0; i < FftSize; i++)
            {
                float v = mono[pos + i] * win[i];
                re[i] = v;
                im[i] = 0;
                e += v * v;
            }
            // Only frames at least 1.35 times the median energy are summed. With a median of
            // 0.002, a frame needs energy 0.0027.
            if (e / FftSize < gate) continue;
            Fft(re, im, false);
            for (int k = 0; k < Bins; k++)
                mag[k] += (float)Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
            kept++;
        }
        if (kept < 4) return null;
        var p = new Profile { EnergyP50 = p50, FrameCount = kept };
        float inv = 1f / kept;
        float n = 0;
        for (int k = 0; k < Bins; k++)
        {
            p.MagMean[k] = mag[k] * inv;
            n += p.MagMean[k] * p.MagMean[k];
        }
        // The 1e-12 floor prevents division by zero when every kept magnitude sum is zero.
        n = (float)Math.Sqrt(Math.Max(n, 1e-12));
        for (int k = 0; k < Bins; k++) p.MagMean[k] /= n;
        return p;
    }

    public static void Save(Profile p, string path)
    {
        if (p == null || string.IsNullOrEmpty(path)) return;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Layout is int version 1, sample rate, FFT size and bin count, then float median energy,
        // int frame count and 513 floats, all little-endian as BinaryWriter writes them.
        using (var bw = new BinaryWriter(File.Create(path)))
        {
            bw.Write(1); // version
            bw.Write(SampleRate);
            bw.Write(FftSize);
            bw.Write(Bins);
            bw.Write(p.EnergyP50);
            bw.Write(p.FrameCount);
            for (int k = 0; k < Bins; k++) bw.Write(p.MagMean[k]);
        }
    }

    public static Profile Load(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        // Any read failure, such as a truncated file, returns null instead of throwing.
        try
        {
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                int ver = br.ReadInt32();
                if (ver != 1) return null;
                // Sample rate and FFT size are read past unchecked; only the version and bin count
                // must match.
                br.ReadInt32(); br.ReadInt32();
                int bins = br.ReadInt32();
                if (bins != Bins) return null;
                var p = new Profile { EnergyP50 = br.ReadSingle(), FrameCount = br.ReadInt32(), MagMean = new float[Bins] };
                for (int k = 0; k < Bins; k++) p.MagMean[k] = br.ReadSingle();
                return p;
            }
        }
        catch { return null; }
    }

    // Apply spectral gain: content similar to the voice profile passes; the rest is attenuated.
    public static int Process(float[] input, int length, float[] output, int outCap, Profile profile, string strength)
    {
        // The strength string goes through DenoiseTune.FromPreset, so only its preset names change
        // the result.
        return Process(input, length, output, outCap, profile, DenoiseTune.FromPreset(strength));
    }

    public static int Process(float[] input, int length, float[] output, int outCap, Profile profile, DenoiseTune tune)
    {
        // Missing buffers or profile give 0. Otherwise the method returns take, even when the
        // input is shorter than one frame and the output stays all zeros.
        if (input == null || output == null || profile == null || length <= 0) return 0;
        if (tune == null) tune = DenoiseTune.FromPreset("medium");
        // Output length is capped by outCap. Frames still read input up to length, and overlap-add
        // writes past the accumulator end are dropped.
        int take = Math.Min(length, outCap);
        Array.Clear(output, 0, take);

        float aggress = tune.Aggress;
        float floor = tune.Floor;
        float speechBoost = tune.SpeechBoost;
        float binSharp = tune.BinSharp;
        float alphaEma = tune.EmaAlpha;
        float clickAtten = tune.ClickAtt;
        float hfMul = tune.ClickHfMul;
        float riseThresh = tune.ClickRiseThresh;
        float hfBurstRatio = tune.ClickHfRatio;
        float midBurstRatio = tune.ClickMidRatio;
        float simClickMax = tune.ClickSimMax;

        var win = Hann(FftSize);
        var re = new float[FftSize];
        var im = new float[FftSize];
        var mag = new float[Bins];
        var linMag = new float[Bins]; // sum-normalized spectrum
        var gainTarget = new float[Bins];
        var gainSmooth = new float[Bins];
        for (int k = 0; k < Bins; k++) gainSmooth[k] = 1f;
        var accumOut = new float[take + FftSize];
        var accumW = new float[take + FftSize];
        var profileMag = profile.MagMean;
        // Frames below 55% of the profile's median energy are scaled down by energyEnv, the square
        // root of their relative energy.
        float profileEnergyGate = Math.Max(profile.EnergyP50 * 0.55f, 1e-9f);
        // At 46.875 Hz per bin, 80 Hz gives bin 1, which is raised to 2; 800 Hz gives 17 and 2500
        // Hz gives 53. Bins 0-1 get an extra cut, 17-52 form the mid band, and 53-512 the high
        // band.
        int binLowSkip = Math.Max(2, (int)(80 / (SampleRate / (float)FftSize)));     // skip DC/HVAC
        int binMidLo = Math.Max(binLowSkip + 1, (int)(800 / (SampleRate / (float)FftSize)));
        int binHiStart = Math.Max(binMidLo + 1, (int)(2500 / (SampleRate / (float)FftSize)));
        int pos = 0;
        int frames = 0;
        // Estimated frame count used only for progress logs; 48000 samples give (48000-1024)/256+1
        // = 184.
        int totalFrames = Math.Max(1, (length - FftSize) / Hop + 1);
        float prevFrameEnergy = 0f;
        bool gateInit = false;
        Console.Error.WriteLine("[denoise] voice isolate STFT start samples="
            + length + " frames~" + totalFrames + " tune n/v/c=" + tune.Noise + "/" + tune.Voice + "/" + tune.Clicks);
        try { Console.Error.Flush(); } catch { }

        for (pos = 0; pos + FftSize <= length; pos += Hop)
        {
            float frameE = 0;
            for (int i = 0; i < FftSize; i++)
            {
                float v = input[pos + i] * win[i];
                re[i] = v;
                im[i] = 0;
                frameE += v * v;
            }
            frameE /= FftSize;

            Fft(re, im, false);
            float linSum = 0, hfEnergy = 0, midEnergy = 0;
            for (int k = 0; k < Bins; k++)
            {
                // The 1e-20 term keeps every magnitude strictly positive.
                float v = (float)Math.Sqrt(re[k] * re[k] + im[k] * im[k] + 1e-20f);
                mag[k] = v;
                linSum += v;
                if (k >= binHiStart) hfEnergy += v;
                else if (k >= binMidLo) midEnergy += v;
            }
            // Profile cosine similarity
            float dot = 0, nv = 0;
            float invLin = 1f / Math.Max(linSum, 1e-12f);
            for (int k = 0; k < Bins; k++)
            {
                linMag[k] = mag[k] * invLin;
                dot += mag[k] * profileMag[k];
                nv += mag[k] * mag[k];
            }
            // The profile has unit length, so this is the cosine between the frame and profile
            // magnitudes. Since magnitudes are non-negative it cannot go below 0.
            float sim = dot / (float)Math.Sqrt(Math.Max(nv, 1e-12));
            if (float.IsNaN(sim) || float.IsInfinity(sim)) sim = 0f;
            sim = Clamp01(sim);

            // --- click / transient burst detection (keyboard, mouse click) ---
            float energyEnv = frameE >= profileEnergyGate
                ? 1f : (float)Math.Sqrt(Clamp01(frameE / profileEnergyGate));
            // The rise is measured against a smoothed energy history that is updated after
            // detection (55% new, 45% old), so a sudden jump gives a ratio well above 1.
            float riseRatio = prevFrameEnergy > 1e-12f ? frameE / prevFrameEnergy : 1f;
            float hfRatio = hfEnergy / Math.Max(linSum, 1e-12f);
            float midRatio = midEnergy / Math.Max(linSum, 1e-12f);
            float burstConf = 0f;
            // A click needs low profile similarity and a sudden rise. At Clicks 74, riseThresh ≈
            // 1.62, so the rise must exceed ≈ 1.38. A rise of 4 gives transientLift ≈ 0.58, and
            // with sim 0.2 and simClickMax ≈ 0.59, notVoice ≈ 0.97.
            if (sim < simClickMax && riseRatio > riseThresh * 0.85f)
            {
                float transientLift = Clamp01((riseRatio - riseThresh * 0.85f) / 4.5f);
                float notVoice = Clamp01((simClickMax - sim) / 0.4f);
                float highBand = hfRatio > hfBurstRatio ? Clamp01((hfRatio - hfBurstRatio) / 0.3f) : 0f;
                float midBand = midRatio > midBurstRatio ? Clamp01((midRatio - midBurstRatio) / 0.28f) : 0f;
                float spectralClick = Math.Max(highBand, midBand * 0.92f);
                // Covers loud, clearly non-voice jumps with no band skew: the spectral term is
                // lifted from its 0.25 floor to as much as 0.35.
                if (spectralClick < 0.15f && sim < simClickMax * 0.75f && frameE > profileEnergyGate * 0.35f
                    && riseRatio > riseThresh)
                    spectralClick = 0.35f * notVoice;
                // Product of three 0..1 factors. The 0.25 floor means a strong rise alone still
                // gives some confidence.
                burstConf = Clamp01(transientLift * Math.Max(0.25f, spectralClick) * notVoice);
            }
            prevFrameEnergy = frameE * 0.55f + prevFrameEnergy * 0.45f;

            // Frame-wide drive: similarity raised to Aggress (higher Noise sharpens it), scaled by
            // loudness and SpeechBoost, then pulled toward ClickAtt as burstConf nears 1.
            float simBoost = (float)Math.Pow(sim, aggress) * energyEnv * speechBoost;
            if (float.IsNaN(simBoost) || float.IsInfinity(simBoost)) simBoost = floor;
            simBoost = Clamp01(simBoost) * (1f - burstConf * (1f - clickAtten));
            // The floor also drops during clicks, but never below 0.008, about -42 dB.
            float floorN = floor * (1f - 0.92f * burstConf);
            if (floorN < 0.008f) floorN = 0.008f;
            for (int k = 0; k < Bins; k++)
            {
                // ratio/(ratio+1)*2 maps 1 to 1, 0.5 to 0.67 and 0.25 to 0.4, and clamps anything
                // at or above 1 to 1. BinSharp then steepens or softens the curve.
                float ratio = profileMag[k] / (linMag[k] + 1e-5f);
                float voiceMask = Clamp01((float)Math.Pow(Clamp01(ratio / (ratio + 1f) * 2f), binSharp));
                // The gain stays between floorN and 1, and a bin with voiceMask 0 still gets 35%
                // of simBoost. Example: floorN 0.15, simBoost 0.8, voiceMask 1 gives t = 0.15 +
                // 0.85*0.8 = 0.83.
                float t = floorN + (1f - floorN) * Clamp01(simBoost * (0.35f + 0.65f * voiceMask));
                if (k < binLowSkip) t *= 0.35f;
                // During a click, high bins lose up to hfMul of their gain, mid bins 85% of that,
                // and low bins at most 55%.
                if (burstConf > 0.1f)
                {
                    if (k >= binHiStart) t *= (1f - hfMul * burstConf);
                    else if (k >= binMidLo) t *= (1f - 0.85f * hfMul * burstConf);
                    else t *= (1f - 0.55f * burstConf);
                }
                if (float.IsNaN(t) || float.IsInfinity(t)) t = floorN;
                gainTarget[k] = t;
            }
            // Temporal smoothing: faster release after a detected click
            float alpha = burstConf > 0.2f ? Math.Max(alphaEma, 0.78f) : alphaEma;
            if (!gateInit)
            {
                Array.Copy(gainTarget, gainSmooth, Bins);
                gateInit = true;
            }
            else for (int k = 0; k < Bins; k++)
                gainSmooth[k] = alpha * gainTarget[k] + (1f - alpha) * gainSmooth[k];

            for (int k = 0; k < Bins; k++)
            {
                float g = gainSmooth[k];
                re[k] *= g; im[k] *= g;
            }
            // Restores conjugate symmetry so the inverse FFT is real. DC and Nyquist get a zero
            // imaginary part, and bins 513-1023, untouched by the gain loop, mirror bins 511 down
            // to 1.
            im[0] = 0; im[Bins - 1] = 0;
            for (int k = 1; k < Bins - 1; k++)
            {
                re[FftSize - k] = re[k];
                im[FftSize - k] = -im[k];
            }
            Fft(re, im, true);
            // Weighted overlap-add: the windowed frames are summed together with the squared
            // window, and the later division undoes the window weighting.
            for (int i = 0; i < FftSize; i++)
            {
                int p = pos + i;
                if (p >= accumOut.Length) break;
                float w = win[i];
                float v = re[i];
                if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
                accumOut[p] += v * w;
                accumW[p] += w * w;
            }
            frames++;
            if (frames == 1 || frames % 400 == 0 || frames >= totalFrames)
            {
                Console.Error.WriteLine("[denoise] voice isolate STFT " + frames + "/" + totalFrames);
                try { Console.Error.Flush(); } catch { }
            }
        }
        float maxAbs = 1e-8f;
        // Samples with no window weight come out as zero, such as sample 0 (Hann value 0) or the
        // tail past the last full frame.
        for (int i = 0; i < take; i++)
        {
            float w = accumW[i];
            float v = w > 1e-8f ? accumOut[i] / w : 0f;
            output[i] = v;
            float av = Math.Abs(v);
            if (av > maxAbs) maxAbs = av;
        }
        // Output is scaled down only when its peak exceeds 0.98; quieter results are left
        // unchanged.
        if (maxAbs > 0.98f)
        {
            float sc = 0.98f / maxAbs;
            for (int i = 0; i < take; i++) output[i] *= sc;
        }
        Console.Error.WriteLine("[denoise] voice isolate STFT done frames=" + frames);
        return take;
    }

    private static float Clamp01(float v)
    {
        if (v < 0f) return 0f;
        if (v > 1f) return 1f;
        return v;
    }

    private static float[] Hann(int n)
    {
        var w = new float[n];
        for (int i = 0; i < n; i++)
            w[i] = 0.5f - 0.5f * (float)Math.Cos(2 * Math.PI * i / (n - 1));
        return w;
    }

    // In-place radix-2 Cooley-Tukey; inverse uses 1/N scaling
    private static void Fft(float[] re, float[] im, bool inverse)
    {
        // Reorders the samples by bit reversal first, which only works when n is a power of two.
        int n = re.Length;
        int j = 0;
        for (int i = 1; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { float t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // The twiddle angle is negative for forward and positive for inverse. Each butterfly
            // advances the rotation by complex multiplication instead of calling Cos and Sin
            // again.
            double ang = 2 * Math.PI / len * (inverse ? 1 : -1);
            float wr = (float)Math.Cos(ang), wi = (float)Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                float cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    float tr = re[b] * cr - im[b] * ci;
                    float ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    float nr = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = nr;
                }
            }
        }
        if (inverse)
        {
            float inv = 1f / n;
            for (int i = 0; i < n; i++) { re[i] *= inv; im[i] *= inv; }
        }
    }
}
