/*
 * Wraps a DeepFilterNet LADSPA plugin, loaded from a native Windows DLL, and feeds it mono float
 * audio at 48 kHz in 480-sample frames. TryInit loads the library once per process, reads
 * descriptor 0, creates a plugin instance and connects pinned managed arrays to its ports. After
 * that, Process (streaming) or ProcessOffline (whole buffers) copy samples into the pinned input
 * array, call run, and copy results out of the pinned output array. ApplyTune and the preset
 * helpers rewrite the pinned control values in place, so changes take effect at the next run.
 * Dispose deactivates and cleans up the instance and releases every pin.
 */
using System;
using System.Runtime.InteropServices;


/// <summary>
/// DeepFilterNet через LADSPA (deep_filter_ladspa.dll).
/// </summary>
internal sealed class DeepFilterLadspa : IDisposable
{
    /// <summary>
    /// Guards the first LoadLibrary call so that concurrent TryInit calls load the DLL only once.
    /// Every instance then reuses s_sharedLib, and Dispose leaves it loaded.
    /// </summary>
    private static readonly object s_libLock = new object();
    private static IntPtr s_sharedLib;

    private const int LadspaPortInput = 1;
    private const int LadspaPortOutput = 2;
    private const int LadspaPortControl = 4;
    private const int LadspaPortAudio = 8;
    /// <summary>
    /// 480 samples at 48000 Hz is 10 ms. Process runs the plugin one such frame at a time, and
    /// ProcessOffline rounds each block up to a multiple of it.
    /// </summary>
    private const int FrameSamples = 480;
    private const int RequiredSampleRate = 48000;

    /// <summary>
    /// Managed signatures for the LADSPA entry point and for the function pointers read from the
    /// descriptor; each parameter matches the C types of the plugin interface.
    /// </summary>
    private delegate IntPtr LadspaDescriptorFn(uint index);

    private delegate IntPtr InstantiateFn(IntPtr descriptor, uint sampleRate);

    private delegate void ConnectPortFn(IntPtr instance, uint port, IntPtr dataLocation);

    private delegate void ActivateFn(IntPtr instance);

    private delegate void RunFn(IntPtr instance, uint sampleCount);

    private delegate void DeactivateFn(IntPtr instance);

