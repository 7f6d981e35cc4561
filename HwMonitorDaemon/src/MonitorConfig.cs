/// <summary>
/// Holds every overlay and tracking setting as a public field with its default. The daemon replaces
/// whole instances on configure and on file reloads, while show and hide set Visible and Enabled in
/// place. Enabled defaults to false, so a fresh config starts with the overlay hidden and
/// frame-rate tracking off.
/// </summary>
internal sealed class MonitorConfig
{
    public bool Enabled;
    public bool Visible = true;
    public string Corner = "tl";
    public double Opacity = 0.92;
    public string Layout = "rows";
    public string ColorPreset = "green";
    public double FontSize = 13.0;
    public bool ShowFps = true;
    public bool ShowDisplayFps = true;
    public bool ShowFrameGen = true;
    public bool ShowFrametime = true;
    public bool ShowFpsLows = true;
    public bool ShowFpsGraph = true;
    public bool ShowFps1Graph;
    public bool ShowFps01Graph;
    public bool ShowCpu = true;
    public bool ShowCpuCores = true;
    public bool ShowCpuName = true;
    public bool ShowCpuClock;
    public bool ShowCpuPower;
    public bool ShowCpuFan;
    public bool ShowGpu = true;
    public bool ShowGpuClock = true;
    public bool ShowGpuPower = true;
    public bool ShowGpuFan = true;
    public bool ShowGpuName = true;
    public bool ShowGpuHotspot;
    public bool ShowGpuMemTemp;
    public bool ShowVram = true;
    public bool ShowRam = true;
    public bool ShowCommit = true;
    public bool ShowTemps = true;
    public bool VisibleInCapture;
    public bool ShowBackground;
    public bool RequireTargetProcess;
    public bool FpsAnyGame = true;
    /// <summary>
    /// Before process lookup, entries are trimmed and their .exe suffix is stripped. An empty list
    /// makes TargetProcessRunning report true.
    /// </summary>
    public string[] ProcessNames = new[]
    {
        "ragemp_game.exe", "ragemp_v.exe", "GTA5.exe", "GTA5_Enhanced.exe", "PlayGTAV.exe", "OBLENO_GameProcess.exe"
    };
}
