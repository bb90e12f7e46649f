/*
 * Holds the result types of the analysis and two steps over lists of SystemEvent. EventNoiseFilter
 * thins a list according to a mode and the question's entities. EventClusterer groups a list into
 * one cluster for each kind of event present in it. Neither keeps any state between calls apart
 * from its logger.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// What a strategy found of the chain of events it expected.
/// </summary>
public class ChainAnalysis
{
    public int ExpectedEventCount { get; set; }
    public int FoundEventCount { get; set; }
    public List<string> Found { get; set; } = new();
    public List<string> Missing { get; set; } = new();
    public List<string> Unexpected { get; set; } = new();
    public string? RootCause { get; set; }
    public string? BreakPoint { get; set; }

    /// <summary>
    /// Share of the expected steps that were found, 0 to 100. Strategies that only fill the Found
    /// and Missing lists are measured by those lists.
    /// </summary>
    public double CompletionPercentage
    {
        get
        {
            // With ExpectedEventCount 0, three Found and one Missing give 3 of 4, which is 75.
            // With ExpectedEventCount 4 and FoundEventCount 5, the 125 is capped at 100.
            var expected = ExpectedEventCount > 0 ? ExpectedEventCount : Found.Count + Missing.Count;
            var found = ExpectedEventCount > 0 ? FoundEventCount : Found.Count;
            return expected == 0 ? 0 : Math.Min(100.0, found * 100.0 / expected);
        }
    }
}

/// <summary>
/// A launch measured against the baseline learned for that entity.
/// </summary>
public class BaselineComparison
{
    public string EntityName { get; set; } = "";
    public TimeSpan NormalLaunchTime { get; set; }
    public TimeSpan ActualLaunchTime { get; set; }
    public double DeviationPercentage { get; set; }
    public bool IsAnomalous { get; set; }
    public string? AnomalyDescription { get; set; }
    public List<string> MissingDependencies { get; set; } = new();
    public List<string> UnexpectedDependencies { get; set; } = new();
}

public class DependencyNode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DependencyNodeType Type { get; set; }
    public bool IsRequired { get; set; }
    public bool IsPresent { get; set; }
    public string? ErrorReason { get; set; }
}

public class DependencyEdge
{
    public string FromId { get; set; } = "";
    public string ToId { get; set; } = "";
    public string Relationship { get; set; } = "";
}

public class ExtractedEntity
{
    public string Name { get; set; } = "";
    public EntityType Type { get; set; }
    public double Confidence { get; set; }
    public string NormalizedName { get; set; } = "";
}

/// <summary>
/// A group of related events: the central ones of its kind and those related to them.
/// </summary>
public class EventCluster
{
    public string Name { get; set; } = "";
    public ClusterType ClusterType { get; set; }
    public List<SystemEvent> CentralEvents { get; set; } = new();
    public List<SystemEvent> RelatedEvents { get; set; } = new();
    public string? Severity { get; set; }
}

/// <summary>
/// Drops high-volume events that carry no signal before clustering. Failures and events of the
/// question's entities are always kept; repeats of the same operation on the same path by the same
/// process are kept once.
/// </summary>
public class EventNoiseFilter
{
    private static readonly HashSet<EventType> NoisyTypes = new()
    {
        EventType.ContextSwitch, EventType.Thread, EventType.Memory, EventType.Disk, EventType.DPC, EventType.Interrupt
    };

    private static readonly HashSet<EventType> PerformanceTypes = new()
    {
        EventType.ContextSwitch, EventType.Memory, EventType.Disk, EventType.Thread
    };

    private readonly Serilog.ILogger _logger;

    public EventNoiseFilter(Serilog.ILogger logger) => _logger = logger;

    public List<SystemEvent> FilterNoise(List<SystemEvent> events, CorrelationContext? context, FilterMode mode = FilterMode.Standard)
    {
        // A null context gives no entities, so only the failure and type rules decide. Blank names
        // are dropped because an empty name is contained in every process name and path, and would
        // keep every event.
        var entities = context == null
            ? new List<string>()
            : context.Entities.Append(context.PrimaryEntity).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        // This is a case-insensitive substring match, so the entity chrome keeps an event whose
        // path ends in chrome.exe.
        bool IsEntity(SystemEvent e) => entities.Any(name =>
            e.ProcessName?.Contains(name, StringComparison.OrdinalIgnoreCase) == true ||
            e.Path?.Contains(name, StringComparison.OrdinalIgnoreCase) == true);
        // Any Result other than exactly SUCCESS counts as a failure, including null and a
        // differently cased value.
        bool IsFailure(SystemEvent e) => e.Result != "SUCCESS";

        // PerformanceTypes lies within NoisyTypes. So in PerformanceScan the only events dropped
        // are DPC and Interrupt events with no positive Duration that are neither failures nor
        // entity events.
        var kept = events.Where(e => mode switch
        {
            FilterMode.ErrorFocus => IsFailure(e) || IsEntity(e),
            FilterMode.PerformanceScan => IsFailure(e) || IsEntity(e) || PerformanceTypes.Contains(e.Type) || e.Duration > 0 || !NoisyTypes.Contains(e.Type),
            _ => IsFailure(e) || IsEntity(e) || !NoisyTypes.Contains(e.Type),
        });

        // Events alike in process, type, operation, path and result form a group. Every event in a
        // group has the same Result, so the first one decides whether the group is a failure.
        // Successful groups keep only their first event in input order, so 50 identical successful
        // reads become one, before the final sort by Timestamp.
        var result = kept
            .GroupBy(e => (e.ProcessName, e.Type, e.Operation, e.Path, e.Result))
            .Select(g => IsFailure(g.First()) || mode == FilterMode.PerformanceScan ? g : g.Take(1))
            .SelectMany(g => g)
            .OrderBy(e => e.Timestamp)
            .ToList();
        _logger.Debug("Noise filter ({Mode}) kept {Kept} of {Total} events", mode, result.Count, events.Count);
        return result;
    }
}

/// <summary>
/// Groups filtered events by what they show: the anchors, process starts, loaded modules,
/// configuration reads, network activity, failures and slow operations.
/// </summary>
public class EventClusterer
{
    private const int SlowDurationMs = 1000;
    private readonly Serilog.ILogger _logger;

    public EventClusterer(Serilog.ILogger logger) => _logger = logger;

    /// <summary>
    /// Each kind adds a cluster only when some event matches it, and clusters follow the order of
    /// the array. An event can be central in several clusters: a failed registry read falls in both
    /// Configuration and Failures.
    /// </summary>
    public List<EventCluster> ClusterEvents(List<SystemEvent> events, CorrelationResult localResult)
    {
        // Anchors are matched by Id, so an event in the list whose Id equals an anchor's Id joins
        // the Anchor cluster.
        var anchors = localResult.AnchorEvents.Select(e => e.Id).ToHashSet();
        var kinds = new (ClusterType Type, string Name, string Severity, Func<SystemEvent, bool> Match)[]
        {
            (ClusterType.Anchor, "Anchor events", "Medium", e => anchors.Contains(e.Id)),
            (ClusterType.ProcessChain, "Process chain", "Low", e => e.Type == EventType.Process),
            (ClusterType.DependencyLoading, "Dependency loading", "Low", e => e.Type == EventType.ImageLoad),
            (ClusterType.Configuration, "Configuration", "Low", e => e.Type == EventType.Registry),
            (ClusterType.Network, "Network activity", "Low", e => e.Type is EventType.Network or EventType.DNSClient or EventType.TCPIP or EventType.WinHTTP or EventType.WinInet),
            (ClusterType.Failure, "Failures", "High", e => e.Result != "SUCCESS"),
            (ClusterType.Slowness, "Slow operations", "Medium", e => e.Duration >= SlowDurationMs),
        };

        var clusters = new List<EventCluster>();
        foreach (var kind in kinds)
        {
            var central = events.Where(kind.Match).ToList();
            if (central.Count == 0) continue;
            // Related events are the other events of the same process ids that do not match this
            // kind. The same event can therefore be related in one cluster and central in another.
            var processIds = central.Select(e => e.ProcessId).ToHashSet();
            clusters.Add(new EventCluster
            {
                Name = kind.Name,
                ClusterType = kind.Type,
                Severity = kind.Severity,
                CentralEvents = central,
                RelatedEvents = events.Where(e => !kind.Match(e) && processIds.Contains(e.ProcessId)).ToList()
            });
        }
        _logger.Debug("Clustered {Count} events into {Clusters} clusters", events.Count, clusters.Count);
        return clusters;
    }
}
