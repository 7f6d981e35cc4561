/*
 * Implements the recording backend interface without capturing anything. The start and save calls
 * only print a refusal carrying Fault to standard error, and the stop calls do nothing. Status
 * always reports idle, unhealthy capture with Fault as the capture fault. Configure keeps a
 * non-null config in _cfg, but no method reads it back.
 */
using System;
using System.IO;

internal sealed class DxgiMfRecordBackend : IRecordBackend
{
    private readonly string _workDir;
    private RecordConfig _cfg = new RecordConfig();
    private const string Fault = "ffmpeg не найден";

    public DxgiMfRecordBackend(string workDir)
    {
        _workDir = workDir;
        // CreateDirectory does nothing when the folder already exists, so a reused work directory
        // is fine.
        Directory.CreateDirectory(workDir);
    }

    public string Name { get { return "stub-missing-ffmpeg"; } }

    public void Configure(RecordConfig cfg)
    {
        if (cfg != null) _cfg = cfg;
    }

    public void StartBuffer()
    {
        Console.Error.WriteLine("[record] stub refuses StartBuffer — " + Fault);
    }

    public void StopBuffer() { }

    public void StartRecording(string path)
    {
        Console.Error.WriteLine("[record] stub refuses StartRecording — " + Fault);
    }

    public string StopRecording() { return null; }

    public string SaveReplay(string path)
    {
        Console.Error.WriteLine("[record] stub refuses SaveReplay — " + Fault);
        // Null tells the caller that no replay file was written.
        return null;
    }

    public RecordStatus GetStatus()
    {
        return new RecordStatus
        {
            Recording = false,
            Buffering = false,
            SecondsBuffered = 0,
            SecondsRecording = 0,
            DroppedFrames = 0,
            Encoder = "none",
            CaptureHealthy = false,
            CaptureBytes = 0,
            BufferBytes = 0,
            RecordingBytes = 0,
            LastWriteAgeMs = -1,
            CaptureFault = Fault
        };
    }

    /// <summary>
    /// Both health checks return false whatever is requested, so capture is never reported as
    /// started or healthy.
    /// </summary>
    public bool EnsureCaptureHealthy(bool wantBuffer, bool wantRecording)
    {
        return false;
    }

    public bool QuickCaptureStarted(bool wantBuffer, bool wantRecording)
    {
        return false;
    }

    public void Dispose() { }
}
