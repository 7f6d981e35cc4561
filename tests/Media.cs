/*
 * Wraps the ffmpeg and ffprobe tools so tests can measure what daemons wrote: Run executes a tool
 * and returns its stdout, and Probe and Pcm build on it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

/// <summary>ffprobe and ffmpeg from the machine, for reading what the daemons wrote and making input.</summary>
internal static class Media
{
    public static string Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            // Standard error is drained asynchronously while stdout is read, so a tool filling one
            // pipe cannot stall on the other; a nonzero exit throws with the error text.
            var err = p.StandardError.ReadToEndAsync();
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(exe + " " + args + ": " + err.Result);
            return text;
        }
    }

    /// <summary>Width and height of the first video stream and the container's duration.</summary>
    public static (int Width, int Height, double Duration) Probe(string path)
    {
        // csv=p=0 prints bare values such as 1280,720, which split on the comma.
        string[] v = Run("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"" + path + "\"")
            .Trim().Split(',');
        string d = Run("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + path + "\"").Trim();
        return (int.Parse(v[0]), int.Parse(v[1]), double.Parse(d, CultureInfo.InvariantCulture));
    }

    /// <summary>Samples of a file as 48 kHz mono floats.</summary>
    public static float[] Pcm(string path)
    {
        string raw = path + ".f32";
        Run("ffmpeg", "-v error -y -i \"" + path + "\" -ac 1 -ar 48000 -f f32le \"" + raw + "\"");
        byte[] b = File.ReadAllBytes(raw);
        var f = new float[b.Length / 4];
        // Each float takes four bytes of the f32le output; a trailing partial float is dropped by
        // the division above.
        Buffer.BlockCopy(b, 0, f, 0, f.Length * 4);
        File.Delete(raw);
        return f;
    }

    public static double Rms(float[] pcm, int from, int to)
    {
        double sum = 0;
        for (int i = from; i < to; i++) sum += pcm[i] * (double)pcm[i];
        // to is exclusive, and an empty range divides by 1 and gives 0.
        return Math.Sqrt(sum / Math.Max(1, to - from));
    }
}
