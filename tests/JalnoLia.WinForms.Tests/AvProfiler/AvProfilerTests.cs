/*
 * Tests for the AV profiler. Some tests drive its main form through a full capture of a recorded
 * sample. Others call the aggregation, minifilter parsing and exclusion logic directly with
 * hand-built inputs. CapturedForm is the shared capture path. It prepares the form, starts a
 * session, waits until enough events have arrived and stops, so the summary, list views and
 * command text are filled in before any assertion reads them.
 */
using JalnoLia.AvProfiler;
using JalnoLia.AvProfiler.Models;
using JalnoLia.AvProfiler.Services;

namespace JalnoLia.WinForms.Tests.AvProfiler;

/// <summary>
/// Replay sets process-wide environment variables. Putting these tests in one xUnit collection
/// makes them run one at a time instead of in parallel.
/// </summary>
[Collection("Replay")]
public class AvProfilerTests
{
    private static MainForm CapturedForm(string filter, int events = 72)
    {
        var form = new MainForm();
        // Reading Handle creates the native window without showing the form.
        _ = form.Handle;
        form.Filter.Text = filter;
        form.Description.Text = "slow build";
        form.StartCapture();
        // Until pumps the message loop while it polls, and gives up after 15 seconds without
        // failing. A null Session makes the comparison false, so the wait continues. A short
        // capture therefore shows up as a failed assertion.
        Replay.Until(() => form.Session?.EventsCaptured >= events);
        form.StopCapture();
        return form;
    }

    [Fact]
    public void CaptureOnAReplayShowsResultsMinifiltersAndRecommendations()
    {
        // A bare sample name is resolved under the samples folder of the stubs directory.
        using var replay = new Replay("avprofiler.jsonl");
        using var form = CapturedForm("msbuild|node|notepad");
        var summary = form.Summary!;

        Assert.Equal(72, summary.EventsCaptured);
        Assert.Equal("MSBuild.exe", summary.HotProcesses[0].Key);
        Assert.InRange(summary.EstimatedAvTaxFraction, 0.5, 1.0);
        Assert.Equal("Microsoft Defender", summary.Minifilters.Single(m => m.DriverName == "WdFilter").VendorProduct);
        Assert.Contains(summary.Recommendations, r => r.Target == "MSBuild.exe" && r.PreferProcess);
        Assert.Equal(summary.HotPaths.Count, form.Results.Items.Count);
        Assert.Contains("Add-MpPreference", form.Commands.Text);
        Assert.StartsWith("Captured 72 IRPs", form.Status.Text);
    }

    [Fact]
    public void BlankFilterCapturesSystemWideWithSafetyNotesAndInvalidFilterIsRefused()
    {
        using var replay = new Replay("avprofiler.jsonl");
        // A blank filter captures every process, so this capture waits for 80 events rather than
        // the default 72.
        using var wide = CapturedForm("", 80);
        using var invalid = new MainForm();
        // The unbalanced parenthesis makes the filter invalid. StartCapture must report the error
        // in Status and leave Session null.
        invalid.Filter.Text = "(msbuild";
        invalid.StartCapture();
        // Reads the sixth column of the recommendation row whose first column is the given folder.
        string SafetyNote(string folder) => wide.Recommendations.Items.Cast<ListViewItem>().Single(i => i.Text == folder).SubItems[5].Text;

        Assert.Equal(80, wide.Summary!.EventsCaptured);
        Assert.StartsWith("DO NOT EXCLUDE", SafetyNote(@"C:\Windows\System32"));
        Assert.StartsWith("REVIEW BEFORE APPLYING", SafetyNote(@"C:\Users\alex\Downloads"));
        Assert.StartsWith("Could not start: ", invalid.Status.Text);
        Assert.Null(invalid.Session);
    }

