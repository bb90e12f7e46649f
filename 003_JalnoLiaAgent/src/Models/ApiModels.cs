
/*
 * Plain data classes that System.Text.Json writes and reads for the API. They form groups: events
 * batched for upload, a heartbeat carrying a health and metrics tree, collection sessions and
 * commands, live sessions, pending questions with their answers, and a correlation summary tree.
 * Required child objects and lists start as new empty instances, so they are never null after
 * construction. Members declared nullable stay null until something sets them.
 */
namespace JalnoLia.Agent.Models;

// The bodies the agent sends to and reads from the cloud API.

public class ETWEventData
{
    /// <summary>
    /// Each nullable member stays null when an event has no such value, so a missing port or
    /// process id is told apart from 0.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public string ProviderName { get; set; } = string.Empty;
    public int EventId { get; set; }
    public int Level { get; set; }
    public string Message { get; set; } = string.Empty;
    public int? ProcessId { get; set; }
    public string? ProcessName { get; set; }
    public int? ThreadId { get; set; }
    public string? CommandLine { get; set; }
    public string? FileName { get; set; }
    public string? RegistryPath { get; set; }
    public string? SourceAddress { get; set; }
    public int? SourcePort { get; set; }
    public string? DestinationAddress { get; set; }
    public int? DestinationPort { get; set; }
    /// <summary>
    /// System.Text.Json writes each object value by its runtime type, and reads it back as a
    /// JsonElement.
    /// </summary>
    public Dictionary<string, object>? Properties { get; set; }

    /// <summary>The captured event this was made from, so converting back loses nothing; never sent.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public JalnoLia.Core.Models.SystemEvent? Source { get; set; }
}

/// <summary>
/// This wraps a list of events with the agent's identity. SequenceNumber is a long set by whoever
/// builds the batch, and nothing here advances it.
/// </summary>
public class EventBatch
{
    public string AgentId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public DateTime BatchTimestamp { get; set; }
    public string Environment { get; set; } = string.Empty;
    public Dictionary<string, string> Tags { get; set; } = new();
    public List<ETWEventData> Events { get; set; } = new();
    public long SequenceNumber { get; set; }
}

/// <summary>
/// Health is always present. Metrics is nullable, so a heartbeat may carry no metrics at all.
/// </summary>
public class AgentHeartbeat
{
    public string AgentId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string AgentVersion { get; set; } = string.Empty;
    public AgentHealth Health { get; set; } = new();
    public AgentHealthMetrics? Metrics { get; set; }
}

/// <summary>
/// The counters are longs, so they do not overflow as an int would past 2,147,483,647. The two
/// times are nullable, so a heartbeat can report no time for them.
/// </summary>
public class AgentHealth
{
    public bool IsHealthy { get; set; }
    public long EventsCollected { get; set; }
    public long EventsSent { get; set; }
    public long EventsDropped { get; set; }
    public DateTime? LastSuccessfulSend { get; set; }
    public DateTime? LastCollectionTime { get; set; }
}

/// <summary>
/// The four main groups always exist as objects. Disk space, processes, services and event logs
/// stay null unless they are filled.
/// </summary>
public class AgentHealthMetrics
{
    public DateTime Timestamp { get; set; }
    public CpuMetrics Cpu { get; set; } = new();
    public MemoryMetrics Memory { get; set; } = new();
    public DiskMetrics Disk { get; set; } = new();
    public NetworkMetrics Network { get; set; } = new();
    public List<DriveMetric>? DiskSpace { get; set; }
    public ProcessMetrics? Processes { get; set; }
    public ServiceMetrics? Services { get; set; }
    public EventLogMetrics? EventLogs { get; set; }
}

/// <summary>
/// UsagePercent here is a float, while MemoryMetrics and DriveMetric use doubles.
/// </summary>
public class CpuMetrics
{
    public float UsagePercent { get; set; }
    public int ProcessorCount { get; set; }
}

/// <summary>
/// Each value is stored as given. Nothing here derives UsedMB or UsagePercent from the other sizes,
/// so the sender has to keep them consistent.
/// </summary>
public class MemoryMetrics
{
    public long TotalMB { get; set; }
    public long AvailableMB { get; set; }
    public long UsedMB { get; set; }
    public double UsagePercent { get; set; }
    public long CommittedMB { get; set; }
    public long PageFileMB { get; set; }
}

/// <summary>
/// The rates are whole longs, and the queue length is a float.
/// </summary>
public class DiskMetrics
{
    public long ReadBytesPerSec { get; set; }
    public long WriteBytesPerSec { get; set; }
    public float QueueLength { get; set; }
}

/// <summary>
/// The per-second rates sit beside running totals, and neither is computed from the other here.
/// </summary>
public class NetworkMetrics
{
    public long ReceiveBytesPerSec { get; set; }
    public long SendBytesPerSec { get; set; }
    public long TotalBytesReceived { get; set; }
    public long TotalBytesSent { get; set; }
    public int ActiveConnections { get; set; }
}

