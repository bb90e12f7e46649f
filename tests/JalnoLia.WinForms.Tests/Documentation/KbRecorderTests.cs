/*
 * Tests for the knowledge-base recorder. Some tests run a capture session over a hand-written
 * kernel recording and check the session's events. One takes a screenshot, and others check how
 * long timelines are split into batches, turned into prompts, and how screenshot markers in the
 * finished article are replaced.
 */
using System.Drawing;
using JalnoLia.Core.Documentation;

namespace JalnoLia.WinForms.Tests.Documentation;

[Collection("Replay")]
public class KbRecorderTests
{
    /// <summary>
    /// Unlike EtwReplay.Line, this helper writes no tid field and fixes the provider to the kernel.
    /// </summary>
    private static string Line(string evt, double msec, int pid, string process, string payload) =>
        $"{{\"provider\":\"Windows Kernel\",\"event\":\"{evt}\",\"msec\":{msec},\"pid\":{pid},\"process\":\"{process}\",\"payload\":{payload}}}";

    [Fact]
    public void RecordingKeepsTheAdminsEventsDropsNoisyOnesAndTracksAncestry()
    {
        var file = Path.GetTempFileName();
        // In these C# literals, four backslashes become two in the JSON and one in the parsed
        // value.
        File.WriteAllLines(file, new[]
        {
            Line("ProcessStart", 50, 300, "mmc", "{\"ParentID\":100,\"ImageFileName\":\"C:\\\\Windows\\\\System32\\\\mmc.exe\",\"CommandLine\":\"mmc.exe services.msc\"}"),
            Line("ProcessStart", 60, 301, "sc", "{\"ParentID\":300,\"ImageFileName\":\"sc.exe\",\"CommandLine\":\"sc config Spooler start= disabled\"}"),
            Line("RegistrySetValue", 70, 301, "sc", "{\"KeyName\":\"\\\\REGISTRY\\\\MACHINE\\\\SYSTEM\\\\CurrentControlSet\\\\Services\\\\Spooler\",\"ValueName\":\"Start\",\"ValueData\":\"4\"}"),
            Line("FileIOCreate", 80, 900, "svchost", "{\"FileName\":\"C:\\\\Windows\\\\Temp\\\\x.tmp\"}"),
            Line("FileIOWrite", 90, 300, "mmc", "{\"FileName\":\"C:\\\\Users\\\\admin\\\\notes.txt\"}"),
        });
        // A rooted path is passed through unchanged instead of being resolved under the samples
        // folder.
        using var replay = new Replay(file);
        using var session = new KbCaptureSession();

        session.Start();
        // Waits up to 5 seconds for the four events that should survive the filter.
        Replay.Until(() => session.RawEventCount >= 4, 5);
        session.Stop();

        // Raw kernel names are mapped to recorder names: ProcessStart becomes ProcessCreate,
        // RegistrySetValue becomes RegSetValue and FileIOWrite becomes FileWrite. The svchost
        // FileIOCreate is dropped.
        Assert.Equal(new[] { "ProcessCreate", "ProcessCreate", "RegSetValue", "FileWrite" }, session.RawEvents.Select(e => e.EventType));
        Assert.Equal(@"\REGISTRY\MACHINE\SYSTEM\CurrentControlSet\Services\Spooler : Start = 4", session.RawEvents[2].Detail);
        Assert.DoesNotContain(session.RawEvents, e => e.ProcessName == "svchost");
        // mmc's parent (pid 100) was never recorded, so mmc is the root. sc, started by mmc, is
        // indented two spaces, and each line ends with a newline.
        Assert.Equal("mmc.exe (pid 300)" + Environment.NewLine + "  sc.exe (pid 301)" + Environment.NewLine, session.ProcessAncestrySummary);
        Assert.False(session.IsRecording);
    }

    [Fact]
    public void ScreenshotOfTheDisplayIsAJpegWithinTheSizeLimit()
    {
        // The sample only gives the session something to start on; the screenshot does not depend
        // on it.
        using var replay = new Replay("agent.jsonl");
        using var session = new KbCaptureSession();
        session.Start();

        var shot = session.CaptureScreenshotFromForegroundDisplay()!;
        session.Stop();

        var bytes = Convert.FromBase64String(shot.Base64Jpeg);
        // Every JPEG stream starts with the FF D8 start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));
        using var image = Image.FromStream(new MemoryStream(bytes));
        Assert.True(image.Width <= 1280 && image.Height <= 720 && image.Width > 0);
        Assert.Equal(1, session.ScreenshotCount);
        // Once the session has stopped, no screenshot is taken and the count stays at 1.
        Assert.Null(session.CaptureScreenshotFromForegroundDisplay());
    }

