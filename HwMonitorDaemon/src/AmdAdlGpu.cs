/*
 * Finds the AMD Display Library in the system folder, loads it at run time and binds its ADL2
 * exports to delegates, then picks the first active adapter whose vendor ID is 0x1002 or 0x1022.
 * TryInit must succeed before Sample returns readings, and Dispose destroys the context and then
 * unloads the library. Sample reads the PM log sensor table first and uses the older Overdrive5,
 * Overdrive6 and VRAM exports only to fill values still null. Every failure is logged to stderr
 * and returned as false or null, never thrown.
 */
using System;
using System.Runtime.InteropServices;

// AMD Display Library (atiadlxx.dll) via P/Invoke — AMD's own sensor API.
internal sealed class AmdAdlGpu : IDisposable
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr module);

    private delegate IntPtr ADL_Main_Memory_AllocDelegate(int size);
    /// <summary>
    /// Kept in a static readonly field so the delegate passed to ADL2_Main_Control_Create stays
    /// reachable for the whole process while native code may still call it to allocate memory.
    /// </summary>
    private static readonly ADL_Main_Memory_AllocDelegate MemoryAlloc = Marshal.AllocHGlobal;

    private const string DllName = "atiadlxx.dll";
    private const int ADL_OK = 0;
    private const int ADL_MAX_PATH = 256;
    /// <summary>
    /// Must equal both the ByValArray size in ADLPMLogDataOutput and the array length that Sample
    /// allocates, or marshalling the log fails.
    /// </summary>
    private const int ADL_PMLOG_MAX_SENSORS = 256;
    private const int ATI_VENDOR_ID = 0x1002;

    // ADLPMLogDataOutput sensor indices.
    private const int PMLOG_CLK_GFXCLK = 1;
    private const int PMLOG_CLK_MEMCLK = 2;
    private const int PMLOG_TEMPERATURE_EDGE = 8;
    private const int PMLOG_TEMPERATURE_MEM = 9;
    private const int PMLOG_FAN_RPM = 14;
    private const int PMLOG_FAN_PERCENTAGE = 15;
    private const int PMLOG_INFO_ACTIVITY_GFX = 19;
    private const int PMLOG_ASIC_POWER = 23;
    private const int PMLOG_TEMPERATURE_HOTSPOT = 27;
    private const int PMLOG_BOARD_POWER = 73;

    // --- structures (layout must match adl_structures.h exactly) ---

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct ADLAdapterInfo
    {
        /// <summary>
        /// Each ADLAdapterInfo is 1572 bytes when marshalled: twelve ints plus six 256-byte ANSI
        /// strings.
        /// </summary>
        public int Size;
        public int AdapterIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)]
        public string UDID;
        public int BusNumber;
        public int DeviceNumber;
        public int FunctionNumber;
        public int VendorID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)]
        public string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)]
        public string DisplayName;
        public int Present;
        public int Exist;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)]
        public string DriverPath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)]
        public string DriverPathExt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)]
        public string PNPString;
        public int OSDisplayIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ADLPMActivity
    {
        public int Size;
        public int EngineClock;       // 10 kHz
        public int MemoryClock;       // 10 kHz
        public int Vddc;
        public int ActivityPercent;   // %
        public int CurrentPerformanceLevel;
        public int CurrentBusSpeed;
        public int CurrentBusLanes;
        public int MaximumBusLanes;
        public int Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ADLTemperature
    {
        public int Size;
        public int Temperature; // millidegree C
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ADLFanSpeedValue
    {
        public int Size;
        public int SpeedType;   // RPM=1, PERCENTAGE=2
        public int FanSpeed;
        public int Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ADLSingleSensorData
    {
        public int supported;
        public int value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ADLPMLogDataOutput
    {
        public int size;
        /// <summary>
        /// With 256 entries of two ints each, the marshalled struct is 4 + 256 * 8 = 2052 bytes,
        /// the value Sample stores in size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ADL_PMLOG_MAX_SENSORS)]
        public ADLSingleSensorData[] sensors;
    }

    // --- function delegates ---

    delegate int ADL2_Main_Control_Create_Fn(ADL_Main_Memory_AllocDelegate cb, int connected, ref IntPtr ctx);
    delegate int ADL2_Main_Control_Destroy_Fn(IntPtr ctx);
    delegate int ADL2_Adapter_NumberOfAdapters_Get_Fn(IntPtr ctx, ref int num);
    delegate int ADL2_Adapter_AdapterInfo_Get_Fn(IntPtr ctx, IntPtr info, int size);
    delegate int ADL2_Adapter_Active_Get_Fn(IntPtr ctx, int adapter, out int status);
    delegate int ADL2_Overdrive5_CurrentActivity_Get_Fn(IntPtr ctx, int adapter, ref ADLPMActivity activity);
    delegate int ADL2_Overdrive5_Temperature_Get_Fn(IntPtr ctx, int adapter, int controller, ref ADLTemperature temp);
    delegate int ADL2_Overdrive5_FanSpeed_Get_Fn(IntPtr ctx, int adapter, int controller, ref ADLFanSpeedValue fan);
    delegate int ADL2_New_QueryPMLogData_Get_Fn(IntPtr ctx, int adapter, ref ADLPMLogDataOutput output);
    delegate int ADL2_Adapter_DedicatedVRAMUsage_Get_Fn(IntPtr ctx, int adapter, out int mb);
    delegate int ADL2_Overdrive6_CurrentPower_Get_Fn(IntPtr ctx, int adapter, int powerType, ref int value);

    /// <summary>
    /// The module handle and context are nonzero only while loaded; Dispose resets both to zero, so
    /// a second Dispose does nothing.
    /// </summary>
    private IntPtr _lib = IntPtr.Zero;
    private IntPtr _ctx = IntPtr.Zero;
    /// <summary>
    /// Set only at the end of a fully successful TryInit and cleared by Dispose; Sample returns
    /// false while it is unset.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Holds the ADL adapter index, not the array position; -1 means no adapter was chosen.
    /// </summary>
    private int _adapter = -1;
    private string _name = "";

    private ADL2_Main_Control_Create_Fn _create;
    private ADL2_Main_Control_Destroy_Fn _destroy;
    private ADL2_Adapter_NumberOfAdapters_Get_Fn _numAdapters;
    private ADL2_Adapter_AdapterInfo_Get_Fn _adapterInfo;
    private ADL2_Adapter_Active_Get_Fn _adapterActive;
    private ADL2_Overdrive5_CurrentActivity_Get_Fn _od5Activity;
    private ADL2_Overdrive5_Temperature_Get_Fn _od5Temp;
    private ADL2_Overdrive5_FanSpeed_Get_Fn _od5Fan;
    private ADL2_New_QueryPMLogData_Get_Fn _pmLog;
    private ADL2_Adapter_DedicatedVRAMUsage_Get_Fn _vramUsed;
    private ADL2_Overdrive6_CurrentPower_Get_Fn _od6Power;

    public bool IsReady { get { return _ready; } }

    public bool TryInit()
    {
        // A second call after success returns at once without reloading. After a failed call,
        // the context and library it left are released before they are loaded again.
        if (_ready) return true;
        // Any failed attempt returns without cleanup, so this call releases what it left.
        Dispose();
        var dll = FindAdlPath();
        if (string.IsNullOrEmpty(dll)) { Console.Error.WriteLine("[adl] atiadlxx.dll not found (нет AMD драйвера?)"); return false; }
        _lib = LoadLibrary(dll);
        if (_lib == IntPtr.Zero) { Console.Error.WriteLine("[adl] LoadLibrary failed: " + dll); return false; }
        try
        {
            _create = LoadFn<ADL2_Main_Control_Create_Fn>("ADL2_Main_Control_Create");
            _destroy = LoadFn<ADL2_Main_Control_Destroy_Fn>("ADL2_Main_Control_Destroy");
            _numAdapters = LoadFn<ADL2_Adapter_NumberOfAdapters_Get_Fn>("ADL2_Adapter_NumberOfAdapters_Get");
            _adapterInfo = LoadFn<ADL2_Adapter_AdapterInfo_Get_Fn>("ADL2_Adapter_AdapterInfo_Get");
            _adapterActive = LoadFn<ADL2_Adapter_Active_Get_Fn>("ADL2_Adapter_Active_Get");
            _od5Activity = LoadFn<ADL2_Overdrive5_CurrentActivity_Get_Fn>("ADL2_Overdrive5_CurrentActivity_Get");
            _od5Temp = LoadFn<ADL2_Overdrive5_Temperature_Get_Fn>("ADL2_Overdrive5_Temperature_Get");
            _od5Fan = LoadFn<ADL2_Overdrive5_FanSpeed_Get_Fn>("ADL2_Overdrive5_FanSpeed_Get");
            _pmLog = LoadFn<ADL2_New_QueryPMLogData_Get_Fn>("ADL2_New_QueryPMLogData_Get");
            _vramUsed = LoadFn<ADL2_Adapter_DedicatedVRAMUsage_Get_Fn>("ADL2_Adapter_DedicatedVRAMUsage_Get");
            _od6Power = LoadFn<ADL2_Overdrive6_CurrentPower_Get_Fn>("ADL2_Overdrive6_CurrentPower_Get");

            // Only these three exports are required; every other delegate may stay null, and
            // Sample checks each one before calling it.
            if (_create == null || _numAdapters == null || _adapterInfo == null) { Console.Error.WriteLine("[adl] required exports missing"); return false; }

            if (_create(MemoryAlloc, 1, ref _ctx) != ADL_OK || _ctx == IntPtr.Zero)
            { Console.Error.WriteLine("[adl] Main_Control_Create failed"); return false; }

            int num = 0;
            if (_numAdapters(_ctx, ref num) != ADL_OK || num <= 0) { Console.Error.WriteLine("[adl] no adapters"); return false; }
            // Caps the adapter count at 40, which bounds the buffer at 40 * 1572 = 62880 bytes.
            if (num > 40) num = 40;

            var infos = new ADLAdapterInfo[num];
            int structSize = Marshal.SizeOf(typeof(ADLAdapterInfo));
            IntPtr buf = Marshal.AllocHGlobal(structSize * num);
            try
            {
                // Every slot gets its Size field set before the call; false is passed because the
                // buffer is fresh AllocHGlobal memory holding no old structure to free.
                for (int i = 0; i < num; i++)
                {
                    var zero = new ADLAdapterInfo { Size = structSize };
                    Marshal.StructureToPtr(zero, (IntPtr)((long)buf + i * structSize), false);
                }
                // The size argument is the total byte length of the buffer, not the number of
                // adapters.
                if (_adapterInfo(_ctx, buf, structSize * num) != ADL_OK) { Console.Error.WriteLine("[adl] AdapterInfo_Get failed"); return false; }
                for (int i = 0; i < num; i++)
                {
                    infos[i] = (ADLAdapterInfo)Marshal.PtrToStructure((IntPtr)((long)buf + i * structSize), typeof(ADLAdapterInfo));
                    // Overrides VendorID with the ID parsed from UDID, when one is present.
                    FixVendorId(ref infos[i]);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }

            for (int i = 0; i < infos.Length; i++)
            {
                var inf = infos[i];
                // Adapters with any other vendor ID are skipped; the first one that passes the
                // activity check wins.
                if (inf.VendorID != ATI_VENDOR_ID && inf.VendorID != 0x1022) continue;
                int status;
                // When the Active_Get export is missing, every matching adapter counts as active,
                // so the first match is taken.
                if (_adapterActive != null)
                {
                    if (_adapterActive(_ctx, inf.AdapterIndex, out status) != ADL_OK || status == 0) continue;
                }
                _adapter = inf.AdapterIndex;
                _name = (inf.AdapterName ?? "").Trim();
                break;
            }
            if (_adapter < 0) { Console.Error.WriteLine("[adl] no active AMD adapter"); return false; }

            _ready = true;
            Console.Error.WriteLine("[adl] ready adapter=" + _adapter + " \"" + _name + "\" (" + dll + ")");
            return true;
        }
        catch (Exception ex) { Console.Error.WriteLine("[adl] init: " + ex.Message); return false; }
    }

    /// <summary>
    /// Returns null when the export is absent or the pointer cannot become a T, and this is how
    /// optional exports are marked missing.
    /// </summary>
    private T LoadFn<T>(string name) where T : class
    {
        IntPtr p = GetProcAddress(_lib, name);
        if (p == IntPtr.Zero) return null;
        return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }

    /// <summary>
    /// Only the system folder is checked; a missing file or an exception gives null, which TryInit
    /// reports as not found.
    /// </summary>
    private static string FindAdlPath()
    {
        try
        {
            var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var path = System.IO.Path.Combine(sys, DllName);
            if (System.IO.File.Exists(path)) return path;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A UDID containing PCI_VEN_1002 sets VendorID to 4098 (0x1002); a UDID with no match leaves
    /// the ADL value unchanged.
    /// </summary>
    private static void FixVendorId(ref ADLAdapterInfo info)
    {
        try
        {
            var m = System.Text.RegularExpressions.Regex.Match(info.UDID ?? "", @"PCI_VEN_([A-Fa-f0-9]{1,4})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success) info.VendorID = Convert.ToInt32(m.Groups[1].Value, 16);
        }
        catch { }
    }

    /// <summary>
    /// Returns null for an id outside the array or a sensor flagged unsupported; otherwise the int
    /// reading is returned as is, with no scaling.
    /// </summary>
    private static double? Pm(ADLPMLogDataOutput log, int id)
    {
        if (log.sensors == null || id < 0 || id >= log.sensors.Length) return null;
        var s = log.sensors[id];
        if (s.supported == 0) return null;
        return s.value;   // these values are already in their native units (C, MHz, W, %, RPM)
    }

    // returns name/load/temp/hotSpot/memTemp/coreClock/memClock/power/fan/vramUsed (null where unavailable)
    public bool Sample(out string name, out double? load, out double? temp, out double? hotSpot, out double? memTemp,
                       out double? coreClock, out double? memClock, out double? powerW, out double? fan, out double? vramUsedMb)
    {
        // name is set even when the method then returns false, so callers always get the stored
        // adapter name.
        name = _name;
        load = temp = hotSpot = memTemp = coreClock = memClock = powerW = fan = vramUsedMb = null;
        if (!_ready || _ctx == IntPtr.Zero || _adapter < 0) return false;
        try
        {
            if (_pmLog != null)
            {
                var log = new ADLPMLogDataOutput();
                log.size = Marshal.SizeOf(typeof(ADLPMLogDataOutput));
                // The array must be allocated here at full length, because ByValArray marshalling
                // needs exactly 256 elements.
                log.sensors = new ADLSingleSensorData[ADL_PMLOG_MAX_SENSORS];
                if (_pmLog(_ctx, _adapter, ref log) == ADL_OK && log.sensors != null)
                {
                    load = Pm(log, PMLOG_INFO_ACTIVITY_GFX);
                    // When the edge sensor is unsupported, sensor index 28 is used instead.
                    temp = Pm(log, PMLOG_TEMPERATURE_EDGE) ?? Pm(log, 28 /*TEMPERATURE_UTCJCT*/);
                    hotSpot = Pm(log, PMLOG_TEMPERATURE_HOTSPOT);
                    memTemp = Pm(log, PMLOG_TEMPERATURE_MEM);
                    coreClock = Pm(log, PMLOG_CLK_GFXCLK);
                    memClock = Pm(log, PMLOG_CLK_MEMCLK);
                    powerW = Pm(log, PMLOG_ASIC_POWER) ?? Pm(log, PMLOG_BOARD_POWER);
                    // fan may be RPM or percent, depending on which sensor is supported, and
                    // nothing marks which unit was used.
                    fan = Pm(log, PMLOG_FAN_RPM) ?? Pm(log, PMLOG_FAN_PERCENTAGE);
                }
            }

            if (_od5Activity != null)
            {
                var act = new ADLPMActivity();
                act.Size = Marshal.SizeOf(typeof(ADLPMActivity));
                if (_od5Activity(_ctx, _adapter, ref act) == ADL_OK)
                {
                    // This fallback takes ActivityPercent as reported, including 0, whereas the
                    // clock fallbacks below require a value above 0.
                    if (load == null) load = act.ActivityPercent;
                    // EngineClock/MemoryClock are in 10 kHz units
                    if (coreClock == null && act.EngineClock > 0) coreClock = act.EngineClock / 100.0;
                    if (memClock == null && act.MemoryClock > 0) memClock = act.MemoryClock / 100.0;
                }
            }
            if (temp == null && _od5Temp != null)
            {
                var td = new ADLTemperature { Size = Marshal.SizeOf(typeof(ADLTemperature)) };
                // A reading of 65000 millidegrees gives 65.0 C; zero or negative readings leave
                // temp null.
                if (_od5Temp(_ctx, _adapter, 0, ref td) == ADL_OK && td.Temperature > 0) temp = td.Temperature / 1000.0;
            }
            if (fan == null && _od5Fan != null)
            {
                // Asks for percentage first and, if that fails or returns 0, repeats the call with
                // SpeedType 1 for RPM.
                var fs = new ADLFanSpeedValue { Size = Marshal.SizeOf(typeof(ADLFanSpeedValue)), SpeedType = 2 /*percentage first*/ };
                if (_od5Fan(_ctx, _adapter, 0, ref fs) == ADL_OK && fs.FanSpeed > 0) fan = fs.FanSpeed;
                else { fs.SpeedType = 1; if (_od5Fan(_ctx, _adapter, 0, ref fs) == ADL_OK && fs.FanSpeed > 0) fan = fs.FanSpeed; }
            }
            if (powerW == null && _od6Power != null)
            {
                int val = 0;
                // If the call fails or val is not positive, powerW stays null; both comparisons
                // below are then false and it stays null.
                if (_od6Power(_ctx, _adapter, 1 /*USER_POWER_BIAS*/, ref val) == ADL_OK && val > 0)
                    powerW = val >> 8; // 8.8 fixed point; sanity check below
                // For val = 7680, 7680 >> 8 = 30 W, which lies in range and is kept; for val =
                // 200, 200 >> 8 = 0, which is below 1, so 200 / 256.0 = 0.78 W is used instead.
                if (powerW < 1 || powerW > 800) powerW = val / 256.0;
            }
            int used;
            if (_vramUsed != null && _vramUsed(_ctx, _adapter, out used) == ADL_OK && used > 0) vramUsedMb = used;

            // True if the name is non-empty, so a ready adapter with a name reports success even
            // when every reading is null.
            return (!string.IsNullOrEmpty(name)) || load != null || temp != null;
        }
        catch (Exception ex) { Console.Error.WriteLine("[adl] sample: " + ex.Message); return false; }
    }

    public void Dispose()
    {
        _ready = false;
        // The context is destroyed before the library is freed, because _destroy points into that
        // library.
        try { if (_destroy != null && _ctx != IntPtr.Zero) _destroy(_ctx); } catch { }
        _ctx = IntPtr.Zero;
        // After this, TryInit can load everything again from scratch; the stale delegates are
        // replaced there before any call is made through them.
        if (_lib != IntPtr.Zero) { try { FreeLibrary(_lib); } catch { } _lib = IntPtr.Zero; }
    }
}
