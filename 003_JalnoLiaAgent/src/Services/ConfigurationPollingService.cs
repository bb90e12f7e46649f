/*
 * Runs as a hosted background loop that asks the cloud API every 30 seconds for this agent's
 * pending configuration commands and applies them one at a time. A command whose JSON has action
 * "restart" schedules a service restart or process exit two seconds later; any other command is
 * read as a partial update, and its non-null sections replace the matching sections of the local
 * JSON config file, which is then rewritten. Each command is acknowledged back to the API with a
 * success flag and a message. The HttpClient's base address and identity headers come from the
 * configuration at construction, while the agent id in request paths is read fresh on every call.
 */
using System.Diagnostics;
using JalnoLia.Agent.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Text.Json;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Background service that polls the cloud API for configuration updates
/// </summary>
public class ConfigurationPollingService : BackgroundService
{
    private readonly ILogger<ConfigurationPollingService> _logger;
    /// <summary>
    /// CurrentValue is read on each call, so the agent id in URLs follows configuration reloads.
    /// </summary>
    private readonly IOptionsMonitor<AgentConfig> _config;
    /// <summary>
    /// Created once here and released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _configFilePath;
    /// <summary>
    /// Wait after each check before the next one.
    /// </summary>
    private const int PollingIntervalSeconds = 30;
    private DateTime _lastConfigUpdate = DateTime.MinValue;

    public ConfigurationPollingService(
        ILogger<ConfigurationPollingService> logger,
        IOptionsMonitor<AgentConfig> config)
    {
        _logger = logger;
        _config = config;
        
        var agentConfig = _config.CurrentValue;
        // The Uri constructor throws on a null or relative ApiEndpoint, so the service cannot be
        // constructed without an absolute endpoint.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(agentConfig.ApiEndpoint),
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Default headers go out on every poll and acknowledgment.
        _httpClient.DefaultRequestHeaders.Add("X-Agent-Id", agentConfig.AgentId);
        _httpClient.DefaultRequestHeaders.Add("X-Organization-Key", agentConfig.OrganizationKey);
        
        // Get config file path from configuration or use default
        _configFilePath = agentConfig.ConfigPath ?? Path.Combine(AppContext.BaseDirectory, "AgentConfig.json");
        
        _logger.LogInformation("Configuration Polling Service initialized. Config path: {ConfigPath}", _configFilePath);
    }

    /// <summary>
    /// Waits 10 seconds, then checks and sleeps in a loop until the host signals stop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Configuration Polling Service starting");

