/*
 * Enumerations that name the agent's operating modes, the kinds and lifecycle states of collection
 * sessions, interactive session states, and the commands that adjust a running collection.
 */
namespace JalnoLia.Agent.Models;

public enum AgentMode
{
    HealthOnly,
    OnDemand,
    FullMonitoring
}

public enum SessionType
{
    Diagnostic,
    ProcessTrace,
    NetworkTrace,
    PerformanceProfile,
    SecurityAudit,
    DistributedTrace,
    Interactive,
    LiveQuery
}

public enum SessionStatus
{
    Pending,
    Running,
    Uploading,
    Completed,
    Failed,
    Cancelled
}

public enum InteractiveSessionStatus
{
    Active,
    Paused,
    Completed,
    Failed
}

public enum CollectionCommandType
{
    AddProviders,
    RemoveProviders,
    SetVerbosity,
    WatchProcess,
    UnwatchProcess,
    TrackActivity,
    AddFilter,
    Pause,
    Resume,
    EndSession
}
