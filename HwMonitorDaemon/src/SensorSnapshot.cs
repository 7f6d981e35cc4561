/*
 * Holds one set of hardware readings plus a per-thread CPU table that is built up and then
 * published. Readers call EnsureCore for each logical thread they see and may call PruneCores to
 * drop threads outside a kept set. FinalizeCores then copies the index-ordered table into CpuCores
 * and CpuCoreLoads. Most readings are nullable, so each can be left unset.
 */
using System.Collections.Generic;

/// <summary>One logical CPU thread.</summary>
internal sealed class CpuCoreStat {
    public int Index;           // logical thread index
    public int PhysicalCore;    // physical core group
    public int DisplayIndex;
    public bool IsSmtThread;    // true for the second HW thread on a physical core (SMT)
    public CoreEfficiencyKind Kind;
    public double? Load;        // 0–100
    public double? ClockMhz;
    public double? Temp;        // °C
}

internal sealed class SensorSnapshot {
    public double? CpuLoad;
    public double? CpuTemp;
    public double? CpuClockMhz;
    public double? CpuPowerW;
    public double? CpuFanRpm;
    public int CpuFanScore;
    public double? CpuFanFallbackRpm;
    public double? GpuLoad;
    public double? GpuTemp;
    public double? GpuHotSpotTemp;
    public double? GpuMemTemp;       // °C — GPU memory junction
    public double? GpuCoreClockMhz;
    public double? GpuMemClockMhz;
    public double? GpuPowerW;
    public double? GpuFanRpm;
    public double? VramUsedMb;
    public double? VramTotalMb;
    public double? RamUsedGb;
    public double? RamTotalGb;
    public double? RamLoad;         // physical RAM usage 0–100
    public double? CommitUsedGb;
    public double? CommitLimitGb;
    public string CpuName = "";
    public string GpuName = "";
    public List<double> CpuCoreLoads = new List<double>();
    public List<CpuCoreStat> CpuCores = new List<CpuCoreStat>();
    public string Source = "";

    /// <summary>
    /// The table is sorted by thread index, so FinalizeCores emits cores in ascending order
    /// whatever order EnsureCore was called in.
    /// </summary>
    private readonly SortedDictionary<int, CpuCoreStat> _coreMap =
        new SortedDictionary<int, CpuCoreStat>();

    /// <summary>
    /// Returns the entry for index and creates it, with only Index set, on the first request. Later
    /// calls with the same index return that same object, so fields filled in on different passes
    /// accumulate.
    /// </summary>
    public CpuCoreStat EnsureCore(int index) {
        CpuCoreStat existing;
        if (!_coreMap.TryGetValue(index, out existing)) {
            existing = new CpuCoreStat { Index = index };
            _coreMap[index] = existing;
        }
        return existing;
    }

    public void PruneCores(HashSet<int> keep) {
        // A null or empty keep set leaves the table untouched rather than removing every core.
        // Otherwise, keys {0,1,3} with keep {0,1} drop 3. Keys are collected first because a
        // SortedDictionary cannot be modified while it is being enumerated.
        if (keep == null || keep.Count == 0) return;
        var drop = new List<int>();
        foreach (var kv in _coreMap) {
            if (!keep.Contains(kv.Key)) drop.Add(kv.Key);
        }
        foreach (int k in drop) _coreMap.Remove(k);
    }

    public void FinalizeCores() {
        // Both lists are cleared and rebuilt, so calling this again republishes the current table.
        // A core with no Load adds 0.0 to CpuCoreLoads, while its CpuCoreStat keeps null.
        CpuCores.Clear();
        CpuCoreLoads.Clear();
        foreach (var kv in _coreMap) {
            CpuCores.Add(kv.Value);
            CpuCoreLoads.Add(kv.Value.Load ?? 0.0);
        }
    }
}