        // Wait a bit before first poll to let other services initialize
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckForConfigurationUpdatesAsync(stoppingToken);
                // Cancellation raised inside the check is caught there, so the loop ends when this
                // delay or the while condition sees the token.
                await Task.Delay(TimeSpan.FromSeconds(PollingIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // A stop requested during the delay ends the loop cleanly.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in configuration polling loop");
                // This delay sits outside the try, so a stop requested during the 60-second
                // back-off leaves ExecuteAsync as cancelled instead of reaching the break.
                await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken); // Back off on error
            }
        }

        _logger.LogInformation("Configuration Polling Service stopped");
    }

    private async Task CheckForConfigurationUpdatesAsync(CancellationToken stoppingToken)
    {
        try
        {
            var agentConfig = _config.CurrentValue;
            // A relative path, resolved against the client's BaseAddress.
            var pollingEndpoint = $"/api/agents/{agentConfig.AgentId}/config/pending";

            _logger.LogDebug("Checking for configuration updates at {Url}", pollingEndpoint);

            var response = await _httpClient.GetAsync(pollingEndpoint, stoppingToken);

            if (!response.IsSuccessStatusCode)
            {
                // A 404 means nothing to do and is not logged; other failures log a warning; both
                // wait for the next poll.
                if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    _logger.LogWarning("Failed to check for config updates: {Status}", response.StatusCode);
                }
                return;
            }

            // The body must be a JSON array of commands; a null or empty array means nothing is
            // pending.
            var configCommands = await response.Content.ReadFromJsonAsync<ConfigUpdateCommand[]>(stoppingToken);

            if (configCommands == null || configCommands.Length == 0)
            {
                _logger.LogDebug("No pending configuration updates");
                return;
            }

            _logger.LogInformation("Found {Count} pending configuration update(s)", configCommands.Length);

            foreach (var command in configCommands)
            {
                // Commands run in array order; ApplyConfigurationUpdateAsync catches its own
                // errors, so one bad command does not stop the rest.
                await ApplyConfigurationUpdateAsync(command, stoppingToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for configuration updates");
        }
    }

    /// <summary>
    /// Returns true only when the JSON is an object whose "action" is the string "restart"; invalid
    /// JSON, a non-object, or a non-string action throws and is caught, returning false.
    /// </summary>
    private async Task<bool> HandleRestartCommandAsync(string configJson, CancellationToken stoppingToken)
    {
        try
        {
            // Try to deserialize as a special restart command
            var restartCommand = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(configJson);
            
            if (restartCommand != null && restartCommand.ContainsKey("action"))
            {
                var action = restartCommand["action"].GetString();
                if (action == "restart")
                {
                    _logger.LogInformation("Restart command received. Initiating service restart...");
                    
                    // Trigger restart asynchronously to allow acknowledgment
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2000, stoppingToken); // Wait 2 seconds for acknowledgment
                        
                        // On Windows a PowerShell process restarts the named Windows service,
                        // which stops this process through the Service Control Manager.
                        if (OperatingSystem.IsWindows())
                        {
                            try
                            {
                                // Stop and restart on Windows
                                var psi = new ProcessStartInfo
                                {
                                    FileName = "powershell.exe",
                                    Arguments = "-Command \"Restart-Service -Name 'JalnoLia Agent' -Force\"",
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true
                                };

                                // The launched process is not waited on, so the log below only
                                // means PowerShell was started.
                                var process = Process.Start(psi);
                                _logger.LogInformation("Restart command executed");
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Failed to execute restart command");
                                // If PowerShell cannot be started, the process exits with code 0
                                // anyway.
                                Environment.Exit(0);
                            }
                        }
                        else
                        {
                            // Linux/Mac - just exit and let process manager restart
                            _logger.LogInformation("Exiting process for restart...");
                            Environment.Exit(0);
                        }
                    }, stoppingToken);
                    
                    return true;
                }
            }
            
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling restart command");
            return false;
        }
    }

    /// <summary>
    /// Tries the restart path first; otherwise merges the update into the config file on disk, then
    /// acknowledges the outcome.
    /// </summary>
    private async Task ApplyConfigurationUpdateAsync(ConfigUpdateCommand command, CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation("Applying configuration update {CommandId}", command.CommandId);

            // Check for restart command first
            var isRestart = await HandleRestartCommandAsync(command.ConfigJson, stoppingToken);
            // Acknowledges while the restart task is still in its two-second delay.
            if (isRestart)
            {
                // Acknowledge the restart command before restarting
                await AcknowledgeConfigCommandAsync(command.CommandId, true, "Restart initiated", stoppingToken);
                _logger.LogInformation("Restart command acknowledged, restart will occur in 2 seconds");
                return;
            }

            // Deserialize the config update from cloud
            var update = JsonSerializer.Deserialize<AgentConfigUpdate>(command.ConfigJson);
            if (update == null)
            {
                _logger.LogError("Failed to parse configuration update");
                await AcknowledgeConfigCommandAsync(command.CommandId, false, "Failed to parse JSON", stoppingToken);
                return;
            }

            // Read current local configuration
            var currentConfigJson = await File.ReadAllTextAsync(_configFilePath, stoppingToken);
            var currentConfig = JsonSerializer.Deserialize<AgentConfig>(currentConfigJson);

            if (currentConfig == null)
            {
                _logger.LogError("Failed to load current configuration from {Path}", _configFilePath);
                await AcknowledgeConfigCommandAsync(command.CommandId, false, "Failed to load current config", stoppingToken);
                return;
            }

            // Apply the configuration updates
            bool hasChanges = false;

            // Each section is replaced as a whole, not merged; a null section leaves the current
            // one unchanged.
            if (update.KernelProviders != null)
            {
                currentConfig.KernelProviders = update.KernelProviders;
                hasChanges = true;
                _logger.LogInformation("Updated kernel providers configuration");
            }

            if (update.UserModeProviders != null)
            {
                currentConfig.UserModeProviders = update.UserModeProviders;
                hasChanges = true;
                _logger.LogInformation("Updated user-mode providers configuration");
            }

            if (update.EventFiltering != null)
            {
                currentConfig.EventFiltering = update.EventFiltering;
                hasChanges = true;
                _logger.LogInformation("Updated event filtering configuration");
            }

            // For the flags, HasValue tells an absent value apart from an explicit false.
            if (update.EnableEtwCollection.HasValue)
            {
                currentConfig.EnableEtwCollection = update.EnableEtwCollection.Value;
                hasChanges = true;
                _logger.LogInformation("Updated ETW collection enabled: {Enabled}", update.EnableEtwCollection.Value);
            }

            if (update.DiagnosticMode.HasValue)
            {
                currentConfig.DiagnosticMode = update.DiagnosticMode.Value;
                hasChanges = true;
                _logger.LogInformation("Updated diagnostic mode: {Enabled}", update.DiagnosticMode.Value);
            }

            // If every field is null, the command is acknowledged as successful and the file is
            // left untouched.
            if (!hasChanges)
            {
                _logger.LogWarning("Configuration update contained no changes");
                await AcknowledgeConfigCommandAsync(command.CommandId, true, "No changes", stoppingToken);
                return;
            }

            // Write updated configuration to disk
            var options = new JsonSerializerOptions { WriteIndented = true };
            var updatedJson = JsonSerializer.Serialize(currentConfig, options);
            // Overwrites the whole file with the merged configuration; the running agent keeps its
            // loaded settings until it restarts.
            await File.WriteAllTextAsync(_configFilePath, updatedJson, stoppingToken);

            _logger.LogInformation("Configuration saved to {Path}", _configFilePath);

            // Record when the last update was applied
            _lastConfigUpdate = DateTime.UtcNow;

            // Acknowledge success
            await AcknowledgeConfigCommandAsync(command.CommandId, true, "Applied successfully", stoppingToken);

            // Notify user that restart is required for full configuration to take effect
            _logger.LogWarning("Configuration updated successfully. Agent restart required for changes to take effect.");
            _logger.LogWarning("Please restart the JalnoLia Agent service to apply new configuration.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying configuration update {CommandId}", command.CommandId);
            // Acknowledgment swallows its own errors, so this catch cannot throw again.
            await AcknowledgeConfigCommandAsync(command.CommandId, false, ex.Message, stoppingToken);
        }
    }

    /// <summary>
    /// Posts success, message and a UTC timestamp to the command's ack endpoint; failures are only
    /// logged and never thrown, so callers carry on.
    /// </summary>
    private async Task AcknowledgeConfigCommandAsync(string commandId, bool success, string message, CancellationToken stoppingToken)
    {
        try
        {
            var agentConfig = _config.CurrentValue;
            var ackEndpoint = $"/api/agents/{agentConfig.AgentId}/config/commands/{commandId}/ack";

            var ackPayload = new
            {
                success = success,
                message = message,
                timestamp = DateTime.UtcNow
            };

            var response = await _httpClient.PostAsJsonAsync(ackEndpoint, ackPayload, stoppingToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Acknowledged config command {CommandId}: {Success}", commandId, success);
            }
            else
            {
                _logger.LogWarning("Failed to acknowledge config command {CommandId}: {Status}", commandId, response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error acknowledging config command {CommandId}", commandId);
        }
    }

    /// <summary>
    /// Releases the client created in the constructor before the base BackgroundService cleanup.
    /// </summary>
    public override void Dispose()
    {
        _httpClient?.Dispose();
        base.Dispose();
    }
}
