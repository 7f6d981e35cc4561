using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

/// <summary>
/// Serves loopback audio as 16-bit little-endian PCM on an outbound named pipe that accepts one
/// client.
/// </summary>
internal sealed class WasapiLoopbackPipe : IDisposable
{
    public string PipePath { get { return "\\\\.\\pipe\\" + _pipeName; } }
    public int SampleRate { get { return _sampleRate; } }
    public int Channels { get { return _channels; } }
    public bool Running { get; private set; }
    public string LastError { get; private set; }

    private readonly string _pipeName;
    private readonly ManualResetEvent _ready = new ManualResetEvent(false);
    private readonly object _writeLock = new object();
    private NamedPipeServerStream _pipe;
    private WasapiLoopbackCapture _capture;
    private Thread _connectThread;
    private volatile bool _stop;
    private int _sampleRate = 48000;
    private int _channels = 2;
    private byte[] _s16Scratch = new byte[0];

    public WasapiLoopbackPipe(string pipeName)
    {
        // The default name includes the process id, so separate processes get separate pipe names.
        _pipeName = string.IsNullOrWhiteSpace(pipeName)
            ? "rmrp_wasapi_" + ProcessId()
            : pipeName;
    }

    private static string ProcessId()
    {
        try { return Process.GetCurrentProcess().Id.ToString(); } catch { return "0"; }
    }

    public bool Start()
    {
        // A repeated Start first releases the previous pipe, capture and thread.
        Stop();
        _stop = false;
        LastError = null;
        _ready.Reset();
        try
        {
            _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.Out, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 65536);
            _capture = new WasapiLoopbackCapture();
            var wf = _capture.WaveFormat;
            // The format is read before capture starts so callers can pass a matching rate and
            // channel count to the encoder; it falls back to 48000 Hz stereo.
            _sampleRate = wf.SampleRate > 0 ? wf.SampleRate : 48000;
            _channels = wf.Channels > 0 ? wf.Channels : 2;
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;

            // Create pipe first: ffmpeg connects by name. WasapiLoopbackCapture.StartRecording blocks
            // until IMMCDevice::Start succeeds, which can wait minutes with no game audio — do NOT call
            // it on the RPC thread before returning (that froze the whole daemon / later WM_MOUSEMOVE).
            _connectThread = new Thread(WaitForFfmpegAndStart) { IsBackground = true, Name = "rmrp-wasapi-connect" };
            _connectThread.Start();
            // Running turns true before the client connects, so a true result means waiting for
            // the client, not streaming.
            if (!_ready.WaitOne(8000))
            {
                LastError = LastError ?? "wasapi init timeout";
                Stop();
                return false;
            }
            if (!string.IsNullOrEmpty(LastError) && !Running)
            {
                Stop();
                return false;
            }
            return Running;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Console.Error.WriteLine("[wasapi] " + ex.Message);
            Stop();
            return false;
        }
    }

    private void WaitForFfmpegAndStart()
    {
        try
        {
            // Signal before waiting for the client so Start returns within its 8 s limit; a later
            // 12 s connect timeout shows only in LastError and Running.
            Running = true;
            _ready.Set();
            int deadline = Environment.TickCount + 12000;
            while (!_stop && _pipe != null && !_pipe.IsConnected)
            {
                try
                {
                    var ar = _pipe.BeginWaitForConnection(null, null);
                    // Poll instead of blocking so Stop can end the wait; a disposed pipe ends up
                    // in the ObjectDisposedException handler.
                    while (!_stop && !ar.IsCompleted)
                    {
                        if (Environment.TickCount > deadline)
                            throw new Exception("ffmpeg pipe connect timeout");
                        Thread.Sleep(20);
                    }
                    if (_stop) return;
                    _pipe.EndWaitForConnection(ar);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
            if (_stop || _pipe == null || !_pipe.IsConnected) return;
            _capture.StartRecording(); // WASAPI init may block until a render device is active
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Console.Error.WriteLine("[wasapi] " + ex.Message);
            Running = false;
            try { _ready.Set(); } catch { }
        }
    }

    private void OnDataAvailable(object sender, WaveInEventArgs e)
    {
        if (_stop || e == null || e.BytesRecorded <= 0) return;
        if (_pipe == null || !_pipe.IsConnected) return;
        try
        {
            var cap = _capture;
            if (cap == null) return;
            var fmt = cap.WaveFormat;
            byte[] outBuf;
            int outLen;
            if (fmt.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                // f32 → s16 for ffmpeg -f s16le
                int frames = e.BytesRecorded / 2; // s16 bytes
                if (_s16Scratch.Length < frames) _s16Scratch = new byte[frames];
                int sampleCount = e.BytesRecorded / 4;
                for (int i = 0; i < sampleCount; i++)
                {
                    float f = BitConverter.ToSingle(e.Buffer, i * 4);
                    // Clamping keeps the cast inside short range; 1.0 maps to 32767 and -1.0 to
                    // -32767.
                    if (f > 1f) f = 1f;
                    if (f < -1f) f = -1f;
                    short s = (short)(f * 32767f);
                    _s16Scratch[i * 2] = (byte)(s & 0xff);
                    _s16Scratch[i * 2 + 1] = (byte)((s >> 8) & 0xff);
                }
                outBuf = _s16Scratch;
                outLen = frames;
            }
            else if (fmt.BitsPerSample == 16)
            {
                outBuf = e.Buffer;
                outLen = e.BytesRecorded;
            }
            else
            {
                // Formats that are neither float nor 16-bit are dropped without error.
                return;
            }
            lock (_writeLock)
            {
                if (_pipe != null && _pipe.IsConnected)
                    _pipe.Write(outBuf, 0, outLen);
            }
        }
        catch
        {
            // After any write failure, such as the client closing the pipe, later buffers are
            // dropped until Start runs again.
            _stop = true;
        }
    }

    private void OnRecordingStopped(object sender, StoppedEventArgs e)
    {
        if (e != null && e.Exception != null)
        {
            LastError = e.Exception.Message;
            Console.Error.WriteLine("[wasapi] stopped: " + e.Exception.Message);
        }
        Running = false;
    }

    public void Stop()
    {
        // Set first so the connect loop and the data callback stop before their objects are
        // disposed.
        _stop = true;
        try
        {
            if (_capture != null)
            {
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
                try { _pipe.Dispose(); } catch { }
                _pipe = null;
            }
        }
        catch { }
        try
        {
            // Bounded join, since the thread may still be blocked inside StartRecording.
            if (_connectThread != null && _connectThread.IsAlive)
                _connectThread.Join(1500);
        }
        catch { }
        _connectThread = null;
        Running = false;
    }

    public void Dispose() { Stop(); }
}
