using JalnoLia.AvProfiler.Models;

namespace JalnoLia.AvProfiler.Services;

/// <summary>
/// Aggregates raw IRP events into HotEntries grouped by file directory,
/// process, or file extension. The same event passes through all three;
/// the caller picks which aggregation to display.
/// </summary>
public static class HotEntryAggregator
{
    public static IReadOnlyList<HotEntry> ByPath(
        IEnumerable<IrpLatencyEvent> events,
        BaselineProbe.Result baseline,
        int topN = 25)
        => Aggregate(events, e => PathNormalizer.DirectoryOf(e.Path), baseline, topN);

    public static IReadOnlyList<HotEntry> ByProcess(
        IEnumerable<IrpLatencyEvent> events,
        BaselineProbe.Result baseline,
        int topN = 25)
        => Aggregate(events, e => e.ProcessName, baseline, topN);

    /// <summary>
    /// Aggregate by file extension. Events without an extension produce an
    /// empty key and are filtered out.
    /// </summary>
    public static IReadOnlyList<HotEntry> ByExtension(
        IEnumerable<IrpLatencyEvent> events,
        BaselineProbe.Result baseline,
        int topN = 25)
        => Aggregate(events, e => PathNormalizer.ExtensionOf(e.Path), baseline, topN);

    private static IReadOnlyList<HotEntry> Aggregate(
        IEnumerable<IrpLatencyEvent> events,
        Func<IrpLatencyEvent, string> keyOf,
        BaselineProbe.Result baseline,
        int topN)
    {
        // keyOf runs once in the filter and again in GroupBy, so it must give the same result for
        // the same event; empty keys such as extensionless files are dropped here.
        var groups = events
            .Where(e => !string.IsNullOrEmpty(keyOf(e)))
            .GroupBy(keyOf);

        var results = new List<HotEntry>();
        foreach (var group in groups)
        {
            var samples = group.ToList();
            // GroupBy never yields an empty group, so this is only a guard.
            if (samples.Count == 0)
                continue;

            long total = samples.Sum(s => s.DurationMicroseconds);
            // Integer division truncates, e.g. 1000 µs over 3 events gives 333.
            long mean = total / samples.Count;
            long p95 = Percentile(samples.Select(s => s.DurationMicroseconds), 0.95);

            // Expected cost: what an average operation in this group would
            // cost if it ran at baseline.
            double expected = ExpectedBaselineMean(samples, baseline);
            // The multiplier compares against the group's own operation mix, e.g. mean 900 µs over
            // an expected 300 µs gives 3.0. When the baseline is all zero, 0 is returned instead
            // of dividing.
            double multiplier = expected > 0 ? mean / expected : 0;

            results.Add(new HotEntry(
                Key: group.Key,
                EventCount: samples.Count,
                TotalLatencyMicroseconds: total,
                MeanLatencyMicroseconds: mean,
                P95LatencyMicroseconds: p95,
                BaselineMultiplier: multiplier));
        }

        // Hottest first — total time wasted is the highest-priority signal.
        return results
            .OrderByDescending(r => r.TotalLatencyMicroseconds)
            .Take(topN)
            .ToList();
    }

    /// <summary>
    /// Compute the baseline-equivalent cost of a set of events by mapping each
    /// to the appropriate IRP-type baseline. This lets us answer "how much
    /// of this slowness is normal?" rather than just "how slow is it?"
    /// </summary>
    internal static double ExpectedBaselineMean(List<IrpLatencyEvent> samples, BaselineProbe.Result baseline)
    {
        if (samples.Count == 0)
            return 0;

        double sum = 0;
        foreach (var s in samples)
        {
            // Cleanup and Close map to the delete baseline; any other operation falls back to the
            // read baseline.
            long expected = s.Operation switch
            {
                FileOp.Create => baseline.CreateMicroseconds,
                FileOp.Read => baseline.ReadMicroseconds,
                FileOp.Write => baseline.WriteMicroseconds,
                FileOp.Cleanup => baseline.DeleteMicroseconds,
                FileOp.Close => baseline.DeleteMicroseconds,
                _ => baseline.ReadMicroseconds,
            };
            sum += expected;
        }
        return sum / samples.Count;
    }

    private static long Percentile(IEnumerable<long> values, double p)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        if (sorted.Length == 0) return 0;
        // Nearest-rank method: for 20 samples and p=0.95, ceil(19.0)-1 = index 18, the second
        // largest.
        int idx = (int)Math.Ceiling(p * sorted.Length) - 1;
        if (idx < 0) idx = 0;
        if (idx >= sorted.Length) idx = sorted.Length - 1;
        return sorted[idx];
    }
}
