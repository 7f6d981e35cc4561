using System;

/// <summary>
/// Placeholder backend: it tracks buffer and recording flags so status queries answer, but it never
/// writes any media.
/// </summary>
internal sealed class DxgiMfRecordBackend : IRecordBackend
{
    public string Name { get { return "stub-missing-ffmpeg"; } }
    private readonly string _workDir;
    private bool _buffering;
    private bool _recording;
    private string _recordPath;
    private DateTime _bufferStart;
    private RecordConfig _cfg = new RecordConfig();

    public DxgiMfRecordBackend(string workDir)
    {
        _workDir = workDir;
        System.IO.Directory.CreateDirectory(workDir);
    }

    public void Configure(RecordConfig cfg) { if (cfg != null) _cfg = cfg; }

    public void StartBuffer() { _buffering = true; _bufferStart = DateTime.UtcNow; Console.Error.WriteLine("[record] ffmpeg not found — buffer is stub only"); }
    public void StopBuffer() { _buffering = false; }
    public void StartRecording(string path) { _recording = true; _recordPath = path; Console.Error.WriteLine("[record] ffmpeg not found — cannot record to " + path); }
    /// <summary>
    /// Returns the path passed to StartRecording even though nothing was written, or null if
    /// recording never started.
    /// </summary>
    public string StopRecording() { _recording = false; return _recordPath; }
    public string SaveReplay(string path) { Console.Error.WriteLine("[record] ffmpeg not found — cannot save replay"); return null; }
    public RecordStatus GetStatus()
    {
        double secs = 0;
        // Grows with elapsed time and is capped at the configured window, e.g. BufferMinutes 2
        // caps at 120 seconds.
        if (_buffering) secs = Math.Min(_cfg.BufferMinutes * 60.0, (DateTime.UtcNow - _bufferStart).TotalSeconds);
        return new RecordStatus { Recording = _recording, Buffering = _buffering, SecondsBuffered = secs, DroppedFrames = 0, Encoder = "none" };
    }
    public void Dispose() { _buffering = false; _recording = false; }
}
