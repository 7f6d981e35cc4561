/*
 * Builds the multi-line overlay text from a config, a sensor snapshot and an FPS snapshot. Groups
 * are emitted in a fixed order: FPS, CPU name, CPU row with fan and per-core block, GPU name, GPU
 * rows, RAM, then commit. Build and its helpers all append to one shared list of lines, so the
 * order of calls decides the row order. Per-core output goes through AppendCpuCores, which chooses
 * a flat load list, one inline row, paired P/E columns, or a one- or two-column block. Lines are
 * joined with "\n", and when nothing is produced the result is a single dash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>Custom metrics text.</summary>
internal static class OverlayMetrics
{
    public static string Build(MonitorConfig cfg, SensorSnapshot s, FpsSnapshot fps)
    {
        // Missing inputs are replaced by default instances, so the reads below never dereference
        // null and each value simply counts as absent.
        if (cfg == null) cfg = new MonitorConfig();
        if (s == null) s = new SensorSnapshot();
        if (fps == null) fps = new FpsSnapshot();

        List<string> lines = new List<string>();

        // The layout match ignores case, and any other value gives the stacked layout.
        bool inline = string.Equals(cfg.Layout, "inline", StringComparison.OrdinalIgnoreCase);
        // Inline is turned off again when AllowsInline rejects the config, for example whenever
        // per-core display is enabled.
        if (inline && !AllowsInline(cfg)) inline = false;

        // The FPS row is built in this order: average, then 1% and 0.1% lows, then frametime. A
        // missing value prints "--" instead of dropping the item, which keeps the row shape
        // stable.
        if (cfg.ShowFps || cfg.ShowFrametime || cfg.ShowFpsLows)
        {
            List<string> line = new List<string>();
            if (cfg.ShowFps)
                line.Add(fps.Avg.HasValue
                    ? "FPS " + Math.Round(fps.Avg.Value).ToString(CultureInfo.InvariantCulture)
                    : "FPS --");
            if (cfg.ShowFpsLows)
            {
                line.Add(fps.OnePercent.HasValue
                    ? "1% " + Math.Round(fps.OnePercent.Value).ToString(CultureInfo.InvariantCulture)
                    : "1% --");
                line.Add(fps.PointOnePercent.HasValue
                    ? "0.1% " + Math.Round(fps.PointOnePercent.Value).ToString(CultureInfo.InvariantCulture)
                    : "0.1% --");
            }
            if (cfg.ShowFrametime)
            {
                // Frametime is derived from the average: 60 fps gives 1000/60, printed as "FT 16.7
                // ms". The 0.1 floor keeps near-zero averages from printing values like 10000 ms.
                if (fps.Avg.HasValue && fps.Avg.Value > 0.1)
                    line.Add(string.Format(CultureInfo.InvariantCulture, "FT {0:0.0} ms", 1000.0 / fps.Avg.Value));
                else
                    line.Add("FT --");
            }
            AppendGroup(lines, line, inline);
        }

        if (cfg.ShowCpuName && !string.IsNullOrWhiteSpace(s.CpuName))
            lines.Add(s.CpuName.Trim());

        if (cfg.ShowCpu || cfg.ShowCpuCores || cfg.ShowCpuClock || cfg.ShowCpuPower || cfg.ShowCpuFan
            || (cfg.ShowTemps && cfg.ShowCpu))
        {
            List<string> line = new List<string>();
            if (cfg.ShowCpu)
            {
                // With ShowCpu on, temperature joins the load item, and a missing load prints 0%.
                // The else branch shows temperature alone when only ShowTemps asks for it.
                if (cfg.ShowTemps && s.CpuTemp.HasValue)
                    line.Add(string.Format(CultureInfo.InvariantCulture, "CPU {0:0}%  {1:0}°C",
                        s.CpuLoad.HasValue ? Math.Round(s.CpuLoad.Value) : 0.0,
                        Math.Round(s.CpuTemp.Value)));
                else
                    line.Add(string.Format(CultureInfo.InvariantCulture, "CPU {0:0}%",
                        s.CpuLoad.HasValue ? Math.Round(s.CpuLoad.Value) : 0.0));
            }
            else if (cfg.ShowTemps && s.CpuTemp.HasValue)
                line.Add(string.Format(CultureInfo.InvariantCulture, "CPU {0:0}°C", Math.Round(s.CpuTemp.Value)));

            // Power is right-aligned to five characters, so 65.25 prints as " 65.3 W".
            if (cfg.ShowCpuPower && s.CpuPowerW.HasValue)
                line.Add(string.Format(CultureInfo.InvariantCulture, "{0,5:0.0} W", s.CpuPowerW.Value));
            AppendGroup(lines, line, inline);

            // A fan value of at most 100 is printed as a percentage and a larger one as a plain
            // number. For example, 45 gives "Fan  45%" and 1200 gives "Fan 1200". It is placed on
            // its own line below the load row.
            if (cfg.ShowCpuFan && s.CpuFanRpm.HasValue)
            {
                if (s.CpuFanRpm.Value <= 100)
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "Fan {0,3:0}%", s.CpuFanRpm.Value));
                else
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "Fan {0,4:0}", s.CpuFanRpm.Value));
            }

            if (cfg.ShowCpuCores)
                AppendCpuCores(lines, cfg, s, inline);
        }

        if (cfg.ShowGpuName && !string.IsNullOrWhiteSpace(s.GpuName))
            lines.Add(s.GpuName.Trim());

        // The GPU section writes up to three rows, each joined by two spaces:
        // load/temperature/hotspot/core clock, then power/fan/memory clock, then VRAM, then memory
        // temperature. It does not go through AppendGroup, so the inline separator never applies
        // to these rows.
        if (cfg.ShowGpu || cfg.ShowGpuClock || cfg.ShowGpuPower || cfg.ShowGpuFan
            || cfg.ShowVram || cfg.ShowGpuHotspot || cfg.ShowGpuMemTemp
            || (cfg.ShowTemps && cfg.ShowGpu))
        {
            List<string> load = new List<string>();
            if (cfg.ShowGpu)
            {
                if (cfg.ShowTemps && s.GpuTemp.HasValue)
                    load.Add(string.Format(CultureInfo.InvariantCulture, "GPU {0:0}%  {1:0}°C",
                        s.GpuLoad.HasValue ? Math.Round(s.GpuLoad.Value) : 0.0,
                        Math.Round(s.GpuTemp.Value)));
                else
                    load.Add(string.Format(CultureInfo.InvariantCulture, "GPU {0:0}%",
                        s.GpuLoad.HasValue ? Math.Round(s.GpuLoad.Value) : 0.0));
            }
            else if (cfg.ShowTemps && s.GpuTemp.HasValue)
                load.Add(string.Format(CultureInfo.InvariantCulture, "GPU {0:0}°C", Math.Round(s.GpuTemp.Value)));

            if (cfg.ShowGpuHotspot && s.GpuHotSpotTemp.HasValue)
                load.Add(string.Format(CultureInfo.InvariantCulture, "Hotspot {0:0}°C",
                    Math.Round(s.GpuHotSpotTemp.Value)));
            if (cfg.ShowGpuClock && s.GpuCoreClockMhz.HasValue)
                load.Add(string.Format(CultureInfo.InvariantCulture, "Core {0:0} MHz", s.GpuCoreClockMhz.Value));

            if (load.Count > 0)
                lines.Add(string.Join("  ", load.ToArray()));

            List<string> hw = new List<string>();
            if (cfg.ShowGpuPower && s.GpuPowerW.HasValue)
                hw.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.0} W", s.GpuPowerW.Value));
            if (cfg.ShowGpuFan && s.GpuFanRpm.HasValue)
            {
                // This uses the same 100 threshold as the CPU fan, but without the width padding.
                if (s.GpuFanRpm.Value <= 100)
                    hw.Add(string.Format(CultureInfo.InvariantCulture, "Fan {0:0}%", s.GpuFanRpm.Value));
                else
                    hw.Add(string.Format(CultureInfo.InvariantCulture, "Fan {0:0}", s.GpuFanRpm.Value));
            }
            if (cfg.ShowGpuClock && s.GpuMemClockMhz.HasValue)
                hw.Add(string.Format(CultureInfo.InvariantCulture, "Mem {0:0} MHz", s.GpuMemClockMhz.Value));
            if (hw.Count > 0)
                lines.Add(string.Join("  ", hw.ToArray()));

            if (cfg.ShowVram)
            {
                // For example, 6144 MB used of 8192 MB gives "VRAM 6.0/8.0 GB  75%". Without a
                // positive total, only the used amount is shown.
                if (s.VramUsedMb.HasValue && s.VramTotalMb.HasValue && s.VramTotalMb.Value > 0)
                {
                    double usedGb = s.VramUsedMb.Value / 1024.0;
                    double totGb = s.VramTotalMb.Value / 1024.0;
                    double pct = Math.Round(100.0 * s.VramUsedMb.Value / s.VramTotalMb.Value);
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "VRAM {0:0.0}/{1:0.0} GB  {2:0}%",
                        usedGb, totGb, pct));
                }
                else if (s.VramUsedMb.HasValue)
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "VRAM {0:0.0} GB", s.VramUsedMb.Value / 1024.0));
            }

            if (cfg.ShowGpuMemTemp && s.GpuMemTemp.HasValue)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "GDDR {0:0}°C",
                    Math.Round(s.GpuMemTemp.Value)));
        }

        if (cfg.ShowRam)
        {
            // The percentage prefers the reported load and falls back to used/total. For example,
            // 12 of 32 GB gives 37.5, which is printed as " 38%".
            double? pct = s.RamLoad;
            if (!pct.HasValue && s.RamUsedGb.HasValue && s.RamTotalGb.HasValue && s.RamTotalGb.Value > 0)
                pct = 100.0 * s.RamUsedGb.Value / s.RamTotalGb.Value;
            // When both used and total are present, the full line is printed even if the total is
            // zero; in that case the percentage slot reads "---%".
            if (s.RamUsedGb.HasValue && s.RamTotalGb.HasValue)
            {
                string pctS = pct.HasValue
                    ? "  " + string.Format(CultureInfo.InvariantCulture, "{0,3:0}%", Math.Round(pct.Value))
                    : "  ---%";
                lines.Add(string.Format(CultureInfo.InvariantCulture, "RAM {0,4:0.0}/{1,4:0.0} GB{2}",
                    s.RamUsedGb.Value, s.RamTotalGb.Value, pctS));
            }
            else if (pct.HasValue)
                lines.Add("RAM " + FmtPctFixed(pct));
            else
                lines.Add("RAM --");
        }

        // Commit follows the RAM pattern, but its percentage can only come from used/limit.
        if (cfg.ShowCommit)
        {
            double? pct = null;
            if (s.CommitUsedGb.HasValue && s.CommitLimitGb.HasValue && s.CommitLimitGb.Value > 0)
                pct = 100.0 * s.CommitUsedGb.Value / s.CommitLimitGb.Value;
            if (s.CommitUsedGb.HasValue && s.CommitLimitGb.HasValue)
            {
                string pctS = pct.HasValue
                    ? "  " + string.Format(CultureInfo.InvariantCulture, "{0,3:0}%", Math.Round(pct.Value))
                    : "  ---%";
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Commit {0,4:0.0}/{1,4:0.0} GB{2}",
                    s.CommitUsedGb.Value, s.CommitLimitGb.Value, pctS));
            }
            else if (s.CommitUsedGb.HasValue)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Commit {0,4:0.0} GB",
                    s.CommitUsedGb.Value));
            else
                lines.Add("Commit --");
        }

        if (lines.Count == 0) return "—";
        return string.Join("\n", lines.ToArray());
    }

    /// <summary>
    /// Detailed per-core stats are preferred. Without them, raw loads are printed on one row such
    /// as "CPU cores 12% 5%", and nothing is added if both sources are empty.
    /// </summary>
    private static void AppendCpuCores(List<string> lines, MonitorConfig cfg, SensorSnapshot s, bool inline)
    {
        List<CpuCoreStat> cores = s.CpuCores;
        if (cores == null || cores.Count == 0)
        {
            if (s.CpuCoreLoads != null && s.CpuCoreLoads.Count > 0)
            {
                StringBuilder sb = new StringBuilder("CPU cores ");
                for (int i = 0; i < s.CpuCoreLoads.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    sb.Append(Math.Round(s.CpuCoreLoads[i]).ToString(CultureInfo.InvariantCulture));
                    sb.Append('%');
                }
                lines.Add(sb.ToString());
            }
            return;
        }

        // Inline mode keeps every entry, SMT threads included, on one row in their incoming order.
        if (inline)
        {
            List<string> parts = new List<string>();
            foreach (CpuCoreStat c in cores) parts.Add(FormatCoreFixed(c, cfg));
            lines.Add(string.Join("  ", parts.ToArray()));
            return;
        }

        List<CpuCoreStat> perf = new List<CpuCoreStat>();
        List<CpuCoreStat> eff = new List<CpuCoreStat>();
        List<CpuCoreStat> unknown = new List<CpuCoreStat>();
        foreach (CpuCoreStat c in cores)
        {
            // SMT threads are skipped so that each physical core appears only once.
            if (c.IsSmtThread) continue;
            if (c.Kind == CoreEfficiencyKind.Performance) perf.Add(c);
            else if (c.Kind == CoreEfficiencyKind.Efficient) eff.Add(c);
            else unknown.Add(c);
        }

        // Columns are used only when both kinds are present. Otherwise all cores are merged into
        // one list, which AppendCoreBlock then sorts.
        bool hybrid = perf.Count > 0 && eff.Count > 0;
        if (hybrid)
        {
            AppendHybridCoreColumns(lines, perf, eff, cfg);
            return;
        }

        foreach (CpuCoreStat c in perf) unknown.Add(c);
        foreach (CpuCoreStat c in eff) unknown.Add(c);
        // A header is printed only above eight cores. If every entry was an SMT thread, the list
        // is empty and FilterPhysicalOnly supplies the full list instead.
        AppendCoreBlock(lines, unknown.Count > 8 ? "— Ядра —" : null,
            unknown.Count > 0 ? unknown : FilterPhysicalOnly(cores), cfg);
    }

    private static List<CpuCoreStat> FilterPhysicalOnly(List<CpuCoreStat> cores)
    {
        List<CpuCoreStat> r = new List<CpuCoreStat>();
        if (cores == null) return r;
        foreach (CpuCoreStat c in cores)
            if (!c.IsSmtThread) r.Add(c);
        // The input is returned unchanged when no non-SMT core remains, so the caller still has
        // something to print.
        return r.Count > 0 ? r : cores;
    }

    private static void SortCoresByDisplay(List<CpuCoreStat> cores)
    {
        if (cores == null) return;
        // The sort happens in place, by DisplayIndex and then by Index as a tie-break, so the
        // caller's list is reordered.
        cores.Sort(delegate(CpuCoreStat a, CpuCoreStat b)
        {
            int byDisplay = a.DisplayIndex.CompareTo(b.DisplayIndex);
            return byDisplay != 0 ? byDisplay : a.Index.CompareTo(b.Index);
        });
    }

    /// <summary>P| E на одной строке — как в HWiNFO/CPU-Z при гибридном ЦП.</summary>
    private static void AppendHybridCoreColumns(List<string> lines, List<CpuCoreStat> pCores,
        List<CpuCoreStat> eCores, MonitorConfig cfg)
    {
        SortCoresByDisplay(pCores);
        SortCoresByDisplay(eCores);
        lines.Add("— P / E —");
        // Rows pair cores index by index up to the shorter list. With 8 P and 16 E cores, 8 paired
        // rows are written, then no P leftovers, then E cores 8 to 15 as 4 rows of two.
        int rows = pCores.Count < eCores.Count ? pCores.Count : eCores.Count;
        for (int i = 0; i < rows; i++)
            lines.Add(PadCell(FormatCoreCell(pCores[i]), 9) + "  " + FormatCoreCell(eCores[i]));
        AppendCorePairs(lines, pCores, rows, 9, "  ");
        AppendCorePairs(lines, eCores, rows, 9, "  ");
    }

    private static void AppendCorePairs(List<string> lines, List<CpuCoreStat> cores, int start, int cellW, string sep)
    {
        // Leftovers are emitted two per row starting at start, and an odd final core gets a row to
        // itself.
        for (int i = start; i < cores.Count; i += 2)
        {
            string cell = FormatCoreCell(cores[i]);
            if (i + 1 < cores.Count)
                lines.Add(PadCell(cell, cellW) + sep + FormatCoreCell(cores[i + 1]));
            else
                lines.Add(cell);
        }
    }

    /// <summary>Дополняет строку пробелами до фиксированной ширины.</summary>
    private static string PadCell(string s, int width)
    {
        if (s == null) s = "";
        // Longer strings are never cut, so an overlong left cell pushes its right neighbour
        // further right.
        return s.Length >= width ? s : s.PadRight(width);
    }

    private static string FormatCoreCell(CpuCoreStat c)
    {
        double pct = c != null && c.Load.HasValue ? Math.Round(c.Load.Value) : 0.0;
        // A Performance core with DisplayIndex 3 and load 45.4 gives "P03  45%". That is eight
        // characters, which PadCell widens to nine.
        return string.Format(CultureInfo.InvariantCulture, "{0} {1,3:0}%", CoreLabel(c), pct);
    }

    /// <summary>Больше 8 ядер: два на строке; иначе одно на строку.</summary>
    private static void AppendCoreBlock(List<string> lines, string header, List<CpuCoreStat> cores, MonitorConfig cfg)
    {
        if (cores == null || cores.Count == 0) return;
        if (!string.IsNullOrEmpty(header)) lines.Add(header);
        SortCoresByDisplay(cores);

        // Above eight cores, cores are paired with three spaces between them, so 12 cores give 6
        // rows. At eight or fewer, each core gets its own row.
        if (cores.Count > 8)
        {
            for (int i = 0; i < cores.Count; i += 2)
            {
                string left = FormatCoreFixed(cores[i], cfg);
                if (i + 1 < cores.Count)
                    lines.Add(left + "   " + FormatCoreFixed(cores[i + 1], cfg));
                else
                    lines.Add(left);
            }
            return;
        }

        foreach (CpuCoreStat c in cores)
            lines.Add(FormatCoreFixed(c, cfg));
    }

    private static string FormatCoreFixed(CpuCoreStat c, MonitorConfig cfg)
    {
        return FormatCoreCell(c);
    }

    private static string CoreLabel(CpuCoreStat c)
    {
        // The index is zero-padded to two digits (3 becomes "03"). The prefix letter comes from
        // Kind, with C for Unknown.
        string n = c.DisplayIndex.ToString("00", CultureInfo.InvariantCulture);
        if (c.Kind == CoreEfficiencyKind.Performance) return "P" + n;
        if (c.Kind == CoreEfficiencyKind.Efficient) return "E" + n;
        return "C" + n;
    }

    private static string FormatCoreCompact(CpuCoreStat c, MonitorConfig cfg)
    {
        return FormatCoreFixed(c, cfg);
    }

    private static void AppendGroup(List<string> lines, List<string> parts, bool inline)
    {
        // An empty group adds no line at all.
        if (parts == null || parts.Count == 0) return;
        if (inline)
            lines.Add(string.Join("  ·  ", parts.ToArray()));
        else
            lines.Add(string.Join("  ", parts.ToArray()));
    }

    /// <summary>
    /// Inline is allowed only without per-core display and with at most ten enabled flags. For
    /// example, eleven flags return false.
    /// </summary>
    private static bool AllowsInline(MonitorConfig cfg)
    {
        if (cfg == null) return false;
        if (cfg.ShowCpuCores) return false;
        int n = 0;
        if (cfg.ShowFps) n++;
        if (cfg.ShowFrametime) n++;
        if (cfg.ShowFpsLows) n++;
        if (cfg.ShowFpsGraph) n++;
        if (cfg.ShowFps1Graph) n++;
        if (cfg.ShowFps01Graph) n++;
        if (cfg.ShowCpu) n++;
        if (cfg.ShowCpuCores) n++;
        if (cfg.ShowCpuClock) n++;
        if (cfg.ShowCpuPower) n++;
        if (cfg.ShowCpuFan) n++;
        if (cfg.ShowCpuName) n++;
        if (cfg.ShowGpu) n++;
        if (cfg.ShowGpuClock) n++;
        if (cfg.ShowGpuPower) n++;
        if (cfg.ShowGpuFan) n++;
        if (cfg.ShowGpuName) n++;
        if (cfg.ShowGpuHotspot) n++;
        if (cfg.ShowGpuMemTemp) n++;
        if (cfg.ShowVram) n++;
        if (cfg.ShowRam) n++;
        if (cfg.ShowCommit) n++;
        if (cfg.ShowTemps) n++;
        return n <= 10;
    }

    private static string FmtPctFixed(double? v)
    {
        // An absent value keeps the same four-character width as " 38%".
        if (!v.HasValue) return " --%";
        return string.Format(CultureInfo.InvariantCulture, "{0,3:0}%", Math.Round(v.Value));
    }

    private static string FmtTempFixed(double? v)
    {
        // Temperature gets the same fixed width, without a unit.
        if (!v.HasValue) return " --";
        return string.Format(CultureInfo.InvariantCulture, "{0,3:0}", Math.Round(v.Value));
    }
}

/// <summary>
/// Core classification decides the P/E split and the label letter. Unknown cores are labelled C and
/// never trigger the hybrid layout.
/// </summary>
internal enum CoreEfficiencyKind
{
    Unknown,
    Efficient,
    Performance
}
