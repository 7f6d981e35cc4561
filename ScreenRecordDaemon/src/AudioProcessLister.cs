/*
 * Enumerates Windows audio render sessions through NAudio's Core Audio wrappers and maps each
 * session to its owning process, producing display entries, per-process peak levels and PID
 * lookups. List walks every active render device, or only the default multimedia endpoint when
 * enumeration yields nothing, and collapses sessions into one entry per executable sorted by a
 * fixed priority, then by label. PeaksForExes and the PID finders reuse the same device walk, and
 * the finders first expand a name into an alias group and then rank matching session PIDs by
 * current peak. No state is kept between calls, and most device, session or process failures are
 * swallowed so that the affected item is simply skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NAudio.CoreAudioApi;

internal static class AudioProcessLister {
  /// <summary>
  /// Each returned dictionary holds the keys pid, name, exe, title, friendly, label and peak; an
  /// empty list comes back when no device or session can be read.
  /// </summary>
  public static List<Dictionary<string, object>> List() {
    // Keyed by executable file name, ignoring case, so sessions of several processes sharing one
    // executable collapse into a single entry chosen in AddSessionsFromDevice.
    Dictionary<string, Dictionary<string, object>> byExe = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
    try {
      MMDeviceEnumerator de = new MMDeviceEnumerator();
      MMDeviceCollection devs = null;
      // An enumeration failure leaves devs null, which routes to the default-endpoint fallback
      // below instead of aborting.
      try {
        devs = de.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
      } catch {}
      if (devs != null && devs.Count > 0) {
        for (int di = 0; di < devs.Count; di++) {
          // Each device has its own try, so one failing endpoint does not lose sessions already
          // gathered from the others.
          try { AddSessionsFromDevice(devs[di], byExe); } catch {}
        }
      } else {
        // Fallback used when no active render device is listed: only the default multimedia output
        // is inspected.
        try { AddSessionsFromDevice(de.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia), byExe); } catch {}
      }
    } catch (Exception e) {
      Console.Error.WriteLine("[audio-proc] list: " + e.Message);
    }

    List<Dictionary<string, object>> result = new List<Dictionary<string, object>>(byExe.Values);
    // A lower score sorts first, and ties are ordered by label in the current culture, ignoring
    // case; e.g. a score 0 entry precedes a score 10 entry, which precedes every unlisted app at
    // 50.
    result.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b) {
      int sa = ListSortScore(a);
      int sb = ListSortScore(b);
      if (sa != sb) { return sa.CompareTo(sb); }
      return string.Compare(Convert.ToString(a["label"]), Convert.ToString(b["label"]), StringComparison.CurrentCultureIgnoreCase);
    });
    return result;
  }

  /// <summary>
  /// Fixed priority buckets: 0 and 1 for the listed game executables and their process variants, 2
  /// for names starting with ragemp_v, 10 for one listed executable, and 50 for anything else; a
  /// null entry sorts last at 100.
  /// </summary>
  private static int ListSortScore(Dictionary<string, object> entry) {
    if (entry == null) { return 100; }
    string exe = (Convert.ToString(entry["exe"]) ?? "").ToLowerInvariant();
    string name = (Convert.ToString(entry["name"]) ?? "").ToLowerInvariant();
    // Both exe and process name are checked because exe may have fallen back to the name plus
    // ".exe" when the module path was unreadable.
    if (exe == "gta5_enhanced.exe" || name == "gta5_enhanced") { return 0; }
    if (exe == "gta5.exe" || name == "gta5") { return 1; }
    if (exe == "rmrp_gameprocess.exe" || name == "rmrp_gameprocess" || name.StartsWith("rmrp_game")) { return 1; }
    if (exe == "playgtav.exe" || name == "playgtav") { return 1; }
    if (exe.StartsWith("ragemp_v") || name.StartsWith("ragemp_v")) { return 2; }
    if (exe == "discord.exe" || name == "discord") { return 10; }
    return 50;
  }

  /// <summary>
  /// Adds at most one candidate per executable key into byExe. An existing candidate is replaced
  /// only when the new session is louder, or is equally loud and has a window title that the stored
  /// one lacked.
  /// </summary>
  private static void AddSessionsFromDevice(MMDevice device, Dictionary<string, Dictionary<string, object>> byExe) {
    if (device == null || byExe == null) { return; }
    AudioSessionManager asm;
    try { asm = device.AudioSessionManager; } catch { return; }
    if (asm == null) { return; }
    SessionCollection sessions = asm.Sessions;
    for (int i = 0; i < sessions.Count; i++) {
      AudioSessionControl s = sessions[i];
      int pid = 0;
      // Sessions whose process id cannot be read are skipped, and pid 0 or negative is skipped
      // just below.
      try { pid = (int)s.GetProcessID; } catch { continue; }
      if (pid <= 0) { continue; }
      string name = "";
      string exe = "";
      string mainTitle = "";
      string description = "";
      float peak = 0f;
      Process p = null;
      try {
        try {
          // A failed meter read only zeroes the peak; the session is still listed.
          peak = s.AudioMeterInformation.MasterPeakValue;
        } catch {
          peak = 0f;
        }
        // GetProcessById throws if the process has exited since the session was enumerated, and
        // the outer catch then skips this session.
        p = Process.GetProcessById(pid);
        name = p.ProcessName ?? "";
        try {
          // Reading MainModule can throw, for example for a process the caller may not inspect;
          // exe then falls back to the process name plus ".exe".
          if (p.MainModule != null) {
            exe = System.IO.Path.GetFileName(p.MainModule.FileName) ?? (name + ".exe");
            try {
              FileVersionInfo vi = FileVersionInfo.GetVersionInfo(p.MainModule.FileName);
              // The description prefers the file description, then the product name, else it is
              // empty; it feeds FriendlyAppName below.
              description = FirstNonEmpty(vi.FileDescription, vi.ProductName);
            } catch {}
          } else {
            exe = name + ".exe";
          }
        } catch {
          exe = name + ".exe";
        }
        try {
          mainTitle = p.MainWindowTitle ?? "";
        } catch {
          mainTitle = "";
        }
      } catch {
        continue;
      } finally {
        // The process handle is released on every path, including the continue in the catch above.
        try { if (p != null) { p.Dispose(); } } catch {}
      }
      // Empty names and the names listed in IsIgnored are filtered out only after the process
      // lookup.
      if (string.IsNullOrWhiteSpace(name) || IsIgnored(name)) { continue; }
      string key = string.IsNullOrWhiteSpace(exe) ? (name + ".exe") : exe;
      string friendly = FriendlyAppName(name, key, description, mainTitle);
      string obsLabel = BuildObsStyleLabel(key, mainTitle, friendly);
      Dictionary<string, object> cand = new Dictionary<string, object>();
      cand["pid"] = pid;
      cand["name"] = name;
      cand["exe"] = key;
      cand["title"] = mainTitle ?? "";
      cand["friendly"] = friendly;
      cand["label"] = obsLabel;
      cand["peak"] = peak;
      if (byExe.ContainsKey(key)) {
        Dictionary<string, object> prev = byExe[key];
        float prevPeak = 0f;
        try { prevPeak = Convert.ToSingle(prev["peak"]); } catch { prevPeak = 0f; }
        string prevTitle = Convert.ToString(prev["title"]) ?? "";
        // Replace rule: the new peak must exceed the stored one by more than 0.0001, or be within
        // 0.0001 of it and supply a title where the stored entry had none. Example: a stored
        // untitled 0.30 is replaced by a titled 0.30, but a new 0.3000 against a stored 0.3005
        // keeps the stored entry.
        if (peak > prevPeak + 0.0001f || (Math.Abs(peak - prevPeak) < 0.0001f && string.IsNullOrWhiteSpace(prevTitle) && !string.IsNullOrWhiteSpace(mainTitle))) {
          byExe[key] = cand;
        }
      } else {
        byExe[key] = cand;
      }
    }
  }

  /// <summary>OBS-подобная подпись: [имя_файла.exe]: заголовок окна (если было) или описание приложения.</summary>
  public static string BuildObsStyleLabel(string exe, string windowTitle, string friendly) {
    // A missing exe is shown as "app.exe".
    string file = string.IsNullOrWhiteSpace(exe) ? "app.exe" : exe.Trim();
    // Line breaks become spaces and runs of spaces collapse to one, so the label stays on a single
    // line.
    string title = (windowTitle ?? "").Trim().Replace('\r', ' ').Replace('\n', ' ');
    while (title.IndexOf("  ", StringComparison.Ordinal) >= 0) {
      title = title.Replace("  ", " ");
    }
    // Titles longer than 72 characters are cut to 69 characters plus an ellipsis; e.g. a
    // 100-character title becomes 70 characters in total.
    if (title.Length > 72) {
      title = title.Substring(0, 69) + "…";
    }
    if (title.Length > 0) {
      return "[" + file + "]: " + title;
    }
    // Without a title, the friendly name is used, or the file name without its extension if that
    // is blank, e.g. "[tool.exe]: tool".
    string desc = string.IsNullOrWhiteSpace(friendly) ? System.IO.Path.GetFileNameWithoutExtension(file) : friendly.Trim();
    return "[" + file + "]: " + desc;
  }

  /// <summary>
  /// Returns the first argument that is not null or whitespace, trimmed, or "" if there is none.
  /// </summary>
  private static string FirstNonEmpty(params string[] parts) {
    if (parts == null) { return ""; }
    foreach (string p in parts) {
      if (!string.IsNullOrWhiteSpace(p)) { return p.Trim(); }
    }
    return "";
  }

  /// <summary>
  /// Overload without a window title; the title only affects the game-family branch of the full
  /// overload.
  /// </summary>
  public static string FriendlyAppName(string processName, string exe, string fileDescription) {
    return FriendlyAppName(processName, exe, fileDescription, null);
  }

  /// <summary>
  /// Resolution order is the hard-coded mappings by process name or exe, then the file description
  /// if it looks usable, then a formatted form of the process name. A blank processName is replaced
  /// by exe's base name before any comparison.
  /// </summary>
  public static string FriendlyAppName(string processName, string exe, string fileDescription, string windowTitle) {
    string name = (processName ?? "").Trim();
    if (name.Length == 0 && !string.IsNullOrWhiteSpace(exe)) {
      name = System.IO.Path.GetFileNameWithoutExtension(exe);
    }
    string nameKey = name.ToLowerInvariant();
    string exeKey = (exe ?? "").ToLowerInvariant();
    string titleKey = (windowTitle ?? "").Trim().ToLowerInvariant();

    if (nameKey == "discord" || exeKey == "discord.exe") { return "Discord"; }
    if (nameKey == "chrome" || exeKey == "chrome.exe") { return "Google Chrome"; }
    if (nameKey == "msedge" || exeKey == "msedge.exe") { return "Microsoft Edge"; }
    if (nameKey == "firefox" || exeKey == "firefox.exe") { return "Firefox"; }
    if (nameKey == "opera" || exeKey == "opera.exe") { return "Opera"; }
    if (nameKey == "brave" || exeKey == "brave.exe") { return "Brave"; }
    if (nameKey == "yandex" || exeKey.Contains("yandex")) { return "Яндекс Браузер"; }
    if (nameKey == "spotify" || exeKey == "spotify.exe") { return "Spotify"; }
    if (nameKey == "steam" || exeKey == "steam.exe") { return "Steam"; }
    if (nameKey == "telegram" || exeKey == "telegram.exe") { return "Telegram"; }
    if (nameKey == "whatsapp" || exeKey.Contains("whatsapp")) { return "WhatsApp"; }
    if (nameKey == "obs64" || nameKey == "obs32" || nameKey == "obs") { return "OBS Studio"; }
    if (nameKey == "voicemeeter" || nameKey.StartsWith("voicemeeter")) { return "VoiceMeeter"; }
    if (nameKey == "code") { return "VS Code"; }
    if (nameKey == "cursor") { return "Cursor"; }
    if (nameKey == "explorer") { return "Проводник"; }
    if (nameKey == "rmrp_gameprocess" || nameKey.StartsWith("rmrp_game") || exeKey == "rmrp_gameprocess.exe") { return "RMRP"; }
    if (nameKey == "playgtav" || exeKey == "playgtav.exe") { return "RMRP"; }
    if (nameKey == "gta5" || nameKey == "gta5_enhanced" || exeKey == "gta5.exe" || exeKey == "gta5_enhanced.exe") {
      // The lowercased title is searched for the substring "rage" to tell the plain game apart
      // from the same executable running under the multiplayer client.
      if (titleKey.IndexOf("rage", StringComparison.Ordinal) >= 0) {
        return exeKey.Contains("enhanced") ? "GTA V Enhanced + RAGE MP" : "GTA V + RAGE MP";
      }
      return (exeKey.Contains("enhanced") || nameKey.Contains("enhanced")) ? "GTA V Enhanced" : "GTA V";
    }
    if (nameKey == "ragemp_v" || nameKey == "ragemp" || exeKey.StartsWith("ragemp_v")) { return "RAGE MP"; }
    // A launcher whose exe contains "rage" gets its own label; any other launcher falls through to
    // the generic label on the next line.
    if (nameKey == "launcher") { if (exeKey.Contains("rage") || exeKey.Contains("ragemp")) { return "RAGE MP Launcher"; } }
    if (nameKey == "launcher") { return "Лаунчер"; }
    if (nameKey == "fivem") { return "FiveM"; }
    if (nameKey == "altv") { return "alt:V"; }

    if (!string.IsNullOrWhiteSpace(fileDescription)) {
      string d = fileDescription.Trim();
      // A description is accepted only if it has 2 to 48 characters, is not just the process name
      // again (ignoring case) and does not end in ".exe"; e.g. "My Tool" is kept for process
      // "mytool", while "MyTool" is rejected.
      if (d.Length >= 2 && d.Length <= 48 && !d.Equals(name, StringComparison.OrdinalIgnoreCase) && !d.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
        return d;
      }
    }

    // Final fallbacks: names containing _ or - are split into words, names of up to 3 characters
    // are uppercased, and others get a capital first letter; e.g. "abc" becomes "ABC" and
    // "notepad" becomes "Notepad".
    if (name.Length == 0) { return "Приложение"; }
    if (name.IndexOf('_') >= 0 || name.IndexOf('-') >= 0) {
      return PrettifyTechName(name);
    }
    if (name.Length <= 3) { return name.ToUpperInvariant(); }
    return char.ToUpperInvariant(name[0]) + name.Substring(1);
  }

  private static string PrettifyTechName(string raw) {
    // Hyphens are unified with underscores and empty pieces dropped, so "my--tool_ui" becomes "My
    // Tool UI"; other words are lowercased after the first letter, so "HELLO" becomes "Hello".
    string[] parts = raw.Replace('-', '_').Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
    for (int i = 0; i < parts.Length; i++) {
      string p = parts[i];
      if (p.Length == 0) { continue; }
      if (p.Equals("ui", StringComparison.OrdinalIgnoreCase)) {
        parts[i] = "UI";
      } else if (p.Equals("gta", StringComparison.OrdinalIgnoreCase)) {
        parts[i] = "GTA";
      } else if (p.Equals("mp", StringComparison.OrdinalIgnoreCase)) {
        parts[i] = "MP";
      } else {
        parts[i] = char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant();
      }
    }
    return String.Join(" ", parts);
  }

  /// <summary>
  /// Case-insensitive exclusion list of OS shell and service processes, a process named like this
  /// daemon, and the multiplayer UI helper processes, matched by exact name or by prefix.
  /// </summary>
  private static bool IsIgnored(string name) {
    string n = (name ?? "").ToLowerInvariant();
    return n == "system" || n == "idle" || n == "audiodg" || n == "svchost" ||
           n == "csrss" || n == "dwm" || n == "shellexperiencehost" ||
           n == "screenrecorddaemon" || n == "textinputhost" || n == "searchhost" ||
           n == "startmenuexperiencehost" ||
           n == "ragemp_game_ui" || n == "ragemp_ui" ||
           n.StartsWith("ragemp_game_ui") || n.StartsWith("ragemp_ui");
  }

  /// <summary>
  /// Returns the first PID in FindAllPidsByExe order, or 0 when nothing matches.
  /// </summary>
  public static int FindPidByExe(string exeOrName) {
    List<int> all = FindAllPidsByExe(exeOrName);
    return all.Count > 0 ? all[0] : 0;
  }

  /// <summary>
  /// Aliases are searched in order with a shared seen set, so each PID appears once and matches for
  /// earlier aliases come first.
  /// </summary>
  public static List<int> FindAllPidsByExe(string exeOrName) {
    List<int> result = new List<int>();
    HashSet<int> seen = new HashSet<int>();
    foreach (string exe in ExpandExeAliases(exeOrName)) {
      CollectPidsForExe(exe, result, seen);
    }
    return result;
  }

  /// <summary>
  /// The list always starts with the trimmed input as given, and related executables are appended
  /// for two hard-coded name families. Empty input yields an empty list, so callers then find
  /// nothing.
  /// </summary>
  private static List<string> ExpandExeAliases(string exeOrName) {
    List<string> list = new List<string>();
    string raw = (exeOrName ?? "").Trim();
    if (raw.Length == 0) { return list; }
    list.Add(raw);
    string lower = raw.ToLowerInvariant();
    // ".exe" is stripped only for these comparisons; the original spelling stays as the first list
    // entry.
    if (lower.EndsWith(".exe")) { lower = lower.Substring(0, lower.Length - 4); }
    if (lower.Contains("ragemp_game_ui") || lower.Contains("ragemp_ui") || lower == "ragemp" || lower.StartsWith("ragemp_v")) {
      AddAlias(list, "GTA5_Enhanced.exe");
      AddAlias(list, "GTA5.exe");
      AddAlias(list, "PlayGTAV.exe");
      AddAlias(list, "RMRP_GameProcess.exe");
      AddAlias(list, "ragemp_v.exe");
    }
    if (lower == "gta5" || lower == "gta5_enhanced" || lower == "playgtav" ||
        lower == "rmrp_gameprocess" || lower.StartsWith("rmrp_game")) {
      AddAlias(list, "GTA5_Enhanced.exe");
      AddAlias(list, "GTA5.exe");
      AddAlias(list, "PlayGTAV.exe");
      AddAlias(list, "RMRP_GameProcess.exe");
      AddAlias(list, "ragemp_v.exe");
    }
    if (lower == "discord" || lower == "discordptb" || lower == "discordcanary") {
      AddAlias(list, "Discord.exe");
      AddAlias(list, "DiscordPTB.exe");
      AddAlias(list, "DiscordCanary.exe");
    }
    return list;
  }

  /// <summary>
  /// The case-insensitive duplicate check stops an alias from being added when the input already
  /// names it in a different case.
  /// </summary>
  private static void AddAlias(List<string> list, string exe) {
    if (list == null || string.IsNullOrWhiteSpace(exe)) { return; }
    foreach (string ex in list) {
      if (string.Equals(ex, exe, StringComparison.OrdinalIgnoreCase)) { return; }
    }
    list.Add(exe);
  }

  /// <summary>Пиковый уровень loopback по <b>процессу</b> (MasterPeakValue на сессии), не rms системы.</summary>
  public static Dictionary<string, float> PeaksForExes(IEnumerable<string> exeOrNames) {
    // Keys are lowercased base names without ".exe" and all start at 0, so requested names without
    // a sounding session report 0 instead of being absent.
    Dictionary<string, float> want = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    if (exeOrNames != null) {
      foreach (string e in exeOrNames) {
        string raw = (e ?? "").Trim();
        if (raw.Length == 0) { continue; }
        string lower = raw.ToLowerInvariant();
        if (lower.EndsWith(".exe")) { lower = lower.Substring(0, lower.Length - 4); }
        if (!want.ContainsKey(lower)) { want[lower] = 0f; }
      }
    }
    // With no usable names, no audio device is touched at all.
    if (want.Count == 0) { return want; }
    try {
      MMDeviceEnumerator de = new MMDeviceEnumerator();
      MMDeviceCollection devs = null;
      try {
        devs = de.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
      } catch {
        devs = null;
      }
      if (devs != null && devs.Count > 0) {
        for (int di = 0; di < devs.Count; di++) {
          try { AccumulatePeaksOnDevice(devs[di], want); } catch {}
        }
      } else {
        try { AccumulatePeaksOnDevice(de.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia), want); } catch {}
      }
    } catch {}
    return want;
  }

  /// <summary>
  /// Matches only by process name, not by module path, and keeps the maximum peak across every
  /// matching session on every device; names that were not requested are never added.
  /// </summary>
  private static void AccumulatePeaksOnDevice(MMDevice device, Dictionary<string, float> want) {
    if (device == null || want == null || want.Count == 0) { return; }
    AudioSessionManager asm;
    try { asm = device.AudioSessionManager; } catch { return; }
    if (asm == null) { return; }
    SessionCollection sessions = asm.Sessions;
    for (int i = 0; i < sessions.Count; i++) {
      AudioSessionControl s = sessions[i];
      int pid = 0;
      try { pid = (int)s.GetProcessID; } catch { continue; }
      if (pid <= 0) { continue; }
      string nm = "";
      try {
        Process p = Process.GetProcessById(pid);
        nm = (p.ProcessName ?? "").ToLowerInvariant();
        try { p.Dispose(); } catch {}
      } catch { continue; }
      if (string.IsNullOrWhiteSpace(nm) || !want.ContainsKey(nm)) { continue; }
      float peak = 0f;
      try { peak = s.AudioMeterInformation.MasterPeakValue; } catch { peak = 0f; }
      float cur;
      // TryGetValue always succeeds here because ContainsKey was checked above, so this is just a
      // maximum update.
      if (!want.TryGetValue(nm, out cur) || peak > cur) {
        want[nm] = peak;
      }
    }
  }

  /// <summary>
  /// Like CollectPidsForExe, but limited to audio sessions: for each alias, matching session PIDs
  /// are ordered loudest first, with no fallback to processes that have no session.
  /// </summary>
  public static List<int> FindSessionPidsByExe(string exeOrName) {
    List<int> result = new List<int>();
    HashSet<int> seen = new HashSet<int>();
    foreach (string exe in ExpandExeAliases(exeOrName)) {
      string raw = (exe ?? "").Trim();
      if (raw.Length == 0) { continue; }
      string lower = raw.ToLowerInvariant();
      string wantBase = lower.EndsWith(".exe") ? lower.Substring(0, lower.Length - 4) : lower;
      List<KeyValuePair<float, int>> scored = new List<KeyValuePair<float, int>>();
      try {
        MMDeviceEnumerator de = new MMDeviceEnumerator();
        MMDeviceCollection devs = null;
        try {
          devs = de.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        } catch {
          devs = null;
        }
        if (devs != null && devs.Count > 0) {
          for (int di = 0; di < devs.Count; di++) {
            try { ScoreSessionsOnDevice(devs[di], wantBase, lower, scored); } catch {}
          }
        } else {
          try { ScoreSessionsOnDevice(de.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia), wantBase, lower, scored); } catch {}
        }
      } catch {}
      // Sorts by peak in descending order; List.Sort is unstable, so equal peaks have no
      // guaranteed order.
      scored.Sort(delegate(KeyValuePair<float, int> a, KeyValuePair<float, int> b) {
        return b.Key.CompareTo(a.Key);
      });
      foreach (KeyValuePair<float, int> p in scored) {
        if (seen.Add(p.Value)) {
          result.Add(p.Value);
        }
      }
    }
    return result;
  }

  /// <summary>Процессы по имени exe; процессы с главным окном идут первыми.</summary>
  public static List<int> FindWindowPidsByExe(string exeOrName) {
    List<int> result = new List<int>();
    HashSet<int> seen = new HashSet<int>();
    foreach (string exe in ExpandExeAliases(exeOrName)) {
      string raw = (exe ?? "").Trim();
      if (raw.Length == 0) { continue; }
      string lower = raw.ToLowerInvariant();
      if (lower.EndsWith(".exe")) { lower = lower.Substring(0, lower.Length - 4); }
      Process[] procs;
      try {
        // GetProcessesByName expects the name without an extension, which is why ".exe" is
        // stripped above.
        procs = Process.GetProcessesByName(lower);
      } catch { continue; }
      foreach (Process p0 in procs) {
        try {
          if (p0 == null || p0.HasExited) { continue; }
          string mw = "";
          try { mw = p0.MainWindowTitle ?? ""; } catch { mw = ""; }
          // A windowed process is inserted at index 0, so windowed PIDs lead, with later-found
          // ones ahead of earlier ones; windowless PIDs are appended in discovery order.
          if (!string.IsNullOrWhiteSpace(mw) && seen.Add(p0.Id)) {
            result.Insert(0, p0.Id);
          } else if (seen.Add(p0.Id)) {
            result.Add(p0.Id);
          }
        } catch {
          continue;
        } finally {
          try { if (p0 != null) { p0.Dispose(); } } catch {}
        }
      }
    }
    return result;
  }

  /// <summary>
  /// Appends PIDs for one name: first the matching audio sessions ranked by peak, then any other
  /// running process with that base name, so silent or session-less processes still appear after
  /// audible ones.
  /// </summary>
  private static void CollectPidsForExe(string exeOrName, List<int> result, HashSet<int> seen) {
    string raw = (exeOrName ?? "").Trim();
    if (raw.Length == 0) { return; }
    string lower = raw.ToLowerInvariant();
    string wantBase = lower.EndsWith(".exe") ? lower.Substring(0, lower.Length - 4) : lower;

    List<KeyValuePair<float, int>> scored = new List<KeyValuePair<float, int>>();
    try {
      MMDeviceEnumerator de = new MMDeviceEnumerator();
      MMDeviceCollection devs = null;
      try {
        devs = de.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
      } catch {
        devs = null;
      }
      if (devs != null && devs.Count > 0) {
        for (int di = 0; di < devs.Count; di++) {
          try { ScoreSessionsOnDevice(devs[di], wantBase, lower, scored); } catch {}
        }
      } else {
        try { ScoreSessionsOnDevice(de.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia), wantBase, lower, scored); } catch {}
      }
    } catch {
    }
    scored.Sort(delegate(KeyValuePair<float, int> a, KeyValuePair<float, int> b) {
      return b.Key.CompareTo(a.Key);
    });
    foreach (KeyValuePair<float, int> p in scored) {
      if (seen.Add(p.Value)) {
        result.Add(p.Value);
      }
    }

    // The shared seen set keeps session PIDs already added above from being added again here.
    try {
      Process[] procs = Process.GetProcessesByName(wantBase);
      foreach (Process p0 in procs) {
        try {
          if (p0 != null && !p0.HasExited && seen.Add(p0.Id)) {
            result.Add(p0.Id);
          }
        } catch {
        } finally {
          try { if (p0 != null) { p0.Dispose(); } } catch {}
        }
      }
    } catch {
    }
  }

  /// <summary>
  /// A session matches if its process name or module file name equals the wanted base or full name.
  /// Example: a wanted "foo.exe" gives wantBase "foo", and a process named "foo" matches by name
  /// even when its module could not be read.
  /// </summary>
  private static void ScoreSessionsOnDevice(MMDevice device, string wantBase, string wantLower, List<KeyValuePair<float, int>> scored) {
    if (device == null || scored == null) { return; }
    AudioSessionManager asm;
    try { asm = device.AudioSessionManager; } catch { return; }
    if (asm == null) { return; }
    SessionCollection sessions = asm.Sessions;
    for (int i = 0; i < sessions.Count; i++) {
      AudioSessionControl s = sessions[i];
      int pid = 0;
      try { pid = (int)s.GetProcessID; } catch { continue; }
      if (pid <= 0) { continue; }

      string nm = "";
      string exeL = "";
      try {
        Process p = Process.GetProcessById(pid);
        nm = (p.ProcessName ?? "").ToLowerInvariant();
        try {
          // If MainModule is null, exeL stays empty and only the process-name comparison can
          // match.
          if (p.MainModule != null) { exeL = (System.IO.Path.GetFileName(p.MainModule.FileName) ?? "").ToLowerInvariant(); }
        } catch { exeL = nm + ".exe"; }
        try { p.Dispose(); } catch {}
      } catch { continue; }

      string exeBase = exeL.EndsWith(".exe") ? exeL.Substring(0, exeL.Length - 4) : exeL;
      bool match = (nm == wantBase) || (exeBase == wantBase) || (exeL == wantLower) || (exeL == wantBase + ".exe");
      if (!match) { continue; }

      float peak = 0f;
      try { peak = s.AudioMeterInformation.MasterPeakValue; } catch { peak = 0f; }
      // Every matching session is recorded, so one PID can appear several times; callers dedupe
      // with their seen set after sorting, which keeps the PID's loudest position.
      scored.Add(new KeyValuePair<float, int>(peak, pid));
    }
  }
}
