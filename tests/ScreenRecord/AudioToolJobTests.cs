/*
 * Runs audio commands against the screen-recording daemon. MakeVoice synthesises a test voice with
 * ffmpeg, and build_voice_profile turns it into a profile file. denoise_audio_file uses that
 * profile to clean a noisier copy, whose noise-only tail is then measured through Media. Replies
 * are matched by type and echo the reqId sent.
 */
using System;
using System.IO;
using Xunit;

public class AudioToolJobTests
{
    private const string Exe = SettingsAndOcrJobTests.Exe;

    /// <summary>A voiced tone with syllable-like pulses over white noise, 4 s at 48 kHz.</summary>
    internal static string MakeVoice(string dir, string name = "voice.wav", double noise = 0.005)
    {
        string path = Path.Combine(dir, name);
        // amix with normalize=0 adds the inputs without scaling; the 3 Hz tremolo at depth 0.9
        // cuts the tones into pulses before the noise is mixed in.
        Media.Run("ffmpeg", "-v error -y -f lavfi -i \"sine=f=180:d=4,volume=0.35\" -f lavfi -i \"sine=f=360:d=4,volume=0.2\" " +
            "-f lavfi -i \"anoisesrc=d=4:a=" + noise + ":c=white\" -filter_complex \"[0][1]amix=inputs=2:normalize=0,tremolo=f=3:d=0.9[v];[v][2]amix=inputs=2:normalize=0\" " +
            "-ar 48000 -ac 1 \"" + path + "\"");
        return path;
    }

    [Fact]
    public void Build_voice_profile_saves_a_readable_profile_and_refuses_silence()
    {
        using (var d = new DaemonProcess(Exe))
        {
            string voice = MakeVoice(d.Home), profile = Path.Combine(d.Home, "me.profile");
            d.Send("{\"cmd\":\"build_voice_profile\",\"path\":\"" + voice + "\",\"profilePath\":\"" + profile + "\",\"reqId\":\"v1\"}");
            var r = d.WaitType("voice_profile_result");
            Assert.Equal(true, r["ok"]);
            Assert.Equal("v1", r["reqId"]);
            Assert.NotNull(VoiceProfileIsolator.Load(profile));

            string silent = Path.Combine(d.Home, "silent.wav");
            // Two seconds of digital silence must be refused with reason sample-silent.
            Media.Run("ffmpeg", "-v error -y -f lavfi -i anullsrc=r=48000:cl=mono -t 2 \"" + silent + "\"");
            d.Send("{\"cmd\":\"build_voice_profile\",\"path\":\"" + silent + "\"}");
            Assert.Equal("sample-silent", d.WaitType("voice_profile_result")["reason"]);
        }
    }

    [Theory]
    [InlineData("voice", "voice")]
    [InlineData("deepfilter", "ffmpeg")]
    [InlineData("ffmpeg", "ffmpeg")]
    public void Denoise_audio_file_keeps_the_length_and_lowers_the_noise(string mode, string used)
    {
        using (var d = new DaemonProcess(Exe))
        {
            string voice = MakeVoice(d.Home), profile = Path.Combine(d.Home, "me.profile");
            d.Send("{\"cmd\":\"build_voice_profile\",\"path\":\"" + voice + "\",\"profilePath\":\"" + profile + "\"}");
            d.WaitType("voice_profile_result");
            // The same voice under louder noise, with a noise-only tail to measure.
            string noisy = Path.Combine(d.Home, "noisy.wav"), cleaned = Path.Combine(d.Home, "clean.wav");
            string loud = MakeVoice(d.Home, "loud.wav", 0.01);
            // The result is 4 s of voice followed by 2 s of noise alone, 6 s or 288000 samples at
            // 48 kHz.
            Media.Run("ffmpeg", "-v error -y -i \"" + loud + "\" -f lavfi -i \"anoisesrc=d=2:a=0.01:c=white\" " +
                "-filter_complex \"[1]aresample=48000[n];[0][n]concat=n=2:v=0:a=1\" -ac 1 -ar 48000 \"" + noisy + "\"");
            d.Send("{\"cmd\":\"denoise_audio_file\",\"path\":\"" + noisy + "\",\"outPath\":\"" + cleaned + "\",\"mode\":\"" + mode +
                   "\",\"profilePath\":\"" + profile + "\",\"noise\":80}");
            var r = d.WaitType("denoise_file_result", 60000);
            Assert.Equal(true, r["ok"]);
            Assert.Equal(used, r["mode"]);
            float[] before = Media.Pcm(noisy), after = Media.Pcm(cleaned);
            // 2400 samples is 50 ms of slack at 48 kHz.
            Assert.InRange(after.Length, before.Length - 2400, before.Length + 2400);
            // 4 * 48000 + 12000 = 204000 starts 0.25 s into the noise tail and the range stops
            // 0.25 s before the end, keeping edges out of the RMS; the cleaned tail must fall
            // below 70% of the noisy one.
            int tail = 4 * 48000 + 12000;
            Assert.True(Media.Rms(after, tail, before.Length - 12000) < 0.7 * Media.Rms(before, tail, before.Length - 12000));
        }
    }

    [Fact]
    public void Denoise_audio_file_refuses_a_missing_input()
    {
        using (var d = new DaemonProcess(Exe))
        {
            d.Send("{\"cmd\":\"denoise_audio_file\",\"path\":\"" + Path.Combine(d.Home, "gone.wav") + "\",\"reqId\":\"x\"}");
            var r = d.WaitType("denoise_file_result");
            Assert.Equal(false, r["ok"]);
            Assert.Equal("input-missing", r["reason"]);
            Assert.Equal("x", r["reqId"]);
        }
    }
}
