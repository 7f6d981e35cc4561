using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.Devices;

/// <summary>
/// CPU, RAM and GPU readings for the overlay. Each source is opened on its own, so one that fails
/// leaves its readings null and the others go on; Source names the sources that answered.
/// </summary>
internal sealed class HardwareSensors : IDisposable
{
    /// <summary>
    /// Open, Sample and Dispose all take this lock, so they never run at the same time.
    /// </summary>
    private readonly object _lock = new object();
    private PerformanceCounter _cpuTotal;
    private readonly List<PerformanceCounter> _cpuCores = new List<PerformanceCounter>();
    /// <summary>
    /// This stays empty until Open runs. Until then Sample gives each thread its own index as both
    /// physical core and display index.
    /// </summary>
    private CoreTopology[] _topology = new CoreTopology[0];
    private ComputerInfo _computer;
    private NvmlGpu _nvml;
    private AmdAdlGpu _adl;
    private string _cpuName = "";
    private double? _cpuMaxClockMhz;
    private int _slowTick;
    private double? _cpuTemp;
    private double? _cpuClock;
    /// <summary>
    /// This is set before any source is opened, so Open never retries, even when every source
    /// failed. Dispose leaves it true, so Open after Dispose does nothing.
    /// </summary>
    private bool _opened;

    private struct CoreTopology
    {
        public int PhysicalCore;
        public bool IsSmtThread;
        public CoreEfficiencyKind Kind;
        public int DisplayIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref int length);

    private const int RelationProcessorCore = 0;
    private const byte LtpPcSmt = 1;

