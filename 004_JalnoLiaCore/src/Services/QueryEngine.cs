using Microsoft.Extensions.Logging;
using JalnoLia.Core.Models;
using JalnoLia.Core.Diagnostics;

namespace JalnoLia.Core.Services;

/// <summary>
/// Result of a Foreman query with full metadata.
/// </summary>
public class QueryResult
{
    /// <summary>
    /// The sampled prompt that was actually sent to the LLM.
    /// </summary>
    public string Prompt { get; set; } = "";

    /// <summary>
    /// Counts for this query; ProcessingTimeMs covers the whole query in milliseconds.
    /// </summary>
    public int EventsAnalyzed { get; set; }
    public int FilteredEventCount { get; set; }
    public long ProcessingTimeMs { get; set; }
    public bool CorrelationSucceeded { get; set; }
    public double CorrelationConfidence { get; set; }
    public string? Error { get; set; }
    public string? EvidenceSummary { get; set; }

    /// <summary>
    /// Structured per-anomaly verdicts produced by the deterministic pre-LLM diagnosis
    /// pipeline. Empty when no recognized anomalies were detected in the event set.
    /// </summary>
    public IReadOnlyList<DiagnosisVerdict> Verdicts { get; set; } = Array.Empty<DiagnosisVerdict>();
}

/// <summary>
/// Event counts captured at each stage of prompt sampling.
///
/// <c>TotalCaptured</c> is the raw candidate set, <c>PostTimeFilter</c> is the subset
/// inside the forensic window, <c>PostCorrelation</c> is the subset attributed to
/// correlated processes, and <c>InPromptCap</c> is what actually appears in the prompt.
/// </summary>
public sealed record PromptSamplingContext(
    int TotalCaptured,
    int PostTimeFilter,
    int PostCorrelation,
    int InPromptCap);

/// <summary>
/// Limits for event selection, time windows and prompt size. MaxEventsToScan has no default and is
/// zero unless set.
/// </summary>
public class QueryEngineOptions
{
    public int MaxEventsToScan { get; set; }
    public bool EnableTimeFiltering { get; set; } = true;
    public TimeSpan DefaultTimeWindow { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan MaxTimeWindow { get; set; } = TimeSpan.FromHours(2);
    /// <summary>
    /// Correlation input is capped at 2000 events and needs at least 20 by default.
    /// </summary>
    public int MaxEventsForCorrelation { get; set; } = 2000;
    public int MinEventsForCorrelation { get; set; } = 20;
    /// <summary>
    /// The prompt holds at most 50 events, with each category kept to at least 10 where the sampler
    /// honours it.
    /// </summary>
    public int MaxEventsInPrompt { get; set; } = 50;
    public int MinEventsPerCategory { get; set; } = 10;
}

/// <summary>
/// Pairs an event with its ranking score; Event is assigned before use and is never null in
/// practice.
/// </summary>
public class ScoredEvent
{
    public SystemEvent Event { get; set; } = null!;
    public int Score { get; set; }
}
