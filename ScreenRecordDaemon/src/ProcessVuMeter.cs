/*
 * Keeps per-process audio peak meters running only while something keeps polling them. Touch
 * creates or refreshes a slot keyed by id or executable name and, when no pipe is running, queues
 * a background start that tries up to six candidate pids for a process-loopback pipe. ReadPeak
 * turns the pipe's instant peak into a decaying held level. A watchdog ticking every 2 seconds
 * drops slots untouched for 4 seconds, and Shutdown stops everything. All slot state is guarded by
 * Gate, and Starting allows only one start per slot at a time.
 */
using System;
using System.Collections.Generic;

internal static class ProcessVuMeter {
  private sealed class Slot {
    public string Key;
    public string Exe;
    public int PidHint;
    public int Pid;
    public WasapiProcessLoopbackPipe Pipe;
    public double Peak; public long LastTouchMs; public int FailCount; public int Starting;
  }
  private static readonly object Gate = new object();
  private static readonly Dictionary<string, Slot> Slots = new Dictionary<string, Slot>(StringComparer.OrdinalIgnoreCase);
  private static System.Threading.Timer Watchdog;
  private static long MonoMs() { return (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency); }
  /// <summary>
  /// A non-empty id wins. Otherwise the exe is trimmed, lowercased and stripped of ".exe", so "
  /// Chrome.EXE " and "chrome" both map to "exe:chrome".
  /// </summary>
  private static string SlotKey(string id, string exe) {
    string idc = (id ?? "").Trim();
    if (idc.Length > 0) return "id:" + idc;
    string baseName = (exe ?? "").Trim().ToLowerInvariant();
    if (baseName.EndsWith(".exe")) baseName = baseName.Substring(0, baseName.Length - 4);
    return "exe:" + baseName;
  }
  public static void Touch(string id, string exe, int pidHint) {
    string key = SlotKey(id, exe);
    // Empty id and exe leave only a bare prefix, so such calls create no slot.
    if (key == "id:" || key == "exe:") return;

    Slot slot;
    lock (Gate) {
      EnsureWatchdog_NoLock();
      if (!Slots.TryGetValue(key, out slot) || slot == null) {
        slot = new Slot { Key = key, Exe = exe ?? "", Peak = 0 };
        Slots[key] = slot;
      }
      slot.LastTouchMs = MonoMs();
      if (!string.IsNullOrWhiteSpace(exe)) slot.Exe = exe;
      if (pidHint > 0) slot.PidHint = pidHint;
      if (slot.Pipe != null && slot.Pipe.Running) {
        // A running pipe is kept unless a live hint pid differs from the armed pid; then the pipe
        // is stopped so the start below targets the new process.
        if (pidHint > 0 && slot.Pid > 0 && pidHint != slot.Pid && IsPidAlive(pidHint)) {
          StopSlotPipe_NoLock(slot);
        } else {
          return;
        }
      }
      // After five failed starts the slot stays idle until a success resets FailCount or the
      // watchdog removes the slot.
      if (slot.FailCount >= 5) return;
      // Starting goes from 0 to 1 here; if it was already 1, another start is in flight and this
      // call only refreshes the timestamp.
      if (System.Threading.Interlocked.CompareExchange(ref slot.Starting, 1, 0) != 0) return;
    }

    // The start runs outside the lock because each candidate's pipe start can block for up to 2
    // seconds.
    System.Threading.ThreadPool.QueueUserWorkItem(_ => StartSlotAsync(slot));
  }

