/*
 * Checks the daemon's startup announcement, ping and unknown-command handling, status and
 * unprompted state lines, settings persistence and reload, text recognition on an image, and both
 * exit commands. Each test launches the daemon in its own home folder through DaemonProcess and
 * exchanges JSON lines with it. The settings tests also read or overwrite the settings file whose
 * path ConfigFile builds from that home.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

public class SettingsAndOcrJobTests
{
    /// <summary>
    /// Internal so that the screenshot tests reuse the same executable name.
    /// </summary>
    internal const string Exe = "ScreenRecordDaemon.exe";

    /// <summary>
    /// Builds the expected settings path under each daemon's home; tests compare it with the paths
    /// the daemon reports and also write to it directly.
    /// </summary>
    internal static string ConfigFile(DaemonProcess d) =>
        Path.Combine(d.Home, ".config", "OBLENO Law Helper", "capture-config.json");

    [Fact]
    public void Ready_names_backend_work_dir_and_settings_file()
    {
        using (var d = new DaemonProcess(Exe))
        {
            // The ready line names the capture backend, the settings path and a work folder under
            // the same home.
            var ready = d.WaitType("ready");
            Assert.Equal("ffmpeg-ddagrab", ready["backend"]);
            Assert.Equal(ConfigFile(d), ready["configPath"]);
            Assert.Equal(Path.Combine(d.Home, "work"), ready["workDir"]);
        }
    }

    [Fact]
    public void Ping_pong_and_unknown_command()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.Send("{\"cmd\":\"ping\"}");
            d.WaitType("pong");
            d.Send("{\"cmd\":\"fly\"}");
            // An unknown command name comes back in message, with the code unknown-cmd.
            var err = d.WaitType("error");
            Assert.Equal("unknown-cmd", err["code"]);
            Assert.Equal("fly", err["message"]);
        }
    }

    [Fact]
    public void Status_answers_and_state_lines_come_by_themselves()
    {
        using (var d = new DaemonProcess(Exe))
        {
            // A state line is awaited before any status is sent, which shows the daemon emits them
            // on its own within 5 seconds.
            d.WaitType("state", 5000);
            d.Send("{\"cmd\":\"status\"}");
            var st = d.WaitType("state");
            Assert.Equal(false, st["recording"]);
            Assert.Equal("idle", st["mode"]);
            Assert.Equal("ffmpeg-ddagrab", st["backend"]);
        }
    }

    [Fact]
    public void Configure_saves_and_get_config_returns_the_merged_settings()
    {
        using (var d = new DaemonProcess(Exe))
        {
            // The second configure carries only bitrate, yet get_config must still show fps 144,
            // so settings are merged rather than replaced, and the cmd key itself is not stored.
            d.Send("{\"cmd\":\"configure\",\"fps\":144,\"videoCodec\":\"HEVC\"}");
            Assert.Equal("configure", d.WaitType("ok")["cmd"]);
            d.Send("{\"cmd\":\"configure\",\"bitrate\":5000}");
            d.WaitType("ok");
            d.Send("{\"cmd\":\"get_config\"}");
            var cfg = d.WaitType("config");
            Assert.Equal(ConfigFile(d), cfg["path"]);
            var data = (Dictionary<string, object>)cfg["data"];
            Assert.Equal(144, data["fps"]);
            Assert.Equal(5000, data["bitrate"]);
            Assert.False(data.ContainsKey("cmd"));
        }
    }

    [Fact]
    public void Reload_config_applies_an_edited_file()
    {
        using (var d = new DaemonProcess(Exe, env: new Dictionary<string, string> { { "OBLENO_REC_ENCODER", null } }))
        {
            d.WaitType("ready");
            d.Send("{\"cmd\":\"status\"}");
            string before = (string)d.WaitType("state")["encoder"];
            // Writes the settings file directly, bypassing configure; after reload_config, the
            // encoder reported in state must differ from the one read before.
            File.WriteAllText(ConfigFile(d), "{\"videoCodec\":\"hevc\",\"quality\":\"low\"}");
            d.Send("{\"cmd\":\"reload_config\"}");
            var ok = d.WaitType("ok");
            Assert.Equal("reload_config", ok["cmd"]);
            d.Send("{\"cmd\":\"status\"}");
            string after = (string)d.WaitType("state")["encoder"];
            Assert.NotEqual(before, after);
        }
    }

    [Fact]
    public void Ocr_reads_text_from_an_image_and_refuses_bad_paths()
    {
        using (var d = new DaemonProcess(Exe))
        {
            string png = Path.Combine(d.Home, "text.png");
            // Renders the phrase in black on white with an external image tool, so recognition has
            // known text to find.
            Media.Run("convert", "-size 420x120 xc:white -font DejaVu-Sans -pointsize 40 -fill black -annotate +20+75 \"Replay 2048\" \"" + png + "\"");
            d.Send("{\"cmd\":\"ocr_image\",\"path\":\"" + png + "\",\"lang\":\"en\",\"reqId\":\"r1\"}");
            var res = d.WaitType("ocr_result");
            Assert.Equal(true, res["ok"]);
            Assert.Equal("r1", res["reqId"]);
            Assert.Contains("Replay 2048", (string)res["text"]);

            // An empty path and a path to a file that does not exist give different reasons:
            // bad-path and ocr-file-missing.
            d.Send("{\"cmd\":\"ocr_image\",\"path\":\"\"}");
            Assert.Equal("bad-path", d.WaitType("ocr_result")["reason"]);
            d.Send("{\"cmd\":\"ocr_image\",\"path\":\"" + png + ".gone\"}");
            Assert.Equal("ocr-file-missing", d.WaitType("ocr_result")["reason"]);
        }
    }

    [Fact]
    public void Shutdown_and_quit_end_the_process()
    {
        // Each of the two commands gets a fresh daemon.
        foreach (string cmd in new[] { "shutdown", "quit" })
            using (var d = new DaemonProcess(Exe))
            {
                d.WaitType("ready");
                d.Send("{\"cmd\":\"" + cmd + "\"}");
                // A ping sent after the exit command must not keep the process alive; WaitExit
                // allows 15 seconds, and the command name labels any failure.
                d.Send("{\"cmd\":\"ping\"}");
                Assert.True(d.WaitExit(15000), cmd);
            }
    }
}
