using System;
using System.Collections.Generic;

/// <summary>Pure mix filter routing (unit-testable).</summary>
internal static class FfmpegAudioMixPlan
{
    /// <summary>
    /// Source kind is decided by exact display title, compared case-insensitively after trimming.
    /// </summary>
    public static bool IsSystemTitle(string title)
    {
        return string.Equals((title ?? "").Trim(), "Система", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMicTitle(string title)
    {
        return string.Equals((title ?? "").Trim(), "Микрофон", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>HWND / process loopback (Chromium, Telegram, …).</summary>
    public static bool IsProcessLikeTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return false;
        return !IsSystemTitle(title) && !IsMicTitle(title);
    }

    public static bool HasProcessLike(IList<AudioSource> sources)
    {
        if (sources == null) return false;
        for (int i = 0; i < sources.Count; i++)
        {
            var t = sources[i] != null ? sources[i].Title : null;
            if (IsProcessLikeTitle(t)) return true;
        }
        return false;
    }

    public static bool HasSystem(IList<AudioSource> sources)
    {
        if (sources == null) return false;
        for (int i = 0; i < sources.Count; i++)
        {
            if (sources[i] != null && IsSystemTitle(sources[i].Title))
                return true;
        }
        return false;
    }

    public static bool HasMic(IList<AudioSource> sources)
    {
        if (sources == null) return false;
        for (int i = 0; i < sources.Count; i++)
        {
            // A mic is found by the IsMic flag or by the mic title. The title tests alone miss a
            // flagged mic under another name.
            if (sources[i] != null && (sources[i].IsMic || IsMicTitle(sources[i].Title)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Which sources belong in the primary mix track (0:a).
    /// Advanced mix track, or any system source present: system + mic go into the mix;
    /// process taps stay out of it to avoid duplicate desk capture.
    /// Otherwise: all sources in one track.
    /// </summary>
    public static List<int> MixIndices(IList<AudioSource> sources, bool forAdvancedMixTrack = false)
    {
        var idx = new List<int>();
        if (sources == null || sources.Count == 0) return idx;

        // In advanced or system mode only system and mic sources go into the mix, so app audio
        // already in the system loopback is not mixed twice.
        if (forAdvancedMixTrack || HasSystem(sources))
        {
            for (int i = 0; i < sources.Count; i++)
            {
                if (sources[i] == null) continue;
                // Sources flagged IsMic pass even under an app-like title.
                if (!IsProcessLikeTitle(sources[i].Title) || sources[i].IsMic)
                {
                    var t = sources[i].Title;
                    if (IsSystemTitle(t) || IsMicTitle(t) || sources[i].IsMic)
                        idx.Add(i);
                }
            }
            return idx;
        }

        // Without a system source every non-null source is mixed. Null entries are skipped, and
        // indices refer to positions in the original list.
        for (int i = 0; i < sources.Count; i++)
        {
            if (sources[i] != null) idx.Add(i);
        }
        return idx;
    }

    /// <summary>Mix chain excludes process WAV taps for the advanced mix track or when a system (desk) source exists.</summary>
    public static bool ExcludeProcessFromMix(IList<AudioSource> sources, bool forAdvancedMixTrack = false)
    {
        // Must stay in step with the condition in MixIndices, or the mix and its filter chain will
        // disagree.
        return forAdvancedMixTrack || HasSystem(sources);
    }

    /// <summary>
    /// Desk loopback is never excluded from the mix.
    /// </summary>
    public static bool ExcludeSystemFromMix(IList<AudioSource> sources)
    {
        return false;
    }
}
