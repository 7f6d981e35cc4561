using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

/// <summary>
/// Game FPS from PresentMon's CSV on stdout. PresentMon runs as a child process; its path comes
/// from OBLENO_PRESENTMON, else PresentMon.exe beside the daemon or in its PresentMon folder.
/// </summary>
internal sealed class PresentMonFps : IDisposable
{
    private const string SessionName = "obleno-hw-fps";
    /// <summary>Frames older than this are dropped; the lows are computed over this window.</summary>
    private const double HistorySeconds = 10.0;
    /// <summary>The average FPS is taken over the last second of frames.</summary>
    private const double AvgSeconds = 1.0;
    /// <summary>An app with no frame for this long is no longer live.</summary>
    private const double LiveSeconds = 2.0;
    private const int GraphPoints = 120;
    private const double GraphStepSeconds = 0.25;

    private static readonly HashSet<string> NotGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "dwm.exe", "explorer.exe", "applicationframehost.exe", "searchhost.exe", "shellexperiencehost.exe",
        "startmenuexperiencehost.exe", "textinputhost.exe", "hwmonitordaemon.exe", "screenrecorddaemon.exe"
    };

    private readonly object _lock = new object();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Dictionary<string, Queue<Frame>> _frames =
        new Dictionary<string, Queue<Frame>>(StringComparer.OrdinalIgnoreCase);
    private readonly List<float> _graph = new List<float>();
    private readonly List<float> _graph1 = new List<float>();
    private readonly List<float> _graph01 = new List<float>();
    private double _lastGraphAt = -1;
    private string[] _names = new string[0];
    private bool _anyGame = true;
    private string[] _runningNames = new string[0];
    private bool _runningAnyGame = true;
    private Process _proc;
    private bool _wanted;
    private double _lastStartAt = -100;
    private string _activeApp = "";
    private double? _lastFps;
    private double _lastFpsAt = -100;

    internal struct Frame
    {
        public double At;
        public double MsBetweenPresents;
        public double MsBetweenDisplayChange;
        public bool Generated;
    }

    public bool IsRunning
    {
        get
        {
            lock (_lock)
            {
                try { return _proc != null && !_proc.HasExited; }
                catch { return false; }
            }
        }
    }

    /// <summary>The app whose frames the snapshot shows; empty when none is live.</summary>
    public string ActiveApp
    {
        get { lock (_lock) { return _activeApp ?? ""; } }
    }

    public void SetProcessNames(string[] names)
    {
        lock (_lock)
        {
            var list = new List<string>();
            if (names != null)
                foreach (string n in names)
                    if (!string.IsNullOrWhiteSpace(n)) list.Add(n.Trim());
            _names = list.ToArray();
        }
    }

    public void SetTrackAnyGame(bool anyGame)
    {
        lock (_lock) { _anyGame = anyGame; }
    }

    public void Start()
    {
        lock (_lock)
        {
            _wanted = true;
            if (_proc != null && !_proc.HasExited) return;
            StartLocked();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _wanted = false;
            StopLocked();
        }
    }

    /// <summary>Restarts capture when the targets changed or it is not running.</summary>
    public void RestartIfNeeded(string[] names, bool anyGame)
    {
        SetProcessNames(names);
        SetTrackAnyGame(anyGame);
        lock (_lock)
        {
            _wanted = true;
            bool running = _proc != null && !_proc.HasExited;
            bool same = _runningAnyGame == _anyGame && SameSet(_runningNames, _names);
            if (running && same) return;
            StopLocked();
            StartLocked();
        }
    }

    /// <summary>Restarts a PresentMon that died while wanted, at most once every 5 s.</summary>
    public void EnsureAlive()
    {
        lock (_lock)
        {
            if (!_wanted) return;
            bool running;
            try { running = _proc != null && !_proc.HasExited; } catch { running = false; }
            if (running) return;
            if (_clock.Elapsed.TotalSeconds - _lastStartAt < 5.0) return;
            StopLocked();
            StartLocked();
        }
    }

    public bool HasLiveGameSignal()
    {
        lock (_lock)
        {
            return PickActive(_clock.Elapsed.TotalSeconds) != null;
        }
    }

    /// <summary>The current average, or the last one for up to 3 s after frames stop; else null.</summary>
    public double? GetFpsOrStale()
    {
        FpsSnapshot snap = GetSnapshot();
        lock (_lock)
        {
            if (snap.Avg.HasValue) return snap.Avg;
            if (_lastFps.HasValue && _clock.Elapsed.TotalSeconds - _lastFpsAt <= 3.0) return _lastFps;
            return null;
        }
    }

    public FpsSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            double now = _clock.Elapsed.TotalSeconds;
            string app = PickActive(now);
            _activeApp = app ?? "";
            var snap = app == null ? new FpsSnapshot() : Compute(_frames[app], now);
            if (snap.Avg.HasValue)
            {
                _lastFps = snap.Avg;
                _lastFpsAt = now;
            }
            if (_lastGraphAt < 0 || now - _lastGraphAt >= GraphStepSeconds)
            {
                _lastGraphAt = now;
                if (snap.Avg.HasValue)
                {
                    AddPoint(_graph, snap.Avg.Value);
                    AddPoint(_graph1, snap.OnePercent ?? snap.Avg.Value);
                    AddPoint(_graph01, snap.PointOnePercent ?? snap.Avg.Value);
                }
            }
            snap.Graph = _graph.ToArray();
            snap.Graph1Pct = _graph1.ToArray();
            snap.Graph01Pct = _graph01.ToArray();
            return snap;
        }
    }

    /// <summary>
    /// Average FPS over the last second, display FPS from the display-change intervals, 1 % and
    /// 0.1 % lows as the FPS of the average of the slowest 1 % and 0.1 % frames in the window, and
    /// the ratio of all presented frames to the app's own frames when frame generation adds some.
    /// </summary>
    internal static FpsSnapshot Compute(IEnumerable<Frame> frames, double now)
    {
        var snap = new FpsSnapshot();
        var window = new List<double>();
        double recentMs = 0, displayMs = 0;
        int recent = 0, display = 0, generated = 0, total = 0;
        foreach (Frame f in frames)
        {
            if (f.MsBetweenPresents <= 0) continue;
            window.Add(f.MsBetweenPresents);
            total++;
            if (f.Generated) generated++;
            if (now - f.At <= AvgSeconds)
            {
                recentMs += f.MsBetweenPresents;
                recent++;
                if (f.MsBetweenDisplayChange > 0)
                {
                    displayMs += f.MsBetweenDisplayChange;
                    display++;
                }
            }
        }
        snap.HistoryCount = total;
        if (recent == 0) return snap;
        snap.Avg = 1000.0 / (recentMs / recent);
        if (display > 0) snap.DisplayAvg = 1000.0 / (displayMs / display);
        if (generated > 0 && total > generated) snap.FrameGenRatio = (double)total / (total - generated);

        window.Sort();
        window.Reverse();
        snap.OnePercent = LowFps(window, 0.01);
        snap.PointOnePercent = LowFps(window, 0.001);
        return snap;
    }

    private static double? LowFps(List<double> slowestFirst, double share)
    {
        if (slowestFirst.Count == 0) return null;
        int n = Math.Max(1, (int)Math.Floor(slowestFirst.Count * share));
        double sum = 0;
        for (int i = 0; i < n; i++) sum += slowestFirst[i];
        return 1000.0 / (sum / n);
    }

    /// <summary>The live app with the most frames in the last second; non-games are skipped.</summary>
    private string PickActive(double now)
    {
        string best = null;
        int bestCount = 0;
        foreach (var kv in _frames)
        {
            Queue<Frame> q = kv.Value;
            while (q.Count > 0 && now - q.Peek().At > HistorySeconds) q.Dequeue();
            if (q.Count == 0) continue;
            int count = 0;
            double last = 0;
            foreach (Frame f in q)
            {
                last = f.At;
                if (now - f.At <= AvgSeconds) count++;
            }
            if (now - last > LiveSeconds) continue;
            if (_runningAnyGame && NotGames.Contains(kv.Key)) continue;
            if (count > bestCount)
            {
                bestCount = count;
                best = kv.Key;
            }
        }
        return best;
    }

    private static void AddPoint(List<float> list, double v)
    {
        list.Add((float)v);
        if (list.Count > GraphPoints) list.RemoveAt(0);
    }

    private void StartLocked()
    {
        _lastStartAt = _clock.Elapsed.TotalSeconds;
        _runningNames = (string[])_names.Clone();
        _runningAnyGame = _anyGame;
        string exe = FindPresentMon();
        if (string.IsNullOrEmpty(exe))
        {
            Console.Error.WriteLine("[presentmon] PresentMon not found");
            return;
        }

        var args = new List<string>
        {
            "--session_name " + SessionName, "--stop_existing_session", "--output_stdout", "--no_console_stats"
        };
        // Any-game mode watches every process that presents; otherwise only the listed ones.
        if (!_runningAnyGame)
            foreach (string n in _runningNames) args.Add("--process_name \"" + n.Replace("\"", "") + "\"");

        var psi = new ProcessStartInfo(exe, string.Join(" ", args.ToArray()))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        try
        {
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.Data)) Console.Error.WriteLine("[presentmon] " + e.Data);
            };
            p.Start();
            p.BeginErrorReadLine();
            _proc = p;
            var reader = new Thread(() => ReadLoop(p)) { IsBackground = true, Name = "hw-presentmon" };
            reader.Start();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[presentmon] start: " + ex.Message);
            _proc = null;
        }
    }

    private void StopLocked()
    {
        Process p = _proc;
        _proc = null;
        if (p == null) return;
        try { if (!p.HasExited) p.Kill(); } catch { }
        try { p.WaitForExit(2000); } catch { }
        try { p.Dispose(); } catch { }
    }

    private void ReadLoop(Process p)
    {
        try
        {
            StreamReader stdout = p.StandardOutput;
            Dictionary<string, int> cols = null;
            string line;
            while ((line = stdout.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                string[] cells = line.Split(',');
                if (cols == null)
                {
                    cols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < cells.Length; i++) cols[cells[i].Trim()] = i;
                    if (!cols.ContainsKey("Application")) cols = null;
                    continue;
                }
                AddRow(cols, cells);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[presentmon] read: " + ex.Message);
        }
    }

    private void AddRow(Dictionary<string, int> cols, string[] cells)
    {
        string app = Cell(cols, cells, "Application");
        if (string.IsNullOrEmpty(app)) return;
        double between = Num(Cell(cols, cells, "MsBetweenPresents") ?? Cell(cols, cells, "msBetweenPresents"));
        double displayChange = Num(Cell(cols, cells, "MsBetweenDisplayChange") ?? Cell(cols, cells, "msBetweenDisplayChange"));
        string frameType = Cell(cols, cells, "FrameType") ?? "";
        bool generated = frameType.Length > 0 && !string.Equals(frameType, "Application", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(frameType, "NotSet", StringComparison.OrdinalIgnoreCase);
        lock (_lock)
        {
            Queue<Frame> q;
            if (!_frames.TryGetValue(app, out q))
            {
                q = new Queue<Frame>();
                _frames[app] = q;
            }
            q.Enqueue(new Frame
            {
                At = _clock.Elapsed.TotalSeconds,
                MsBetweenPresents = between,
                MsBetweenDisplayChange = displayChange,
                Generated = generated
            });
        }
    }

    private static string Cell(Dictionary<string, int> cols, string[] cells, string name)
    {
        int i;
        if (!cols.TryGetValue(name, out i) || i >= cells.Length) return null;
        return cells[i].Trim();
    }

    private static double Num(string s)
    {
        double v;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
    }

    private static bool SameSet(string[] a, string[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private static string FindPresentMon()
    {
        string env = Environment.GetEnvironmentVariable("OBLENO_PRESENTMON");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string c in new[]
            {
                Path.Combine(baseDir, "PresentMon.exe"),
                Path.Combine(baseDir, "PresentMon", "PresentMon.exe")
            })
                if (File.Exists(c)) return c;
        }
        catch { }
        return null;
    }

    public void Dispose()
    {
        Stop();
    }
}