/// <summary>
/// The sizes and the percentage are doubles, stored as sent, with no check that used plus free
/// equals total.
/// </summary>
public class DriveMetric
{
    public string DriveLetter { get; set; } = string.Empty;
    public string VolumeLabel { get; set; } = string.Empty;
    public string FileSystem { get; set; } = string.Empty;
    public double TotalGB { get; set; }
    public double UsedGB { get; set; }
    public double FreeGB { get; set; }
    public double UsagePercent { get; set; }
}

/// <summary>
/// The two top lists start empty. Their length is whatever the sender supplies.
/// </summary>
public class ProcessMetrics
{
    public int TotalProcesses { get; set; }
    public int TotalThreads { get; set; }
    public List<TopProcess> TopProcessesByCpu { get; set; } = new();
    public List<TopProcess> TopProcessesByMemory { get; set; } = new();
}

/// <summary>
/// CPU is a float percentage and memory is a whole long.
/// </summary>
public class TopProcess
{
    public string Name { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public float CpuPercent { get; set; }
    public long MemoryMB { get; set; }
    public int ThreadCount { get; set; }
}

/// <summary>
/// The running and stopped counts are separate fields and need not add up to TotalServices.
/// </summary>
public class ServiceMetrics
{
    public int TotalServices { get; set; }
    public int RunningServices { get; set; }
    public int StoppedServices { get; set; }
    public List<ServiceStatus> CriticalServices { get; set; } = new();
    public List<ServiceStatus> RecentlyFailed { get; set; } = new();
}

/// <summary>
/// Status and StartType are plain strings, so any text passes through unchanged.
/// </summary>
public class ServiceStatus
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StartType { get; set; } = string.Empty;
}

/// <summary>
/// LastCriticalError and its source are nullable, so a window with no critical error sends null for
/// both.
/// </summary>
public class EventLogMetrics
{
    public int ErrorsLast1Hour { get; set; }
    public int WarningsLast1Hour { get; set; }
    public DateTime? LastCriticalError { get; set; }
    public string? LastCriticalErrorSource { get; set; }
    public List<EventLogEntry> RecentErrors { get; set; } = new();
}

/// <summary>
/// EntryType is free text rather than an enum.
/// </summary>
public class EventLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Source { get; set; } = string.Empty;
    public int EventId { get; set; }
    public string Message { get; set; } = string.Empty;
    public string EntryType { get; set; } = string.Empty;
}

