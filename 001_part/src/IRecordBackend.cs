using System;

/// <summary>
/// Recording backend contract; SaveReplay may return null when nothing is saved.
/// </summary>
internal interface IRecordBackend : IDisposable
{
    string Name { get; }
    /** 在 Start 返回前或缓冲/录制启动前注入 C# 端调参（fps/size/crf/缓冲时长等）。 */
    void Configure(RecordConfig cfg);
    void StartBuffer();
    void StopBuffer();
    void StartRecording(string path);
    string StopRecording();
    string SaveReplay(string path);
    RecordStatus GetStatus();
}
