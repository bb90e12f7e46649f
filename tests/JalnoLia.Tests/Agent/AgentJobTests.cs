using JalnoLia.Agent.Models;
using JalnoLia.Agent.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace JalnoLia.Tests.Agent;

using AgentConfig = JalnoLia.Agent.Models.AgentConfig;

[Collection("EtwReplay")]
public class AgentJobTests(CloudApiServer cloud) : IClassFixture<CloudApiServer>
{
    private static readonly string Sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/TraceEvent/samples/agent.jsonl"));

    [Fact]
    public async Task ApiClientRegistersAndSendsHeartbeatAndBatchesThatTheCloudKeeps()
    {
        await using var agent = await AgentHost.StartAsync(cloud, _ => { }, run: false);
        var api = new ApiClientService(NullLogger<ApiClientService>.Instance, new HttpClient(), Options.Create(agent.Config));
        var metrics = await agent.Get<HealthMetricsCollector>().CollectMetricsAsync();

        Assert.True(await api.RegisterAgentAsync());
        Assert.True(await api.SendHeartbeatAsync(new AgentHeartbeat { AgentId = agent.Config.AgentId, Metrics = metrics }));
        Assert.True(await api.SendBatchesAsync([new EventBatch { AgentId = agent.Config.AgentId, Events = [new ETWEventData { ProviderName = "Kernel:Process", Message = "Start" }] }]));

        var heartbeat = await AgentHost.ArrivedAsync(cloud, "heartbeat", agent.Config.AgentId);
        Assert.Equal(Environment.ProcessorCount, (int)heartbeat["metrics"]!["cpu"]!["processorCount"]!);
        var batch = await AgentHost.ArrivedAsync(cloud, "batch", agent.Config.AgentId);
        Assert.Equal("Start", batch[0]!["Events"]![0]!["Message"]!.ToString());
        var foreign = new ApiClientService(NullLogger<ApiClientService>.Instance, new HttpClient(), Options.Create(new AgentConfig { AgentId = "stranger", ApiEndpoint = cloud.Endpoint }));
        Assert.False(await foreign.RegisterAgentAsync());
    }

    [Fact]
    public async Task FullMonitoringCollectsBuffersAndSendsTheReplayedEvents()
    {
        using var replay = new EtwReplay(File.ReadAllLines(Sample));
        await using var agent = await AgentHost.StartAsync(cloud, c => c.Mode = AgentMode.FullMonitoring);

        await AgentHost.ArrivedAsync(cloud, "registration", agent.Config.AgentId);
        var batch = await AgentHost.ArrivedAsync(cloud, "batch", agent.Config.AgentId,
            b => b.AsArray().Any(x => x!["Events"]!.AsArray().Any(e => e!["CommandLine"]?.ToString() == "cmd.exe /c whoami")));

        var events = batch.AsArray().SelectMany(b => b!["Events"]!.AsArray()).ToList();
        Assert.Equal("cmd", events.First(e => e!["CommandLine"]?.ToString() == "cmd.exe /c whoami")!["ProcessName"]!.ToString());
        await EtwReplay.Until(() => agent.Get<BufferService>().GetStatsAsync().Result.SentBatches > 0);
        await Task.Delay(1100);
        Assert.True(await agent.Get<BufferService>().CleanupOldEventsAsync(0) > 0);
    }

    [Fact]
    public async Task CorrelationSendsSummariesInsteadOfRawBatches()
    {
        using var replay = new EtwReplay(File.ReadAllLines(Sample));
        await using var agent = await AgentHost.StartAsync(cloud, c =>
        {
            c.Mode = AgentMode.OnDemand;
            c.EnableEtwCollection = true;
            c.EnableCorrelation = true;
            c.MinimumEventsForCorrelation = 5;
            c.CorrelationIntervalSeconds = 4;
        });

        var summary = await AgentHost.ArrivedAsync(cloud, "correlated", agent.Config.AgentId);

        Assert.True((int)summary[0]!["totalEventsAnalyzed"]! >= 5);
        Assert.NotEmpty(summary[0]!["keyEvents"]!.AsArray());
        Assert.Empty(await cloud.ReceivedAsync("batch").ContinueWith(t => t.Result.Where(r => r!["agentId"]!.ToString() == agent.Config.AgentId)));
    }
}
