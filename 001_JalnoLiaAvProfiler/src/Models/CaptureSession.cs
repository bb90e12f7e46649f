using System.Collections.Concurrent;

namespace JalnoLia.AvProfiler.Models;

/// <summary>
/// One in-flight profiling capture. Owns the queue that captured events are recorded into.
/// </summary>
public sealed class CaptureSession
{
    public DateTime StartedUtc { get; }
    public DateTime? StoppedUtc { get; private set; }

    /// <summary>Pattern used to filter the captured IRPs.</summary>
    public string ProcessFilterPattern { get; }

    /// <summary>Optional human-readable note for the session.</summary>
    public string? Description { get; set; }

    private long _eventsCaptured;

    public long EventsCaptured => Interlocked.Read(ref _eventsCaptured);

    public bool IsRunning => StoppedUtc is null;

    private readonly ConcurrentQueue<IrpLatencyEvent> _events = new();

    public CaptureSession(string processFilterPattern, string? description = null)
    {
        ProcessFilterPattern = processFilterPattern;
        Description = description;
        StartedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// The counter is increased separately from the queue, so it keeps counting after DrainEvents
    /// empties the queue. A reader running between the two steps can briefly see one event fewer
    /// than are queued.
    /// </summary>
    public void Record(IrpLatencyEvent e)
    {
        _events.Enqueue(e);
        Interlocked.Increment(ref _eventsCaptured);
    }

    /// <summary>
    /// Only the first call sets the stop time; later calls keep it.
    /// </summary>
    public void Stop() => StoppedUtc ??= DateTime.UtcNow;

    /// <summary>Drain the queued events.</summary>
    public List<IrpLatencyEvent> DrainEvents()
    {
        // Each call removes what it returns, so a second call gets only events recorded since.
        var list = new List<IrpLatencyEvent>();
        while (_events.TryDequeue(out var e)) list.Add(e);
        return list;
    }

    /// <summary>
    /// While the session is running, this is measured against the current time and keeps growing.
    /// </summary>
    public double DurationSeconds
        => ((StoppedUtc ?? DateTime.UtcNow) - StartedUtc).TotalSeconds;
}
