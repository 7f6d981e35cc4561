using System;

// Recording backend abstraction.
internal interface IRecordBackend : IDisposable
{
    string Name { get; }
    void Configure(RecordConfig cfg);
    void StartBuffer();
    void StopBuffer();
    void StartRecording(string path);
    /// <summary>
    /// Returns the path of the finished file, or null when nothing was recorded.
    /// </summary>
    string StopRecording();
    string SaveReplay(string path);
    RecordStatus GetStatus();

    /// <summary>
    /// The two flags say which capture modes the caller currently needs.
    /// </summary>
    bool EnsureCaptureHealthy(bool wantBuffer, bool wantRecording);

    bool QuickCaptureStarted(bool wantBuffer, bool wantRecording);
}

// WASAPI pipe selection: loopback output vs microphone input.
internal enum WasapiPipeMode
{
    /// <summary>System / speaker output.</summary>
    Loopback = 0,
    /// <summary>Microphone input.</summary>
    Capture = 1
}
