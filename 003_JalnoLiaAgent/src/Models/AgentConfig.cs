/*
 * Holds the agent's settings and writes them back as JSON. SaveAsync serializes the whole object
 * with indentation over the file named by ConfigPath, and JsonIgnore keeps that path out of the
 * file. Property initializers give the starting values of a new object, so ServerName starts as
 * the machine name and Mode starts as HealthOnly.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using JalnoLia.Core.Models;

namespace JalnoLia.Agent.Models;

/// <summary>
/// The agent's settings: the keys of the file that AgentConfig writes, so that rewriting the file keeps
/// them, and the agent's own state (Mode, EnableEtwCollection).
/// </summary>
public class AgentConfig
{
    public string AgentId { get; set; } = string.Empty;
    public string OrganizationKey { get; set; } = string.Empty;
    /// <summary>
    /// Environment.MachineName is read once, when the object is constructed.
    /// </summary>
    public string ServerName { get; set; } = System.Environment.MachineName;
    public string ApiEndpoint { get; set; } = "https://jalnolia.example";
    public string? BearerToken { get; set; }
    public int CollectionIntervalSeconds { get; set; } = 60;
    public int BatchIntervalSeconds { get; set; } = 60;
    public int MaxBufferSize { get; set; } = 10000;
    public int LocalRetentionHours { get; set; } = 24;
    public List<string> EnabledProviders { get; set; } = new();
    public int MinimumEventLevel { get; set; } = 2;
    public string Environment { get; set; } = "production";
    public Dictionary<string, string> Tags { get; set; } = new();
    public int HealthMetricIntervalSeconds { get; set; } = 60;
    public KernelProviderConfig KernelProviders { get; set; } = new();
    public UserModeProviderConfig UserModeProviders { get; set; } = new();
    public EventFilteringConfig EventFiltering { get; set; } = new();
    public bool CollectDiskSpaceMetrics { get; set; } = true;
    public int TopProcessCountByCpu { get; set; } = 5;
    public int TopProcessCountByMemory { get; set; } = 5;
    public List<string> CriticalServices { get; set; } = new();
    public int EventLogLookbackMinutes { get; set; } = 60;
    public int MaxRecentErrors { get; set; } = 5;
    /// <summary>
    /// This and the other bool settings below start false unless they are set.
    /// </summary>
    public bool EnableCorrelation { get; set; }
    public int MinimumEventsForCorrelation { get; set; } = 50;
    public int CorrelationIntervalSeconds { get; set; } = 60;
    public int CorrelationWindowSeconds { get; set; } = 30;
    public int MaxKeyEventsPerSummary { get; set; } = 50;
    public bool SendRawEventsFallback { get; set; }
    public bool DiagnosticMode { get; set; }
    public AgentMode Mode { get; set; } = AgentMode.HealthOnly;
    public bool EnableEtwCollection { get; set; }
    public bool CollectProcessMetrics { get; set; }
    public bool CollectServiceMetrics { get; set; }
    public bool CollectEventLogMetrics { get; set; }
    public bool PatchScanEnabled { get; set; }
    public bool PatchExecuteEnabled { get; set; }

    /// <summary>The file these settings were read from; not itself written to the file.</summary>
    [JsonIgnore]
    public string? ConfigPath { get; set; }

    /// <summary>Writes the settings back to <see cref="ConfigPath"/>.</summary>
    public async Task SaveAsync()
    {
        // With no path, the call returns a completed task without writing anything.
        if (string.IsNullOrEmpty(ConfigPath)) return;
        // The whole file is replaced. Every public property except ConfigPath is written under its
        // declared name, because only indentation is set and no naming policy is.
        await File.WriteAllTextAsync(ConfigPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
