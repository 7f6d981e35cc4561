using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// Persists capture settings as JSON in %APPDATA%\OBLENO Law Helper\capture-config.json, beside
/// the hardware monitor's settings. Saved keys merge over the stored ones; the stored dictionary
/// becomes a RecordConfig through ScreenRecordDaemon.MergeConfigPublic.
/// </summary>
internal static class CaptureConfigStore
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private static readonly object Gate = new object();
    /// <summary>Command keys that belong to one request, not to the settings.</summary>
    private static readonly string[] Transient = { "cmd", "path", "reqId", "savedAtUtc" };
    private static string _path;

    public static string ConfigPath
    {
        get
        {
            if (!string.IsNullOrEmpty(_path)) return _path;
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(roaming, "OBLENO Law Helper");
            try { Directory.CreateDirectory(dir); } catch { /* ignore */ }
            _path = Path.Combine(dir, "capture-config.json");
            return _path;
        }
    }

    /// <summary>Defaults when the file is missing or unreadable; never throws.</summary>
    public static RecordConfig LoadOrDefault()
    {
        return ScreenRecordDaemon.MergeConfigPublic(ReadRaw());
    }

    /// <summary>The stored settings as saved, or an empty dictionary.</summary>
    public static Dictionary<string, object> ReadRaw()
    {
        lock (Gate)
        {
            try
            {
                string p = ConfigPath;
                if (!File.Exists(p)) return new Dictionary<string, object>();
                string json = File.ReadAllText(p);
                if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
                return Json.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[config] load failed: " + e.Message);
                return new Dictionary<string, object>();
            }
        }
    }

    /// <summary>Merge a command's keys over the stored settings and persist them.</summary>
    public static void SaveFromDict(Dictionary<string, object> cmd)
    {
        if (cmd == null) return;
        lock (Gate)
        {
            try
            {
                Dictionary<string, object> dict = ReadRaw();
                foreach (var kv in cmd)
                    if (Array.IndexOf(Transient, kv.Key) < 0) dict[kv.Key] = kv.Value;
                dict["savedAtUtc"] = DateTime.UtcNow.ToString("o");
                string p = ConfigPath;
                string dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(p, Json.Serialize(dict));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[config] save failed: " + e.Message);
            }
        }
    }
}
