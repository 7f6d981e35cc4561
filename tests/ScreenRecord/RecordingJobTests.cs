/*
 * Records the screen through the daemon and checks the files with ffprobe. Each test sends start
 * and stop commands and waits for a state message past a time threshold. It then probes the saved
 * MP4 for size and duration. RecordAndCheck holds that sequence in two forms, so one test can
 * reuse a daemon after a failed start. Window tests open an xmessage window of known size under a
 * unique title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

public class RecordingJobTests
{
    private const string Exe = SettingsAndOcrJobTests.Exe;

    /// <summary>
    /// Doubles each backslash so a Windows path stays valid inside the hand-built JSON strings.
    /// </summary>
    private static string Q(string path) => path.Replace("\\", "\\\\");

    [Fact]
    public void Buffer_fills_saves_a_replay_and_stops()
    {
        // A home (so a work folder) with a non-Latin name, as in a user profile named in Cyrillic.
        using (var d = new DaemonProcess(Exe, home: Path.Combine(Path.GetTempPath(), "запись-" + Guid.NewGuid().ToString("N"))))
        {
            // Saving before any buffer has started is expected to fail with save-failed.
            d.Send("{\"cmd\":\"save_replay\",\"path\":\"" + Q(Path.Combine(d.Home, "none.mp4")) + "\"}");
            Assert.Equal("save-failed", d.WaitType("error")["code"]);

            d.Send("{\"cmd\":\"start_buffer\",\"minutes\":1,\"segmentSeconds\":2,\"captureAudio\":false}");
            Assert.Equal("start_buffer", d.WaitType("ok")["cmd"]);
            // Waits for 6 s reported buffered, three times the 2 s segment length, before any
            // replay is saved.
            var st = d.WaitFor(m => Equals(m["type"], "state") && Convert.ToDouble(m["secondsBuffered"]) >= 6);
            Assert.Equal(true, st["buffering"]);
            Assert.Equal("buffer", st["mode"]);
            Assert.Equal("gdigrab-desktop", st["captureInput"]);
            Assert.True(Convert.ToInt64(st["bufferBytes"]) > 0);

            d.Send("{\"cmd\":\"save_replay\",\"path\":\"\"}");
            Assert.Equal("bad-path", d.WaitType("error")["code"]);
            string replay = Path.Combine(d.Home, "out", "replay.mp4");
            d.Send("{\"cmd\":\"save_replay\",\"path\":\"" + Q(replay) + "\"}");
            var saved = d.WaitType("saved");
            Assert.Equal("replay", saved["kind"]);
            var probe = Media.Probe(replay);
            Assert.Equal(1280, probe.Width);
            // The replay length depends on how much was buffered when saving, hence the wide 3 to
            // 14 s range.
            Assert.InRange(probe.Duration, 3, 14);

            d.Send("{\"cmd\":\"stop_buffer\"}");
            Assert.Equal("stop_buffer", d.WaitType("ok")["cmd"]);
            d.Send("{\"cmd\":\"status\"}");
            Assert.Equal(false, d.WaitType("state")["buffering"]);
        }
    }

    private static void RecordAndCheck(string extraJson, int width, int height, string input)
    {
        using (var d = new DaemonProcess(Exe)) RecordAndCheck(d, extraJson, width, height, input);
    }

    private static void RecordAndCheck(DaemonProcess d, string extraJson, int width, int height, string input)
    {
        string path = Path.Combine(d.Home, "rec.mp4");
        d.Send("{\"cmd\":\"start_recording\",\"path\":\"" + Q(path) + "\",\"captureAudio\":false" + extraJson + "}");
        Assert.Equal("start_recording", d.WaitType("ok")["cmd"]);
        // Stop is sent only after 2 s have been recorded, so the file is long enough for the
        // duration checks below.
        var st = d.WaitFor(m => Equals(m["type"], "state") && Convert.ToDouble(m["secondsRecording"]) >= 2);
        Assert.Equal(true, st["recording"]);
        Assert.Equal(input, st["captureInput"]);
        Assert.Equal(true, st["captureHealthy"]);
        d.Send("{\"cmd\":\"stop_recording\"}");
        var saved = d.WaitType("saved");
        Assert.Equal("recording", saved["kind"]);
        Assert.True(Convert.ToDouble(saved["durationSec"]) >= 2);
        var probe = Media.Probe(path);
        Assert.Equal(width, probe.Width);
        Assert.Equal(height, probe.Height);
        Assert.True(probe.Duration >= 1.5);
    }

    [Fact]
    public void Records_the_whole_screen() => RecordAndCheck("", 1280, 720, "gdigrab-desktop");

    [Fact]
    public void Records_all_monitors() => RecordAndCheck(",\"monitor\":-1", 1280, 720, "gdigrab-desktop");

    [Fact]
    public void Records_a_region_at_its_size() =>
        RecordAndCheck(",\"cropX\":100,\"cropY\":40,\"cropW\":321,\"cropH\":240", 320, 240, "region");

    [Fact]
    public void Records_a_window_through_the_fallback_chain()
    {
        using (var win = System.Diagnostics.Process.Start("xmessage", "-title RecWindowJob -geometry 300x200+40+40 target"))
        {
            // The pause gives xmessage time to map its window before the daemon looks it up by
            // title; finally kills it even when an assertion fails.
            Thread.Sleep(800);
            try { RecordAndCheck(",\"videoSource\":\"window\",\"windowTitle\":\"RecWindowJob\"", 300, 200, "gdigrab-title"); }
            finally { win.Kill(); }
        }
    }

    [Fact]
    public void Recording_without_a_path_is_refused()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.Send("{\"cmd\":\"start_recording\",\"captureAudio\":false}");
            Assert.Equal("bad-path", d.WaitType("error")["code"]);
        }
    }

    [Fact]
    public void A_capture_that_writes_nothing_fails_to_start_and_the_next_window_recording_keeps_its_source()
    {
        using (var d = new DaemonProcess(Exe))
        {
            // A region at 5000,5000 lies beyond the 1280x720 screen the other tests record, so the
            // start must fail with start-failed and a Russian message.
            d.Send("{\"cmd\":\"start_recording\",\"path\":\"" + Q(Path.Combine(d.Home, "off.mp4")) +
                   "\",\"captureAudio\":false,\"cropX\":5000,\"cropY\":5000,\"cropW\":320,\"cropH\":240}");
            var err = d.WaitFor(m => Equals(m["type"], "error") && Equals(m["code"], "start-failed"));
            Assert.Contains("Запись", (string)err["message"]);

            using (var win = System.Diagnostics.Process.Start("xmessage", "-title RecAfterFail -geometry 300x200+40+40 target"))
            {
                Thread.Sleep(800);
                // The same daemon then records a window, which must still report gdigrab-title as
                // its input after that failure.
                try { RecordAndCheck(d, ",\"videoSource\":\"window\",\"windowTitle\":\"RecAfterFail\"", 300, 200, "gdigrab-title"); }
                finally { win.Kill(); }
            }
        }
    }

    [Fact]
    public void Without_ffmpeg_the_refusing_backend_answers_ffmpeg_missing()
    {
        // RMRP_FFMPEG is given a null value for the daemon, which must then pick a backend that
        // refuses with ffmpeg-missing.
        using (var d = new DaemonProcess(Exe, env: new Dictionary<string, string> { { "RMRP_FFMPEG", null } }))
        {
            Assert.Equal("stub-missing-ffmpeg", d.WaitType("ready")["backend"]);
            d.Send("{\"cmd\":\"start_buffer\"}");
            Assert.Equal("ffmpeg-missing", d.WaitType("error")["code"]);
        }
    }

    [Fact]
    public void Service_mode_keeps_running_after_stdin_closes()
    {
        using (var d = new DaemonProcess(Exe, "--service"))
        {
            Assert.Equal(true, d.WaitType("ready")["service"]);
            d.CloseInput();
            // Still running 2 s after stdin closes, the service daemon must keep sending state
            // messages.
            Assert.False(d.WaitExit(2000));
            d.WaitType("state");
        }
    }
}
