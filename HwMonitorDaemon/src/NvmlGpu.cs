/*
 * Loads the NVML library at runtime, binds its exports to delegates and reads live readings from
 * the first GPU. TryInit must succeed before Sample returns data. TryInit finds the DLL with
 * FindNvmlPath, resolves functions through LoadFn, initialises the library and keeps the handle
 * for device index 0. Sample calls each bound function that was found and fills its nullable
 * outputs only when a call succeeds; hot-spot and memory temperatures come from the field-value
 * call through TryFieldTemp. Dispose shuts the library down and frees the module.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// ── GPU via NVML direct ───────────────────
sealed class NvmlGpu : IDisposable
{
    /// <summary>
    /// Module handle from LoadLibrary; the delegates bound from it can only be called while it
    /// stays loaded, so it is freed only in Dispose.
    /// </summary>
    IntPtr _lib = IntPtr.Zero;
    IntPtr _device = IntPtr.Zero;
    bool _ready;
    /// <summary>
    /// Makes initialisation a single attempt: after one failure, later TryInit calls return false
    /// without searching or loading again.
    /// </summary>
    bool _initTried;

    /// <summary>
    /// Any of these may be null when the export is missing; only _init and _getHandle are required,
    /// and Sample checks every other one before calling it.
    /// </summary>
    NvmlInitFn _init;
    NvmlShutdownFn _shutdown;
    NvmlDeviceGetHandleByIndexFn _getHandle;
    NvmlDeviceGetNameFn _getName;
    NvmlDeviceGetUtilizationRatesFn _getUtil;
    NvmlDeviceGetTemperatureFn _getTemp;
    NvmlDeviceGetClockInfoFn _getClock;
    NvmlDeviceGetPowerUsageFn _getPower;
    NvmlDeviceGetFanSpeedFn _getFan;
    NvmlDeviceGetMemoryInfoFn _getMem;
    NvmlDeviceGetFieldValuesFn _getFields;

    const int NvmlSuccess = 0;
    const int NvmlTempGpu = 0;
    const int NvmlClockGraphics = 0;
    const int NvmlClockMem = 2;
    const int FiDevMemoryTemp = 82;   // NVML_FI_DEV_MEMORY_TEMP
    const int FiDevTempHotSpot = 203; // junction

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibrary(string lpFileName);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FreeLibrary(IntPtr hModule);

    public bool IsReady { get { return _ready; } }

    /// <summary>
    /// Returns true at once when already ready. Otherwise it works in order: find the file, load
    /// it, bind exports, initialise, get device 0. Each step returns false on failure, and a failed
    /// load leaves the module handle for Dispose to free.
    /// </summary>
    public bool TryInit()
    {
        if (_ready) return true;
        if (_initTried) return false;
        _initTried = true;

        string dll = FindNvmlPath();
        if (string.IsNullOrEmpty(dll)) { Console.Error.WriteLine("[nvml] nvml.dll not found"); return false; }

        _lib = LoadLibrary(dll);
        if (_lib == IntPtr.Zero) { Console.Error.WriteLine("[nvml] LoadLibrary failed: " + dll); return false; }

        try
        {
            // Prefers the _v2 export names and falls back to the unsuffixed ones when those are
            // absent.
            _init = LoadFn<NvmlInitFn>("nvmlInit_v2") ?? LoadFn<NvmlInitFn>("nvmlInit");
            _shutdown = LoadFn<NvmlShutdownFn>("nvmlShutdown");
            _getHandle = LoadFn<NvmlDeviceGetHandleByIndexFn>("nvmlDeviceGetHandleByIndex_v2")
                      ?? LoadFn<NvmlDeviceGetHandleByIndexFn>("nvmlDeviceGetHandleByIndex");
            _getName = LoadFn<NvmlDeviceGetNameFn>("nvmlDeviceGetName");
            _getUtil = LoadFn<NvmlDeviceGetUtilizationRatesFn>("nvmlDeviceGetUtilizationRates");
            _getTemp = LoadFn<NvmlDeviceGetTemperatureFn>("nvmlDeviceGetTemperature");
            _getClock = LoadFn<NvmlDeviceGetClockInfoFn>("nvmlDeviceGetClockInfo");
            _getPower = LoadFn<NvmlDeviceGetPowerUsageFn>("nvmlDeviceGetPowerUsage");
            _getFan = LoadFn<NvmlDeviceGetFanSpeedFn>("nvmlDeviceGetFanSpeed");
            _getMem = LoadFn<NvmlDeviceGetMemoryInfoFn>("nvmlDeviceGetMemoryInfo");
            _getFields = LoadFn<NvmlDeviceGetFieldValuesFn>("nvmlDeviceGetFieldValues");
            if (_init == null || _getHandle == null) { Console.Error.WriteLine("[nvml] required exports missing"); return false; }
            if (_init() != NvmlSuccess) { Console.Error.WriteLine("[nvml] init failed"); return false; }

            IntPtr dev;
            // A zero handle counts as no device even when the status code reports success.
            if (_getHandle(0, out dev) != NvmlSuccess || dev == IntPtr.Zero)
            {
                Console.Error.WriteLine("[nvml] no GPU 0");
                // Balances the successful init before giving up; any exception is swallowed so
                // this path still returns false.
                try { if (_shutdown != null) _shutdown(); } catch { }
                return false;
            }
            _device = dev;
            _ready = true;
            Console.Error.WriteLine("[nvml] ready (" + dll + ")");
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[nvml] init: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing export, which lets callers chain fallbacks with ??.
    /// </summary>
    T LoadFn<T>(string name) where T : class
    {
        IntPtr p = GetProcAddress(_lib, name);
        if (p == IntPtr.Zero) return null;
        return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }

    /// <summary>
    /// Builds an ordered list of candidate paths and returns the first that exists, or null. Final
    /// order: the folder of nvidia-smi as found on PATH (inserted at the front), the system folder,
    /// Program Files NVSMI nvml.dll, then nvml64.dll, then the x86 Program Files copy.
    /// </summary>
    static string FindNvmlPath()
    {
        var candidates = new List<string>();
        // 1) системный путь (NVIDIA ставит сюда в большинстве драйверов)
        string sys32;
        // A failure here only drops this candidate and lets the search go on.
        try
        {
            sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
            candidates.Add(Path.Combine(sys32, "nvml.dll"));
        }
        catch { }
        // 2) Program Files (x64 и Wow64)
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        candidates.Add(Path.Combine(pf, "NVIDIA Corporation", "NVSMI", "nvml.dll"));
        candidates.Add(Path.Combine(pf, "NVIDIA Corporation", "NVSMI", "nvml64.dll"));
        string pfX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // The x86 candidate is skipped when that folder path comes back empty.
        if (!string.IsNullOrEmpty(pfX86))
            candidates.Add(Path.Combine(pfX86, "NVIDIA Corporation", "NVSMI", "nvml.dll"));
        // 3) рядом с nvidia-smi (PATH)
        try
        {
            var psi = new ProcessStartInfo { FileName = "where.exe", Arguments = "nvidia-smi", UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                if (p != null)
                {
                    // where.exe prints one match per line; only the first match is used.
                    string line = p.StandardOutput.ReadLine();
                    // The output line has already been read, so this only waits up to 1.5 s for
                    // the process to exit.
                    p.WaitForExit(1500);
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        string dir = Path.GetDirectoryName(line.Trim());
                        if (!string.IsNullOrEmpty(dir))
                            candidates.Insert(0, Path.Combine(dir, "nvml.dll"));
                    }
                }
            }
        }
        catch { }

        foreach (var c in candidates)
        {
            // Errors from one candidate are swallowed so the remaining paths are still checked.
            try { if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c; } catch { }
        }
        return null;
    }

    public bool Sample(
        out string name,
        out double? load, out double? temp,
        out double? hotSpot, out double? memTemp,
        out double? coreClock, out double? memClock,
        out double? powerW, out double? fanPct,
        out double? vramUsedMb, out double? vramTotalMb)
    {
        // All outputs are reset first, so any reading that is unavailable reaches the caller as
        // null (or an empty name).
        name = "";
        load = temp = hotSpot = memTemp = coreClock = memClock = powerW = fanPct = vramUsedMb = vramTotalMb = null;
        if (!_ready || _device == IntPtr.Zero) return false;

        try
        {
            if (_getName != null)
            {
                // The name comes back NUL-terminated in a 96-byte buffer; it is cut at the first
                // zero byte, or kept whole if none is found. For example, bytes "ABC\0…" give z =
                // 3 and name "ABC".
                var nameBuf = new byte[96];
                if (_getName(_device, nameBuf, (uint)nameBuf.Length) == NvmlSuccess)
                {
                    int z = Array.IndexOf(nameBuf, (byte)0);
                    if (z < 0) z = nameBuf.Length;
                    name = Encoding.UTF8.GetString(nameBuf, 0, z).Trim();
                }
            }

            if (_getUtil != null)
            {
                NvmlUtilization u;
                if (_getUtil(_device, out u) == NvmlSuccess)
                    load = u.Gpu;
            }
            if (_getTemp != null)
            {
                uint t;
                if (_getTemp(_device, NvmlTempGpu, out t) == NvmlSuccess)
                    temp = t;
            }
            if (_getClock != null)
            {
                uint c;
                if (_getClock(_device, NvmlClockGraphics, out c) == NvmlSuccess) coreClock = c;
                // The same variable c is reused; each clock is assigned only when its own call
                // succeeds.
                if (_getClock(_device, NvmlClockMem, out c) == NvmlSuccess) memClock = c;
            }
            if (_getPower != null)
            {
                uint p;
                // The value is in milliwatts: 215000 becomes 215.0 W.
                if (_getPower(_device, out p) == NvmlSuccess) powerW = p / 1000.0;
            }
            if (_getFan != null)
            {
                uint f;
                if (_getFan(_device, out f) == NvmlSuccess) fanPct = f;
            }
            if (_getMem != null)
            {
                NvmlMemory m;
                if (_getMem(_device, out m) == NvmlSuccess)
                {
                    // Bytes to MiB: 8589934592 / 1048576 = 8192.
                    vramUsedMb = m.Used / 1048576.0;
                    vramTotalMb = m.Total / 1048576.0;
                }
            }

            // junction / VRAM temp (значения в °C, без режима температуры)
            TryFieldTemp(FiDevTempHotSpot, ref hotSpot);
            TryFieldTemp(FiDevMemoryTemp, ref memTemp);
            // Fields 190 and 140 are asked for only when the preferred fields gave no value.
            if (hotSpot == null) TryFieldTemp(190, ref hotSpot);
            if (memTemp == null) TryFieldTemp(140, ref memTemp);

            // The sample counts as successful when load, temperature or the name was obtained,
            // even if every other reading is null.
            return load != null || temp != null || !string.IsNullOrEmpty(name);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[nvml] sample: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Does nothing if dest already holds a value or the export is missing. Both the call's status
    /// and the per-field status must be success, and only one field is requested at a time.
    /// </summary>
    void TryFieldTemp(int fieldId, ref double? dest)
    {
        if (dest != null || _getFields == null) return;
        try
        {
            var vals = new NvmlFieldValue[1];
            vals[0].FieldId = fieldId;
            int rc = _getFields(_device, 1, vals);
            if (rc != NvmlSuccess) return;
            if (vals[0].NvmlReturn != NvmlSuccess) return;
            long v = vals[0].Value;
            double t;
            // The full 64-bit value is used when it lies in (0, 200); otherwise the low 32 bits
            // are tried. For example, v = 0x100000041 is too large as a whole, but its low 32 bits
            // are 65, so t = 65.
            if (v > 0 && v < 200) t = v;
            else if ((v & 0xffffffffL) > 0 && (v & 0xffffffffL) < 200) t = v & 0xffffffffL;
            else return;
            // Accepts only 1–125 °C; a value of 150 passes the check above but is rejected here.
            if (t >= 1 && t <= 125) dest = t;
        }
        catch { }
    }

    /// <summary>
    /// Clears _ready first so Sample returns false from then on. Because the shutdown delegate and
    /// the module handle are cleared, a second call does nothing. _initTried stays set, so TryInit
    /// after Dispose returns false.
    /// </summary>
    public void Dispose()
    {
        _ready = false;
        try { if (_shutdown != null) _shutdown(); } catch { }
        _shutdown = null;
        _device = IntPtr.Zero;
        if (_lib != IntPtr.Zero)
        {
            try { FreeLibrary(_lib); } catch { }
            _lib = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Sequential layout keeps the native field order so the out parameters marshal correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct NvmlUtilization { public uint Gpu; public uint Memory; }
    [StructLayout(LayoutKind.Sequential)]
    struct NvmlMemory { public ulong Total; public ulong Free; public ulong Used; }
    [StructLayout(LayoutKind.Sequential)]
    struct NvmlFieldValue
    {
        public int FieldId;
        public int ScopeId;
        public long Timestamp;
        public long LatencyUsec;
        public int ValueType;
        public int NvmlReturn;
        public long Value;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct NvmlValue { public int Type; public long LongVal; }

    /// <summary>
    /// Every delegate returns an integer status that callers compare with NvmlSuccess.
    /// </summary>
    delegate int NvmlInitFn();
    delegate int NvmlShutdownFn();
    delegate int NvmlDeviceGetHandleByIndexFn(uint index, out IntPtr device);
    delegate int NvmlDeviceGetNameFn(IntPtr device, byte[] name, uint len);
    delegate int NvmlDeviceGetUtilizationRatesFn(IntPtr device, out NvmlUtilization util);
    delegate int NvmlDeviceGetTemperatureFn(IntPtr device, int sensor, out uint temp);
    delegate int NvmlDeviceGetClockInfoFn(IntPtr device, int type, out uint clock);
    delegate int NvmlDeviceGetPowerUsageFn(IntPtr device, out uint powerMw);
    delegate int NvmlDeviceGetFanSpeedFn(IntPtr device, out uint speed);
    delegate int NvmlDeviceGetMemoryInfoFn(IntPtr device, out NvmlMemory mem);
    delegate int NvmlDeviceGetFieldValuesFn(IntPtr device, int count, [In, Out] NvmlFieldValue[] values);
}