/// <summary>
/// DurationSeconds starts at 60. Type and Status take their enum's zero value when unset or missing
/// from a body.
/// </summary>
public class CollectionSession
{
    public string SessionId { get; set; } = string.Empty;
    public SessionType Type { get; set; }
    public SessionStatus Status { get; set; }
    public int DurationSeconds { get; set; } = 60;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int EventsCollected { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// PercentComplete is a plain int, and no range is enforced here.
/// </summary>
public class SessionProgress
{
    public string SessionId { get; set; } = string.Empty;
    public SessionStatus Status { get; set; }
    public int EventsCollected { get; set; }
    public int PercentComplete { get; set; }
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Type is a string here, while SessionCollectionCommand uses an enum for its Type.
/// </summary>
public class CollectionCommand
{
    public string CommandId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public int? DurationMinutes { get; set; }
    public string? SessionId { get; set; }
}

/// <summary>
/// Parameters maps names to objects, so values read from a body arrive as JsonElement and must be
/// converted by whoever uses them.
/// </summary>
public class SessionCollectionCommand
{
    public string CommandId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public CollectionCommandType Type { get; set; }
    public Dictionary<string, object> Parameters { get; set; } = new();
    public string IssuedBy { get; set; } = string.Empty;
}

/// <summary>
/// EventLevel starts at 4. The watch and filter lists start empty.
/// </summary>
public class LiveCollectionConfig
{
    public List<string> ActiveProviders { get; set; } = new();
    public int EventLevel { get; set; } = 4;
    public List<int> WatchProcessIds { get; set; } = new();
    public List<string> WatchProcessNames { get; set; } = new();
    public List<Guid> TrackActivityIds { get; set; } = new();
    public List<string> KeywordFilters { get; set; } = new();
    public DateTime LastModified { get; set; }
    public string ModifiedBy { get; set; } = string.Empty;
}

/// <summary>
/// CollectionConfig always exists, so its lists can be read without a null check.
/// </summary>
public class InteractiveTroubleshootingSession
{
    public string SessionId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public InteractiveSessionStatus Status { get; set; }
    public LiveCollectionConfig CollectionConfig { get; set; } = new();
    public long EventsCollected { get; set; }
    public DateTime? LastEventTime { get; set; }
    public DateTime? EndedAt { get; set; }
}

/// <summary>
/// This carries fewer fields than ETWEventData, plus the SessionId of the live session it belongs
/// to.
/// </summary>
public class LiveETWEvent
{
    public string SessionId { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string ProviderName { get; set; } = string.Empty;
    public int EventId { get; set; }
    public int Level { get; set; }
    public string Message { get; set; } = string.Empty;
    public int? ProcessId { get; set; }
    public string? ProcessName { get; set; }
    public Dictionary<string, object>? Properties { get; set; }
}

public class PendingLiveSession
{
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// This converter makes Type travel as the enum member's name rather than its number. No other
    /// member in this file carries such an attribute.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public SessionType Type { get; set; }
}

public class PendingLiveSessionsResponse
{
    /// <summary>
    /// This stays null when the body has no sessions key, so readers must allow for null as well as
    /// an empty list.
    /// </summary>
    public List<PendingLiveSession>? Sessions { get; set; }
}

public class PendingQuery
{
    public string QueryId { get; set; } = string.Empty;
    public string Question { get; set; } = string.Empty;
}

public class PendingQueriesResponse
{
    /// <summary>
    /// This stays null when the body has no queries key.
    /// </summary>
    public List<PendingQuery>? Queries { get; set; }
}

public class QueryAnswer
{
    public string Answer { get; set; } = string.Empty;
    /// <summary>
    /// Processing time is a long count of milliseconds. TokensUsed is nullable, so an answer can
    /// report no token count.
    /// </summary>
    public long ProcessingTimeMs { get; set; }
    public int? TokensUsed { get; set; }
    public int CorrelationEventsAnalyzed { get; set; }
}

public class AIAnalysisResponse
{
    public string Answer { get; set; } = string.Empty;
}

public class AgentAnalysisResponse
{
    /// <summary>
    /// QuotaUsed and QuotaTotal are stored as sent, with no check that one stays within the other.
    /// </summary>
    public string Response { get; set; } = string.Empty;
    public int QuotaUsed { get; set; }
    public int QuotaTotal { get; set; }
}

public class LiveSessionInfo
{
    public string SessionId { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public int QueriesProcessed { get; set; }
    /// <summary>
    /// This stays null until a time is set.
    /// </summary>
    public DateTime? LastQueryProcessed { get; set; }
}

/// <summary>
/// The key events and patterns start as empty lists. The chain, baseline and dependency parts stay
/// null when absent.
/// </summary>
public class CorrelatedEventSummary
{
    public long SequenceNumber { get; set; }
    public string AgentId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public DateTime CorrelationTimestamp { get; set; }
    public string CorrelationStrategy { get; set; } = string.Empty;
    public double ConfidenceScore { get; set; }
    public int TotalEventsAnalyzed { get; set; }
    public int KeyEventsIncluded { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public List<KeyEvent> KeyEvents { get; set; } = new();
    public List<DetectedPattern> Patterns { get; set; } = new();
    public EventChainSummary? ChainAnalysis { get; set; }
    public BaselineComparisonSummary? BaselineComparison { get; set; }
    public DependencyGraphSummary? Dependencies { get; set; }
}

public class KeyEvent
{
    public DateTime Timestamp { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public string? Path { get; set; }
    public string? Result { get; set; }
    public string? Details { get; set; }
    public bool IsAnchor { get; set; }
    /// <summary>
    /// The score is stored as sent, and nothing in this class ranks or filters by it.
    /// </summary>
    public double ImportanceScore { get; set; }
}

public class DetectedPattern
{
    /// <summary>
    /// Severity is free text here, not an enum.
    /// </summary>
    public string Severity { get; set; } = string.Empty;
    public string PatternType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public int OccurrenceCount { get; set; }
}

public class EventChainSummary
{
    public string ChainName { get; set; } = string.Empty;
    public int ExpectedEventCount { get; set; }
    public int FoundEventCount { get; set; }
    /// <summary>
    /// The percentage is stored as sent, not computed from FoundEventCount and ExpectedEventCount.
    /// </summary>
    public double CompletionPercentage { get; set; }
    public List<string> FoundSteps { get; set; } = new();
    public List<string> MissingSteps { get; set; } = new();
    public List<string> UnexpectedSteps { get; set; } = new();
    public string? BreakPoint { get; set; }
    public string? RootCause { get; set; }
}

public class BaselineComparisonSummary
{
    public string EntityName { get; set; } = string.Empty;
    /// <summary>
    /// IsAnomalous is a separate flag and is not derived from DeviationPercentage here.
    /// </summary>
    public double DeviationPercentage { get; set; }
    public bool IsAnomalous { get; set; }
    public string? AnomalyDescription { get; set; }
    public List<string> MissingDependencies { get; set; } = new();
    public List<string> UnexpectedDependencies { get; set; } = new();
}

public class DependencyGraphSummary
{
    public string RootEntity { get; set; } = string.Empty;
    /// <summary>
    /// TotalNodes and MissingNodes are counts stored apart from Nodes, and nothing checks them
    /// against that list.
    /// </summary>
    public int TotalNodes { get; set; }
    public int MissingNodes { get; set; }
    public List<DependencyNodeSummary> Nodes { get; set; } = new();
}

public class DependencyNodeSummary
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    /// <summary>
    /// IsRequired and IsPresent are independent flags. ErrorReason is nullable, so a node may carry
    /// no reason.
    /// </summary>
    public bool IsPresent { get; set; }
    public string? ErrorReason { get; set; }
}
