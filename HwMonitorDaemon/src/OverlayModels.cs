/*
 * Plain data holders with no logic: one carries nullable statistics, three float sample arrays and
 * a count; the other pairs a title and value text with samples.
 */
using System.Diagnostics.Eventing;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class FpsSnapshot {
    /// <summary>
    /// Null marks an absent value, distinct from a real zero.
    /// </summary>
    public double? Avg;
    public double? DisplayAvg;
    public double? OnePercent;
    public double? PointOnePercent;
    public double? FrameGenRatio;
    public float[] Graph;
    public float[] Graph1Pct;
    public float[] Graph01Pct;
    public int HistoryCount;
}

internal sealed class OverlayGraphLane {
    public string Title;
    public string ValueText;
    public float[] Samples;
}
