/*
 * Immutable record pairing a target with latency figures, a rationale, a safety note and
 * per-VendorKey command strings.
 */
namespace JalnoLia.AvProfiler.Models;

public sealed record ExclusionRecommendation(
    string Target,
    bool PreferProcess,
    long TotalLatencyMicroseconds,
    double BaselineMultiplier,
    string Rationale,
    string SafetyNote,
    IReadOnlyDictionary<VendorKey, string> Commands);