  private static void StartSlotAsync(Slot slot) {
    try {
      string exe; int hintPid;
      lock (Gate) { if (slot == null) return; exe = slot.Exe ?? ""; hintPid = slot.PidHint; }

      var candidates = new List<int>();
      var seen = new HashSet<int>();
      // A live hint pid is tried first, and seen keeps the exe lookup from adding it again. The
      // whole list stops at six pids.
      if (hintPid > 0 && IsPidAlive(hintPid) && seen.Add(hintPid)) candidates.Add(hintPid);
      try {
        foreach (int pid in AudioProcessLister.FindAllPidsByExe(exe)) {
          if (pid > 0 && seen.Add(pid)) candidates.Add(pid);
          if (candidates.Count >= 6) break;
        }
      } catch { }
      if (candidates.Count == 0) {
        lock (Gate) { slot.FailCount++; System.Threading.Interlocked.Exchange(ref slot.Starting, 0); }
        return;
      }

      foreach (int pid in candidates) {
        WasapiProcessLoopbackPipe pipe = null;
        try {
          // The tick-count suffix gives each attempt on the same pid a different pipe name.
          string pipeName = "rmrp_vu_" + pid + "_" + Environment.TickCount;
          pipe = new WasapiProcessLoopbackPipe(pipeName, pid, "vu:" + (string.IsNullOrWhiteSpace(exe) ? "pid" + pid : exe));
          if (!pipe.Start(2000)) { try { pipe.Dispose(); } catch {} continue; }

          lock (Gate) {
            // Re-checked under the lock after the up-to-2s start: if no request came for over 5s,
            // or the watchdog or Shutdown removed the slot, the meter is no longer wanted, so the
            // new pipe is dropped instead of installed.
            Slot current;
            if (MonoMs() - slot.LastTouchMs > 5000 || !Slots.TryGetValue(slot.Key, out current) || current != slot) { try { pipe.Dispose(); } catch {} System.Threading.Interlocked.Exchange(ref slot.Starting, 0); return; }
            // Any earlier pipe is disposed before the new one is installed, and the peak starts
            // again from zero.
            StopSlotPipe_NoLock(slot);
            slot.Pipe = pipe;
            slot.Pid = pid;
            slot.FailCount = 0;
            slot.Peak = 0;
            System.Threading.Interlocked.Exchange(ref slot.Starting, 0);
          }
          Console.Error.WriteLine("[proc-vu] armed pid=" + pid + " exe=" + exe);
          return;
        } catch (Exception ex) {
          Console.Error.WriteLine("[proc-vu] start pid=" + pid + ": " + ex.Message);
          try { if (pipe != null) pipe.Dispose(); } catch {}
        }
      }
      // Every candidate failed, so the failure is counted and Starting is cleared so that a later
      // Touch can retry.
      lock (Gate) { slot.FailCount++; System.Threading.Interlocked.Exchange(ref slot.Starting, 0); }
    } catch (Exception ex) {
      Console.Error.WriteLine("[proc-vu] async: " + ex.Message);
      try { System.Threading.Interlocked.Exchange(ref slot.Starting, 0); } catch {}
    }
  }
  public static double ReadPeak(string id, string exe) {
    string key = SlotKey(id, exe);
    lock (Gate) {
      Slot slot;
      if (!Slots.TryGetValue(key, out slot) || slot == null) return 0;
      double v = 0;
      try { if (slot.Pipe != null && slot.Pipe.Running) v = slot.Pipe.TakeInstantPeak(); } catch { v = 0; }
      // The held value decays by a factor of 0.72 on each read unless the new peak is higher. For
      // example, 0.8 followed by silent reads gives 0.576 and then about 0.415. The returned value
      // is clamped to 0..1.
      slot.Peak = Math.Max(v, slot.Peak * 0.72);
      return Math.Max(0, Math.Min(1, slot.Peak));
    }
  }

  public static void Shutdown() {
    lock (Gate) {
      foreach (var kv in Slots) StopSlotPipe_NoLock(kv.Value);
      Slots.Clear();
      if (Watchdog != null) { try { Watchdog.Dispose(); } catch { } Watchdog = null; }
    }
  }
  private static void EnsureWatchdog_NoLock() {
    if (Watchdog != null) return;
    // The timer is created lazily on the first Touch and first fires after 2 seconds.
    Watchdog = new System.Threading.Timer(WatchdogTick, null, 2000, 2000);
  }
  private static void WatchdogTick(object state) {
    try {
      lock (Gate) {
        long nowMs = MonoMs();
        var list = new List<string>();
        foreach (var kv in Slots) {
          Slot s = kv.Value;
          if (s == null) { list.Add(kv.Key); continue; }
          // Keys are collected and removed after the loop because the dictionary can't change
          // while it is being enumerated.
          if (nowMs - s.LastTouchMs < 4000) continue;
          StopSlotPipe_NoLock(s);
          list.Add(kv.Key);
        }
        foreach (string k in list) Slots.Remove(k);
      }
    } catch { }
  }
  private static void StopSlotPipe_NoLock(Slot slot) {
    if (slot == null) return;
    WasapiProcessLoopbackPipe p = slot.Pipe;
    // The fields are cleared before Dispose, so the slot never keeps a pipe that has been
    // disposed, even if Dispose throws.
    slot.Pipe = null;
    slot.Pid = 0;
    slot.Peak = 0;
    if (p == null) return;
    try { p.Dispose(); } catch { }
  }
  /// <summary>
  /// Returns false for non-positive pids and when the process lookup throws.
  /// </summary>
  private static bool IsPidAlive(int pid) {
    if (pid <= 0) return false;
    try {
      using (var p = System.Diagnostics.Process.GetProcessById(pid))
        return p != null && !p.HasExited;
    } catch { return false; }
  }
}
