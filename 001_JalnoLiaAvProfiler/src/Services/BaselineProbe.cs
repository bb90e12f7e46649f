using System.Diagnostics;

namespace JalnoLia.AvProfiler.Services;

/// <summary>
/// Measures the host machine's file-system latency baseline by performing
/// a small, fixed batch of native file operations against a unique temp
/// directory. This gives the rest of the profiler a per-machine "normal"
/// reference, which is far more useful than absolute thresholds like
/// "10ms is slow" — a USB stick on a five-year-old laptop is going to
/// look very different from a Gen4 NVMe on a workstation.
///
/// The probe deliberately uses standard file APIs rather than the
/// diagnostic IRP subscriber, which keeps the calibration step independent
/// of the live ETW session.
///
/// On machines that already see heavy I/O load (which is exactly the
/// scenario this tool is meant to diagnose), the probe will run against
/// the same degraded conditions as the workload. That's itself a
/// diagnostic signal: if the baseline reads 5ms while the workload times
/// out at 30s, the storage stack is doing something pathological that no
/// amount of AV tuning will fully fix.
/// </summary>
public sealed class BaselineProbe
{
    /// <summary>
    /// Iterations per IRP type. Twenty is enough to compute a 20% trimmed
    /// mean (discard 4 outliers on each end) without taking more than a
    /// second or two on a normal machine.
    /// </summary>
    private const int Iterations = 20;

    /// <summary>
    /// File size for read/write tests — large enough that the test isn't
    /// dominated by per-call overhead, small enough that AV doesn't throttle
    /// it. 4 KiB is one NTFS cluster on most volumes, so per-byte cost is
    /// in line with what real workloads see.
    /// </summary>
    private const int FileSize = 4 * 1024;

    public static Result Measure(CancellationToken cancel = default)
    {
        // A GUID suffix keeps parallel or leftover runs from colliding; FileMode.CreateNew below
        // depends on the directory being fresh.
        var dir = Path.Combine(Path.GetTempPath(), "JalnoLiaAvProfiler_baseline_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);

        try
        {
            var createSamples = new long[Iterations];
            var writeSamples = new long[Iterations];
            var readSamples = new long[Iterations];
            var deleteSamples = new long[Iterations];

            var payload = new byte[FileSize];
            // Fixed seed gives the same payload every run, so runs stay comparable.
            new Random(42).NextBytes(payload);

            // Counts track how many slots were filled, since cancellation can stop a loop early
            // and trailing zeros must not enter the mean.
            int createCount = 0, writeCount = 0, readCount = 0, deleteCount = 0;

            for (int i = 0; i < Iterations; i++)
            {
                if (cancel.IsCancellationRequested) break;

                var file = Path.Combine(dir, $"probe_{i:D3}.tmp");

                // Create + open for write
                var sw = Stopwatch.StartNew();
                using (var fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Create time covers opening the handle only, stopped before any write.
                    sw.Stop();
                    createSamples[i] = TicksToMicros(sw.ElapsedTicks);
                    createCount++;

                    // Write payload
                    sw.Restart();
                    fs.Write(payload, 0, payload.Length);
                    sw.Stop();
                    writeSamples[i] = TicksToMicros(sw.ElapsedTicks);
                    writeCount++;
                }
            }

            // Reads run as a separate pass after all writes, so each file has already been closed.
            for (int i = 0; i < Iterations; i++)
            {
                if (cancel.IsCancellationRequested) break;

                var file = Path.Combine(dir, $"probe_{i:D3}.tmp");
                if (!File.Exists(file)) continue;

                // Read time covers open, read and close together, unlike the create sample.
                var sw = Stopwatch.StartNew();
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var buf = new byte[FileSize];
                    fs.ReadExactly(buf, 0, buf.Length);
                }
                sw.Stop();
                readSamples[i] = TicksToMicros(sw.ElapsedTicks);
                readCount++;
            }

            for (int i = 0; i < Iterations; i++)
            {
                if (cancel.IsCancellationRequested) break;

                var file = Path.Combine(dir, $"probe_{i:D3}.tmp");
                if (!File.Exists(file)) continue;

                var sw = Stopwatch.StartNew();
                File.Delete(file);
                sw.Stop();
                deleteSamples[i] = TicksToMicros(sw.ElapsedTicks);
                deleteCount++;
            }

            return new Result(
                TrimmedMean(createSamples.Take(createCount).ToArray()),
                TrimmedMean(readSamples.Take(readCount).ToArray()),
                TrimmedMean(writeSamples.Take(writeCount).ToArray()),
                TrimmedMean(deleteSamples.Take(deleteCount).ToArray()));
        }
        finally
        {
            // Cleanup errors are swallowed so a locked probe file cannot mask the result or the
            // original exception.
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Trim the top and bottom 20% of samples (4 each from a 20-sample run)
    /// and return the mean of what's left. Filters out the most obvious
    /// outliers caused by the file-system cache being cold, the AV being
    /// mid-scan, or background memory pressure. Robust to a few bad
    /// samples without throwing the result off the way the raw max would.
    /// </summary>
    private static long TrimmedMean(long[] values)
    {
        if (values.Length == 0) return 0;
        var sorted = values.OrderBy(v => v).ToArray();
        // Trims 20% from each end: 20 samples drop 4 per side and average 12. Below 5 samples
        // nothing is trimmed.
        int trim = sorted.Length / 5;
        var trimmed = sorted.Skip(trim).Take(sorted.Length - 2 * trim).ToArray();
        // Only a fallback; the trimmed set keeps at least 3 of any 5 or more samples, so it is
        // never empty here.
        if (trimmed.Length == 0) return sorted[sorted.Length / 2];
        return (long)trimmed.Average();
    }

    /// <summary>
    /// Multiplying first keeps precision; e.g. 10,000 ticks at 10 MHz gives 1000 µs.
    /// </summary>
    private static long TicksToMicros(long ticks)
        => ticks * 1_000_000L / Stopwatch.Frequency;

    public sealed record Result(
        long CreateMicroseconds,
        long ReadMicroseconds,
        long WriteMicroseconds,
        long DeleteMicroseconds);
}