    [Fact]
    public void LongTimelinesAreBatchedThenAssembledAndShortOnesPromptedOnce()
    {
        // There are 1500 event lines after a two-line header.
        var timeline = "Duration: 42.5s\nEvents:\n" + string.Join("\n", Enumerable.Range(0, 1500).Select(i => $"+{i / 10.0:F1}s ProcessCreate app{i}.exe"));
        var shots = new List<KbScreenshotEntry> { new() { OffsetSeconds = 3 }, new() { OffsetSeconds = 40 } };

        var (header, events) = KbBatchingPolicy.Partition(timeline);
        // Exactly two batches means BatchSize is at least 750 and below 1500.
        var batches = events.Select((e, i) => (e, i)).GroupBy(x => x.i / KbBatchingPolicy.BatchSize).Select(g => string.Join("\n", g.Select(x => x.e))).ToList();
        // The figure number comes from the screenshot's position in the full list. The screenshot
        // at 40 s is therefore Figure 2 even though it is the only one passed for this batch.
        var batchPrompt = KbPromptBuilder.BuildStepExtractionPrompt("Disable spooler", "", batches[1], 2, batches.Count, shots.Skip(1).ToList(), shots);
        var assembly = KbPromptBuilder.BuildArticleAssemblyPrompt("Disable spooler", "stop printing", new[] { "1. Open services", "2. Disable spooler" }, shots);
        var oneShot = KbPromptBuilder.BuildDocumentationPrompt("Disable spooler", "", "Duration: 5s\nEvents:\n+1s x", shots);

        Assert.True(KbBatchingPolicy.ShouldBatch(events.Length));
        // A count equal to BatchSize does not trigger batching; batching needs strictly more.
        Assert.False(KbBatchingPolicy.ShouldBatch(KbBatchingPolicy.BatchSize));
        Assert.Equal(42.5, KbBatchingPolicy.ParseTimelineDuration(header));
        // Without a Duration line, the duration falls back to 60 seconds.
        Assert.Equal(60.0, KbBatchingPolicy.ParseTimelineDuration(new[] { "no duration" }));
        Assert.Equal(2, batches.Count);
        Assert.Contains("part 2 of 2", batchPrompt);
        Assert.Contains("Figure 2: recorded at +40.0s", batchPrompt);
        Assert.DoesNotContain("Figure 1:", batchPrompt);
        Assert.Contains("--- Phase 2 ---", assembly);
        Assert.Contains("EVENT TIMELINE:", oneShot);
        Assert.Contains("Figure 1: recorded at +3.0s", oneShot);
    }

    [Fact]
    public void InjectorReplacesMarkersDropsInventedOnesAndAppendsUnplacedFigures()
    {
        var shots = new List<KbScreenshotEntry> { new() { OffsetSeconds = 2 }, new() { OffsetSeconds = 9 } };

        // Marker matching ignores case. "[figure_7]" names no uploaded image, so it is removed.
        // The "$1" in the URL must appear literally, not be treated as a regex substitution.
        var article = KbScreenshotInjector.InjectScreenshots("1. Open services\n[FIGURE_1]\n2. Done [figure_7]", new[] { 1, 2 }, i => $"https://kb/img{i}.jpg?a=$1", shots);

        Assert.Contains("![Figure 1](https://kb/img1.jpg?a=$1)", article);
        Assert.DoesNotContain("[figure_7]", article);
        Assert.Contains("## Figures", article);
        // Figure 2 was never placed in the text, so it is appended under a Figures heading
        // together with its whole-second offset.
        Assert.Contains("**Figure 2** *(recorded at +9s)*", article);
        // With no uploaded images and no screenshot list, the text is returned unchanged.
        Assert.Equal("unchanged", KbScreenshotInjector.InjectScreenshots("unchanged", Array.Empty<int>(), i => "", null));
    }
}
