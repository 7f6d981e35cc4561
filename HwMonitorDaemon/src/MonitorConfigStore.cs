/*
 * Loads, merges and saves overlay settings as a flat JSON object, with file access guarded by one
 * shared lock. LoadOrDefault reads the file into a string-keyed dictionary and passes it to
 * FromDict, which starts from a fresh MonitorConfig and applies MergeInto. Save goes the other way
 * through ToDict and adds a savedAtUtc entry. SaveFromDict combines the two: it loads the stored
 * settings, merges a partial dictionary over them and writes the result. Load and save failures
 * are logged to standard error instead of being thrown, and a failed load returns defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// Persists HW-monitor overlay settings as JSON in %APPDATA%\RMRP Law Helper\hw-monitor-config.json.
/// </summary>
internal static class MonitorConfigStore {
    /// <summary>
    /// MaxJsonLength is raised to int.MaxValue so the serializer's default length limit does not
    /// reject a large file.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Gate serializes LoadOrDefault and Save, so within this process a read never overlaps a write
    /// from another thread.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Holds the resolved file path after the first ConfigPath call and stays null until then.
    /// </summary>
    private static string _path;

    /// <summary>
    /// Resolves the config file under the roaming application-data folder on first use and caches
    /// it. A failed directory creation is ignored here because Save creates the directory again
    /// before it writes.
    /// </summary>
    public static string ConfigPath {
        get {
            if (!string.IsNullOrEmpty(_path)) return _path;
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(roaming, "OBLENO Law Helper");
            try { Directory.CreateDirectory(dir); } catch { /* ignore */ }
            _path = Path.Combine(dir, "hw-monitor-config.json");
            return _path;
        }
    }

    public static MonitorConfig LoadOrDefault() {
        lock (Gate) {
            try {
                string p = ConfigPath;
                // A missing, blank or JSON-null file yields a fresh MonitorConfig with its own
                // defaults instead of an error.
                if (!File.Exists(p)) return new MonitorConfig();
                string json = File.ReadAllText(p);
                if (string.IsNullOrWhiteSpace(json)) return new MonitorConfig();
                // JSON that is not an object, or text that fails to parse, ends in the catch below
                // and also yields defaults.
                var dict = Json.Deserialize<Dictionary<string, object>>(json);
                if (dict == null) return new MonitorConfig();
                return FromDict(dict);
            } catch (Exception e) {
                Console.Error.WriteLine("[hw-config] load failed: " + e.Message);
                return new MonitorConfig();
            }
        }
    }

    /// <summary>Persist the overlay settings with a save timestamp.</summary>
    public static void Save(MonitorConfig cfg) {
        // A null config is ignored without logging.
        if (cfg == null) return;
        lock (Gate) {
            try {
                var dict = ToDict(cfg);
                // savedAtUtc is written as an ISO 8601 round-trip string. MergeInto has no branch
                // for this key, so it is never read back into MonitorConfig.
                dict["savedAtUtc"] = DateTime.UtcNow.ToString("o");
                string p = ConfigPath;
                string dir = Path.GetDirectoryName(p);
                // The directory is created again here because ConfigPath tries only once and
                // swallows errors. CreateDirectory does nothing when the directory already exists.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // WriteAllText replaces the whole file, so each save rewrites every field from
                // ToDict.
                File.WriteAllText(p, Json.Serialize(dict));
            } catch (Exception e) {
                Console.Error.WriteLine("[hw-config] save failed: " + e.Message);
            }
        }
    }

    /// <summary>Merge a partial dict over the stored config and persist it.</summary>
    public static void SaveFromDict(Dictionary<string, object> dict) {
        // Keys absent from dict keep their stored values, so a caller can send only what changes.
        // For example, {"opacity":0.8} rewrites the file with only the opacity and the save stamp
        // altered.
        if (dict == null) return;
        MonitorConfig cur = LoadOrDefault();
        MergeInto(cur, dict);
        Save(cur);
    }

    /// <summary>
    /// Builds a config from the defaults plus any recognized keys in dict. Unknown keys such as
    /// savedAtUtc are skipped.
    /// </summary>
    public static MonitorConfig FromDict(Dictionary<string, object> dict) {
        var cfg = new MonitorConfig();
        MergeInto(cfg, dict);
        return cfg;
    }

    /// <summary>
    /// Emits every setting under its JSON key. A null ProcessNames is written as an empty array,
    /// which MergeInto ignores on the next load, so the default process list comes back.
    /// </summary>
    public static Dictionary<string, object> ToDict(MonitorConfig cfg) {
        return new Dictionary<string, object> {
            { "enabled", cfg.Enabled },
            { "visible", cfg.Visible },
            { "corner", cfg.Corner },
            { "opacity", cfg.Opacity },
            { "layout", cfg.Layout },
            { "colorPreset", cfg.ColorPreset },
            { "fontSize", cfg.FontSize },
            { "showFps", cfg.ShowFps },
            { "showDisplayFps", cfg.ShowDisplayFps },
            { "showFrameGen", cfg.ShowFrameGen },
            { "showFrametime", cfg.ShowFrametime },
            { "showFpsLows", cfg.ShowFpsLows },
            { "showFpsGraph", cfg.ShowFpsGraph },
            { "showFps1Graph", cfg.ShowFps1Graph },
            { "showFps01Graph", cfg.ShowFps01Graph },
            { "showCpu", cfg.ShowCpu },
            { "showCpuCores", cfg.ShowCpuCores },
            { "showCpuClock", cfg.ShowCpuClock },
            { "showCpuPower", cfg.ShowCpuPower },
            { "showCpuFan", cfg.ShowCpuFan },
            { "showCpuName", cfg.ShowCpuName },
            { "showGpu", cfg.ShowGpu },
            { "showGpuClock", cfg.ShowGpuClock },
            { "showGpuPower", cfg.ShowGpuPower },
            { "showGpuFan", cfg.ShowGpuFan },
            { "showGpuName", cfg.ShowGpuName },
            { "showGpuHotspot", cfg.ShowGpuHotspot },
            { "showGpuMemTemp", cfg.ShowGpuMemTemp },
            { "showVram", cfg.ShowVram },
            { "showRam", cfg.ShowRam },
            { "showCommit", cfg.ShowCommit },
            { "showTemps", cfg.ShowTemps },
            { "visibleInCapture", cfg.VisibleInCapture },
            { "showBackground", cfg.ShowBackground },
            { "requireTargetProcess", cfg.RequireTargetProcess },
            { "fpsAnyGame", cfg.FpsAnyGame },
            { "processNames", cfg.ProcessNames ?? new string[0] }
        };
    }

    /// <summary>
    /// Applies only the keys present in dict and validates each one. Most invalid or unconvertible
    /// values leave the current field unchanged, while layout and colorPreset fall back to fixed
    /// values; no single bad value stops the rest of the merge.
    /// </summary>
    public static void MergeInto(MonitorConfig cfg, Dictionary<string, object> dict) {
        if (cfg == null || dict == null) return;

        if (dict.ContainsKey("enabled")) cfg.Enabled = ToBool(dict["enabled"], cfg.Enabled);
        if (dict.ContainsKey("visible")) cfg.Visible = ToBool(dict["visible"], cfg.Visible);
        if (dict.ContainsKey("corner")) {
            // A null value falls back to the current corner. Codes are compared case-sensitively,
            // so "TL" is rejected and the old corner stays.
            string c = Convert.ToString(dict["corner"] ?? cfg.Corner);
            if (IsCorner(c)) cfg.Corner = c;
        }
        if (dict.ContainsKey("opacity")) {
            try {
                // Opacity must lie between 0.3 and 1.0 inclusive. A value of 0.8 is stored, while
                // 0.2, 1.5 or a non-numeric string leaves the old value.
                double o = Convert.ToDouble(dict["opacity"]);
                if (o >= 0.3 && o <= 1.0) cfg.Opacity = o;
            } catch { /* ignore */ }
        }
        if (dict.ContainsKey("layout")) {
            string l = Convert.ToString(dict["layout"] ?? cfg.Layout);
            // Anything other than "inline" in any case becomes "rows". For example, "Inline"
            // becomes "inline" and "grid" becomes "rows".
            cfg.Layout = string.Equals(l, "inline", StringComparison.OrdinalIgnoreCase) ? "inline" : "rows";
        }
        if (dict.ContainsKey("colorPreset"))
            cfg.ColorPreset = NormalizeColorPreset(Convert.ToString(dict["colorPreset"] ?? cfg.ColorPreset));
        if (dict.ContainsKey("fontSize")) {
            try {
                // Sizes above 16 are clamped to 16, sizes from 10 to 16 are taken as they are, and
                // sizes below 10 are ignored. So 20 gives 16, 12.5 stays 12.5, and 8 leaves the
                // field unchanged.
                double fs = Convert.ToDouble(dict["fontSize"]);
                if (fs > 16d) cfg.FontSize = 16d;
                else if (fs >= 10d) cfg.FontSize = fs;
            } catch { /* ignore */ }
        }
        if (dict.ContainsKey("showFps")) cfg.ShowFps = ToBool(dict["showFps"], cfg.ShowFps);
        if (dict.ContainsKey("showDisplayFps")) cfg.ShowDisplayFps = ToBool(dict["showDisplayFps"], cfg.ShowDisplayFps);
        if (dict.ContainsKey("showFrameGen")) cfg.ShowFrameGen = ToBool(dict["showFrameGen"], cfg.ShowFrameGen);
        if (dict.ContainsKey("showFrametime")) cfg.ShowFrametime = ToBool(dict["showFrametime"], cfg.ShowFrametime);
        if (dict.ContainsKey("showFpsLows")) cfg.ShowFpsLows = ToBool(dict["showFpsLows"], cfg.ShowFpsLows);
        if (dict.ContainsKey("showFpsGraph")) cfg.ShowFpsGraph = ToBool(dict["showFpsGraph"], cfg.ShowFpsGraph);
        if (dict.ContainsKey("showFps1Graph")) cfg.ShowFps1Graph = ToBool(dict["showFps1Graph"], cfg.ShowFps1Graph);
        if (dict.ContainsKey("showFps01Graph")) cfg.ShowFps01Graph = ToBool(dict["showFps01Graph"], cfg.ShowFps01Graph);
        if (dict.ContainsKey("showCpu")) cfg.ShowCpu = ToBool(dict["showCpu"], cfg.ShowCpu);
        if (dict.ContainsKey("showCpuCores")) cfg.ShowCpuCores = ToBool(dict["showCpuCores"], cfg.ShowCpuCores);
        // CPU clock, power and fan keys always switch those widgets off.
        if (dict.ContainsKey("showCpuClock")) cfg.ShowCpuClock = false;
        if (dict.ContainsKey("showCpuPower")) cfg.ShowCpuPower = false;
        if (dict.ContainsKey("showCpuFan")) cfg.ShowCpuFan = false;
        if (dict.ContainsKey("showCpuName")) cfg.ShowCpuName = ToBool(dict["showCpuName"], cfg.ShowCpuName);
        if (dict.ContainsKey("showGpu")) cfg.ShowGpu = ToBool(dict["showGpu"], cfg.ShowGpu);
        if (dict.ContainsKey("showGpuClock")) cfg.ShowGpuClock = ToBool(dict["showGpuClock"], cfg.ShowGpuClock);
        if (dict.ContainsKey("showGpuPower")) cfg.ShowGpuPower = ToBool(dict["showGpuPower"], cfg.ShowGpuPower);
        if (dict.ContainsKey("showGpuFan")) cfg.ShowGpuFan = ToBool(dict["showGpuFan"], cfg.ShowGpuFan);
        if (dict.ContainsKey("showGpuName")) cfg.ShowGpuName = ToBool(dict["showGpuName"], cfg.ShowGpuName);
        if (dict.ContainsKey("showGpuHotspot")) cfg.ShowGpuHotspot = ToBool(dict["showGpuHotspot"], cfg.ShowGpuHotspot);
        if (dict.ContainsKey("showGpuMemTemp")) cfg.ShowGpuMemTemp = ToBool(dict["showGpuMemTemp"], cfg.ShowGpuMemTemp);
        if (dict.ContainsKey("showVram")) cfg.ShowVram = ToBool(dict["showVram"], cfg.ShowVram);
        if (dict.ContainsKey("showRam")) cfg.ShowRam = ToBool(dict["showRam"], cfg.ShowRam);
        if (dict.ContainsKey("showCommit")) cfg.ShowCommit = ToBool(dict["showCommit"], cfg.ShowCommit);
        if (dict.ContainsKey("showTemps")) cfg.ShowTemps = ToBool(dict["showTemps"], cfg.ShowTemps);
        if (dict.ContainsKey("visibleInCapture")) cfg.VisibleInCapture = ToBool(dict["visibleInCapture"], cfg.VisibleInCapture);
        if (dict.ContainsKey("showBackground")) cfg.ShowBackground = ToBool(dict["showBackground"], cfg.ShowBackground);
        if (dict.ContainsKey("requireTargetProcess")) cfg.RequireTargetProcess = ToBool(dict["requireTargetProcess"], cfg.RequireTargetProcess);
        if (dict.ContainsKey("fpsAnyGame")) cfg.FpsAnyGame = ToBool(dict["fpsAnyGame"], cfg.FpsAnyGame);
        if (dict.ContainsKey("processNames")) {
            var arr = ToStringArray(dict["processNames"]);
            // An empty or unreadable list keeps the current names, so this path cannot store an
            // empty process list.
            if (arr != null && arr.Length > 0) cfg.ProcessNames = arr;
        }
    }

    private static bool IsCorner(string c) {
        // Accepts only these six lowercase codes.
        return c == "tl" || c == "tr" || c == "bl" || c == "br" || c == "ml" || c == "mr";
    }

    /// <summary>Validate color preset id; unknown values become "green".</summary>
    private static string NormalizeColorPreset(string raw) {
        // Matching happens after trimming and lowercasing, so " Red " becomes "red". Null and any
        // other id become "green".
        string v = (raw ?? "").Trim().ToLowerInvariant();
        switch (v) {
            case "cyan": case "yellow": case "orange": case "red":
            case "magenta": case "blue": case "white": case "green":
                return v;
            default: return "green";
        }
    }

    /// <summary>
    /// Accepts real booleans and the strings "true" and "false" in any case. Other values go
    /// through Convert.ToBoolean: an integer 1 gives true and 0 gives false, while "yes" throws
    /// there and returns the fallback.
    /// </summary>
    private static bool ToBool(object v, bool fallback) {
        if (v == null) return fallback;
        if (v is bool) return (bool)v;
        string s = Convert.ToString(v);
        if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
        try { return Convert.ToBoolean(v); } catch { return fallback; }
    }

    private static string[] ToStringArray(object v) {
        if (v == null) return null;
        // List and array inputs keep every element, trimmed, and null elements become empty
        // strings, so an empty entry can survive.
        var list = v as ArrayList;
        if (list != null) {
            var o = new string[list.Count];
            for (int i = 0; i < list.Count; i++) o[i] = Convert.ToString(list[i] ?? "").Trim();
            return o;
        }
        var arr = v as object[];
        if (arr != null) {
            var o = new string[arr.Length];
            for (int i = 0; i < arr.Length; i++) o[i] = Convert.ToString(arr[i] ?? "").Trim();
            return o;
        }
        // A plain string is split on commas, semicolons and line breaks. Empty pieces are dropped
        // but the rest are not trimmed, so "a.exe, b.exe" gives "a.exe" and " b.exe".
        string s = Convert.ToString(v);
        if (string.IsNullOrWhiteSpace(s)) return null;
        return s.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
