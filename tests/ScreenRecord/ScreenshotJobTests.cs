/*
 * Drives a separately launched daemon with JSON command lines and checks its frame and preview
 * replies. Each test starts one daemon, sends commands with Send, then blocks on WaitType or
 * WaitFor until a matching reply arrives, so sends and awaited replies must stay in step. The
 * image files the daemon writes are then reopened to check their real size and format.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

public class ScreenshotJobTests
{
    /// <summary>
    /// Reuses the settings tests' executable name, so both classes launch the same daemon.
    /// </summary>
    private const string Exe = SettingsAndOcrJobTests.Exe;

    [Fact]
    public void Grab_frame_writes_jpeg_and_png_at_the_asked_size()
    {
        using (var d = new DaemonProcess(Exe))
        {
            string jpg = Path.Combine(d.Home, "a.jpg"), png = Path.Combine(d.Home, "b.png");
            // maxWidth 500 shrinks the 1001x333 grab and keeps its aspect: 333 × 500 / 1001 ≈
            // 166.3, and the expected 166 means the fraction is dropped.
            d.Send("{\"cmd\":\"grab_frame\",\"x\":10,\"y\":20,\"width\":1001,\"height\":333,\"maxWidth\":500,\"path\":\"" + jpg + "\",\"reqId\":\"g\"}");
            var f = d.WaitType("frame");
            Assert.Equal(true, f["ok"]);
            Assert.Equal("g", f["reqId"]);
            Assert.Equal(500, f["width"]);
            Assert.Equal(166, f["height"]);
            // Reopening the written file checks the pixels on disk, not only the numbers in the
            // reply.
            using (var img = Image.FromFile(jpg)) Assert.Equal(new Size(500, 166), img.Size);

            // With no maxWidth and png as the format, the 64x48 grab is expected unscaled and
            // encoded as PNG.
            d.Send("{\"cmd\":\"grab_frame\",\"x\":0,\"y\":0,\"width\":64,\"height\":48,\"format\":\"png\",\"path\":\"" + png + "\"}");
            Assert.Equal(true, d.WaitType("frame")["ok"]);
            using (var img = Image.FromFile(png))
            {
                Assert.Equal(new Size(64, 48), img.Size);
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, img.RawFormat);
            }
        }
    }

    [Fact]
    public void Grab_frame_refuses_zero_size_unknown_windows_and_a_missing_game()
    {
        using (var d = new DaemonProcess(Exe))
        {
            // Each refusal is awaited before the next command is sent, so every code is read from
            // its own frame reply.
            d.Send("{\"cmd\":\"grab_frame\",\"x\":0,\"y\":0,\"width\":0,\"height\":100}");
            Assert.Equal("bad-rect", d.WaitType("frame")["code"]);
            d.Send("{\"cmd\":\"grab_frame\",\"windowTitle\":\"No Such Window\"}");
            Assert.Equal("window-not-found", d.WaitType("frame")["code"]);
            d.Send("{\"cmd\":\"grab_frame\",\"target\":\"game\"}");
            Assert.Equal("game-not-found", d.WaitType("frame")["code"]);
        }
    }

    [Fact]
    public void Preview_of_a_monitor_and_of_a_rectangle_until_stopped()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.Send("{\"cmd\":\"preview_start\",\"monitor\":0,\"maxWidth\":640,\"fps\":12}");
            Assert.Equal("preview_start", d.WaitType("ok")["cmd"]);
            var frame = d.WaitType("preview_frame");
            Assert.Equal(true, frame["ok"]);
            Assert.Equal(640, frame["width"]);
            // 640x360 assumes monitor 0 is 16:9; for example, 1920x1080 scaled by 640/1920 gives
            // 360.
            Assert.Equal(360, frame["height"]);
            Assert.True(File.Exists((string)frame["path"]));

            d.Send("{\"cmd\":\"preview_start\",\"x\":100,\"y\":100,\"width\":400,\"height\":300,\"maxWidth\":640}");
            d.WaitType("ok");
            // WaitFor skips leftover monitor frames until one that is 400 wide arrives; 400 is
            // under maxWidth 640, so the rectangle stays unscaled.
            var rect = d.WaitFor(m => Equals(m["type"], "preview_frame") && Equals(m["width"], 400));
            Assert.Equal(300, rect["height"]);
            using (var img = Image.FromFile((string)rect["path"])) Assert.Equal(400, img.Width);

            d.Send("{\"cmd\":\"preview_stop\"}");
            d.WaitFor(m => Equals(m["type"], "ok") && Equals(m["cmd"], "preview_stop"));
            // The pause lets frames already in flight drain, so the 1.5 s wait below catches only
            // frames sent after the stop.
            Thread.Sleep(500);
            Assert.Throws<TimeoutException>(() => d.WaitType("preview_frame", 1500));
        }
    }
}
