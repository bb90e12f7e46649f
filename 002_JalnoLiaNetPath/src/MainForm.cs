/*
 * Runs one network capture at a time and diagnoses it as connection stories. StartCapture builds a
 * process tracker, a session and the capture, and runs Start on a background thread while a
 * one-second timer shows the session's count. StopCapture stops and disposes the capture, drains
 * the events and hands them with the same tracker to ConnectionStoryBuilder, then runs
 * DiagnosisEngine over the stories. It keeps the result, with failed auth events, firewall events
 * and HTTP stack gaps, as Summary. Show fills the four tabs and selects the first story, and the
 * selected story drives the steps and verdicts grids.
 */
using JalnoLia.NetPath.Models;
using JalnoLia.NetPath.Services;

namespace JalnoLia.NetPath;

/// <summary>
/// The main window: a process filter and a description, Start and Stop, the capture's status line, then
/// the connection stories (their steps and verdicts on selection), the Recommend tab's escalation hints
/// and the auth and firewall events; Save and Open of a report; Help.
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
    /// <summary>
    /// Each header list must match the order of the strings in the rows that Show or
    /// ShowSelectedStory builds for that grid.
    /// </summary>
    private readonly ListView _stories = Grid("Process", "Destination", "Outcome", "First event (UTC)", "Steps", "Verdicts");
    private readonly ListView _steps = Grid("Time (UTC)", "Source", "Step", "Detail", "Outcome", "Duration (µs)");
    private readonly ListView _verdicts = Grid("Severity", "Verdict", "Why", "What to check next");
    private readonly ListView _hints = Grid("Process", "HTTP stack", "Why ETW cannot see it", "Recommended tool", "Instructions");
    private readonly ListView _auth = Grid("Time (UTC)", "Process id", "Protocol", "Target", "Result", "Description");
    private readonly ListView _firewall = Grid("Time (UTC)", "Process id", "Remote address", "Port", "Protocol", "Filter", "Layer");
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so its handler may write _status directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    private CaptureSession? _session;
    private NetworkCapture? _capture;
    /// <summary>
    /// The tracker is kept after start because StopCapture passes it to ConnectionStoryBuilder.
    /// StopCapture does nothing unless the session, the capture and the tracker are all set.
    /// </summary>
    private ProcessTracker? _tracker;
    private Thread? _worker;

    public MainForm()
    {
        Text = "NetPath — network path diagnosis";
        Width = 1100;
        Height = 720;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        bar.Controls.AddRange(new Control[]
        {
            new Label { Text = "Process filter (regex, blank = system-wide):", AutoSize = true }, _filter,
            new Label { Text = "Description:", AutoSize = true }, _description, _start, _stop, _save, _open, _help,
        });

        // The steps sit above the verdicts, and this pair goes in the lower panel under the
        // stories list.
        var details = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 140 };
        details.Panel1.Controls.Add(_steps);
        details.Panel2.Controls.Add(_verdicts);
        var storiesSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 220 };
        storiesSplit.Panel1.Controls.Add(_stories);
        storiesSplit.Panel2.Controls.Add(details);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("Stories", storiesSplit));
        tabs.TabPages.Add(Page("Recommend", _hints));
        tabs.TabPages.Add(Page("Auth", _auth));
        tabs.TabPages.Add(Page("Firewall", _firewall));
        // The tabs are added before the bar and the status line. WinForms docks the last-added
        // control first, so those two take their edges and the tabs fill the rest.
        Controls.Add(tabs);
        Controls.Add(bar);
        Controls.Add(_status);

        _start.Click += (_, _) => StartCapture();
        _stop.Click += (_, _) => StopCapture();
        _save.Click += (_, _) => { using var d = new SaveFileDialog { Filter = "NetPath report (*.json)|*.json" }; if (d.ShowDialog(this) == DialogResult.OK) SaveReport(d.FileName); };
        _open.Click += (_, _) => { using var d = new OpenFileDialog { Filter = "NetPath report (*.json)|*.json" }; if (d.ShowDialog(this) == DialogResult.OK) OpenReport(d.FileName); };
        _help.Click += (_, _) => ShowHelp();
        // Each selection change rebuilds both detail grids from Summary.
        _stories.SelectedIndexChanged += (_, _) => ShowSelectedStory();
        _timer.Tick += (_, _) => _status.Text = $"Capturing… {_session?.EventsCaptured ?? 0:N0} events captured";
    }

    internal TextBox Filter => _filter;
    internal TextBox Description => _description;
    internal Label Status => _status;
    internal ListView Stories => _stories;
    internal ListView Steps => _steps;
    internal ListView Verdicts => _verdicts;
    internal ListView Hints => _hints;
    internal ListView Auth => _auth;
    internal ListView Firewall => _firewall;
    internal CaptureSession? Session => _session;
    internal CaptureSummary? Summary { get; private set; }

    /// <summary>Starts the network capture on a worker thread.</summary>
    internal void StartCapture()
    {
        try
        {
            // Any exception from building the tracker, the session or the capture shows on the
            // status line. The buttons then stay as they were, because Running(true) is never
            // reached.
            _tracker = new ProcessTracker(_filter.Text);
            _session = new CaptureSession(_filter.Text, _description.Text);
            _capture = new NetworkCapture(_tracker, _session);
            // The capture is copied to a local so the worker's closure keeps this capture even if
            // _capture is replaced later.
            var capture = _capture;
            _worker = new Thread(() =>
            {
                // A failure of Start on the worker comes back through BeginInvoke, because
                // controls may only be touched on the UI thread. IsBackground stops the thread
                // from keeping the process alive on exit.
                try { capture.Start(); }
                catch (Exception ex) { BeginInvoke(new Action(() => { Running(false); _status.Text = "Could not start: " + ex.Message; })); }
            }) { IsBackground = true };
            _worker.Start();
            // The buttons switch to running before Start has succeeded. A later failure switches
            // them back through the BeginInvoke above.
            Running(true);
        }
        catch (Exception ex)
        {
            _status.Text = "Could not start: " + ex.Message;
        }
    }

    /// <summary>Stops the capture, builds and diagnoses the connection stories and shows them.</summary>
    internal void StopCapture()
    {
        if (_session == null || _capture == null || _tracker == null) return;
        // The order matters: stop the capture, wait at most 5000 ms for the worker, then dispose.
        // Dispose runs whether or not the worker has returned.
        _capture.Stop();
        _worker?.Join(5000);
        _capture.Dispose();
        Running(false);

        // Draining happens after the capture has stopped, so the drained set is final.
        var events = _session.Drain();
        // Stories are built first and then diagnosed, so each verdict is attached to a whole
        // story.
        var stories = DiagnosisEngine.Diagnose(ConnectionStoryBuilder.Build(events, _tracker));
        // Only auth events whose ResultCode is not the exact string "0" are kept as failures.
        // Every firewall event and every raw event goes into the summary as it is.
        Summary = new CaptureSummary(
            DateTime.UtcNow, _session.DurationSeconds, _filter.Text, _description.Text, (int)_session.EventsCaptured, stories,
            events.Auth.Where(a => a.ResultCode != "0").ToList(), events.Wfp, HttpStackDetector.DetectGaps(stories), events);
        Show(Summary);
    }

    /// <summary>
    /// This needs Summary to be set. The Save button is enabled only by Show.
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
        var help = new Form { Text = "NetPath — Help", Width = 720, Height = 640 };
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
        // A story counts as failed when its Outcome is anything other than exactly "Success". For
        // example, 1,234 events over 60 s that form 12 stories, 3 of them failed, read "…12
        // connection stories, 3 with failures."
        _status.Text = $"Captured {summary.EventsCaptured:N0} events in {summary.DurationSeconds:F0} s: {summary.Stories.Count} connection stories, " +
                       $"{summary.Stories.Count(s => s.Outcome != "Success")} with failures.";
        Fill(_stories, summary.Stories.Select(s => new[]
        {
            s.ProcessName, s.DestinationHostname, s.Outcome, s.FirstEventUtc.ToString("HH:mm:ss.fff"), s.Steps.Count.ToString(), s.Verdicts.Count.ToString(),
        }));
        Fill(_hints, summary.EscalationHints.Select(h => new[] { h.ProcessName, h.DetectedStack, h.Reason, h.RecommendedTool, h.Instructions }));
        Fill(_auth, summary.AuthFailures.Select(a => new[]
        {
            a.TimestampUtc.ToString("HH:mm:ss.fff"), a.ProcessId.ToString(), a.Protocol.ToString(), a.Target, a.ResultCode, a.ResultDescription ?? "",
        }));
        Fill(_firewall, summary.FirewallDrops.Select(f => new[]
        {
            f.TimestampUtc.ToString("HH:mm:ss.fff"), f.ProcessId.ToString(), f.RemoteAddress, f.RemotePort.ToString(), f.Protocol, f.FilterName, f.LayerName ?? "",
        }));
        // The first story is selected so the detail grids show something. The explicit call after
        // it also covers an empty list, where both detail grids are cleared.
        if (_stories.Items.Count > 0) _stories.Items[0].Selected = true;
        ShowSelectedStory();
    }

    private void ShowSelectedStory()
    {
        // Only the first selected index is used, and it is looked up in Summary.Stories by
        // position, which matches the order the rows were filled in. With no summary or no
        // selection, the story is null and both grids are emptied.
        var story = Summary != null && _stories.SelectedIndices.Count > 0 ? Summary.Stories[_stories.SelectedIndices[0]] : null;
        Fill(_steps, story?.Steps.Select(s => new[]
        {
            s.TimestampUtc.ToString("HH:mm:ss.fff"), s.Source.ToString(), s.StepKind, s.Detail, s.Outcome, s.DurationMicroseconds.ToString("N0"),
        }) ?? Enumerable.Empty<string[]>());
        Fill(_verdicts, story?.Verdicts.Select(v => new[] { v.Severity.ToString(), v.Title, v.Explanation, v.Suggestion ?? "" })
            ?? Enumerable.Empty<string[]>());
    }

    private void Running(bool running)
    {
        _start.Enabled = !running;
        _stop.Enabled = running;
        if (running) _timer.Start(); else _timer.Stop();
    }

    private static ListView Grid(params string[] columns)
    {
        // HideSelection = false keeps the chosen story highlighted while focus is in the detail
        // grids. Every column is 150 px wide.
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        foreach (var column in columns) list.Columns.Add(column, 150);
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

    private static TabPage Page(string title, Control content)
    {
        var page = new TabPage(title);
        page.Controls.Add(content);
        return page;
    }
}
