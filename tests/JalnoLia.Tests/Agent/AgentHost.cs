/*
 * Gives each test its own registered agent. StartAsync gets a registration token from the cloud
 * server, registers a new agent id with it and lets the test adjust the configuration. It then
 * writes the configuration to a temporary folder and builds the host from that file. ArrivedAsync
 * polls what the cloud server received until a record from the agent matches, and disposal stops
 * the host and deletes the folder.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoLia.Agent.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace JalnoLia.Tests.Agent;

using AgentConfig = JalnoLia.Agent.Models.AgentConfig;

/// <summary>
/// An agent registered with the cloud stand-in, configured in a folder of its own and built the way
/// Program.cs builds it.
/// </summary>
public sealed class AgentHost : IAsyncDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalnolia-agent-").FullName;

    private AgentHost(AgentConfig config) => Config = config;

    public AgentConfig Config { get; }
    public string ConfigPath => Path.Combine(_folder, "AgentConfig.json");
    public IHost Host { get; private set; } = null!;
    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public static async Task<AgentHost> StartAsync(CloudApiServer cloud, Action<AgentConfig> configure, bool run = true)
    {
        // The id set here is registered before configure runs, so changing AgentId in configure
        // gives an id the registration call never sent.
        var (token, organizationId) = await cloud.IssueTokenAsync();
        var config = new AgentConfig
        {
            AgentId = Guid.NewGuid().ToString(), OrganizationKey = organizationId, ApiEndpoint = cloud.Endpoint,
            CollectionIntervalSeconds = 1, BatchIntervalSeconds = 1
        };
        await cloud.Client.PostAsJsonAsync("/api/agents/register-with-token", new { agentId = config.AgentId, registrationToken = token });
        configure(config);
        var agent = new AgentHost(config);
        await File.WriteAllTextAsync(agent.ConfigPath, JsonSerializer.Serialize(config));
        agent.Host = JalnoLia.Agent.Program.BuildHost([], agent.ConfigPath);
        // With run false, services can be resolved through Get, but the hosted services are not
        // started.
        if (run) await agent.Host.StartAsync();
        return agent;
    }

    /// <summary>The body of the first record of that kind from the agent (and with that id, if given) to arrive.</summary>
    public static async Task<JsonNode> ArrivedAsync(CloudApiServer cloud, string kind, string agentId, string? id = null, int seconds = 60)
    {
        // Polls every 200 ms, so the default 60 seconds allows about 300 checks before the
        // TimeoutException.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            var hit = (await cloud.ReceivedAsync(kind)).FirstOrDefault(r => r!["agentId"]!.ToString() == agentId && (id == null || r["id"]?.ToString() == id));
            if (hit != null) return hit["body"]!;
        }
        throw new TimeoutException($"No {kind} arrived from {agentId}.");
    }

    public async ValueTask DisposeAsync()
    {
        // Errors from stopping are swallowed so that disposal and folder deletion still run,
        // including for a host the test already stopped.
        try { await Host.StopAsync(); } catch (Exception) { }
        Host.Dispose();
        Directory.Delete(_folder, true);
    }
}