    private delegate void CleanupFn(IntPtr instance);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr module);

    /// <summary>
    /// Mirrors the LADSPA_Descriptor C struct field by field. Sequential layout lets PtrToStructure
    /// copy it from the plugin's pointer, so fields must not be reordered or removed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LadspaDescriptor
    {
        public uint UniqueID;
        public IntPtr Label;
        public int Properties;
        public IntPtr Name;
        public IntPtr Maker;
        public IntPtr Copyright;
        public uint PortCount;
        public IntPtr PortDescriptors;
        public IntPtr PortNames;
        public IntPtr PortRangeHints;
        public IntPtr ImplementationData;
        public IntPtr instantiate;
        public IntPtr connect_port;
        public IntPtr activate;
        public IntPtr run;
        public IntPtr run_adding;
        public IntPtr set_run_adding_gain;
        public IntPtr deactivate;
        public IntPtr cleanup;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LadspaPortRangeHint
    {
        public int HintDescriptor;
        public float LowerBound;
        public float UpperBound;
    }

    private IntPtr _handle;
    private LadspaDescriptor _desc;
    private bool _ready;

    private float[] _inBuf;
    private float[] _outBuf;
    /// <summary>
    /// Streaming input that has not yet filled a frame, holding up to 1920 samples (four frames).
    /// When it is full, Process stops taking input.
    /// </summary>
    private readonly float[] _pending = new float[FrameSamples * 4];
    /// <summary>
    /// Processed samples that did not fit in the caller's output on an earlier call. It holds up to
    /// 3840 samples (eight frames), and Process emits them before anything new.
    /// </summary>
    private readonly float[] _outPending = new float[FrameSamples * 8];

    private float[] _ctrlAtten;
    private float[] _ctrlMinThresh;
    private float[] _ctrlMaxErb;
    private float[] _ctrlMaxDf;
    private float[] _ctrlMinBuf;
    private float[] _ctrlPfBeta;

    /// <summary>
    /// The plugin keeps the raw addresses passed to connect_port and reads or writes them during
    /// run. Each array therefore stays pinned from connection until Dispose, or until
    /// EnsureIoBuffers replaces it.
    /// </summary>
    private GCHandle _pinIn;
    private GCHandle _pinOut;
    private GCHandle _pinAtten;
    private GCHandle _pinMinThresh;
    private GCHandle _pinMaxErb;
    private GCHandle _pinMaxDf;
    private GCHandle _pinMinBuf;
    private GCHandle _pinPfBeta;

    private int _pendingCount;
    private int _outPendingCount;

    private InstantiateFn _instantiate;
    private ConnectPortFn _connectPort;
    private ActivateFn _activate;
    private RunFn _run;
    private DeactivateFn _deactivate;
    private CleanupFn _cleanup;

    public bool IsReady => _ready;
    public int FrameSize => FrameSamples;
    public static int SampleRate => RequiredSampleRate;

    /// <summary>
    /// Returns the first candidate that exists, checked in the listed order. Returns null when none
    /// exists or when the file checks throw.
    /// </summary>
    public static string ResolveDllPath()
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                System.IO.Path.Combine(baseDir, "denoise", "deep_filter_ladspa.dll"),
                System.IO.Path.Combine(baseDir, "deep_filter_ladspa.dll"),
                System.IO.Path.Combine(baseDir, "denoise", "deep_filter_ladspa-0.5.6-x86_64-pc-windows-msvc.dll"),
            };
            foreach (string path in candidates)
            {
                if (System.IO.File.Exists(path))
                    return path;
            }
        }
        catch { }
        return null;
    }

    public bool TryInit()
    {
        // A second call on a ready instance does nothing. After Dispose, _ready is false, so a new
        // call starts over.
        if (_ready)
            return true;
        string dllPath = ResolveDllPath();
        if (string.IsNullOrEmpty(dllPath))
        {
            System.Console.Error.WriteLine("[denoise] DeepFilterNet DLL not found (denoise/deep_filter_ladspa.dll)");
            return false;
        }

        IntPtr lib;
        // Once a load succeeds, later calls from any instance get that same handle, even if
        // dllPath now resolves elsewhere. A failed load leaves s_sharedLib zero, so the next call
        // tries again.
        lock (s_libLock)
        {
            if (s_sharedLib == IntPtr.Zero)
                s_sharedLib = LoadLibrary(dllPath);
            lib = s_sharedLib;
        }
        if (lib == IntPtr.Zero)
        {
            System.Console.Error.WriteLine("[denoise] LoadLibrary failed: " + dllPath);
            return false;
        }

        try
        {
            IntPtr fnPtr = GetProcAddress(lib, "ladspa_descriptor");
            if (fnPtr == IntPtr.Zero)
            {
                System.Console.Error.WriteLine("[denoise] ladspa_descriptor export missing");
                return false;
            }

            var getDesc = (LadspaDescriptorFn)Marshal.GetDelegateForFunctionPointer(
                fnPtr, typeof(LadspaDescriptorFn));
            // Only descriptor index 0 is requested; a null result means the DLL offers no plugin
            // at that index.
            IntPtr descPtr = getDesc(0);
            if (descPtr == IntPtr.Zero)
            {
                System.Console.Error.WriteLine("[denoise] DeepFilter mono descriptor null");
                return false;
            }

            _desc = (LadspaDescriptor)Marshal.PtrToStructure(descPtr, typeof(LadspaDescriptor));
            // Requires at least two ports plus instantiate and run. Activate, deactivate and
            // cleanup are optional and are called only if present.
            if (_desc.PortCount < 2 || _desc.instantiate == IntPtr.Zero || _desc.run == IntPtr.Zero)
            {
                System.Console.Error.WriteLine("[denoise] invalid LADSPA descriptor");
                return false;
            }

            _instantiate = (InstantiateFn)Marshal.GetDelegateForFunctionPointer(
                _desc.instantiate, typeof(InstantiateFn));
            _connectPort = (ConnectPortFn)Marshal.GetDelegateForFunctionPointer(
                _desc.connect_port, typeof(ConnectPortFn));
            _run = (RunFn)Marshal.GetDelegateForFunctionPointer(
                _desc.run, typeof(RunFn));
            if (_desc.activate != IntPtr.Zero)
                _activate = (ActivateFn)Marshal.GetDelegateForFunctionPointer(
                    _desc.activate, typeof(ActivateFn));
            if (_desc.deactivate != IntPtr.Zero)
                _deactivate = (DeactivateFn)Marshal.GetDelegateForFunctionPointer(
                    _desc.deactivate, typeof(DeactivateFn));
            if (_desc.cleanup != IntPtr.Zero)
                _cleanup = (CleanupFn)Marshal.GetDelegateForFunctionPointer(
                    _desc.cleanup, typeof(CleanupFn));

            // The instance is created at 48000 Hz, the same value SampleRate reports.
            _handle = _instantiate(descPtr, RequiredSampleRate);
            if (_handle == IntPtr.Zero)
            {
                System.Console.Error.WriteLine("[denoise] DeepFilter instantiate failed");
                return false;
            }

            _inBuf = new float[FrameSamples];
            _outBuf = new float[FrameSamples];
            // Starting control values. Each is a one-element array because a LADSPA control port
            // reads a single float, and ApplyTune later overwrites them in place.
            _ctrlAtten = new[] { 40f };
            _ctrlMinThresh = new[] { -12f };
            _ctrlMaxErb = new[] { 28f };
            _ctrlMaxDf = new[] { 16f };
            _ctrlMinBuf = new[] { 4f };
            _ctrlPfBeta = new[] { 0.01f };

            _pinIn = GCHandle.Alloc(_inBuf, GCHandleType.Pinned);
            _pinOut = GCHandle.Alloc(_outBuf, GCHandleType.Pinned);
            _pinAtten = GCHandle.Alloc(_ctrlAtten, GCHandleType.Pinned);
            _pinMinThresh = GCHandle.Alloc(_ctrlMinThresh, GCHandleType.Pinned);
            _pinMaxErb = GCHandle.Alloc(_ctrlMaxErb, GCHandleType.Pinned);
            _pinMaxDf = GCHandle.Alloc(_ctrlMaxDf, GCHandleType.Pinned);
            _pinMinBuf = GCHandle.Alloc(_ctrlMinBuf, GCHandleType.Pinned);
            _pinPfBeta = GCHandle.Alloc(_ctrlPfBeta, GCHandleType.Pinned);

            // Ports are connected by position: 0 receives _inBuf, 1 receives _outBuf, and 2 to 7
            // receive the six controls in the order of the fields above.
            _connectPort(_handle, 0, _pinIn.AddrOfPinnedObject());
            _connectPort(_handle, 1, _pinOut.AddrOfPinnedObject());
            _connectPort(_handle, 2, _pinAtten.AddrOfPinnedObject());
            _connectPort(_handle, 3, _pinMinThresh.AddrOfPinnedObject());
            _connectPort(_handle, 4, _pinMaxErb.AddrOfPinnedObject());
            _connectPort(_handle, 5, _pinMaxDf.AddrOfPinnedObject());
            _connectPort(_handle, 6, _pinMinBuf.AddrOfPinnedObject());
            _connectPort(_handle, 7, _pinPfBeta.AddrOfPinnedObject());

            if (_activate != null)
                _activate(_handle);

            _ready = true;
            System.Console.Error.WriteLine("[denoise] DeepFilterNet ready (" + dllPath + ")");
            return true;
        }
        catch (Exception ex)
        {
            System.Console.Error.WriteLine("[denoise] DeepFilter init: " + ex.Message);
            // Frees whichever pins were allocated before the exception, since FreePin skips
            // unallocated handles. It also cleans up the instance if one was created.
            Dispose();
            return false;
        }
    }

    public void ApplyStrengthProfile(string strength)
    {
        ApplyTune(DenoiseTune.FromPreset(strength));
    }

    /// <summary>Ручной подбор параметров DeepFilterNet (голос + шум).</summary>
    public void ApplyTune(DenoiseTune tune)
    {
        // Does nothing before TryInit has created the control arrays, or when tune is null.
        // Because the arrays are already connected, no reconnection is needed.
        if (_ctrlAtten == null || tune == null)
            return;
        _ctrlAtten[0] = tune.Atten;
        _ctrlMinThresh[0] = tune.MinThresh;
        _ctrlMaxErb[0] = tune.MaxErb;
        _ctrlMaxDf[0] = tune.MaxDf;
        // The min-buffer control is set to 0 whatever the tune holds, replacing the 4 set in
        // TryInit.
        _ctrlMinBuf[0] = 0f;
        _ctrlPfBeta[0] = tune.PfBeta;
    }

    /// <summary>Офлайн: профиль medium.</summary>
    public void ApplyOfflineProfile()
    {
        ApplyStrengthProfile("medium");
    }

    private static string NormalizeStrength(string strength)
    {
        string s = (strength ?? "").Trim().ToLowerInvariant();
        if (s == "light" || s == "low" || s == "weak" || s == "мягко" || s == "1")
            return "light";
        if (s == "strong" || s == "high" || s == "max" || s == "сильно" || s == "3")
            return "strong";
        return "medium";
    }

    private void EnsureIoBuffers(int samples)
    {
        // Buffers never shrink and never drop below one frame. After ProcessOffline they stay at
        // 24000 samples, and Process reuses them.
        if (samples < FrameSamples)
            samples = FrameSamples;
        if (_inBuf != null && _inBuf.Length >= samples && _outBuf != null && _outBuf.Length >= samples)
            return;
        // The old pins are released, and the new arrays are pinned and reconnected, so the plugin
        // never keeps pointing at arrays that are no longer pinned.
        FreePin(ref _pinIn);
        FreePin(ref _pinOut);
        _inBuf = new float[samples];
        _outBuf = new float[samples];
        _pinIn = GCHandle.Alloc(_inBuf, GCHandleType.Pinned);
        _pinOut = GCHandle.Alloc(_outBuf, GCHandleType.Pinned);
        if (_handle != IntPtr.Zero && _connectPort != null)
        {
            _connectPort(_handle, 0, _pinIn.AddrOfPinnedObject());
            _connectPort(_handle, 1, _pinOut.AddrOfPinnedObject());
        }
    }

    /// <summary>Офлайн-обработка блоками, выровненными по кадру, с дозаливкой тишиной в конце.</summary>
    public int ProcessOffline(float[] input, int count, float[] output, int outMax)
    {
        if (!_ready || input == null || output == null || count <= 0 || outMax <= 0)
            return 0;
        const int maxChunk = FrameSamples * 50; // 0.5 s, frame-aligned
        EnsureIoBuffers(maxChunk);
        int written = 0;
        int pos = 0;
        while (pos < count && written < outMax)
        {
            int take = Math.Min(maxChunk, count - pos);
            // Rounds take up to a whole number of frames, capped at maxChunk. For example, take =
            // 1000 gives ((1000 + 479) / 480) * 480 = 1440, and the 440 extra samples are zeros
            // from the Array.Clear.
            int padded = ((take + FrameSamples - 1) / FrameSamples) * FrameSamples;
            if (padded > maxChunk)
                padded = maxChunk;
            Array.Clear(_inBuf, 0, padded);
            Array.Copy(input, pos, _inBuf, 0, take);
            try
            {
                // On an exception the chunk's output is zeroed, so the output keeps its length
                // with silence in place of the failed block.
                _run(_handle, (uint)padded);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[denoise] DeepFilter offline run: " + ex.Message);
                Array.Clear(_outBuf, 0, padded);
            }
            // The full padded length is written, so output can receive samples past count; the
            // final return value clips back to count.
            int toWrite = Math.Min(padded, outMax - written);
            Array.Copy(_outBuf, 0, output, written, toWrite);
            written += toWrite;
            pos += take;
        }
        int tail = 0;
        // Each pass runs 1920 zero samples and appends the result. It makes at most 8 passes, and
        // only while fewer than min(count, outMax) samples have been written.
        while (written < Math.Min(count, outMax) && tail < 8)
        {
            Array.Clear(_inBuf, 0, FrameSamples * 4);
            try { _run(_handle, FrameSamples * 4); }
            catch { break; }
            int t = Math.Min(FrameSamples * 4, outMax - written);
            Array.Copy(_outBuf, 0, output, written, t);
            written += t;
            tail++;
        }
        // Example: count = 1000 and outMax = 2000 write 1440 samples but return 1000.
        return Math.Min(written, Math.Min(count, outMax));
    }

    /// <summary>Потоковая обработка: добираем кадры в _pending, пишем чистый выход в output.</summary>
    public int Process(float[] input, int offset, int count, float[] output, int outOffset, int outMax)
    {
        if (!_ready || input == null || output == null || count <= 0 || outMax <= 0)
            return 0;

        // Makes sure buffers of at least one frame exist. Larger ones left by ProcessOffline are
        // kept, and only their first 480 samples are used.
        EnsureIoBuffers(FrameSamples);

        int written = 0;
        // Pending output goes first, before new frames, because it is older. Each sample removed
        // shifts the array left, so draining n samples costs about n squared copies.
        while (written < outMax && _outPendingCount > 0)
        {
            output[outOffset + written] = _outPending[0];
            Array.Copy(_outPending, 1, _outPending, 0, --_outPendingCount);
            written++;
        }
        for (int i = 0; i < count; i++)
        {
            // Once _pending holds 1920 samples, the rest of this call's input is not stored. This
            // happens only after outMax has stopped the frame loop below from draining it.
            if (_pendingCount >= _pending.Length)
                break;
            _pending[_pendingCount++] = input[offset + i];

            // Runs a frame as soon as 480 samples are buffered. From an empty start with count =
            // 1000 and outMax = 1000, frames run at i = 479 and i = 959, 960 samples are returned,
            // and 40 stay in _pending.
            while (_pendingCount >= FrameSamples && written < outMax)
            {
                Array.Copy(_pending, 0, _inBuf, 0, FrameSamples);
                int rest = _pendingCount - FrameSamples;
                // Shifts the leftover samples to the front, so _pending always starts with the
                // oldest unprocessed sample.
                if (rest > 0)
                    Array.Copy(_pending, FrameSamples, _pending, 0, rest);
                _pendingCount = rest;

                try
                {
                    _run(_handle, FrameSamples);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[denoise] DeepFilter run: " + ex.Message);
                    Array.Clear(_outBuf, 0, FrameSamples);
                }

                int n = Math.Min(FrameSamples, outMax - written);
                Array.Copy(_outBuf, 0, output, outOffset + written, n);
                written += n;
                // When outMax cut the frame short, the unwritten tail moves to _outPending for the
                // next call, as far as its room allows. The frame loop then stops because output
                // is full.
                if (n < FrameSamples)
                {
                    int stash = FrameSamples - n;
                    int room = _outPending.Length - _outPendingCount;
                    int take = Math.Min(stash, room);
                    if (take <= 0)
                        break;
                    Array.Copy(_outBuf, n, _outPending, _outPendingCount, take);
                    _outPendingCount += take;
                    break;
                }
            }
        }

        // Counts output samples written, not input samples consumed. It can be less than count
        // because up to 479 samples can wait in _pending.
        return written;
    }

    public void Dispose()
    {
        // Cleared first, so Process and ProcessOffline return 0 from now on. Exceptions from the
        // native deactivate and cleanup are swallowed, so the pins below are still released.
        _ready = false;
        try
        {
            if (_handle != IntPtr.Zero)
            {
                if (_deactivate != null)
                    _deactivate(_handle);
                if (_cleanup != null)
                    _cleanup(_handle);
            }
        }
        catch { }
        // Only this instance and its pins are released; s_sharedLib keeps the library loaded.
        _handle = IntPtr.Zero;

        FreePin(ref _pinIn);
        FreePin(ref _pinOut);
        FreePin(ref _pinAtten);
        FreePin(ref _pinMinThresh);
        FreePin(ref _pinMaxErb);
        FreePin(ref _pinMaxDf);
        FreePin(ref _pinMinBuf);
        FreePin(ref _pinPfBeta);
    }

    /// <summary>
    /// Frees a handle only if it is allocated. Free clears the referenced handle, so a second
    /// Dispose or a never-allocated pin does not throw.
    /// </summary>
    private static void FreePin(ref GCHandle h)
    {
        if (h.IsAllocated)
            h.Free();
    }
}
