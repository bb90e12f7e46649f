/*
 * Runs one IRP latency capture at a time and shows what it cost. StartCapture measures a baseline,
 * builds a process tracker, a session and the capture, and runs the capture's Start on a
 * background thread while a one-second timer shows the session's count. StopCapture stops and
 * disposes the capture, drains the events, aggregates them by path, process and extension against
 * the baseline, lists the minifilters, generates exclusions and keeps the result in Summary. Show
 * fills every view from a summary, whether new or read from a report. Changing the grouping or the
 * recommendation selection re-renders from Summary without capturing again.
 */
using JalnoLia.AvProfiler.Models;
using JalnoLia.AvProfiler.Services;

namespace JalnoLia.AvProfiler;

/// <summary>
/// The main window: a process filter and a description, Start and Stop, the capture's status line, then
/// the results (by path, process or extension), the minifilter stack and the exclusion recommendations;
/// Save and Open of a report; Help.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly TextBox _filter = new() { Width = 200 };
    private readonly TextBox _description = new() { Width = 240 };
    private readonly Button _start = new() { Text = "Start", AutoSize = true };
    /// <summary>
    /// Stop and Save start disabled. Only Running(true) enables Stop, and only Show enables Save,
    /// once there is a summary to write.
    /// </summary>
    private readonly Button _stop = new() { Text = "Stop", AutoSize = true, Enabled = false };
    private readonly Button _save = new() { Text = "Save…", AutoSize = true, Enabled = false };
    private readonly Button _open = new() { Text = "Open…", AutoSize = true };
    private readonly Button _help = new() { Text = "Help", AutoSize = true };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, Text = "Ready." };
    private readonly ComboBox _groupBy = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    /// <summary>
    /// The order of these headers must match the order of the strings in each row that ShowResults
    /// builds.
    /// </summary>
    private readonly ListView _results = Grid("Key", "Count", "Total (µs)", "Mean (µs)", "P95 (µs)", "× baseline");
    private readonly ListView _minifilters = Grid("Minifilter", "Instances", "Altitude", "Vendor product");
    private readonly ListView _recommendations = Grid("Target", "Kind", "Total (µs)", "× baseline", "Rationale", "Safety note");
    private readonly TextBox _commands = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so its handler may write _status directly. Running
    /// starts it and stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    /// <summary>
    /// These four are set by StartCapture. StopCapture does nothing unless the session, the capture
    /// and the baseline are all set.
    /// </summary>
    private CaptureSession? _session;
    private IrpLatencyCapture? _capture;
    private Thread? _worker;
    private BaselineProbe.Result? _baseline;

    public MainForm()
    {
        Text = "AvProfiler — IRP latency and antivirus cost";
        Width = 1100;
        Height = 720;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        bar.Controls.AddRange(new Control[]
        {
            new Label { Text = "Process filter (regex, blank = system-wide):", AutoSize = true }, _filter,
            new Label { Text = "Description:", AutoSize = true }, _description, _start, _stop, _save, _open, _help,
        });

        _groupBy.Items.AddRange(new object[] { "Path", "Process", "Extension" });
        _groupBy.SelectedIndex = 0;
        var resultsSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
        // The grid is added before the Top row. WinForms docks the last-added control first, so
        // the row takes its strip and the grid fills what is left.
        resultsSplit.Panel1.Controls.Add(_results);
        resultsSplit.Panel1.Controls.Add(Row(new Label { Text = "Group by:", AutoSize = true }, _groupBy));
        resultsSplit.Panel2.Controls.Add(_minifilters);
        resultsSplit.Panel2.Controls.Add(Row(new Label { Text = "Minifilter stack", AutoSize = true }));

        var recommendationsSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
        recommendationsSplit.Panel1.Controls.Add(_recommendations);
        recommendationsSplit.Panel2.Controls.Add(_commands);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("Results", resultsSplit));
        tabs.TabPages.Add(Page("Recommendations", recommendationsSplit));
        // For the same docking reason, the status line takes the bottom edge first, the bar takes
        // the top edge, and the tabs fill the rest.
        Controls.Add(tabs);
        Controls.Add(bar);
        Controls.Add(_status);

        _start.Click += (_, _) => StartCapture();
        _stop.Click += (_, _) => StopCapture();
        _save.Click += (_, _) => { using var d = new SaveFileDialog { Filter = "AvProfiler report (*.json)|*.json" }; if (d.ShowDialog(this) == DialogResult.OK) SaveReport(d.FileName); };
        _open.Click += (_, _) => { using var d = new OpenFileDialog { Filter = "AvProfiler report (*.json)|*.json" }; if (d.ShowDialog(this) == DialogResult.OK) OpenReport(d.FileName); };
        _help.Click += (_, _) => ShowHelp();
        // Only the rows are rebuilt, from the Summary already held.
        _groupBy.SelectedIndexChanged += (_, _) => ShowResults();
        _recommendations.SelectedIndexChanged += (_, _) => ShowCommands();
        // If the timer ticks while there is no session, the count shows as 0.
        _timer.Tick += (_, _) => _status.Text = $"Capturing… {_session?.EventsCaptured ?? 0:N0} IRPs captured";
    }

    internal TextBox Filter => _filter;
    internal TextBox Description => _description;
    internal Label Status => _status;
    internal ComboBox GroupBy => _groupBy;
    internal ListView Results => _results;
    internal ListView Minifilters => _minifilters;
    internal ListView Recommendations => _recommendations;
    internal TextBox Commands => _commands;
    internal CaptureSession? Session => _session;
    internal CaptureSummary? Summary { get; private set; }

    /// <summary>Runs the baseline probe, then the IRP capture on a worker thread.</summary>
    internal void StartCapture()
    {
        // Any exception from building the tracker, measuring the baseline or creating the session
        // or capture lands in the outer catch. The buttons then stay as they were, because
        // Running(true) is never reached.
        try
        {
            var tracker = new ProcessTracker(_filter.Text);
            _status.Text = "Measuring baseline…";
            _baseline = BaselineProbe.Measure();
            _session = new CaptureSession(_filter.Text, _description.Text);
            _capture = new IrpLatencyCapture(tracker, _session);
            // The capture is copied to a local so the worker's closure keeps this capture even if
            // _capture is replaced later.
            var capture = _capture;
            _worker = new Thread(() =>
            {
                // A failure of Start on the worker is sent back with BeginInvoke, because controls
                // may only be touched on the UI thread. That call re-enables Start and stops the
                // timer. IsBackground stops the thread from keeping the process alive on exit.
                try { capture.Start(); }
                catch (Exception ex) { BeginInvoke(new Action(() => { Running(false); _status.Text = "Could not start: " + ex.Message; })); }
            }) { IsBackground = true };
            _worker.Start();
            // The buttons switch to running as soon as the thread starts, before Start has
            // succeeded. A later failure switches them back through the BeginInvoke above.
            Running(true);
        }
        catch (Exception ex)
        {
            _status.Text = "Could not start: " + ex.Message;
        }
    }

    /// <summary>Stops the capture and shows what it found.</summary>
    internal void StopCapture()
    {
        if (_session == null || _capture == null || _baseline == null) return;
        // The order matters: stop the capture, wait at most 5000 ms for the worker, then dispose.
        // Dispose runs whether or not the worker has returned by then.
        _capture.Stop();
        _worker?.Join(5000);
        _capture.Dispose();
        Running(false);

        // Events are drained only after the capture has stopped, so none arrive after the count is
        // taken.
        var events = _session.DrainEvents();
        var minifilters = MinifilterEnumerator.Enumerate();
        var hotPaths = HotEntryAggregator.ByPath(events, _baseline);
        var hotProcesses = HotEntryAggregator.ByProcess(events, _baseline);
        // The baseline mean is asked per event by passing a one-element list. Max(0, …) keeps
        // events faster than their baseline from cancelling out slower ones.
        var total = events.Sum(e => e.DurationMicroseconds);
        // The AV tax is the share of the total latency above the baseline figure of each operation.
        var aboveBaseline = events.Sum(e => Math.Max(0, e.DurationMicroseconds - HotEntryAggregator.ExpectedBaselineMean(new List<IrpLatencyEvent> { e }, _baseline)));
        // For example, events of 300 and 80 µs, each with an expected mean of 100, give 200 + 0 =
        // 200 above the baseline out of a 380 total, a fraction of about 0.53. A capture with no
        // events gives 0, not a division by zero. Exclusions come from the hot paths and processes
        // and from the vendors of the minifilters found.
        Summary = new CaptureSummary(
            DateTime.UtcNow, events.Count, total, total > 0 ? aboveBaseline / total : 0,
            _filter.Text, _description.Text, minifilters, hotPaths, hotProcesses,
            HotEntryAggregator.ByExtension(events, _baseline),
            ExclusionGenerator.Generate(hotPaths, hotProcesses, VendorMapper.ActiveVendors(minifilters)),
            events);
        Show(Summary);
    }

    /// <summary>
    /// This needs Summary to be set. The Save button is enabled only by Show, which runs after
    /// Summary has been set.
    /// </summary>
    internal void SaveReport(string path) => ResultExporter.Save(Summary!, path);

    internal void OpenReport(string path)
    {
        try
        {
            // Whatever Load returns replaces Summary, and the views are refreshed only when it is
            // not null. A read or parse error goes to the status line.
            Summary = ResultExporter.Load(path);
            if (Summary != null) Show(Summary);
        }
        catch (Exception ex)
        {
            _status.Text = "Could not open the report: " + ex.Message;
        }
    }

    /// <summary>
    /// The help window is modeless and owned by this form, and it is returned to the caller. Each
    /// "\n" becomes Environment.NewLine because a multiline TextBox breaks lines only on CR LF.
    /// </summary>
    internal Form ShowHelp()
    {
        var help = new Form { Text = "AvProfiler — Help", Width = 720, Height = 640 };
        help.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9), Text = HelpText.Get().Replace("\n", Environment.NewLine),
        });
        help.Show(this);
        return help;
    }

    private void Show(CaptureSummary summary)
    {
        // The filter and description are restored from the summary, so a loaded report shows the
        // settings it was captured with.
        _filter.Text = summary.ProcessFilter;
        _description.Text = summary.Description;
        _save.Enabled = true;
        // With the example fraction of 0.53, the P0 format shows about 53 percent, with the sign
        // placed by the current culture.
        _status.Text = $"Captured {summary.EventsCaptured:N0} IRPs, {summary.TotalLatencyMicroseconds:N0} µs in all; " +
                       $"{summary.EstimatedAvTaxFraction:P0} of it above baseline.";
        ShowResults();
        // The format "0.####" shows up to four decimals and drops trailing zeros, so 320.5 shows
        // as "320.5" and 385201 as "385201".
        Fill(_minifilters, summary.Minifilters.Select(m => new[] { m.DriverName, m.Instances.ToString(), m.Altitude.ToString("0.####"), m.VendorProduct }));
        Fill(_recommendations, summary.Recommendations.Select(r => new[]
        {
            r.Target, r.PreferProcess ? "Process" : "Path", r.TotalLatencyMicroseconds.ToString("N0"),
            r.BaselineMultiplier.ToString("F1"), r.Rationale, r.SafetyNote ?? "",
        }));
        // Fill left no recommendation selected, so the commands box now lists the commands of
        // every recommendation.
        ShowCommands();
    }

    private void ShowResults()
    {
        if (Summary == null) return;
        // Index 1 shows processes and index 2 extensions. Any other index, including 0 or -1,
        // shows paths.
        var entries = _groupBy.SelectedIndex switch { 1 => Summary.HotProcesses, 2 => Summary.HotExtensions, _ => Summary.HotPaths };
        // Rows are sorted by total latency, largest first. F1 rounds the multiplier to one
        // decimal, so 3.14 shows as "3.1".
        Fill(_results, entries.OrderByDescending(h => h.TotalLatencyMicroseconds).Select(h => new[]
        {
            h.Key, h.EventCount.ToString("N0"), h.TotalLatencyMicroseconds.ToString("N0"),
            h.MeanLatencyMicroseconds.ToString("N0"), h.P95LatencyMicroseconds.ToString("N0"), h.BaselineMultiplier.ToString("F1"),
        }));
    }

    /// <summary>The per-vendor commands of the selected recommendation, or of all of them.</summary>
    private void ShowCommands()
    {
        if (Summary == null) return;
        // A selected row index is looked up in Summary.Recommendations by position. This works
        // because Show filled the list from that same list in the same order.
        var selected = _recommendations.SelectedIndices.Cast<int>().Select(i => Summary.Recommendations[i]).ToList();
        // Recommendations are separated by a blank line. Each one is its target, followed by one
        // indented "key: value" line per command.
        _commands.Text = string.Join(Environment.NewLine + Environment.NewLine,
            (selected.Count > 0 ? selected : Summary.Recommendations).Select(r =>
                r.Target + Environment.NewLine + string.Join(Environment.NewLine, r.Commands.Select(c => $"  {c.Key}: {c.Value}"))));
    }

    /// <summary>
    /// This one switch keeps Start, Stop and the status timer in step.
    /// </summary>
    private void Running(bool running)
    {
        _start.Enabled = !running;
        _stop.Enabled = running;
        if (running) _timer.Start(); else _timer.Stop();
    }

    private static ListView Grid(params string[] columns)
    {
        // Every column is 140 px wide. Details view with full-row select lets a whole row be
        // picked.
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        foreach (var column in columns) list.Columns.Add(column, 140);
        return list;
    }

    private static void Fill(ListView list, IEnumerable<string[]> rows)
    {
        // BeginUpdate and EndUpdate hold off repainting while all rows are replaced.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var row in rows) list.Items.Add(new ListViewItem(row));
        list.EndUpdate();
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // This makes a top-docked, auto-sized strip that lays the given controls out left to
        // right.
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        row.Controls.AddRange(controls);
        return row;
    }

    private static TabPage Page(string title, Control content)
    {
        var page = new TabPage(title);
        page.Controls.Add(content);
        return page;
    }
}
