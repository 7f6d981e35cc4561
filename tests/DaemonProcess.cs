using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// Starts a built daemon under mono the README's way, writes JSON command lines to its stdin and
/// collects the JSON lines it writes back.
/// </summary>
internal sealed class DaemonProcess : IDisposable
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private readonly Process _proc;
    private readonly BlockingCollection<Dictionary<string, object>> _lines = new BlockingCollection<Dictionary<string, object>>();

    public string Home { get; }

    public static string RepoRoot
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "README.md"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    public DaemonProcess(string exeName, string args = "", Dictionary<string, string> env = null, string home = null)
    {
        Home = home ?? Path.Combine(Path.GetTempPath(), "daemon-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName) + "\" " + args)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        psi.EnvironmentVariables["OBLENO_PRESENTMON"] = Path.Combine(RepoRoot, "stubs", "PresentMon", "PresentMon");
        psi.EnvironmentVariables["RMRP_FFMPEG"] = Path.Combine(RepoRoot, "stubs", "ffmpeg", "ffmpeg");
        psi.EnvironmentVariables["OBLENO_REC_ENCODER"] = "libx264";
        psi.EnvironmentVariables["OBLENO_REC_WORK"] = Path.Combine(Home, "work");
        if (string.IsNullOrEmpty(psi.EnvironmentVariables["DISPLAY"])) psi.EnvironmentVariables["DISPLAY"] = ":99";
        if (env != null)
            foreach (var kv in env)
                if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key); else psi.EnvironmentVariables[kv.Key] = kv.Value;
        _proc = Process.Start(psi);
        _proc.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null) return;
            string line = e.Data.Trim('\uFEFF', ' ');
            if (!line.StartsWith("{")) return;
            try { _lines.Add(Json.Deserialize<Dictionary<string, object>>(line)); } catch { }
        };
        _proc.ErrorDataReceived += (s, e) => { };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
    }

    public void Send(string jsonLine)
    {
        _proc.StandardInput.WriteLine(jsonLine);
        _proc.StandardInput.Flush();
    }

    public void CloseInput() => _proc.StandardInput.Close();

    /// <summary>The next reply that matches, skipping others; throws after the timeout.</summary>
    public Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> match, int timeoutMs = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            Dictionary<string, object> msg;
            if (_lines.TryTake(out msg, 200) && match(msg)) return msg;
        }
        throw new TimeoutException("no matching reply within " + timeoutMs + " ms");
    }

    public Dictionary<string, object> WaitType(string type, int timeoutMs = 20000) =>
        WaitFor(m => Equals(m["type"], type), timeoutMs);

    public bool WaitExit(int timeoutMs) => _proc.WaitForExit(timeoutMs);

    public void Dispose()
    {
        try { if (!_proc.HasExited) _proc.Kill(); } catch { }
        try { _proc.WaitForExit(3000); } catch { }
        _proc.Dispose();
    }
}
