using System;

namespace JalnoLia.Core.Capture;

/// <summary>
/// Counters reported by a capture engine.
/// </summary>
public sealed class CaptureEngineStats
{
    public long EventsProcessed { get; init; }
    public long EventsDropped { get; init; }
    public DateTime StartedUtc { get; init; }
    /// <summary>
    /// Stays "unknown" when an engine does not name its backend.
    /// </summary>
    public string Backend { get; init; } = "unknown";
}
