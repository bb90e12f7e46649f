/*
 * Immutable per-key aggregate of event count, total, mean and p95 latency, and baseline
 * multiplier.
 */
namespace JalnoLia.AvProfiler.Models;

public sealed record HotEntry(
    string Key,
    int EventCount,
    long TotalLatencyMicroseconds,
    long MeanLatencyMicroseconds,
    long P95LatencyMicroseconds,
    double BaselineMultiplier);
