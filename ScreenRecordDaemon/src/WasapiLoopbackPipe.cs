/*
 * Captures audio from a WASAPI endpoint, either loopback of a render device or a capture device,
 * and converts each buffer to interleaved 16-bit little-endian stereo at the device's own sample
 * rate. It then streams that audio out through a single-instance, outbound named pipe. Start opens
 * the pipe server and arms capture, and a background thread waits for a client; until one
 * connects, EmitPcm holds chunks in a capped pending queue, which is flushed in order on connect.
 * After connection, a silence thread writes zero chunks whenever no PCM has been emitted for 200
 * ms. When _deepFilter and _dfThread are set, chunks go first through a second capped queue to a
 * worker that filters them before EmitPcm. _writeLock orders all pipe writes and pending-queue
 * changes, _stop is the shared flag that the loops and the data callback check, and Stop tears
 * down capture, pipe, threads and queues in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

internal sealed class WasapiLoopbackPipe : IDisposable
{
    /// <summary>
    /// At 48 kHz stereo s16 (48000 × 2 × 2 = 192000 bytes per second) this is 3 s held in _pending
    /// before a client connects; the seconds scale with the device rate.
    /// </summary>
    private const int MaxBufferedBytes = 576000; // ~3s safety cap
    /// <summary>
    /// Cap on _dfQueue: at 48 kHz stereo s16, 96000 bytes is 0.5 s; a chunk that would pass it
    /// makes the oldest queued chunks go first.
    /// </summary>
    private const int MaxDfQueuedBytes = 96000;  // ~0.5s before DeepFilter — skip frames

    /// <summary>
    /// Bare name; PipePath adds the \\.\pipe\ prefix.
    /// </summary>
    private readonly string _pipeName;
    private readonly WasapiPipeMode _mode;
    private readonly string _deviceId;
    /// <summary>
    /// Holds only "deepfilter" or "off", as produced by NormalizeDenoiseMode.
    /// </summary>
    private readonly string _denoiseMode;
    /// <summary>
    /// _dfLock guards _dfQueue and _dfQueuedBytes; _dfSignal wakes the worker when a chunk is
    /// queued or Stop runs.
    /// </summary>
    private readonly object _dfLock = new object();
    private readonly Queue<byte[]> _dfQueue = new Queue<byte[]>();
    private readonly AutoResetEvent _dfSignal = new AutoResetEvent(false);
    private DeepFilterLadspa _deepFilter;
    /// <summary>
    /// Replaced in Start by the device rate; nothing resamples, so the pipe carries audio at this
    /// rate and the silence chunk size is derived from it.
    /// </summary>
    private int _sampleRate = 48000;
    /// <summary>
    /// Set to 2 in Start because ToStereoS16 makes every emitted chunk stereo, whatever the device
    /// channel count.
    /// </summary>
    private int _channels = 2;
    private NamedPipeServerStream _pipe;
    private WasapiCapture _capture;
    private readonly ManualResetEvent _ready = new ManualResetEvent(false);
    /// <summary>
    /// Guards _pending, _pendingBytes and each _pipe.Write, so the connect-time flush and live
    /// writes cannot interleave.
    /// </summary>
    private readonly object _writeLock = new object();
    private readonly Queue<byte[]> _pending = new Queue<byte[]>();
    private Thread _connectThread;
    private Thread _dfThread;
    private Thread _silenceThread;
    /// <summary>
    /// Environment.TickCount of the last EmitPcm call, read and written through Interlocked because
    /// the capture, worker and silence threads all touch it.
    /// </summary>
    private int _lastEmitTick;
    private int _dfQueuedBytes;
    private int _dfDropLog;
    /// <summary>
    /// Volatile so threads see changes without locks; _pipeReady turns true only inside the flush,
    /// under _writeLock.
    /// </summary>
    private volatile bool _stop;
    private volatile bool _pipeReady;
    private int _pendingBytes;
    /// <summary>
    /// Caps log lines: the overflow message logs while it is below 3, the unsupported-format
    /// message while below 5, so the two share one budget.
    /// </summary>
    private int _droppedLog;
    private int _downmixLog;
    /// <summary>
    /// Mono float work buffers for the filter path; they grow to the largest chunk seen and never
    /// shrink.
    /// </summary>
    private float[] _monoFloatIn = new float[0];
    private float[] _monoFloatOut = new float[0];
    /// <summary>
    /// Compared with WaveFormatExtensible.SubFormat to tell float samples from integer PCM when
    /// Encoding alone says Extensible.
    /// </summary>
    private static readonly Guid SubtypeIeeeFloat = new Guid("00000003-0000-0010-8000-00aa00300cab");
    private static readonly Guid SubtypePcm = new Guid("00000001-0000-0010-8000-00aa00300cab");

    public string PipePath
    {
        get { return @"\\.\pipe\" + _pipeName; }
    }

    public int SampleRate
    {
        get { return _sampleRate; }
    }

    public int Channels
    {
        get { return _channels; }
    }

    /// <summary>
    /// True from a successful Start until Stop, a RecordingStopped event, or a failure in the
    /// connect thread sets it false.
    /// </summary>
    public bool Running { get; private set; }
    public string LastError { get; private set; }
    public string Title { get; private set; }

    public WasapiLoopbackPipe(
        string pipeName,
        WasapiPipeMode mode = WasapiPipeMode.Loopback,
        string deviceId = null,
        string title = null,
        string denoiseMode = null)
    {
        // A blank name gets the process id appended to a fixed prefix, so separate processes get
        // distinct pipes; if the id cannot be read, "0" is used.
        _pipeName = string.IsNullOrWhiteSpace(pipeName) ? "obleno_wasapi_" + ProcessId() : pipeName;
        _mode = mode;
        _deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
        _denoiseMode = NormalizeDenoiseMode(denoiseMode);
        // Title defaults to one of two fixed labels chosen by mode and is prefixed to the log
        // lines.
        Title = string.IsNullOrWhiteSpace(title)
            ? (mode == WasapiPipeMode.Loopback ? "Система" : "Микрофон")
            : title.Trim();
    }

    /// <summary>
    /// All listed aliases collapse to "deepfilter"; e.g. "  RN" trims and lowercases to "rn",
    /// giving "deepfilter", while null or any other text gives "off".
    /// </summary>
    private static string NormalizeDenoiseMode(string mode)
    {
        string m = (mode ?? "").Trim().ToLowerInvariant();
        if (m == "deepfilter" || m == "deepfilternet" || m == "df" || m == "dfn") return "deepfilter";
        if (m == "isolate" || m == "voice" || m == "voiceisolate") return "deepfilter";
        if (m == "rnnoise" || m == "arnndn" || m == "rn") return "deepfilter";
        return "off";
    }

    private static string ProcessId()
    {
        try { return Process.GetCurrentProcess().Id.ToString(); }
        catch { return "0"; }
    }

    public bool Start()
    {
        // Stop first so a repeated Start releases the previous pipe, capture and threads; the
        // flags are then reset because Stop leaves _stop true.
        Stop();
        _stop = false;
        _pipeReady = false;
        LastError = null;
        _ready.Reset();
        lock (_writeLock)
        {
            _pending.Clear();
            _pendingBytes = 0;
        }

        try
        {
            // Outbound only, at most one instance, byte stream, asynchronous so the connect thread
            // can poll; in-buffer 0 since nothing is read, out-buffer 64 KiB. If the name is
            // already in use, this throws into the catch.
            _pipe = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.Out,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,
                1 << 16);

            _capture = CreateCapture();
            WaveFormat fmt = _capture.WaveFormat;
            // Only the rate is taken from the mix format here; a zero rate falls back to 48000.
            // The encoding and channel count are read again on every buffer.
            _sampleRate = fmt.SampleRate > 0 ? fmt.SampleRate : 48000;
            _channels = 2;
            Console.Error.WriteLine("[wasapi] " + Title + " format=" + DescribeFormat(fmt)
                + " → pipe " + _sampleRate + "Hz stereo s16le"
                + (_denoiseMode != "off" ? " denoise=" + _denoiseMode : ""));
            // Here capture mode with denoise requested produces only a log line.
            if (_mode == WasapiPipeMode.Capture && _denoiseMode == "deepfilter")
            {
                Console.Error.WriteLine("[wasapi] DeepFilter live пропущен (только офлайн-обработка)");
            }

            // Handlers are attached before StartRecording so no early buffer is lost.
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            _capture.StartRecording();
            Running = true;
            // Capture runs before any client connects; from here until the connect, output
            // collects in _pending.
            _ready.Set();

            Console.Error.WriteLine("[wasapi] " + Title + " capture armed");
            // Background thread, so it does not keep the process alive.
            _connectThread = new Thread(WaitForFfmpegConnect) { IsBackground = true, Name = "obleno-wasapi-" + _mode };
            _connectThread.Start();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Console.Error.WriteLine("[wasapi] " + Title + ": " + ex.Message);
            // Stop here releases whatever was created before the failure, e.g. the pipe when
            // device lookup throws for an unknown id.
            Stop();
            return false;
        }
    }

    /// <summary>
    /// Loopback wraps a render endpoint and the other mode a capture endpoint; each uses the
    /// default multimedia device or the one given by id.
    /// </summary>
    private WasapiCapture CreateCapture()
    {
        var enumerator = new MMDeviceEnumerator();
        if (_mode == WasapiPipeMode.Loopback)
        {
            MMDevice render = string.IsNullOrEmpty(_deviceId)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(_deviceId);
            return new WasapiLoopbackCapture(render);
        }

        MMDevice capture = string.IsNullOrEmpty(_deviceId)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
            : enumerator.GetDevice(_deviceId);
        // 100ms buffer, event-sync mode
        return new WasapiCapture(capture, true, 100);
    }

    private void WaitForFfmpegConnect()
    {
        try
        {
            while (!_stop && _pipe != null && !_pipe.IsConnected)
            {
                try
                {
                    // Waiting asynchronously and polling IsCompleted every 20 ms lets Stop end the
                    // wait; Stop's dispose of the pipe surfaces as ObjectDisposedException.
                    IAsyncResult ar = _pipe.BeginWaitForConnection(null, null);
                    while (!_stop && !ar.IsCompleted) Thread.Sleep(20);
                    if (_stop) return;
                    _pipe.EndWaitForConnection(ar);
                }
                catch (ObjectDisposedException) { return; }
                catch (Exception ex)
                {
                    // Other errors are logged and the wait retried after 40 ms for as long as the
                    // pipe is still unconnected.
                    if (_stop) return;
                    Console.Error.WriteLine("[wasapi] pipe wait (" + Title + "): " + ex.Message);
                    try { Thread.Sleep(40); } catch { }
                }
            }
            // A stop or disposal during the wait ends the thread without flushing.
            if (_stop || _pipe == null || !_pipe.IsConnected) return;

            lock (_writeLock)
            {
                // Raising _pipeReady inside the same lock as the flush means an EmitPcm waiting on
                // the lock only writes directly after the backlog is out, keeping capture order.
                _pipeReady = true;
                while (_pending.Count > 0 && _pipe != null && _pipe.IsConnected)
                {
                    byte[] buf = _pending.Dequeue();
                    _pendingBytes -= buf.Length;
                    // A failed write sets _stop and abandons the rest of the backlog.
                    try { _pipe.Write(buf, 0, buf.Length); }
                    catch { _stop = true; break; }
                }
            }
            // Resetting the tick makes the silence pump wait a full 200 ms after the flush rather
            // than firing at once.
            Interlocked.Exchange(ref _lastEmitTick, Environment.TickCount);
            Console.Error.WriteLine("[wasapi] " + Title + " pipe connected, flushed buffer");
            EnsureSilencePump();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Console.Error.WriteLine("[wasapi] " + Title + ": " + ex.Message);
            Running = false;
        }
    }

    /// <summary>Заполняет ffmpeg тишиной, когда WASAPI loopback молчит (голос не звучит).</summary>
    private void EnsureSilencePump()
    {
        // At most one live pump thread per instance.
        if (_silenceThread != null && _silenceThread.IsAlive) return;
        _silenceThread = new Thread(SilencePumpLoop) { IsBackground = true, Name = "obleno-wasapi-silence-" + _mode };
        _silenceThread.Start();
    }

    /// <summary>
    /// Chunk size is rate × 2 bytes × 2 channels ÷ 50; at 48000 Hz that is 3840 bytes, 960 frames
    /// or 20 ms. The rate is read once when the thread starts.
    /// </summary>
    private void SilencePumpLoop()
    {
        // 20 ms нулевого стерео s16le
        int chunkBytes = Math.Max(1, _sampleRate * 2 * 2 / 50);
        while (!_stop)
        {
            try { Thread.Sleep(20); }
            catch { break; }
            if (_stop || !_pipeReady) continue;
            // CompareExchange with equal values is used as an atomic read.
            int last = Interlocked.CompareExchange(ref _lastEmitTick, 0, 0);
            int idle = Environment.TickCount - last;
            // E.g. last emit at tick 10000, now 10250: idle 250 ≥ 200, so zeros go out. Since
            // EmitPcm refreshes the tick, each zero chunk restarts the count, so a long gap gets
            // one 20 ms chunk about every 200–220 ms.
            if (idle < 200) continue;
            EmitPcm(new byte[chunkBytes]);
        }
    }

    /// <summary>
    /// Runs on the capture's callback thread.
    /// </summary>
    private void OnDataAvailable(object sender, WaveInEventArgs e)
    {
        if (_stop || e == null || e.BytesRecorded <= 0) return;
        try
        {
            // Local copy because Stop can null _capture while a callback is in flight.
            WasapiCapture cap = _capture;
            if (cap == null) return;
            WaveFormat fmt = cap.WaveFormat;
            // A reported channel count of 0 is treated as mono.
            int ch = fmt.Channels > 0 ? fmt.Channels : 1;
            int count;
            // count is the number of s16 bytes now in _s16Scratch; a buffer in an unsupported
            // format is dropped.
            if (!TryConvertToS16(fmt, e.Buffer, e.BytesRecorded, out count)) return;
            // ToStereoS16 returns a new array; this matters because the chunk stays in _pending or
            // _dfQueue while the scratch buffers are overwritten by the next callback.
            byte[] stereo = ToStereoS16(_s16Scratch, count, ch);
            if (stereo == null || stereo.Length == 0) return;

            if (_deepFilter != null && _dfThread != null)
            {
                EnqueueDeepFilter(stereo);
                return;
            }

            // Plain path: straight to EmitPcm, which writes or buffers.
            EmitPcm(stereo);
        }
        catch
        {
            // Any exception sets _stop, so later callbacks return at the top and the silence and
            // worker loops end; capture itself keeps running until Stop.
            _stop = true;
        }
    }

    private void EnqueueDeepFilter(byte[] stereo)
    {
        if (stereo == null || stereo.Length == 0) return;
        lock (_dfLock)
        {
            // The oldest chunks go first until the new one fits, e.g. 90000 queued plus 9600 new
            // exceeds 96000; the new chunk is always enqueued, even one larger than the cap,
            // because the loop stops at an empty queue.
            while (_dfQueuedBytes + stereo.Length > MaxDfQueuedBytes && _dfQueue.Count > 0)
            {
                byte[] dropped = _dfQueue.Dequeue();
                _dfQueuedBytes -= dropped.Length;
                if (_dfDropLog < 3)
                {
                    _dfDropLog++;
                    Console.Error.WriteLine("[wasapi] DeepFilter не успевает за микрофоном — кадры дропаются. " +
                        "Live-шумодав отключён; применяй офлайн в «Протестировать шумодав» / редакторе.");
                }
            }
            _dfQueue.Enqueue(stereo);
            _dfQueuedBytes += stereo.Length;
        }
        try { _dfSignal.Set(); } catch { }
    }

    private void DeepFilterWorker()
    {
        // Chunks are dequeued under the lock but processed outside it, so the capture callback can
        // keep enqueueing meanwhile.
        while (!_stop)
        {
            byte[] chunk = null;
            lock (_dfLock)
            {
                if (_dfQueue.Count > 0)
                {
                    chunk = _dfQueue.Dequeue();
                    _dfQueuedBytes -= chunk.Length;
                }
            }
            if (chunk == null)
            {
                // With nothing queued it waits on the signal; the 40 ms timeout makes it re-check
                // _stop even when no signal comes.
                try { _dfSignal.WaitOne(40); }
                catch { }
                continue;
            }
            try
            {
                ProcessStereoChunkDeepFilter(chunk);
                EmitPcm(chunk);
            }
            catch (Exception ex)
            {
                if (_dfDropLog < 5)
                {
                    _dfDropLog++;
                    Console.Error.WriteLine("[wasapi] DeepFilter worker: " + ex.Message);
                }
                // A failing chunk is still emitted so the stream keeps its length; its log shares
                // _dfDropLog with the queue-drop message, allowing up to 5 lines in total.
                EmitPcm(chunk);
            }
        }
    }

    private void ProcessStereoChunkDeepFilter(byte[] stereo)
    {
        if (_deepFilter == null || stereo == null || stereo.Length < 4) return;
        // 4 bytes per stereo s16 frame; the chunk is rewritten in place.
        int frames = stereo.Length / 4;
        if (_monoFloatIn.Length < frames) _monoFloatIn = new float[frames];
        // The output buffer has 2048 spare floats, and its full length is passed to Process as
        // capacity.
        if (_monoFloatOut.Length < frames + 2048) _monoFloatOut = new float[frames + 2048];

        for (int i = 0; i < frames; i++)
        {
            short l = (short)(stereo[i * 4] | (stereo[i * 4 + 1] << 8));
            short r = (short)(stereo[i * 4 + 2] | (stereo[i * 4 + 3] << 8));
            // Left and right are averaged to mono and scaled to [-1, 1); e.g. l = 1000, r = 3000
            // gives 2000 / 32768 ≈ 0.061.
            _monoFloatIn[i] = ((l + r) * 0.5f) / 32768f;
        }
        int outLen = _deepFilter.Process(_monoFloatIn, 0, frames, _monoFloatOut, 0, _monoFloatOut.Length);
        for (int i = 0; i < frames; i++)
        {
            // Frames past outLen fall back to the unfiltered mono input, so the chunk keeps its
            // length.
            float v = i < outLen ? _monoFloatOut[i] : _monoFloatIn[i];
            if (v > 1f) v = 1f;
            if (v < -1f) v = -1f;
            short s = (short)(v * 32767f);
            int o = i * 4;
            byte lo = (byte)(s & 0xff);
            byte hi = (byte)((s >> 8) & 0xff);
            // The same sample is written to both channels, so the result is mono duplicated to
            // stereo.
            stereo[o] = lo; stereo[o + 1] = hi;
            stereo[o + 2] = lo; stereo[o + 3] = hi;
        }
    }

    private void EmitPcm(byte[] copy)
    {
        if (copy == null || copy.Length == 0) return;
        // The tick is refreshed even when only buffering, so the silence pump counts any emitted
        // audio.
        Interlocked.Exchange(ref _lastEmitTick, Environment.TickCount);
        lock (_writeLock)
        {
            if (_pipeReady && _pipe != null && _pipe.IsConnected)
            {
                // Once connected, writes go straight to the pipe while holding the lock; a failed
                // write sets _stop.
                try { _pipe.Write(copy, 0, copy.Length); }
                catch { _stop = true; }
                return;
            }

            // Not yet connected: FIFO capped at MaxBufferedBytes, e.g. 575000 pending plus a
            // 3840-byte chunk exceeds 576000, so old chunks are dropped; the newest is always
            // kept.
            while (_pendingBytes + copy.Length > MaxBufferedBytes && _pending.Count > 0)
            {
                byte[] dropped = _pending.Dequeue();
                _pendingBytes -= dropped.Length;
                if (_droppedLog < 3)
                {
                    _droppedLog++;
                    Console.Error.WriteLine("[wasapi] " + Title + " buffer overflow, dropping old pcm");
                }
            }
            _pending.Enqueue(copy);
            _pendingBytes += copy.Length;
        }
    }

    /// <summary>
    /// Both scratch buffers only grow, so their contents are valid only up to the byte count each
    /// call returns.
    /// </summary>
    private byte[] _s16Scratch = new byte[0];
    private byte[] _stereoScratch = new byte[0];

    /// <summary>Конвертирует нативный формат WASAPI в interleaved s16le (тот же канал количества, что и формат устройства).</summary>
    private bool TryConvertToS16(WaveFormat fmt, byte[] buffer, int bytesRecorded, out int byteCount)
    {
        // Check order matters: float detection runs first so a 32-bit Extensible float is not read
        // as integer. Output keeps the device's channel count and interleaving, and integer
        // division drops bytes of a partial trailing sample.
        byteCount = 0;
        if (fmt == null || buffer == null || bytesRecorded <= 0) return false;

        if (IsIeeeFloatFormat(fmt))
        {
            // Each 4-byte float becomes 2 bytes. E.g. 0.5 × 32767 = 16383.5 truncates to 16383, −1
            // gives −32767, and out-of-range values are clamped first.
            int floatCount = bytesRecorded / 4;
            byteCount = floatCount * 2;
            EnsureScratch(byteCount);
            for (int i = 0; i < floatCount; i++)
            {
                float v = System.BitConverter.ToSingle(buffer, i * 4);
                if (v > 1f) v = 1f;
                if (v < -1f) v = -1f;
                short s = (short)(v * 32767f);
                _s16Scratch[i * 2] = (byte)(s & 0xff);
                _s16Scratch[i * 2 + 1] = (byte)((s >> 8) & 0xff);
            }
            return true;
        }

        // 16-bit integer PCM is already the target layout and is copied unchanged.
        if (fmt.BitsPerSample == 16 && (fmt.Encoding == WaveFormatEncoding.Pcm || IsPcmExtensible(fmt)))
        {
            byteCount = bytesRecorded;
            EnsureScratch(byteCount);
            System.Buffer.BlockCopy(buffer, 0, _s16Scratch, 0, byteCount);
            return true;
        }

        if (fmt.BitsPerSample == 24)
        {
            // Any 24-bit encoding lands here. The sbyte cast sign-extends the top byte, and >> 8
            // keeps the high 16 bits: bytes 00 00 80 give −8388608, then −32768; bytes FF FF 7F
            // give 8388607, then 32767.
            int samples = bytesRecorded / 3;
            byteCount = samples * 2;
            EnsureScratch(byteCount);
            for (int i = 0; i < samples; i++)
            {
                int o = i * 3;
                int v = buffer[o] | (buffer[o + 1] << 8) | ((sbyte)buffer[o + 2] << 16);
                short s = (short)(v >> 8);
                _s16Scratch[i * 2] = (byte)(s & 0xff);
                _s16Scratch[i * 2 + 1] = (byte)((s >> 8) & 0xff);
            }
            return true;
        }

        if (fmt.BitsPerSample == 32 && (fmt.Encoding == WaveFormatEncoding.Pcm || IsPcmExtensible(fmt)))
        {
            // 32-bit integers keep their high half: 0x40000000 >> 16 is 16384.
            int samples = bytesRecorded / 4;
            byteCount = samples * 2;
            EnsureScratch(byteCount);
            for (int i = 0; i < samples; i++)
            {
                int v = System.BitConverter.ToInt32(buffer, i * 4);
                short s = (short)(v >> 16);
                _s16Scratch[i * 2] = (byte)(s & 0xff);
                _s16Scratch[i * 2 + 1] = (byte)((s >> 8) & 0xff);
            }
            return true;
        }

        // Unknown 32-bit layout: try float interpretation
        if (fmt.BitsPerSample == 32 && bytesRecorded >= 4)
        {
            int floatCount = bytesRecorded / 4;
            byteCount = floatCount * 2;
            EnsureScratch(byteCount);
            for (int i = 0; i < floatCount; i++)
            {
                float v = System.BitConverter.ToSingle(buffer, i * 4);
                if (v > 1f) v = 1f;
                if (v < -1f) v = -1f;
                short s = (short)(v * 32767f);
                _s16Scratch[i * 2] = (byte)(s & 0xff);
                _s16Scratch[i * 2 + 1] = (byte)((s >> 8) & 0xff);
            }
            return true;
        }

        // Every other layout is dropped, for example 8-bit or any 32-bit buffer shorter than 4
        // bytes.
        if (_droppedLog < 5)
        {
            _droppedLog++;
            Console.Error.WriteLine("[wasapi] unsupported format for " + Title + ": " + DescribeFormat(fmt));
        }
        return false;
    }

    private void EnsureScratch(int size)
    {
        if (_s16Scratch.Length < size) _s16Scratch = new byte[size];
    }

    private void EnsureStereoScratch(int size)
    {
        if (_stereoScratch.Length < size) _stereoScratch = new byte[size];
    }

    /// <summary>
    /// Любое число каналов устройства → interleaved stereo s16le.
    /// 1ch — дубликат в L/R. 2ch — as is. &gt;2ch — stereo downmix (как ITU: C коэф. 0.707).
    /// Без перемешивания raw-каналов в pipe: иначе ffmpeg видит «2ch» при 7.1.
    /// </summary>
    private byte[] ToStereoS16(byte[] interleavedS16, int byteCount, int srcChannels)
    {
        // Returns null when there is no whole sample or no channel; otherwise returns a fresh
        // stereo array.
        if (interleavedS16 == null || byteCount < 2 || srcChannels < 1) return null;

        int ch = srcChannels;
        if (ch == 1)
        {
            // Mono: each sample is copied to L and R, so 960 input samples (1920 bytes) give 3840
            // bytes.
            int frames = byteCount / 2;
            int outLen = frames * 4;
            EnsureStereoScratch(outLen);
            for (int i = 0; i < frames; i++)
            {
                byte lo = interleavedS16[i * 2];
                byte hi = interleavedS16[i * 2 + 1];
                int o = i * 4;
                _stereoScratch[o] = lo;
                _stereoScratch[o + 1] = hi;
                _stereoScratch[o + 2] = lo;
                _stereoScratch[o + 3] = hi;
            }
            return CopyStereoPrefix(outLen);
        }

        if (ch == 2)
        {
            EnsureStereoScratch(byteCount);
            System.Buffer.BlockCopy(interleavedS16, 0, _stereoScratch, 0, byteCount);
            return CopyStereoPrefix(byteCount);
        }

        int frameStride = ch * 2;
        // Fewer bytes than one full frame returns null; a partial trailing frame is ignored.
        if (frameStride <= 0 || byteCount < frameStride) return null;

        int inFrames = byteCount / frameStride;
        int outBytes = inFrames * 4;
        EnsureStereoScratch(outBytes);

        if (_downmixLog < 1)
        {
            _downmixLog++;
            Console.Error.WriteLine("[wasapi] " + Title + " downmix " + ch + "ch → stereo");
        }

        const float foldGain = 0.70710677f;
        for (int f = 0; f < inFrames; f++)
        {
            int baseSample = f * ch;
            float l = SampleAt(interleavedS16, baseSample);
            float r = SampleAt(interleavedS16, baseSample + 1);
            // For 6+ channels, index 3 (LFE) is left out. The sums can exceed 1, e.g. six channels
            // all at 0.5 give l = 0.5 + 0.354 + 0.354 ≈ 1.207, which WriteS16Stereo clamps to full
            // scale.
            if (ch == 3)
            {
                // L R C
                float c = SampleAt(interleavedS16, baseSample + 2) * foldGain;
                l += c;
                r += c;
            }
            else if (ch == 4)
            {
                // FL FR BL BR
                l += SampleAt(interleavedS16, baseSample + 2) * foldGain;
                r += SampleAt(interleavedS16, baseSample + 3) * foldGain;
            }
            else if (ch >= 6)
            {
                // FL FR FC LFE BL BR …
                float fc = SampleAt(interleavedS16, baseSample + 2) * foldGain;
                l += fc;
                r += fc;
                l += SampleAt(interleavedS16, baseSample + 4) * foldGain;
                r += SampleAt(interleavedS16, baseSample + 5) * foldGain;
                if (ch >= 8)
                {
                    l += SampleAt(interleavedS16, baseSample + 6) * foldGain;
                    r += SampleAt(interleavedS16, baseSample + 7) * foldGain;
                }
            }

            WriteS16Stereo(_stereoScratch, f * 4, l, r);
        }
        return CopyStereoPrefix(outBytes);
    }

    private byte[] CopyStereoPrefix(int len)
    {
        // A fresh array of exactly len bytes, so the caller owns it independently of the scratch
        // buffer.
        byte[] result = new byte[len];
        System.Buffer.BlockCopy(_stereoScratch, 0, result, 0, len);
        return result;
    }

    private static float SampleAt(byte[] s16, int sampleIndex)
    {
        // Reads a little-endian short scaled to [-1, 1); indexes past the array return 0. The
        // bound is the array length, not the valid byte count.
        int b = sampleIndex * 2;
        if (b + 1 >= s16.Length) return 0f;
        return (short)(s16[b] | (s16[b + 1] << 8)) / 32768f;
    }

    private static void WriteS16Stereo(byte[] dest, int offset, float l, float r)
    {
        // Clamping before the × 32767 scale keeps the short cast from wrapping on downmix sums
        // above full scale.
        if (l > 1f) l = 1f;
        if (l < -1f) l = -1f;
        if (r > 1f) r = 1f;
        if (r < -1f) r = -1f;
        short sl = (short)(l * 32767f);
        short sr = (short)(r * 32767f);
        dest[offset] = (byte)(sl & 0xff);
        dest[offset + 1] = (byte)((sl >> 8) & 0xff);
        dest[offset + 2] = (byte)(sr & 0xff);
        dest[offset + 3] = (byte)((sr >> 8) & 0xff);
    }

    private static bool IsIeeeFloatFormat(WaveFormat fmt)
    {
        if (fmt == null) return false;
        // Float when the encoding says IeeeFloat, when the Extensible subformat is the float GUID,
        // or when a 32-bit Extensible format does not carry the PCM GUID.
        if (fmt.Encoding == WaveFormatEncoding.IeeeFloat) return true;
        WaveFormatExtensible ext = fmt as WaveFormatExtensible;
        if (ext != null)
        {
            try
            {
                if (ext.SubFormat == SubtypeIeeeFloat) return true;
            }
            catch { }
        }
        // 32-bit Extensible without a PCM subformat is treated as float
        if (fmt.Encoding == WaveFormatEncoding.Extensible && fmt.BitsPerSample == 32)
        {
            if (ext != null)
            {
                try { if (ext.SubFormat == SubtypePcm) return false; }
                catch { }
            }
            return true;
        }
        return false;
    }

    private static bool IsPcmExtensible(WaveFormat fmt)
    {
        WaveFormatExtensible ext = fmt as WaveFormatExtensible;
        // An Extensible encoding without a WaveFormatExtensible object is assumed to be PCM.
        if (ext == null) return fmt != null && fmt.Encoding == WaveFormatEncoding.Extensible;
        try { return ext.SubFormat == SubtypePcm; }
        catch { return false; }
    }

    private static string DescribeFormat(WaveFormat fmt)
    {
        if (fmt == null) return "null";
        int bits = fmt.BitsPerSample;
        int ch = fmt.Channels;
        int rate = fmt.SampleRate;
        string enc = fmt.Encoding.ToString();
        try
        {
            WaveFormatExtensible ext = fmt as WaveFormatExtensible;
            if (ext != null) enc = enc + "/" + ext.SubFormat;
        }
        catch { }
        // E.g. "48000Hz 2ch 32bit Extensible/" followed by the subformat GUID.
        return rate + "Hz " + ch + "ch " + bits + "bit " + enc;
    }

    private void OnRecordingStopped(object sender, StoppedEventArgs e)
    {
        // Records the error and clears Running but leaves _stop alone, so a connected pipe still
        // gets the silence pump's zero chunks until Stop.
        if (e != null && e.Exception != null)
        {
            LastError = e.Exception.Message;
            Console.Error.WriteLine("[wasapi] " + Title + " stopped: " + e.Exception.Message);
        }
        Running = false;
    }

    public void Stop()
    {
        // Flags go first so the loops and callbacks bail out; the signal wakes a waiting worker so
        // it sees _stop at once.
        _stop = true;
        _pipeReady = false;
        try { _dfSignal.Set(); } catch { }
        try
        {
            if (_capture != null)
            {
                // Handlers are detached before StopRecording and Dispose so no callback runs
                // against a capture being torn down.
                try { _capture.DataAvailable -= OnDataAvailable; } catch { }
                try { _capture.RecordingStopped -= OnRecordingStopped; } catch { }
                try { _capture.StopRecording(); } catch { }
                try { _capture.Dispose(); } catch { }
                _capture = null;
            }
        }
        catch { }
        try
        {
            if (_pipe != null)
            {
                // Disposing the pipe ends the connect thread's wait before its join below.
                try { _pipe.Dispose(); } catch { }
                _pipe = null;
            }
        }
        catch { }
        try
        {
            // Joins are bounded; these are background threads, and a thread that misses its
            // timeout is left running while its field is cleared.
            if (_connectThread != null && _connectThread.IsAlive) _connectThread.Join(1500);
        }
        catch { }
        _connectThread = null;
        try { if (_silenceThread != null && _silenceThread.IsAlive) _silenceThread.Join(500); } catch { }
        _silenceThread = null;
        try { if (_dfThread != null && _dfThread.IsAlive) _dfThread.Join(2500); } catch { }
        _dfThread = null;
        lock (_dfLock)
        {
            _dfQueue.Clear();
            _dfQueuedBytes = 0;
        }
        try
        {
            // The filter is disposed only after the worker join, so a worker that finished in time
            // is not inside Process.
            if (_deepFilter != null) { _deepFilter.Dispose(); _deepFilter = null; }
        }
        catch { }
        lock (_writeLock)
        {
            // Buffered audio is dropped so a later Start cannot flush stale chunks.
            _pending.Clear();
            _pendingBytes = 0;
        }
        Running = false;
    }

    public void Dispose()
    {
        // Disposal is the same teardown as Stop, which can run repeatedly because each resource is
        // null-checked.
        Stop();
    }
}
