/*
 * Runs a hardware and frame-rate overlay that takes newline-delimited JSON commands from standard
 * input and, when started with --service, also from a named pipe. Main loads the config and builds
 * the sensor, frame-rate and overlay objects. It then starts a 400 ms WinForms timer that samples
 * sensors and redraws the overlay, and runs the form's message loop until exit. HandleLine turns
 * each command into changes to the shared Config, which is swapped under Gate, and ApplyConfig
 * pushes each new config to the overlay and the frame-rate tracker. Emit writes replies to
 * standard output and to any connected pipe client. Work from the stdin, pipe, boot and
 * file-watcher threads reaches the form through SafeUi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class HwMonitorDaemon
{
    private const string PipeName = "obleno-hw-monitor";

    /// <summary>
    /// MaxJsonLength is raised to int.MaxValue so long command or status lines are not rejected by
    /// the serializer's default length limit.
    /// </summary>
    private static readonly JavaScriptSerializer Json =
        new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>
    /// Gate guards swapping Config. EmitGate guards PipeWriter and keeps each output line whole
    /// when several threads emit at once.
    /// </summary>
    private static readonly object Gate = new object();
    private static readonly object EmitGate = new object();
    /// <summary>
    /// Cleared by the shutdown command, by stdin closing outside service mode, and by Shutdown;
    /// every background loop polls it to stop.
    /// </summary>
    private static volatile bool Running = true;
    private static bool ServiceMode;

    private static MonitorConfig Config = new MonitorConfig();
    private static StreamWriter PipeWriter;

    private static OverlayForm Overlay;
    private static HardwareSensors Sensors;
    private static PresentMonFps Fps;
    private static System.Windows.Forms.Timer UiTimer;
    private static FileSystemWatcher ConfigWatcher;
    /// <summary>
    /// Written only by TickUi. BuildOverlayText and EmitStatus read this cached sample and never
    /// wait for a fresh one.
    /// </summary>
    private static SensorSnapshot LastSensors = new SensorSnapshot();

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // If setting the encodings fails, the empty catch lets startup continue with the
            // default encodings.
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;
        }
        catch { }

        // Any argument equal to --service, ignoring case, turns on service mode; all other
        // arguments are ignored.
        for (int i = 0; i < args.Length; i++)
            if (string.Equals(args[i], "--service", StringComparison.OrdinalIgnoreCase))
                ServiceMode = true;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Config = MonitorConfigStore.LoadOrDefault();

        Sensors = new HardwareSensors();
        Fps = new PresentMonFps();
        // The tracker is configured here but not started; BootSensorsAndFps starts it later, and
        // only when the config is enabled.
        Fps.SetProcessNames(Config.ProcessNames);
        Fps.SetTrackAnyGame(Config.FpsAnyGame);

        Overlay = new OverlayForm();
        Overlay.ApplyConfig(Config);
        // Application.Run makes the form visible, so visibility is recomputed once it is shown,
        // which hides it again when ShouldShowOverlay is false.
        Overlay.Shown += delegate
        {
            try { UpdateOverlayVisibility(); } catch { }
        };

        // A WinForms timer ticks on the form's thread, so TickUi and the SafeUi calls inside it
        // run inline.
        UiTimer = new System.Windows.Forms.Timer { Interval = 400 };
        UiTimer.Tick += delegate { TickUi(); };
        UiTimer.Start();

        WatchConfig();

        // Marked background so a blocked ReadLine does not keep the process alive after the
        // message loop ends.
        Thread stdinThread = new Thread(StdinLoop) { IsBackground = true, Name = "hw-stdin" };
        stdinThread.Start();

        if (ServiceMode)
        {
            Thread pipeThread = new Thread(PipeServerLoop) { IsBackground = true, Name = "hw-pipe" };
            pipeThread.Start();
        }

        // "ready" goes out before sensors open, so clients can send commands at once; early status
        // replies may carry empty sensor values.
        Emit(new Dictionary<string, object>
        {
            { "type", "ready" },
            { "service", ServiceMode },
            { "configPath", MonitorConfigStore.ConfigPath },
            { "enabled", Config.Enabled },
        });

        // Sensors + ETW off the UI thread — window appears immediately.
        Thread bootThread = new Thread(BootSensorsAndFps) { IsBackground = true, Name = "hw-boot" };
        bootThread.Start();

        try
        {
            Application.Run(Overlay);
        }
        finally
        {
            // Runs however Application.Run ends, including by exception, so the timer, watcher,
            // tracker and sensors are always released.
            Shutdown();
        }

        return 0;
    }

    /// <summary>
    /// Each step has its own try, so a sensor failure still lets the frame-rate tracker start.
    /// Errors go to stderr and never into the JSON stream. The tracker is started only if the
    /// config is enabled at boot.
    /// </summary>
    private static void BootSensorsAndFps()
    {
        try
        {
            if (Sensors != null) Sensors.Open();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[hw-boot] sensors: " + ex.Message);
        }

        try
        {
            if (Config != null && Config.Enabled && Fps != null)
            {
                Fps.SetProcessNames(Config.ProcessNames);
                Fps.SetTrackAnyGame(Config.FpsAnyGame);
                Fps.Start();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[hw-boot] presentmon: " + ex.Message);
        }
    }

    /// <summary>
    /// Watches only the config file's name in its directory. Each change or creation reloads the
    /// file and applies it without forcing a tracker restart. It returns silently when the path has
    /// no directory or file part.
    /// </summary>
    private static void WatchConfig()
    {
        try
        {
            string path = MonitorConfigStore.ConfigPath;
            string dir = Path.GetDirectoryName(path);
            string file = Path.GetFileName(path);
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file))
                return;

            ConfigWatcher = new FileSystemWatcher(dir, file);
            ConfigWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            FileSystemEventHandler onChange = delegate
            {
                try
                {
                    // The 80 ms pause lets the save that raised the event finish before reading.
                    // One save can raise several events, and each one reloads again.
                    Thread.Sleep(80);
                    MonitorConfig fresh = MonitorConfigStore.LoadOrDefault();
                    // restartFps is false, so the tracker is only started here when it is not
                    // already running.
                    ApplyConfig(fresh, false);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[hw-config] watch: " + ex.Message);
                }
            };
            ConfigWatcher.Changed += onChange;
            ConfigWatcher.Created += onChange;
            ConfigWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[hw-config] watcher failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Handles trimmed, non-empty lines. A failing line becomes an "exception" error reply instead
    /// of ending the loop. When stdin ends (ReadLine returns null), service mode parks this thread
    /// until Running clears; otherwise it closes the overlay, which ends the message loop and the
    /// process.
    /// </summary>
    private static void StdinLoop()
    {
        try
        {
            string line;
            while (Running && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                try { HandleLine(line); }
                catch (Exception ex) { EmitError("exception", ex.Message); }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[stdin] " + ex.Message);
        }

        // In service mode the pipe stays the command channel, so losing stdin must not exit.
        if (ServiceMode && Running)
        {
            Console.Error.WriteLine("[hw-daemon] stdin closed — service mode keeps running");
            while (Running)
            {
                try { Thread.Sleep(500); }
                catch { break; }
            }
            return;
        }

        if (Running)
        {
            try
            {
                // This thread does not own the form, so BeginInvoke runs the close on the UI
                // thread; ExitThread ends Application.Run, and Main's finally then calls Shutdown.
                if (Overlay != null && !Overlay.IsDisposed)
                    Overlay.BeginInvoke(new Action(delegate
                    {
                        try { Application.ExitThread(); } catch { }
                        try { Overlay.Close(); } catch { }
                    }));
            }
            catch { }
            Running = false;
        }
    }

    /// <summary>
    /// Serves one client at a time on this thread and makes a fresh server stream for each
    /// connection, with up to 2 instances allowed under the name. After a disconnect or error it
    /// disposes the writer and stream, waits 200 ms, and listens again while Running is set.
    /// </summary>
    private static void PipeServerLoop()
    {
        while (Running)
        {
            NamedPipeServerStream server = null;
            try
            {
                server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    2,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                server.WaitForConnection();
                // Shutdown may have happened while blocked in WaitForConnection.
                if (!Running) break;

                Console.Error.WriteLine("[pipe] client connected");
                StreamReader reader = new StreamReader(server, Encoding.UTF8, false, 4096, true);
                // UTF8Encoding(false) writes no byte-order mark ahead of the first JSON line sent
                // to the client.
                StreamWriter writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
                // Once published under EmitGate, every Emit, from any thread, also reaches this
                // client.
                lock (EmitGate) { PipeWriter = writer; }

                string line;
                while (Running && server.IsConnected && (line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    try { HandleLine(line); }
                    catch (Exception ex) { EmitError("exception", ex.Message); }
                }
            }
            catch (Exception ex)
            {
                if (Running) Console.Error.WriteLine("[pipe] " + ex.Message);
            }
            finally
            {
                // Clearing PipeWriter under the same lock Emit uses means no emit can write to the
                // writer after it is disposed.
                lock (EmitGate)
                {
                    if (PipeWriter != null)
                    {
                        try { PipeWriter.Dispose(); } catch { }
                        PipeWriter = null;
                    }
                }
                if (server != null)
                {
                    try { server.Dispose(); } catch { }
                }
            }
            try { Thread.Sleep(200); } catch { }
        }
    }

    /// <summary>
    /// Expects a JSON object with a "cmd" string. Bad JSON yields a bad-json error, while a null
    /// result or a missing or empty cmd is ignored silently. Example: {"cmd":"ping"} replies
    /// {"type":"pong"}, and {"cmd":"foo"} replies an unknown-cmd error whose message is "foo".
    /// </summary>
    private static void HandleLine(string line)
    {
        Dictionary<string, object> msg;
        try { msg = Json.Deserialize<Dictionary<string, object>>(line); }
        catch { EmitError("bad-json", "invalid json"); return; }
        if (msg == null) return;

        string cmd = Convert.ToString(msg.ContainsKey("cmd") ? msg["cmd"] : "");
        if (string.IsNullOrEmpty(cmd)) return;

        if (cmd == "ping")
        {
            Emit(new Dictionary<string, object> { { "type", "pong" } });
            return;
        }
        if (cmd == "shutdown")
        {
            Running = false;
            // Application.Exit ends the message loop, and Main's finally then runs Shutdown.
            SafeUi(delegate { try { Application.Exit(); } catch { } });
            return;
        }
        if (cmd == "configure")
        {
            // The old process list and any-game flag are read under Gate before saving, so
            // procChanged compares the config before and after.
            string[] oldProcs = null;
            bool oldAnyGame = true;
            lock (Gate)
            {
                oldProcs = Config != null ? Config.ProcessNames : null;
                oldAnyGame = Config == null || Config.FpsAnyGame;
            }

            // The message is saved and then reloaded, so the applied config and the reply show
            // what the store kept, with defaults filled in.
            MonitorConfigStore.SaveFromDict(msg);
            MonitorConfig cfg = MonitorConfigStore.LoadOrDefault();
            // Example: old ["a.exe"] and new ["A.EXE"] match under SameNames, so there is no
            // restart unless FpsAnyGame also changed.
            bool procChanged = !SameNames(oldProcs, cfg.ProcessNames) || oldAnyGame != cfg.FpsAnyGame;
            bool enabledChanged = Config == null || Config.Enabled != cfg.Enabled;
            // Restart is forced when the names or mode change, or when the config has just become
            // enabled while the tracker is stopped.
            ApplyConfig(cfg, procChanged || (cfg.Enabled && enabledChanged && !Fps.IsRunning));
            Emit(new Dictionary<string, object>
            {
                { "type", "configured" },
                { "ok", true },
                { "settings", MonitorConfigStore.ToDict(Config) },
            });
            return;
        }
        if (cmd == "show")
        {
            // show also turns Enabled on and saves it, so one show command brings the overlay up
            // even from a disabled config.
            if (Config == null) Config = MonitorConfigStore.LoadOrDefault();
            Config.Visible = true;
            if (!Config.Enabled) Config.Enabled = true;
            MonitorConfigStore.Save(Config);
            SafeUi(delegate { UpdateOverlayVisibility(); });
            Emit(new Dictionary<string, object> { { "type", "visibility" }, { "visible", true } });
            return;
        }
        // hide clears only Visible; Enabled stays set, so the timer and tracker keep running.
        if (cmd == "hide")
        {
            if (Config == null) Config = MonitorConfigStore.LoadOrDefault();
            Config.Visible = false;
            MonitorConfigStore.Save(Config);
            SafeUi(delegate { UpdateOverlayVisibility(); });
            Emit(new Dictionary<string, object> { { "type", "visibility" }, { "visible", false } });
            return;
        }
        if (cmd == "status")
        {
            EmitStatus();
            return;
        }
        EmitError("unknown-cmd", cmd);
    }

    /// <summary>
    /// Compares element by element in order, ignoring case. Two nulls are equal, and one null is
    /// not. Example: ["a","b"] against ["b","a"] gives false.
    /// </summary>
    private static bool SameNames(string[] a, string[] b)
    {
        if (a == null && b == null) return true;
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces Config, updates the overlay on the UI thread, then starts or stops the tracker on
    /// the calling thread. When enabled, the tracker gets the names and mode and is restarted when
    /// restartFps is set or it is not running; when disabled it is stopped. A null cfg is ignored.
    /// </summary>
    private static void ApplyConfig(MonitorConfig cfg, bool restartFps)
    {
        if (cfg == null) return;
        lock (Gate) { Config = cfg; }

        SafeUi(delegate
        {
            if (Overlay != null && !Overlay.IsDisposed)
                Overlay.ApplyConfig(Config);
            UpdateOverlayVisibility();
        });

        if (Config.Enabled)
        {
            Fps.SetProcessNames(Config.ProcessNames);
            Fps.SetTrackAnyGame(Config.FpsAnyGame);
            if (restartFps)
                Fps.RestartIfNeeded(Config.ProcessNames, Config.FpsAnyGame);
            else if (!Fps.IsRunning)
                Fps.RestartIfNeeded(Config.ProcessNames, Config.FpsAnyGame);
        }
        else
        {
            try { Fps.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Samples sensors first so this tick's text uses fresh values. A disabled config only hides
    /// the overlay. Otherwise it keeps the tracker alive and builds text and graph lanes before
    /// touching the form.
    /// </summary>
    private static void TickUi()
    {
        if (!Running) return;

        try
        {
            if (Sensors != null) LastSensors = Sensors.Sample();
        }
        catch { }

        // Config is read once, so the whole tick works from one config even if another thread
        // swaps it meanwhile.
        MonitorConfig cfg = Config;
        if (cfg == null || !cfg.Enabled)
        {
            SafeUi(delegate
            {
                if (Overlay != null && !Overlay.IsDisposed && Overlay.Visible)
                    Overlay.Hide();
            });
            return;
        }

        try { if (Fps != null) Fps.EnsureAlive(); }
        catch { }

        string text = BuildOverlayText(cfg);
        // BuildOverlayText takes its own snapshot, so the text and the graphs come from two
        // separate GetSnapshot calls.
        FpsSnapshot fpsSnap = Fps != null ? Fps.GetSnapshot() : new FpsSnapshot();
        OverlayGraphLane[] graphs = BuildOverlayGraphs(cfg, fpsSnap);
        SafeUi(delegate
        {
            if (Overlay == null || Overlay.IsDisposed) return;
            if (!ShouldShowOverlay(cfg))
            {
                try { if (Overlay.Visible) Overlay.Hide(); } catch { }
                return;
            }
            Overlay.SetOverlay(text, graphs);
            UpdateOverlayVisibility();
        });
    }

    /// <summary>
    /// A lane is added only when its toggle is on and its series has more than two samples; a
    /// 2-point series adds no lane. Lanes come in the order FPS, 1% low, 0.1% low.
    /// </summary>
    private static OverlayGraphLane[] BuildOverlayGraphs(MonitorConfig cfg, FpsSnapshot fps)
    {
        if (cfg == null || fps == null) return new OverlayGraphLane[0];
        List<OverlayGraphLane> lanes = new List<OverlayGraphLane>();
        if (cfg.ShowFpsGraph && fps.Graph != null && fps.Graph.Length > 2)
            lanes.Add(new OverlayGraphLane { Title = "FPS", ValueText = FormatFpsValue(fps.Avg), Samples = fps.Graph });
        if (cfg.ShowFps1Graph && fps.Graph1Pct != null && fps.Graph1Pct.Length > 2)
            lanes.Add(new OverlayGraphLane { Title = "1% low", ValueText = FormatFpsValue(fps.OnePercent), Samples = fps.Graph1Pct });
        if (cfg.ShowFps01Graph && fps.Graph01Pct != null && fps.Graph01Pct.Length > 2)
            lanes.Add(new OverlayGraphLane { Title = "0.1% low", ValueText = FormatFpsValue(fps.PointOnePercent), Samples = fps.Graph01Pct });
        return lanes.ToArray();
    }

    /// <summary>
    /// Null gives "-- FPS". Math.Round rounds halves to even, so 59.6 gives "60 FPS" and 60.5 also
    /// gives "60 FPS". Invariant culture keeps the digits free of locale formatting.
    /// </summary>
    private static string FormatFpsValue(double? fps)
    {
        if (!fps.HasValue) return "-- FPS";
        return Math.Round(fps.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + " FPS";
    }

    private static string BuildOverlayText(MonitorConfig cfg)
    {
        FpsSnapshot fps = Fps != null ? Fps.GetSnapshot() : new FpsSnapshot();
        return OverlayMetrics.Build(cfg, LastSensors, fps);
    }

    /// <summary>
    /// A null or empty list counts as running. The .exe suffix is stripped because
    /// GetProcessesByName takes bare names, so "game.exe" looks up "game". Blank entries are
    /// skipped, found Process objects are disposed, and any exception gives false.
    /// </summary>
    private static bool TargetProcessRunning(MonitorConfig cfg)
    {
        if (cfg == null || cfg.ProcessNames == null || cfg.ProcessNames.Length == 0)
            return true;
        try
        {
            foreach (string raw in cfg.ProcessNames)
            {
                string name = (raw ?? "").Trim();
                if (name.Length == 0) continue;
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - 4);
                System.Diagnostics.Process[] list = System.Diagnostics.Process.GetProcessesByName(name);
                if (list != null && list.Length > 0)
                {
                    foreach (System.Diagnostics.Process p in list)
                    {
                        try { p.Dispose(); } catch { }
                    }
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The overlay needs Enabled and Visible. With RequireTargetProcess set, any-game mode accepts
    /// either a live game signal from the tracker or a listed process, and otherwise only a listed
    /// process counts.
    /// </summary>
    private static bool ShouldShowOverlay(MonitorConfig cfg)
    {
        if (cfg == null || !cfg.Enabled || !cfg.Visible) return false;
        if (!cfg.RequireTargetProcess) return true;
        if (cfg.FpsAnyGame)
        {
            bool liveGame = Fps != null && Fps.HasLiveGameSignal();
            return liveGame || TargetProcessRunning(cfg);
        }
        return TargetProcessRunning(cfg);
    }

    private static void UpdateOverlayVisibility()
    {
        if (Overlay == null || Overlay.IsDisposed) return;
        MonitorConfig cfg = Config;
        bool show = ShouldShowOverlay(cfg);
        try
        {
            if (show)
            {
                try
                {
                    double op = cfg.Opacity;
                    // Opacity outside (0.3, 1.0] falls back to 0.96. For example, 0.2 becomes
                    // 0.96, while the default 0.92 is kept.
                    Overlay.SetContentOpacity(op > 0.3 && op <= 1.0 ? op : 0.96);
                }
                catch { }
                if (!Overlay.Visible) Overlay.Show();
                // Place runs on every visible update, not only on the first show.
                Overlay.Place();
            }
            else if (Overlay.Visible)
            {
                Overlay.Hide();
            }
        }
        catch { }
    }

    /// <summary>
    /// Reports the last cached sensor sample rather than taking a new reading, plus tracker state
    /// and the current settings.
    /// </summary>
    private static void EmitStatus()
    {
        SensorSnapshot s = LastSensors ?? new SensorSnapshot();
        Emit(new Dictionary<string, object>
        {
            { "type", "status" },
            { "enabled", Config.Enabled },
            { "visible", Config.Visible },
            { "fps", Fps != null ? Fps.GetFpsOrStale() : null },
            { "fpsApp", Fps != null ? Fps.ActiveApp : "" },
            { "cpuName", s.CpuName },
            { "gpuName", s.GpuName },
            { "cpuLoad", s.CpuLoad },
            { "cpuTemp", s.CpuTemp },
            { "cpuClockMhz", s.CpuClockMhz },
            { "cpuPowerW", s.CpuPowerW },
            { "cpuCoreLoads", s.CpuCoreLoads },
            { "gpuLoad", s.GpuLoad },
            { "gpuTemp", s.GpuTemp },
            { "gpuHotSpotTemp", s.GpuHotSpotTemp },
            { "gpuMemTemp", s.GpuMemTemp },
            { "gpuCoreClockMhz", s.GpuCoreClockMhz },
            { "gpuMemClockMhz", s.GpuMemClockMhz },
            { "gpuPowerW", s.GpuPowerW },
            { "gpuFan", s.GpuFanRpm },
            { "vramUsedMb", s.VramUsedMb },
            { "vramTotalMb", s.VramTotalMb },
            { "ramUsedGb", s.RamUsedGb },
            { "ramTotalGb", s.RamTotalGb },
            { "ramLoad", s.RamLoad },
            { "sensorSource", s.Source },
            { "presentMon", Fps != null && Fps.IsRunning },
            { "settings", MonitorConfigStore.ToDict(Config) },
        });
    }

    /// <summary>
    /// Uses BeginInvoke when called off the UI thread, so the caller goes on before the action
    /// runs. It runs the action inline on the UI thread, and also on the calling thread when the
    /// form has no handle yet or is disposed. Exceptions are swallowed.
    /// </summary>
    private static void SafeUi(Action action)
    {
        if (action == null) return;
        try
        {
            if (Overlay != null && Overlay.IsHandleCreated && !Overlay.IsDisposed)
            {
                if (Overlay.InvokeRequired)
                    Overlay.BeginInvoke(action);
                else
                    action();
            }
            else
            {
                action();
            }
        }
        catch { }
    }

    /// <summary>
    /// Serialization happens outside the lock, and a serialization failure drops the message
    /// silently. Console and pipe writes are guarded separately, so a broken pipe does not stop
    /// console output.
    /// </summary>
    private static void Emit(Dictionary<string, object> obj)
    {
        if (obj == null) return;
        string text;
        try { text = Json.Serialize(obj); }
        catch { return; }

        lock (EmitGate)
        {
            try { Console.WriteLine(text); } catch { }
            try { if (PipeWriter != null) PipeWriter.WriteLine(text); } catch { }
        }
    }

    private static void EmitError(string code, string message)
    {
        // A null message is sent as an empty string.
        Emit(new Dictionary<string, object>
        {
            { "type", "error" },
            { "code", code },
            { "message", message ?? "" },
        });
    }

    /// <summary>
    /// Running is cleared first so the background loops stop. Each release is guarded separately so
    /// one failure does not skip the rest.
    /// </summary>
    private static void Shutdown()
    {
        Running = false;
        try { if (UiTimer != null) UiTimer.Stop(); } catch { }
        try { if (ConfigWatcher != null) ConfigWatcher.Dispose(); } catch { }
        try { if (Fps != null) Fps.Dispose(); } catch { }
        try { if (Sensors != null) Sensors.Dispose(); } catch { }
    }
}
