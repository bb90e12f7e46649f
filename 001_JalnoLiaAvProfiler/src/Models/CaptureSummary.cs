using System;
using System.Collections.Generic;

namespace JalnoLia.AvProfiler.Models;

/// <summary>
/// Aggregated result of an AV-I/O capture.
/// </summary>
public sealed record CaptureSummary(
    /// <summary>Captured at.</summary>
    DateTime CapturedUtc,
    /// <summary>Get events captured.</summary>
    int EventsCaptured,
    /// <summary>Get total latency microseconds.</summary>
    long TotalLatencyMicroseconds,
    /// <summary>Get estimated av tax fraction.</summary>
    double EstimatedAvTaxFraction,
    /// <summary>Process filter.</summary>
    string ProcessFilter,
    /// <summary>Get description.</summary>
    string Description,
    /// <summary>Get minifilters.</summary>
    IReadOnlyList<MinifilterInfo> Minifilters,
    /// <summary>Get hot paths.</summary>
    IReadOnlyList<HotEntry> HotPaths,
    /// <summary>Get hot processes.</summary>
    IReadOnlyList<HotEntry> HotProcesses,
    /// <summary>Get hot extensions.</summary>
    IReadOnlyList<HotEntry> HotExtensions,
    /// <summary>Get recommendations.</summary>
    IReadOnlyList<ExclusionRecommendation> Recommendations,
    /// <summary>Get raw events.</summary>
    IReadOnlyList<IrpLatencyEvent> RawEvents);
