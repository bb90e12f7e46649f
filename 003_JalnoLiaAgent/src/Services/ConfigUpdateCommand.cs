using System;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using JalnoLia.Agent.Models;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Represents a configuration update command received from the Hub
/// </summary>
public class ConfigUpdateCommand
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a command missing any of these fields still
    /// deserializes with non-null strings.
    /// </summary>
    public string CommandId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string ConfigJson { get; set; } = string.Empty;
}

/// <summary>
/// Represents the agent configuration update structure
/// </summary>
public class AgentConfigUpdate
{
    /// <summary>
    /// Every member is nullable so an update can carry only the sections it changes; a null section
    /// or flag means the update says nothing about that setting.
    /// </summary>
    public JalnoLia.Core.Models.KernelProviderConfig? KernelProviders { get; set; }
    public JalnoLia.Core.Models.UserModeProviderConfig? UserModeProviders { get; set; }
    public JalnoLia.Core.Models.EventFilteringConfig? EventFiltering { get; set; }
    public bool? EnableEtwCollection { get; set; }
    public bool? DiagnosticMode { get; set; }
}
