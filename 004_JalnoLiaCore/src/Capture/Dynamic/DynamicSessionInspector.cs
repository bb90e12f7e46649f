namespace JalnoLia.Core.Capture.Dynamic;

/// <summary>A point-in-time snapshot of one running dynamic session.</summary>
public sealed record DynamicSessionSnapshot
{
    /// <summary>The UTC time at which the snapshot was taken.</summary>
    public required DateTime SampledAtUtc { get; init; }

    /// <summary>How long the session has been running.</summary>
    public required TimeSpan SessionAge { get; init; }

    /// <summary>Total number of events delivered to the session.</summary>
    public required long TotalEvents { get; init; }

    /// <summary>Current rate of delivered events per second.</summary>
    public required double CurrentEventsPerSecond { get; init; }

    /// <summary>The providers that were enabled at the time of the sample.</summary>
    public required IReadOnlyList<EnabledProviderInfo> EnabledProviders { get; init; }

    /// <summary>Top events by frequency for the session.</summary>
    public required IReadOnlyList<DynamicEventBucket> Breakdown { get; init; }
}

/// <summary>A bucket of events grouped by provider, event ID and task/opcode.</summary>
public sealed record DynamicEventBucket(
    string ProviderName,
    int EventId,
    string TaskName,
    string Opcode,
    long Count);
