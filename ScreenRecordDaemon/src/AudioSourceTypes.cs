/*
 * Plain data holders for audio capture: each AudioSource describes one input stream and its mix
 * settings, and AudioBundle groups sources with flags for mixed output.
 */
using System;
using System.Collections.Generic;

internal sealed class AudioSource
{
    public string Title;
    public string PipePath;
    public int SampleRate;
    public int Channels;
    public IDisposable Lifetime;
    public bool IsMic;
    public double Volume = 1.0;
    public string DenoiseMode = "off";
    public bool SeparateTrack = true;
}

internal sealed class AudioBundle
{
    public bool MixTrack;
    public bool MixOnly;
    public readonly List<AudioSource> Sources = new List<AudioSource>();
}
