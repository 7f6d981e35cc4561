/*
 * Drives a hardware-monitor daemon end to end: each test starts a DaemonProcess, waits for its
 * ready message, sends one JSON command per line and waits for replies by their type field.
 * Helpers check the daemon's effects from outside. ConfigFile names the settings file under the
 * daemon's home, and MapState asks the X server whether a window is mapped. StartFakeGame launches
 * a sleeping process whose name a target list can match. WaitUntil turns a condition that needs
 * several polls into a bounded wait, so slow sampling or file watching fails a test instead of
 * hanging it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Xunit;

public class HwMonitorJobTests
{
    private const string Exe = "HwMonitorDaemon.exe";

    /// <summary>
    /// Built from the per-daemon home, so each daemon reads and writes its own settings file and
    /// tests share no settings.
    /// </summary>
    private static string ConfigFile(DaemonProcess d) =>
        Path.Combine(d.Home, ".config", "OBLENO Law Helper", "hw-monitor-config.json");

    /// <summary>A copy of sleep under a game's name, so the PresentMon stand-in finds it running.</summary>
    private static Process StartFakeGame(string name)
    {
        // Copying the binary under the given name makes the running process carry that name; an
        // existing copy is reused, so only the first run copies.
        string path = Path.Combine(Path.GetTempPath(), name);
        if (!File.Exists(path)) File.Copy("/bin/sleep", path);
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        return Process.Start(path, "60");
    }

    private static string MapState(string title)
    {
        var psi = new ProcessStartInfo("xwininfo", "-name \"" + title + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The state is everything after the ten-character label up to the line end, for
            // example IsViewable; when stdout lacks the label, as when no window matches, "none"
            // comes back.
            int i = text.IndexOf("Map State:", StringComparison.Ordinal);
            return i < 0 ? "none" : text.Substring(i + 10).Split('\n')[0].Trim();
        }
    }

    /// <summary>
    /// Polls cond every 200 ms and returns true on its first success, or false once timeoutMs has
    /// passed; an exception from cond ends the wait with it.
    /// </summary>
    private static bool WaitUntil(Func<bool> cond, int timeoutMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (cond()) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    [Fact]
    public void Ready_names_the_settings_file()
    {
        using (var d = new DaemonProcess(Exe))
        {
            var ready = d.WaitType("ready");
            Assert.Equal(ConfigFile(d), ready["configPath"]);
            Assert.Equal(false, ready["service"]);
        }
    }

    [Fact]
    public void Ping_answers_pong_and_bad_json_is_an_error()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.WaitType("ready");
            d.Send("{\"cmd\":\"ping\"}");
            d.WaitType("pong");
            d.Send("{not json");
            Assert.Equal("bad-json", d.WaitType("error")["code"]);
        }
    }

    [Fact]
    public void Configure_saves_applies_and_replies_with_settings()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.WaitType("ready");
            // fontSize 20 is above the allowed range and is expected back as 16; the preset " Cyan
            // " comes back trimmed and lower-cased.
            d.Send("{\"cmd\":\"configure\",\"enabled\":true,\"corner\":\"br\",\"fontSize\":20,\"colorPreset\":\" Cyan \"}");
            var settings = (Dictionary<string, object>)d.WaitType("configured")["settings"];
            Assert.Equal("br", settings["corner"]);
            Assert.Equal(16, Convert.ToInt32(settings["fontSize"]));
            Assert.Equal("cyan", settings["colorPreset"]);
            // The reply alone is not enough: the settings must also be on disk, in compact JSON
            // with no space after the colon.
            string saved = File.ReadAllText(ConfigFile(d));
            Assert.Contains("\"corner\":\"br\"", saved);
        }
    }

    [Fact]
    public void Show_and_hide_map_and_unmap_the_overlay()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.WaitType("ready");
            d.Send("{\"cmd\":\"show\"}");
            Assert.Equal(true, d.WaitType("visibility")["visible"]);
            // The reply may arrive before the window changes, so the X map state is polled until
            // the overlay titled HW Monitor is viewable.
            Assert.True(WaitUntil(() => MapState("HW Monitor") == "IsViewable"));
            d.Send("{\"cmd\":\"hide\"}");
            Assert.Equal(false, d.WaitType("visibility")["visible"]);
            Assert.True(WaitUntil(() => MapState("HW Monitor") != "IsViewable"));
            Assert.Contains("\"visible\":false", File.ReadAllText(ConfigFile(d)));
        }
    }

    [Fact]
    public void Status_reports_cpu_ram_and_the_fps_of_a_running_target()
    {
        using (var game = StartFakeGame("HwTargetA"))
        using (var d = new DaemonProcess(Exe))
        {
            d.WaitType("ready");
            d.Send("{\"cmd\":\"configure\",\"enabled\":true,\"fpsAnyGame\":false,\"processNames\":[\"HwTargetA.exe\"]}");
            d.WaitType("configured");
            Dictionary<string, object> st = null;
            // Early samples can lack fps or CPU load, so status is asked for again until both are
            // present, within 15 s; st keeps the last reply for the checks below.
            Assert.True(WaitUntil(() =>
            {
                d.Send("{\"cmd\":\"status\"}");
                st = d.WaitType("status");
                return st["fps"] != null && st["cpuLoad"] != null;
            }, 15000));
            Assert.Equal("HwTargetA.exe", st["fpsApp"]);
            Assert.InRange(Convert.ToDouble(st["fps"]), 20, 80);
            // The core list must have one entry per logical processor; no GPU load is expected,
            // while presentMon is reported as true.
            Assert.Equal(Environment.ProcessorCount, ((ArrayList)st["cpuCoreLoads"]).Count);
            Assert.True(Convert.ToDouble(st["ramTotalGb"]) > 0);
            Assert.Null(st["gpuLoad"]);
            Assert.Equal(true, st["presentMon"]);
            game.Kill();
        }
    }

    [Fact]
    public void Overlay_draws_metric_text_and_the_fps_graph_lane()
    {
        using (var game = StartFakeGame("HwTargetB"))
        using (var d = new DaemonProcess(Exe))
        {
            d.WaitType("ready");
            d.Send("{\"cmd\":\"configure\",\"enabled\":true,\"visible\":true,\"corner\":\"tl\",\"fpsAnyGame\":false,\"processNames\":[\"HwTargetB.exe\"]}");
            d.WaitType("configured");
            Thread.Sleep(4000);
            string shot = Path.Combine(d.Home, "screen.png");
            Process.Start("import", "-window root -crop 400x400+0+0 \"" + shot + "\"").WaitForExit();
            game.Kill();
            using (var bmp = new Bitmap(shot))
            {
                var green = new bool[bmp.Width, bmp.Height];
                int textPixels = 0;
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        // A pixel counts as green when G is above 180, R below 140 and B below
                        // 120; green pixels in the top 40 rows count as text.
                        green[x, y] = c.G > 180 && c.R < 140 && c.B < 120;
                        if (green[x, y] && y < 40) textPixels++;
                    }
                // A graph line covers every column of its lane; text always leaves gaps.
                int longestRun = 0;
                // Bands 40 rows tall start every 4 rows from row 40 up to the last full band,
                // which in a 400-row image starts at row 360.
                for (int y0 = 40; y0 + 40 <= bmp.Height; y0 += 4)
                {
                    int run = 0;
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        bool any = false;
                        for (int y = y0; y < y0 + 40 && !any; y++) any = green[x, y];
                        run = any ? run + 1 : 0;
                        longestRun = Math.Max(longestRun, run);
                    }
                }
                Assert.True(textPixels > 50, "metric text drawn: " + textPixels);
                Assert.True(longestRun > 150, "graph line drawn: " + longestRun);
            }
        }
    }

    [Fact]
    public void An_edit_of_the_settings_file_is_picked_up()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.WaitType("ready");
            d.Send("{\"cmd\":\"configure\",\"enabled\":true,\"visible\":true}");
            d.WaitType("configured");
            // The file is rewritten behind the daemon's back, with corner mr and visible false, so
            // the daemon must notice the change on disk without any command.
            File.WriteAllText(ConfigFile(d), "{\"enabled\":true,\"visible\":false,\"corner\":\"mr\"}");
            Assert.True(WaitUntil(() =>
            {
                d.Send("{\"cmd\":\"status\"}");
                var s = (Dictionary<string, object>)d.WaitType("status")["settings"];
                // Equals compares the boxed values from the parsed reply by value, while == on
                // object would compare references and fail for the string.
                return Equals(s["corner"], "mr") && Equals(s["visible"], false);
            }));
        }
    }

    [Fact]
    public void Service_pipe_takes_commands_and_shutdown_ends_the_process()
    {
        using (var d = new DaemonProcess(Exe, "--service"))
        {
            Assert.Equal(true, d.WaitType("ready")["service"]);
            d.CloseInput();
            using (var client = new NamedPipeClientStream(".", "obleno-hw-monitor", PipeDirection.InOut))
            {
                client.Connect(10000);
                var reader = new StreamReader(client, Encoding.UTF8);
                // UTF8Encoding(false) writes no byte-order mark, so the first line starts directly
                // with its JSON; AutoFlush sends each line at once, otherwise ReadLine would wait
                // for a reply to a command still in the buffer.
                var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
                writer.WriteLine("{\"cmd\":\"ping\"}");
                Assert.Contains("pong", reader.ReadLine());
                writer.WriteLine("{\"cmd\":\"shutdown\"}");
                Assert.True(d.WaitExit(15000));
            }
        }
    }

    [Fact]
    public void Shutdown_ends_the_process()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.WaitType("ready");
            d.Send("{\"cmd\":\"shutdown\"}");
            Assert.True(d.WaitExit(15000));
        }
    }
}
