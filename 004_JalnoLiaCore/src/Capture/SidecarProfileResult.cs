using System;
using System.Collections.Generic;
using JalnoLia.Core.Diagnostics;

namespace JalnoLia.Core.Capture;

/// <summary>
/// Immutable result of a SidecarProfileHost run. Captures the
/// session's per-provider/task/opcode event histogram, total event
/// count, and wall-clock duration.
/// </summary>
public sealed class SidecarProfileResult
{
    /// <summary>
    /// Unset string and list members default to empty values rather than null, so readers only see
    /// null if a caller assigns it.
    /// </summary>
    public string ProfileId { get; init; } = string.Empty;
    public string ProfileName { get; init; } = string.Empty;

    /// <summary>
    /// UTC timestamp captured when the consumer thread started.
    /// </summary>
    public DateTime StartedAtUtc { get; init; }

    /// <summary>
    /// Wall-clock duration the live session ran.
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Provider/task/opcode breakdown.
    /// Empty when the session captured no events.
    /// </summary>
    public IReadOnlyList<SidecarEventBucket> Breakdown { get; init; } = Array.Empty<SidecarEventBucket>();

    /// <summary>
    /// Total events seen by the consumer across the session.
    /// </summary>
    public long TotalEvents { get; init; }

    /// <summary>
    /// Verdicts run against this session's event stream.
    /// </summary>
    public IReadOnlyList<DiagnosisVerdict> Verdicts { get; init; } = Array.Empty<DiagnosisVerdict>();

    /// <summary>
    /// Per-process event counts for batch-report analysis.
    /// </summary>
    public IReadOnlyList<SidecarProcessBucket> ProcessBreakdown { get; init; } = Array.Empty<SidecarProcessBucket>();

    /// <summary>
    /// Non-null when the session ended unexpectedly. <see cref="WasIncomplete"/>
    /// distinguishes "stopped cleanly" from "kernel trace blown away".
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Set independently of Error, so neither value implies the other here.
    /// </summary>
    public bool WasIncomplete { get; init; }

    /// <summary>
    /// Floating-point division avoids integer truncation, and a zero or negative duration yields 0
    /// instead of infinity or NaN. For example, 1,200 events over 4 seconds gives 300; 5 events
    /// over 2 seconds gives 2.5.
    /// </summary>
    public double EventsPerSecond => Duration.TotalSeconds > 0
        ? TotalEvents / Duration.TotalSeconds
        : 0;
}

/// <summary>
/// One row in the per-process breakdown table.
/// </summary>
/// <param name="ProcessId">PID embedded in the event payload.</param>
/// <param name="ProcessName">Resolved process name.</param>
/// <param name="TotalEvents">Total event count for this PID.</param>
/// <param name="AllocEvents">Allocation-shaped events.</param>
/// <param name="FreeEvents">Free-shaped events.</param>
public sealed record SidecarProcessBucket(
    int ProcessId,
    string ProcessName,
    long TotalEvents,
    long AllocEvents,
    long FreeEvents);

/// <summary>
/// One row in the per-(provider, task, opcode) breakdown.
/// </summary>
/// <param name="ProviderName">Provider name.</param>
/// <param name="EventId">Numeric event ID.</param>
/// <param name="TaskName">Task name.</param>
/// <param name="Opcode">Opcode name.</param>
/// <param name="Count">Events observed for this triple.</param>
public sealed record SidecarEventBucket(
    string ProviderName,
    int EventId,
    string TaskName,
    string Opcode,
    long Count);
