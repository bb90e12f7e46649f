/*
 * Converts events between the core SystemEvent model and the agent's ETWEventData, one at a time
 * or as eagerly built lists. The forward mapping stores the original event in Source. The reverse
 * mapping returns that stored event unchanged when it is present, so a round trip within the
 * process gives back the same object. Only events without a Source are rebuilt field by field,
 * with their type and category inferred from which fields are filled.
 */
using JalnoLia.Agent.Models;
using JalnoLia.Core.Models;

namespace JalnoLia.Agent.Services;

public static class EventAdapter
{
    /// <summary>
    /// Message prefers Operation, then Details, then a fixed text. CommandLine is read from the
    /// Metadata key of that name. Metadata is copied into a new dictionary with its values boxed as
    /// objects, so later edits to Properties leave the core event's Metadata untouched.
    /// </summary>
    public static ETWEventData ToETWEventData(SystemEvent coreEvent)
    {
        return new ETWEventData
        {
            Timestamp = coreEvent.Timestamp,
            ProviderName = coreEvent.ProviderName ?? "Unknown",
            EventId = coreEvent.EventId,
            Level = 4,
            Message = coreEvent.Operation ?? coreEvent.Details ?? "No message",
            ProcessId = coreEvent.ProcessId,
            ProcessName = coreEvent.ProcessName,
            ThreadId = coreEvent.ThreadId,
            CommandLine = coreEvent.Metadata.GetValueOrDefault("CommandLine"),
            FileName = coreEvent.Path,
            SourceAddress = coreEvent.SourceIP,
            SourcePort = coreEvent.SourcePort,
            DestinationAddress = coreEvent.DestinationIP,
            DestinationPort = coreEvent.DestinationPort,
            Properties = coreEvent.Metadata.ToDictionary(k => k.Key, k => (object)k.Value),
            Source = coreEvent
        };
    }

    public static SystemEvent ToSystemEvent(ETWEventData agentEvent)
    {
        // An event still in this process converts back to the captured event itself.
        if (agentEvent.Source != null) return agentEvent.Source;

        // Missing process and thread IDs become 0, null property values become empty strings, and
        // a null Properties map yields empty Metadata. Message fills both Operation and Details.
        var coreEvent = new SystemEvent
        {
            Timestamp = agentEvent.Timestamp,
            ProviderName = agentEvent.ProviderName,
            EventId = agentEvent.EventId,
            Type = DetermineEventType(agentEvent),
            Category = DetermineCategory(agentEvent),
            Operation = agentEvent.Message,
            Details = agentEvent.Message,
            ProcessId = agentEvent.ProcessId ?? 0,
            ProcessName = agentEvent.ProcessName,
            ThreadId = agentEvent.ThreadId ?? 0,
            Path = agentEvent.FileName,
            SourceIP = agentEvent.SourceAddress,
            SourcePort = agentEvent.SourcePort,
            DestinationIP = agentEvent.DestinationAddress,
            DestinationPort = agentEvent.DestinationPort,
            Metadata = agentEvent.Properties?.ToDictionary(k => k.Key, k => k.Value?.ToString() ?? "") ?? new()
        };

        return coreEvent;
    }

    /// <summary>
    /// Both batch methods convert eagerly into a new list, and a null sequence makes Select throw
    /// at once.
    /// </summary>
    public static List<ETWEventData> ToETWEventDataBatch(IEnumerable<SystemEvent> coreEvents)
    {
        return coreEvents.Select(ToETWEventData).ToList();
    }

    public static List<SystemEvent> ToSystemEventBatch(IEnumerable<ETWEventData> agentEvents)
    {
        return agentEvents.Select(ToSystemEvent).ToList();
    }

    /// <summary>
    /// Checks run in a fixed priority. An event with both FileName and DestinationAddress is
    /// FileSystem, and one with no file, registry or address field falls through to Process.
    /// </summary>
    private static EventType DetermineEventType(ETWEventData agentEvent)
    {
        if (!string.IsNullOrEmpty(agentEvent.FileName)) return EventType.FileSystem;
        if (!string.IsNullOrEmpty(agentEvent.RegistryPath)) return EventType.Registry;
        if (!string.IsNullOrEmpty(agentEvent.SourceAddress) || !string.IsNullOrEmpty(agentEvent.DestinationAddress)) return EventType.Network;
        return EventType.Process;
    }

    /// <summary>
    /// Every branch except a provider name containing "Security" returns Kernel, so only
    /// that provider check changes the result.
    /// </summary>
    private static EventCategory DetermineCategory(ETWEventData agentEvent)
    {
        if (!string.IsNullOrEmpty(agentEvent.FileName) || !string.IsNullOrEmpty(agentEvent.RegistryPath)) 
            return EventCategory.Kernel;
        if (!string.IsNullOrEmpty(agentEvent.SourceAddress))
            return EventCategory.Kernel;
        if (agentEvent.ProviderName?.Contains("Security") == true)
            return EventCategory.Security;
        return EventCategory.Kernel;
    }
}