    /// <summary>Opens every source it can; none of them throws out of here.</summary>
    public void Open()
    {
        lock (_lock)
        {
            if (_opened) return;
            _opened = true;
            try
            {
                _cpuTotal = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                // The first NextValue of a rate counter returns 0. This priming call lets the
                // first Sample read a rate over the time since Open.
                _cpuTotal.NextValue();
                // There is one counter per logical processor, and each instance is named by its
                // index. If one counter fails, those already added stay in use and the rest are
                // never created.
                for (int i = 0; i < Environment.ProcessorCount; i++)
                {
                    var c = new PerformanceCounter("Processor", "% Processor Time",
                        i.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
                    c.NextValue();
                    _cpuCores.Add(c);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[hw-sensors] cpu counters: " + ex.Message);
            }

            _topology = ReadTopology(Environment.ProcessorCount);

            try { _computer = new ComputerInfo(); }
            catch (Exception ex) { Console.Error.WriteLine("[hw-sensors] memory: " + ex.Message); }

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, MaxClockSpeed FROM Win32_Processor"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        _cpuName = Convert.ToString(mo["Name"] ?? "").Trim();
                        _cpuMaxClockMhz = Convert.ToDouble(mo["MaxClockSpeed"]);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[hw-sensors] wmi cpu: " + ex.Message);
            }

            // NVIDIA is asked first; AMD only when NVML is not there.
            try
            {
                var nv = new NvmlGpu();
                // An instance whose TryInit fails is disposed at once and never kept.
                if (nv.TryInit()) _nvml = nv; else nv.Dispose();
            }
            catch (Exception ex) { Console.Error.WriteLine("[hw-sensors] nvml: " + ex.Message); }
            if (_nvml == null)
            {
                try
                {
                    var amd = new AmdAdlGpu();
                    if (amd.TryInit()) _adl = amd; else amd.Dispose();
                }
                catch (Exception ex) { Console.Error.WriteLine("[hw-sensors] adl: " + ex.Message); }
            }
        }
    }

    /// <summary>One reading of every open source; what can't be had stays null.</summary>
    public SensorSnapshot Sample()
    {
        var s = new SensorSnapshot();
        var sources = new List<string>();
        lock (_lock)
        {
            s.CpuName = _cpuName ?? "";
            if (_cpuTotal != null)
            {
                try
                {
                    s.CpuLoad = Clamp100(_cpuTotal.NextValue());
                    for (int i = 0; i < _cpuCores.Count; i++)
                    {
                        CpuCoreStat core = s.EnsureCore(i);
                        core.Load = Clamp100(_cpuCores[i].NextValue());
                        // These defaults stand whenever the topology array is shorter than the
                        // counter list.
                        core.DisplayIndex = i;
                        core.PhysicalCore = i;
                        if (i < _topology.Length)
                        {
                            core.PhysicalCore = _topology[i].PhysicalCore;
                            core.IsSmtThread = _topology[i].IsSmtThread;
                            core.Kind = _topology[i].Kind;
                            core.DisplayIndex = _topology[i].DisplayIndex;
                        }
                    }
                    s.FinalizeCores();
                    // This is added only when every counter read succeeds. An exception part way
                    // leaves the cores read so far in the snapshot.
                    sources.Add("perfcounter");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[hw-sensors] cpu sample: " + ex.Message);
                }
            }

            // WMI is slow, so temperature and clock are refreshed every tenth sample.
            if (_slowTick++ % 10 == 0) ReadSlowCpu();
            s.CpuTemp = _cpuTemp;
            s.CpuClockMhz = _cpuClock;

            // A read that throws sets _computer to null, so the RAM fields stay empty in every
            // later sample.
            if (_computer != null)
            {
                try
                {
                    double total = _computer.TotalPhysicalMemory;
                    double avail = _computer.AvailablePhysicalMemory;
                    if (total > 0)
                    {
                        // 1073741824 is 2^30, so 17179869184 bytes gives 16.0.
                        s.RamTotalGb = total / 1073741824.0;
                        s.RamUsedGb = (total - avail) / 1073741824.0;
                        s.RamLoad = 100.0 * (total - avail) / total;
                        sources.Add("computerinfo");
                    }
                }
                catch (Exception ex) { Console.Error.WriteLine("[hw-sensors] ram: " + ex.Message); _computer = null; }
            }
            ReadCommit(s);
            ReadGpu(s, sources);
        }
        // The list is joined outside the lock, for example "perfcounter+computerinfo+nvml". It is
        // empty when nothing answered.
        s.Source = string.Join("+", sources.ToArray());
        return s;
    }

    private void ReadSlowCpu()
    {
        try
        {
            using (var searcher = new ManagementObjectSearcher("root\\WMI",
                "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
            {
                // Only the first thermal zone is read, and a reading of 3032 gives 303.2 − 273.15
                // = 30.05 °C. With no rows the previous value stays, while an exception clears it.
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Tenths of a kelvin.
                    _cpuTemp = Convert.ToDouble(mo["CurrentTemperature"]) / 10.0 - 273.15;
                    break;
                }
            }
        }
        catch { _cpuTemp = null; }
        // If this query throws, the clock falls back to MaxClockSpeed from Open. With no rows, the
        // previous value stays.
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT CurrentClockSpeed FROM Win32_Processor"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    _cpuClock = Convert.ToDouble(mo["CurrentClockSpeed"]);
                    break;
                }
            }
        }
        catch { _cpuClock = _cpuMaxClockMhz; }
    }

    private static void ReadCommit(SensorSnapshot s)
    {
        try
        {
            var st = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            // On failure the commit fields keep their snapshot defaults.
            if (!GlobalMemoryStatusEx(ref st)) return;
            // TotalPageFile serves as the commit limit, and the used figure is the limit minus
            // what is available.
            s.CommitLimitGb = st.TotalPageFile / 1073741824.0;
            s.CommitUsedGb = (st.TotalPageFile - st.AvailPageFile) / 1073741824.0;
        }
        catch { }
    }

    private void ReadGpu(SensorSnapshot s, List<string> sources)
    {
        try
        {
            string name;
            double? load, temp, hot, memTemp, core, mem, power, fan, used, total;
            // A successful NVML sample returns early, so ADL is read only when NVML is absent or
            // its Sample returns false. VramTotalMb is filled only on the NVML path.
            if (_nvml != null && _nvml.Sample(out name, out load, out temp, out hot, out memTemp,
                    out core, out mem, out power, out fan, out used, out total))
            {
                s.GpuName = name ?? "";
                s.GpuLoad = load; s.GpuTemp = temp; s.GpuHotSpotTemp = hot; s.GpuMemTemp = memTemp;
                s.GpuCoreClockMhz = core; s.GpuMemClockMhz = mem; s.GpuPowerW = power; s.GpuFanRpm = fan;
                s.VramUsedMb = used; s.VramTotalMb = total;
                sources.Add("nvml");
                return;
            }
            if (_adl != null && _adl.Sample(out name, out load, out temp, out hot, out memTemp,
                    out core, out mem, out power, out fan, out used))
            {
                s.GpuName = name ?? "";
                s.GpuLoad = load; s.GpuTemp = temp; s.GpuHotSpotTemp = hot; s.GpuMemTemp = memTemp;
                s.GpuCoreClockMhz = core; s.GpuMemClockMhz = mem; s.GpuPowerW = power; s.GpuFanRpm = fan;
                s.VramUsedMb = used;
                sources.Add("adl");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[hw-sensors] gpu: " + ex.Message);
        }
    }

    /// <summary>
    /// Physical core, SMT sibling and P/E kind of each logical processor from Windows; where
    /// Windows can't tell, every thread is its own core of unknown kind.
    /// </summary>
    private static CoreTopology[] ReadTopology(int logicalCount)
    {
        var map = new CoreTopology[logicalCount];
        for (int i = 0; i < logicalCount; i++)
            map[i] = new CoreTopology { PhysicalCore = i, DisplayIndex = i, Kind = CoreEfficiencyKind.Unknown };
        IntPtr buf = IntPtr.Zero;
        try
        {
            int len = 0;
            // This first call only asks for the needed length, so its false return is expected and
            // ignored.
            GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref len);
            if (len <= 0) return map;
            buf = Marshal.AllocHGlobal(len);
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buf, ref len)) return map;

            // Each record: Relationship (4), Size (4), then PROCESSOR_RELATIONSHIP: Flags (1),
            // EfficiencyClass (1), Reserved (20), GroupCount (2), GROUP_AFFINITY[] (8+2+6 on x64).
            var cores = new List<KeyValuePair<byte, List<int>>>();
            int offset = 0;
            byte maxClass = 0;
            while (offset < len)
            {
                IntPtr rec = IntPtr.Add(buf, offset);
                // Records vary in size, so the walk advances by each record's own Size. A zero or
                // negative size ends the walk instead of looping forever.
                int size = Marshal.ReadInt32(rec, 4);
                byte flags = Marshal.ReadByte(rec, 8);
                byte eff = Marshal.ReadByte(rec, 9);
                // The 8 header bytes, plus Flags, EfficiencyClass and the 20 reserved bytes, put
                // GroupCount at offset 30, and the affinity array starts at 32.
                int groupCount = Marshal.ReadInt16(rec, 30);
                var threads = new List<int>();
                for (int g = 0; g < groupCount; g++)
                {
                    IntPtr ga = IntPtr.Add(rec, 32 + g * 16);
                    long mask = IntPtr.Size == 8 ? Marshal.ReadInt64(ga) : Marshal.ReadInt32(ga);
                    // Group follows the mask, 8 bytes in on 64-bit.
                    int group = Marshal.ReadInt16(ga, IntPtr.Size);
                    // The logical index is group × 64 + bit, so bit 3 of group 1 is processor 67.
                    for (int bit = 0; bit < 64; bit++)
                        if ((mask & (1L << bit)) != 0) threads.Add(group * 64 + bit);
                }
                // Without the SMT flag, only the first thread is kept for this core.
                if ((flags & LtpPcSmt) == 0 && threads.Count > 1) threads.RemoveRange(1, threads.Count - 1);
                cores.Add(new KeyValuePair<byte, List<int>>(eff, threads));
                if (eff > maxClass) maxClass = eff;
                if (size <= 0) break;
                offset += size;
            }

            // A higher efficiency class means a faster core; with one class the kind is unknown.
            int pIndex = 0, eIndex = 0, uIndex = 0;
            for (int c = 0; c < cores.Count; c++)
            {
                // Kind is Unknown only when every core reports class 0. A single nonzero class
                // shared by all cores marks them all Performance.
                CoreEfficiencyKind kind = maxClass == 0
                    ? CoreEfficiencyKind.Unknown
                    : cores[c].Key == maxClass ? CoreEfficiencyKind.Performance : CoreEfficiencyKind.Efficient;
                // Display numbers count separately per kind, so the first P core and the first E
                // core are both 0. SMT siblings share their core's number.
                int display = kind == CoreEfficiencyKind.Performance ? pIndex++
                    : kind == CoreEfficiencyKind.Efficient ? eIndex++ : uIndex++;
                List<int> threads = cores[c].Value;
                for (int t = 0; t < threads.Count; t++)
                {
                    int idx = threads[t];
                    // Indices outside the processor count are skipped, which leaves that slot at
                    // its default.
                    if (idx < 0 || idx >= logicalCount) continue;
                    map[idx] = new CoreTopology
                    {
                        PhysicalCore = c,
                        IsSmtThread = t > 0,
                        Kind = kind,
                        DisplayIndex = display
                    };
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[hw-sensors] topology: " + ex.Message);
        }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
        }
        return map;
    }

    /// <summary>
    /// NaN and negative values become 0, and values above 100 become 100, so 103.7 gives 100.
    /// </summary>
    private static double Clamp100(float v)
    {
        if (float.IsNaN(v) || v < 0) return 0;
        return v > 100 ? 100 : v;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            try { if (_cpuTotal != null) _cpuTotal.Dispose(); } catch { }
            foreach (var c in _cpuCores) { try { c.Dispose(); } catch { } }
            _cpuCores.Clear();
            _cpuTotal = null;
            try { if (_nvml != null) _nvml.Dispose(); } catch { }
            try { if (_adl != null) _adl.Dispose(); } catch { }
            _nvml = null;
            _adl = null;
        }
    }
}
