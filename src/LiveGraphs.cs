/*
 * Keeps a bounded time history for up to four chosen Modbus signals and draws each one in its own
 * chart on a two-by-two grid. Configure picks signals from the profile's graph list and reuses
 * existing per-signal state by key, so history survives a profile change, then rebuilds the
 * charts. Add and AddGap append one point per poll to each matching signal's HistoryBuffer and
 * raise a revision counter. Render is called separately and compares that counter with the last
 * drawn revision to choose between appending only the new points and a full rebuild. All of these
 * methods share one lock over the signal list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ModbusTool
{
/// <summary>
/// Fixed-capacity ring buffer of timestamped optional values; once full, each Add overwrites the
/// oldest point, so memory stays bounded by the capacity.
/// </summary>
public sealed class HistoryBuffer
{
    private readonly HistoryPoint[] points;
    /// <summary>
    /// Slot index of the oldest stored point.
    /// </summary>
    private int start;
    /// <summary>
    /// Number of valid points, never more than points.Length.
    /// </summary>
    private int count;
    private readonly object sync = new object();

    public HistoryBuffer(int capacity = 10000)
    {
        // A zero-length array would make the modulo in Add divide by zero.
        if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
        points = new HistoryPoint[capacity];
    }

    public int Count { get { lock (sync) return count; } }

    public void Add(DateTime utc, double? value)
    {
        // NaN and infinities are stored as null so they show as gaps, the same as failed reads.
        if (value.HasValue && (double.IsNaN(value.Value) || double.IsInfinity(value.Value)))
        {
            value = null;
        }
        HistoryPoint item = new HistoryPoint(utc, value);
        lock (sync)
        {
            // Writes to the slot after the newest point. With capacity 3, start 0 and count 3,
            // this writes slot 0 over the oldest point, then start moves to 1, so reading from
            // start still runs oldest to newest.
            points[(start + count) % points.Length] = item;
            if (count == points.Length)
            {
                start = (start + 1) % points.Length;
            }
            else
            {
                count++;
            }
        }
    }

    /// <summary>
    /// Returns a copy ordered oldest to newest, so callers can walk it without holding the lock.
    /// </summary>
    public HistoryPoint[] ToArray()
    {
        lock (sync)
        {
            HistoryPoint[] result = new HistoryPoint[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = points[(start + i) % points.Length];
            }
            return result;
        }
    }

    public void Clear()
    {
        lock (sync)
        {
            Array.Clear(points, 0, points.Length);
            start = count = 0;
        }
    }
}
/// <summary>
/// Chart grid fed from block reads; Configure must run before Add, AddGap or Render have any charts
/// to work on.
/// </summary>
public sealed class LiveGraphs : UserControl
{
    private readonly TableLayoutPanel layout;
    private readonly Label emptyLabel;
    private readonly object sync = new object();
    /// <summary>
    /// Looked up by signal key without regard to case, so Configure can reuse state. The ordered
    /// list keeps display order, which also decides each chart's grid cell and color.
    /// </summary>
    private readonly Dictionary<string, GraphState> states = new Dictionary<string, GraphState>(StringComparer.OrdinalIgnoreCase);
    private readonly List<GraphState> ordered = new List<GraphState>();
    /// <summary>
    /// One color per chart index; Configure stops at four signals, so CreateChart never indexes
    /// past the last entry.
    /// </summary>
    private static readonly Color[] Colors = new Color[] {
        Branding.Blue,
        Color.FromArgb(17, 133, 113),
        Color.FromArgb(176, 99, 19),
        Color.FromArgb(126, 75, 183)
    };

    public LiveGraphs()
    {
        Name = "liveGraphs";
        BackColor = Branding.Background;
        layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(3) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        emptyLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Pro graf vyberte až 4 signály.",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Branding.Muted,
            Font = new Font("Segoe UI", 11f)
        };
        Controls.Add(layout);
        // Both controls fill the whole area and overlap; Configure shows the label and brings it
        // to the front only when no signal is configured.
        Controls.Add(emptyLabel);
    }

    public int TotalPointCount { get { lock (sync) { int value = 0; foreach (GraphState state in ordered) value += state.Buffer.Count; return value; } } }

    public void Configure(ToolProfile profile)
    {
        if (profile == null) throw new ArgumentNullException("profile");
        lock (sync)
        {
            // If a key appears twice, the later definition wins.
            Dictionary<string, SignalDefinition> signals = new Dictionary<string, SignalDefinition>(StringComparer.OrdinalIgnoreCase);
            if (profile.Signals != null)
                foreach (SignalDefinition signal in profile.Signals)
                    if (signal != null)
                        signals[signal.Key] = signal;
            Dictionary<string, bool> enabledBlocks = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (profile.Blocks != null)
                foreach (ReadBlock block in profile.Blocks)
                    if (block != null && block.Name != null)
                        enabledBlocks[block.Name] = block.Enabled;
            List<GraphState> configured = new List<GraphState>();
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (profile.GraphSignals != null)
            {
                foreach (string key in profile.GraphSignals)
                {
                    // Skips null keys, repeated keys and every key after the fourth chart; a key
                    // with no matching definition is still recorded as seen and then dropped
                    // below.
                    if (key == null || configured.Count == 4 || !added.Add(key)) continue;
                    SignalDefinition signal;
                    if (!signals.TryGetValue(key, out signal)) continue;
                    GraphState state;
                    // Reusing the state keeps its buffer and revision, so a profile change does
                    // not lose history.
                    if (!states.TryGetValue(key, out state)) state = new GraphState();
                    state.Definition = signal;
                    bool enabled;
                    // True only when the signal names a block that exists in the profile and is
                    // enabled; otherwise Add and AddGap ignore this signal.
                    state.BlockEnabled = signal.Block != null && enabledBlocks.TryGetValue(signal.Block, out enabled) && enabled;
                    configured.Add(state);
                }
            }
            layout.SuspendLayout();
            try
            {
                // Old charts are disposed even for reused states, because every state gets a new
                // chart below.
                foreach (GraphState old in ordered)
                {
                    if (old.Chart != null)
                    {
                        old.Chart.Dispose();
                        old.Chart = null;
                    }
                }
                layout.Controls.Clear();
                states.Clear();
                ordered.Clear();
                for (int i = 0; i < configured.Count; i++)
                {
                    GraphState state = configured[i];
                    state.Chart = CreateChart(state.Definition, i);
                    state.RenderedRevision = -1; // force full rebuild after profile change
                    states.Add(state.Definition.Key, state);
                    ordered.Add(state);
                    // Index 0..3 fills columns first: (0,0), (1,0), (0,1), (1,1).
                    layout.Controls.Add(state.Chart, i % 2, i / 2);
                }
                emptyLabel.Visible = ordered.Count == 0;
                if (emptyLabel.Visible) emptyLabel.BringToFront();
            }
            finally { layout.ResumeLayout(); }
        }
    }

    public void Add(BlockReadResult result)
    {
        // A null result records a gap on every active signal.
        if (result == null) { AddGap(DateTime.UtcNow); return; }
        lock (sync)
        {
            foreach (GraphState state in ordered)
            {
                // Only signals whose block name matches the result's block get a point from this
                // read.
                if (!state.Definition.Enabled || !state.BlockEnabled
                    || result.Block == null
                    || !string.Equals(result.Block.Name, state.Definition.Block, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Stays null, which is drawn as a gap, when the read failed, no sample matches, or
                // the matching sample failed or is not finite; the loop stops at the first
                // matching sample.
                double? value = null;
                if (result.Success && result.Signals != null)
                    foreach (SignalSample sample in result.Signals)
                {
                    if (sample == null || sample.Definition == null
                        || !string.Equals(sample.Definition.Key, state.Definition.Key, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!sample.Success || double.IsNaN(sample.Value.Value) || double.IsInfinity(sample.Value.Value)) break;
                    value = sample.Value; break;
                }
                state.Buffer.Add(result.TimestampUtc, value);
                // Each Add to the buffer adds one to Revision, which Render uses to count
                // unrendered points.
                state.Revision++;
            }
        }
    }
    public void AddGap(DateTime timestampUtc)
    {
        lock (sync)
        {
            foreach (GraphState state in ordered)
            {
                if (!state.Definition.Enabled || !state.BlockEnabled) continue;
                state.Buffer.Add(timestampUtc, null);
                state.Revision++;
            }
        }
    }
    public void Reset()
    {
        lock (sync)
        {
            foreach (GraphState state in ordered)
            {
                state.Buffer.Clear();
                state.Revision++;
                // A negative baseline makes the next Render clear the series instead of trimming
                // it.
                state.RenderedRevision = -1;
            }
        }
    }

    public void Render()
    {
        lock (sync)
        {
            foreach (GraphState state in ordered)
            {
                if (state.RenderedRevision == state.Revision) continue;
                HistoryPoint[] snapshot = state.Buffer.ToArray();
                Series series = state.Chart.Series[0];
                // Number of buffer writes since the last draw; since each write appends one point,
                // the last missing entries of the snapshot are the undrawn ones.
                long missing = state.Revision - state.RenderedRevision;
                series.Points.SuspendUpdates();
                try
                {
                    int fullStart;
                    // Incremental path only when a baseline exists and all new points are still in
                    // the buffer; otherwise the series is rebuilt.
                    if (state.RenderedRevision >= 0 && missing > 0 && missing <= snapshot.Length)
                    {
                        // Steady state: remove the expired points from the front and
                        // append only the latest point(s) instead of replacing every
                        // DataPoint every poll.
                        int excess = Math.Max(0, series.Points.Count + (int)missing - snapshot.Length);
                        // Example: 10000 drawn points, snapshot of 10000 and missing 2 gives
                        // excess 10000+2-10000 = 2, so the two oldest points go and fullStart is
                        // 9998.
                        for (int i = 0; i < excess; i++) series.Points.RemoveAt(0);
                        fullStart = snapshot.Length - (int)missing;
                    }
                    else
                    {
                        series.Points.Clear();
                        fullStart = 0; // profile change, clear or lost render baseline
                    }
                    for (int i = fullStart; i < snapshot.Length; i++)
                    {
                        HistoryPoint item = snapshot[i];
                        // X is the local time as an OLE Automation date, matching the DateTime
                        // axis and its HH:mm:ss labels.
                        double x = item.TimestampUtc.ToLocalTime().ToOADate();
                        DataPoint point = new DataPoint(x, item.Value ?? 0);
                        // A null value sits at Y 0 but is marked empty, so EmptyPointStyle hides
                        // it as a gap.
                        point.IsEmpty = !item.Value.HasValue;
                        series.Points.Add(point);
                    }
                }
                finally { series.Points.ResumeUpdates(); }
                // Scans the whole snapshot so the waiting message clears once any valid value
                // exists and returns if all valid values scroll out.
                bool hasValue = false;
                foreach (HistoryPoint item in snapshot)
                {
                    if (item.Value.HasValue) { hasValue = true; break; }
                }
                // Titles[1] is the bottom status title, added second in CreateChart.
                state.Chart.Titles[1].Text = hasValue ? "" : "Čekám na první platná data";
                // Y limits are not fixed for non-binary signals, so the scale is recomputed after
                // points change.
                state.Chart.ChartAreas[0].RecalculateAxesScale();
                state.Chart.Invalidate();
                state.RenderedRevision = state.Revision;
            }
        }
    }
    /// <summary>
    /// Builds one chart with an area and a series both named "values"; index sets the control name
    /// and the line color.
    /// </summary>
    private static Chart CreateChart(SignalDefinition signal, int index)
    {
        Chart chart = new Chart
        {
            Name = "graph" + index.ToString(CultureInfo.InvariantCulture),
            Dock = DockStyle.Fill,
            Margin = new Padding(5),
            BackColor = Color.White,
            AntiAliasing = AntiAliasingStyles.Graphics
        };
        ChartArea area = new ChartArea("values");
        area.BackColor = Color.White;
        area.AxisX.LabelStyle.Format = "HH:mm:ss";
        area.AxisX.LabelStyle.Font = new Font("Segoe UI", 8f);
        area.AxisX.MajorGrid.LineColor = Color.FromArgb(237, 241, 246);
        area.AxisX.LineColor = Color.FromArgb(185, 198, 213);
        area.AxisX.IsMarginVisible = true;
        // Lets the Y range hug the data, so small changes around a large value stay visible.
        area.AxisY.IsStartedFromZero = false;
        area.AxisY.LabelStyle.Font = new Font("Segoe UI", 8f);
        area.AxisY.LabelStyle.Format = "G5";
        bool binary = SignalDecoder.IsBinary(signal.DataType);
        // Binary types get a fixed 0..1 axis with whole-number labels.
        if (binary)
        {
            area.AxisY.Minimum = 0;
            area.AxisY.Maximum = 1;
            area.AxisY.Interval = 1;
            area.AxisY.LabelStyle.Format = "0";
        }
        area.AxisY.Title = string.IsNullOrWhiteSpace(signal.Unit) ? "Hodnota" : signal.Unit;
        area.AxisY.TitleFont = new Font("Segoe UI", 9f);
        area.AxisY.MajorGrid.LineColor = Color.FromArgb(237, 241, 246);
        area.AxisY.LineColor = Color.FromArgb(185, 198, 213);
        chart.ChartAreas.Add(area);
        Series series = new Series("values")
        {
            ChartArea = area.Name,
            ChartType = binary ? SeriesChartType.StepLine : SeriesChartType.FastLine,
            XValueType = ChartValueType.DateTime,
            Color = Colors[index],
            BorderWidth = 2,
            MarkerStyle = MarkerStyle.Circle,
            MarkerSize = 3,
            IsVisibleInLegend = false,
            ToolTip = "#VALX{HH:mm:ss.fff}: #VALY{G8} " + (signal.Unit ?? "")
        };
        // Failed/missing samples are shown as gaps instead of isolated markers
        // that look like randomly placed dots.
        series.EmptyPointStyle.Color = Color.Transparent;
        series.EmptyPointStyle.BorderWidth = 0;
        series.EmptyPointStyle.MarkerStyle = MarkerStyle.None;
        chart.Series.Add(series);
        // Title order matters: index 0 is the signal label, index 1 the status line Render
        // rewrites.
        chart.Titles.Add(new Title(signal.Block + " / " + signal.Name, Docking.Top,
            new Font("Consolas", 10f, FontStyle.Bold), Branding.Ink));
        chart.Titles.Add(new Title("Čekám na první platná data", Docking.Bottom,
            new Font("Segoe UI", 9f), Branding.Muted));
        return chart;
    }

    /// <summary>
    /// Per-signal state; LiveGraphs reads and writes it only inside its lock.
    /// </summary>
    private sealed class GraphState
    {
        public SignalDefinition Definition;
        public bool BlockEnabled;
        public readonly HistoryBuffer Buffer = new HistoryBuffer();
        public Chart Chart;
        public long Revision;
        /// <summary>
        /// -1 means no drawn baseline, which makes Render do a full rebuild.
        /// </summary>
        public long RenderedRevision = -1;
    }
}
}
