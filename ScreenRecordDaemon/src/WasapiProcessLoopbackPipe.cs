using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

/// <summary>
/// Loopback of one process tree's audio (Windows 10 2004+ process loopback, activated through
/// ActivateAudioInterfaceAsync), written as 48 kHz stereo s16le to a named pipe for ffmpeg, like
/// WasapiLoopbackPipe; it also keeps the peak level for the process meters.
/// </summary>
internal sealed class WasapiProcessLoopbackPipe : IDisposable
{
    /// <summary>
    /// Device path given to ActivateAudioInterfaceAsync in place of an endpoint ID. Combined with
    /// the process-loopback activation params, it selects one process tree rather than an output
    /// device.
    /// </summary>
    private const string VirtualLoopbackDevice = "VAD\\Process_Loopback";
    private static readonly Guid IidAudioClient = new Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");
    private const int ActivationTypeProcessLoopback = 1;
    private const int LoopbackModeIncludeTree = 0;
    private const short VtBlob = 65;
    private const int StreamFlagsLoopback = 0x00020000;
    private const int StreamFlagsAutoConvertPcm = unchecked((int)0x80000000);
    private const int StreamFlagsSrcDefaultQuality = 0x08000000;
    /// <summary>3 s of 48 kHz stereo s16le held until ffmpeg connects.</summary>
    private const int MaxBufferedBytes = 576000;

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    /// <summary>Marks the handler free-threaded, which activation requires.</summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler handler, out IActivateAudioInterfaceAsyncOperation operation);

    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParams
    {
        public int ActivationType;
        public int TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>
    /// The layout must match the native PROPVARIANT blob: a 2-byte type and three 2-byte reserved
    /// words, then Size at offset 8 and the data pointer after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PropVariantBlob
    {
        public short Vt;
        public short Reserved1, Reserved2, Reserved3;
        public int Size;
        public IntPtr Data;
    }

    [ClassInterface(ClassInterfaceType.None)]
    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        /// <summary>
        /// Starts negative, so a handler whose operation never reports a result reads as a failed
        /// HRESULT.
        /// </summary>
        public int Result = -1;
        public object Client;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            // An exception from GetActivateResult becomes its HRESULT. Done is then always set,
            // and Start does not sit out the full timeout on a thrown error.
            try { operation.GetActivateResult(out Result, out Client); }
            catch (Exception ex) { Result = Marshal.GetHRForException(ex); }
            Done.Set();
        }
    }

    private readonly string _pipeName;
    private readonly int _pid;
    private readonly object _writeLock = new object();
    private readonly Queue<byte[]> _pending = new Queue<byte[]>();
    private int _pendingBytes;
    private NamedPipeServerStream _pipe;
    private AudioClient _client;
    private Thread _readThread;
    private Thread _connectThread;
    private volatile bool _stop;
    private volatile bool _pipeReady;
    private float _peak;

    public WasapiProcessLoopbackPipe(string pipeName, int pid, string title)
    {
        // With no name given, the pipe is named after the pid. Each name allows one server
        // instance, so two pipes for the same pid need explicit names.
        _pipeName = string.IsNullOrWhiteSpace(pipeName) ? "obleno_proc_" + pid : pipeName.Trim();
        _pid = pid;
        Title = string.IsNullOrWhiteSpace(title) ? "pid" + pid : title.Trim();
    }

    public string PipePath { get { return @"\\.\pipe\" + _pipeName; } }
    public int SampleRate { get { return 48000; } }
    public int Channels { get { return 2; } }
    public bool Running { get; private set; }
    public string LastError { get; private set; }
    public string Title { get; private set; }

    /// <summary>Activates the process loopback, waiting up to timeoutMs for Windows to answer.</summary>
    public bool Start(int timeoutMs)
    {
        // Releases any earlier client and pipe first, since the pipe name allows only one server
        // instance.
        Stop();
        _stop = false;
        LastError = null;
        IntPtr paramsPtr = IntPtr.Zero, variantPtr = IntPtr.Zero;
        try
        {
            if (_pid <= 0) throw new InvalidOperationException("no-pid");
            var ap = new ActivationParams
            {
                ActivationType = ActivationTypeProcessLoopback,
                TargetProcessId = _pid,
                ProcessLoopbackMode = LoopbackModeIncludeTree
            };
            paramsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ActivationParams)));
            Marshal.StructureToPtr(ap, paramsPtr, false);
            // The blob's Data points into paramsPtr. Both blocks are freed only in finally, after
            // the wait below, variant first.
            var pv = new PropVariantBlob { Vt = VtBlob, Size = Marshal.SizeOf(typeof(ActivationParams)), Data = paramsPtr };
            variantPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PropVariantBlob)));
            Marshal.StructureToPtr(pv, variantPtr, false);

            var handler = new CompletionHandler();
            IActivateAudioInterfaceAsyncOperation op;
            ActivateAudioInterfaceAsync(VirtualLoopbackDevice, IidAudioClient, variantPtr, handler, out op);
            // Waits at least 100 ms, even for a zero or negative timeoutMs.
            if (!handler.Done.WaitOne(Math.Max(100, timeoutMs))) throw new TimeoutException("activation timed out");
            if (handler.Result < 0 || handler.Client == null)
                throw new InvalidOperationException("activation hr=0x" + handler.Result.ToString("X8"));

            _client = new AudioClient((IAudioClient)handler.Client);
            var flags = unchecked((AudioClientStreamFlags)(StreamFlagsLoopback | StreamFlagsAutoConvertPcm | StreamFlagsSrcDefaultQuality));
            // Buffer duration is in 100 ns units, so 2,000,000 is 200 ms. AutoConvertPcm with
            // default-quality resampling lets the engine deliver the fixed 48 kHz 16-bit stereo
            // format asked for here.
            _client.Initialize(AudioClientShareMode.Shared, flags, 2000000, 0, new WaveFormat(SampleRate, 16, Channels), Guid.Empty);
            AudioCaptureClient capture = _client.AudioCaptureClient;

            // Out-only, with a 64 KiB out buffer and no in buffer, since the client only reads.
            _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 1 << 16);
            _client.Start();
            Running = true;
            // The pipe must exist before this thread starts, because it waits on _pipe.
            _connectThread = new Thread(WaitForFfmpegConnect) { IsBackground = true, Name = "obleno-proc-connect" };
            _connectThread.Start();
            // The capture client is passed in directly, so Stop clearing _client does not change
            // what a running loop reads.
            _readThread = new Thread(() => ReadLoop(capture)) { IsBackground = true, Name = "obleno-proc-loopback" };
            _readThread.Start();
            Console.Error.WriteLine("[proc-loopback] " + Title + " pid=" + _pid + " armed");
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Console.Error.WriteLine("[proc-loopback] " + Title + ": " + ex.Message);
            Stop();
            return false;
        }
        finally
        {
            if (variantPtr != IntPtr.Zero) Marshal.FreeHGlobal(variantPtr);
            if (paramsPtr != IntPtr.Zero) Marshal.FreeHGlobal(paramsPtr);
        }
    }

    /// <summary>The loudest sample since the last call, 0 to 1.</summary>
    public double TakeInstantPeak()
    {
        float p = Interlocked.Exchange(ref _peak, 0f);
        return Math.Max(0.0, Math.Min(1.0, p));
    }

    private void ReadLoop(AudioCaptureClient capture)
    {
        int lastEmit = Environment.TickCount;
        // 48000 × 4 / 50 = 3840 bytes, which is 20 ms of zeroed stereo s16le.
        byte[] silence = new byte[SampleRate * 4 / 50];
        while (!_stop)
        {
            try
            {
                Thread.Sleep(10);
                int packet = capture.GetNextPacketSize();
                while (packet > 0 && !_stop)
                {
                    int frames;
                    AudioClientBufferFlags bufFlags;
                    IntPtr data = capture.GetBuffer(out frames, out bufFlags);
                    // 4 bytes per frame: two channels of 16-bit samples.
                    var chunk = new byte[frames * 4];
                    // When the Silent flag is set, the buffer is not read and the zero-filled
                    // chunk stands for silence.
                    if ((bufFlags & AudioClientBufferFlags.Silent) == 0) Marshal.Copy(data, chunk, 0, chunk.Length);
                    // The copy is done before the release; the data pointer is not touched after
                    // this call.
                    capture.ReleaseBuffer(frames);
                    TrackPeak(chunk);
                    Emit(chunk);
                    lastEmit = Environment.TickCount;
                    packet = capture.GetNextPacketSize();
                }
                // A silent process delivers no packets; ffmpeg gets silence so the tracks stay in step.
                if (_pipeReady && Environment.TickCount - lastEmit >= 200)
                {
                    Emit(silence);
                    // Advancing lastEmit by only 20 ms keeps the gap near 200 ms. One 20 ms
                    // silence chunk then goes out about every 20 ms, roughly real time, until
                    // packets resume.
                    lastEmit += 20;
                }
            }
            catch (Exception ex)
            {
                // Any capture error ends this thread and clears Running. Errors caused by Stop are
                // not recorded.
                if (!_stop) LastError = ex.Message;
                Running = false;
                return;
            }
        }
    }

    private void TrackPeak(byte[] s16)
    {
        float max = 0;
        for (int i = 0; i + 1 < s16.Length; i += 2)
        {
            // Samples are little-endian s16. Dividing by 32768 maps -32768 to exactly 1.0.
            float v = Math.Abs((short)(s16[i] | (s16[i + 1] << 8)) / 32768f);
            if (v > max) max = v;
        }
        float cur;
        do
        {
            cur = _peak;
            if (max <= cur) return;
        } while (Interlocked.CompareExchange(ref _peak, max, cur) != cur);
    }

    private void Emit(byte[] chunk)
    {
        lock (_writeLock)
        {
            if (_pipeReady && _pipe != null && _pipe.IsConnected)
            {
                try { _pipe.Write(chunk, 0, chunk.Length); }
                catch { _pipeReady = false; }
                return;
            }
            // Before ffmpeg connects the newest 3 s are kept.
            _pending.Enqueue(chunk);
            _pendingBytes += chunk.Length;
            while (_pendingBytes > MaxBufferedBytes && _pending.Count > 1) _pendingBytes -= _pending.Dequeue().Length;
        }
    }

    private void WaitForFfmpegConnect()
    {
        try
        {
            _pipe.WaitForConnection();
            lock (_writeLock)
            {
                // The backlog is flushed under the same lock as Emit, and _pipeReady is set only
                // afterwards. No live chunk can reach the pipe ahead of buffered ones.
                while (_pending.Count > 0) { byte[] b = _pending.Dequeue(); _pipe.Write(b, 0, b.Length); }
                _pendingBytes = 0;
                _pipeReady = true;
            }
            Console.Error.WriteLine("[proc-loopback] " + Title + " pipe connected");
        }
        catch (Exception ex)
        {
            if (!_stop) LastError = ex.Message;
        }
    }

    public void Stop()
    {
        // _stop is set before the client and pipe are disposed, so the exceptions this causes in
        // the worker threads are not stored as LastError. Disposing the pipe also ends
        // WaitForConnection.
        _stop = true;
        _pipeReady = false;
        try { if (_client != null) { _client.Stop(); _client.Dispose(); } } catch { }
        _client = null;
        try { if (_pipe != null) _pipe.Dispose(); } catch { }
        _pipe = null;
        try { if (_readThread != null && _readThread.IsAlive) _readThread.Join(1000); } catch { }
        try { if (_connectThread != null && _connectThread.IsAlive) _connectThread.Join(500); } catch { }
        _readThread = null;
        _connectThread = null;
        lock (_writeLock)
        {
            _pending.Clear();
            _pendingBytes = 0;
        }
        Running = false;
    }

    public void Dispose()
    {
        Stop();
    }
}