    [Fact]
    public void AggregationMeasuresEachGroupAgainstTheBaselineOfItsOperations()
    {
        var baseline = new BaselineProbe.Result(CreateMicroseconds: 100, ReadMicroseconds: 50, WriteMicroseconds: 200, DeleteMicroseconds: 10);
        IrpLatencyEvent E(string process, FileOp op, long micros) => new(DateTime.UtcNow, 1, process, op, @"C:\src\a.obj", micros, 0);

        // cl.exe has two Creates (1000 and 3000) and one Read (500): count 3, total 4500, mean
        // 1500.
        var byProcess = HotEntryAggregator.ByProcess(new[] { E("cl.exe", FileOp.Create, 1000), E("cl.exe", FileOp.Create, 3000), E("cl.exe", FileOp.Read, 500), E("app.exe", FileOp.Write, 200) }, baseline);

        var cl = byProcess[0];
        Assert.Equal(("cl.exe", 3, 4500L, 1500L), (cl.Key, cl.EventCount, cl.TotalLatencyMicroseconds, cl.MeanLatencyMicroseconds));
        // The baseline is averaged over the group's own operations: (100+100+50)/3 ≈ 83.3, so the
        // multiplier is 1500/83.3 = 18. app.exe's single Write of 200 matches the Write baseline
        // of 200 exactly, giving 1.0.
        Assert.Equal(1500.0 / ((100 + 100 + 50) / 3.0), cl.BaselineMultiplier, 3);
        Assert.Equal(1.0, byProcess[1].BaselineMultiplier);
    }

    [Fact]
    public void MinifilterTableIsParsedWithVendorProductsByAltitude()
    {
        // The header, the dash row and the malformed "broken" row must all be skipped. Rows come
        // back ordered by altitude from highest to lowest, so bindflt (409800) comes before
        // WdFilter (328010).
        var filters = MinifilterEnumerator.Parse("\nFilter Name   Num Instances    Altitude    Frame\n-----------  -------------  ----------  -----\nWdFilter              10       328010         0\nbindflt                1       409800         0\nbroken     x   1\n");

        Assert.Equal(new[] { "bindflt", "WdFilter" }, filters.Select(f => f.DriverName));
        Assert.Equal("Microsoft Defender", filters[1].VendorProduct);
        Assert.Empty(MinifilterEnumerator.Parse("no table here"));
    }

    [Fact]
    public void RecommendationsPreferDevToolProcessesAndPathsAtThreeTimesBaseline()
    {
        HotEntry H(string key, double multiplier) => new(key, 10, 50_000, 5_000, 9_000, multiplier);
        var vendors = VendorMapper.ActiveVendors(new[] { new MinifilterInfo("CSAgent", 1, 321410, "CrowdStrike") });

        // Paths at 10x baseline are kept and those at 2x are dropped. msbuild.exe at 5x is kept,
        // but winword.exe at 50x is not recommended. Process recommendations come before path
        // recommendations.
        var recommendations = ExclusionGenerator.Generate(
            new[] { H(@"D:\src\kim's obj", 10), H(@"D:\build\obj", 2) },
            new[] { H("msbuild.exe", 5), H("winword.exe", 50) },
            vendors);

        Assert.Equal(new[] { "msbuild.exe", @"D:\src\kim's obj" }, recommendations.Select(r => r.Target));
        Assert.True(recommendations[0].PreferProcess);
        Assert.Contains(VendorKey.CrowdStrike, recommendations[0].Commands.Keys);
        // The apostrophe is doubled inside the single-quoted PowerShell argument.
        Assert.EndsWith(@"-ExclusionPath 'D:\src\kim''s obj'", recommendations[1].Commands[VendorKey.Defender]);
    }

    [Fact]
    public void SavedReportOpensWithTheSameFindingsAndHelpShows()
    {
        using var replay = new Replay("avprofiler.jsonl");
        using var form = CapturedForm("msbuild|node|notepad");
        var file = Path.GetTempFileName();
        form.SaveReport(file);

        using var reopened = new MainForm();
        reopened.OpenReport(file);
        // The Replace only works while the saved JSON is indented with a space after the colon.
        // Once the version is raised, the open must be refused with a status message and the
        // summary loaded earlier must stay in place.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"SchemaVersion\": 1", "\"SchemaVersion\": 9"));
        reopened.OpenReport(file);
        using var help = form.ShowHelp();

        Assert.Equal(form.Summary!.HotPaths.Select(h => h.Key), reopened.Summary!.HotPaths.Select(h => h.Key));
        Assert.Equal("slow build", reopened.Description.Text);
        Assert.StartsWith("Could not open the report: ", reopened.Status.Text);
        Assert.Contains("ETW AVPROFILER", help.Controls[0].Text);
    }
}
