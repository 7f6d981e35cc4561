/// <summary>
/// Holds the recording settings, the per-process audio track settings and a status snapshot as
/// plain field bags, and picks a recording backend. The factory calls each backend's TryCreate in a
/// fixed order with the same work directory and moves on when one returns null, ending with a
/// backend built directly.
/// </summary>
internal sealed class RecordConfig {
  public int Monitor = 0;
  public bool CaptureMic = false;
  public bool CaptureAudio = true;
  public bool CaptureSystemAudio = true;
  public bool CaptureMixTrack = true;
  public bool AudioMixOnly = true;
  public int WindowPid = 0;
  public int CropX = 0;
  public int CropY = 0;
  public int CropW = 0;
  public int CropH = 0;
  public int OutputHeight = 0;
  public int OutputWidth = 0;
  public bool CaptureGameProcess = false;
  public int GameProcessId = 0;
  public int Fps = 30;
  public int BitrateKbps = 8000;
  public string Quality = "medium";
  /// <summary>
  /// A double, so a fractional buffer length such as 0.5 minutes can be set.
  /// </summary>
  public double BufferMinutes = 5;
  public int SegmentSeconds = 3;
  public string VideoSource = "monitor";
  public string WindowTitle = "";
  public string WindowHwnd = "";
  public string WindowExe = "";
  public string VideoCodec = "auto";
  public string RateControl = "cbr";
  public int Cq = 23;
  public string HwPreset = "p4";
  public string SystemAudioDeviceId = "";
  public string MicDeviceId = "";
  public double SystemAudioVolume = 1.0;
  public double MicVolume = 1.0;
  public string MicDenoise = "off";
  public string GameProcessExe = "";
  public string GameProcessTitle = "Игра";
  /// <summary>
  /// Defaults to an empty array rather than null, so a config with no process tracks can be
  /// iterated without a null check.
  /// </summary>
  public ProcessAudioTrackConfig[] ProcessTracks = new ProcessAudioTrackConfig[0];
}

internal sealed class ProcessAudioTrackConfig {
  public int Pid = 0;
  public string Id = "";
  public string Title = "";
  public string Exe = "";
  public bool Enabled = true;
  public double Volume = 1.0;
}

internal sealed class RecordStatus {
  public bool Recording;
  public bool Buffering;
  public double SecondsBuffered;
  public double SecondsRecording;
  public int DroppedFrames;
  public string Encoder;
  public string CaptureInput;
  public string Mode;
  public bool CaptureHealthy;
  public long CaptureBytes = 0;
  public long BufferBytes = 0;
  public long RecordingBytes = 0;
  public int LastWriteAgeMs;
  public string CaptureFault;
}

internal static class RecordBackendFactory {
  /// <summary>
  /// Ffmpeg is tried first, then the native backend, and a null from either TryCreate means moving
  /// on. The last step constructs DxgiMfRecordBackend without a check, so this method itself never
  /// returns null.
  /// </summary>
  public static IRecordBackend Create(string workDir) {
    FfmpegRecordBackend ff = FfmpegRecordBackend.TryCreate(workDir);
    if (ff != null) return ff;
    NativeRecordBackend native = NativeRecordBackend.TryCreate(workDir);
    if (native != null) return native;
    return new DxgiMfRecordBackend(workDir);
  }
}
