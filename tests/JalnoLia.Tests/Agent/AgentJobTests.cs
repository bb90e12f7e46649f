/*
 * Exercises the agent against a shared cloud server fixture. It covers the API client's sends, the
 * flush of buffered batches on shutdown, and raw batches or correlated summaries built from the
 * replayed ETW sample. It also covers heartbeat metrics read from fake service and event log
 * folders. Each check filters the cloud's records by the test's own agent id. Tests in one xUnit
 * collection run one at a time, which matters because the replay file and the fake folders are
 * read from process-wide environment variables.
 */
using System.Text.Json.Nodes;
using JalnoLia.Agent.Models;
using JalnoLia.Agent.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace JalnoLia.Tests.Agent;

[Collection("EtwReplay")]
public class AgentJobTests(CloudApiServer cloud) : IClassFixture<CloudApiServer>
{
    /// <summary>
    /// Assuming the usual bin output layout, the five steps up leave the framework, configuration,
    /// bin, test project and tests folders, reaching the folder that holds stubs.
    /// </summary>
    private static readonly string Sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/TraceEvent/samples/agent.jsonl"));

    [Fact]
    public async Task ApiClientRegistersAndSendsHeartbeatAndBatchesThatTheCloudKeeps()
    {
        // The host is built but not run, so only this test's ApiClientService sends anything for
        // the agent.
        await using var agent = await AgentHost.StartAsync(cloud, _ => { }, run: false);
        var api = new ApiClientService(NullLogger<ApiClientService>.Instance, new HttpClient(), Options.Create(agent.Config));
        var metrics = await agent.Get<HealthMetricsCollector>().CollectMetricsAsync();

        Assert.True(await api.RegisterAgentAsync());
        Assert.True(await api.SendHeartbeatAsync(new AgentHeartbeat { AgentId = agent.Config.AgentId, Metrics = metrics }));
        Assert.True(await api.SendBatchesAsync([new EventBatch { AgentId = agent.Config.AgentId, Events = [new ETWEventData { ProviderName = "Kernel:Process", Message = "Start" }] }]));

        // A heartbeat body is one object while a batch body is an array of batches, hence the
        // index 0 on the batch.
        var heartbeat = await AgentHost.ArrivedAsync(cloud, "heartbeat", agent.Config.AgentId);
        Assert.Equal(Environment.ProcessorCount, (int)heartbeat["metrics"]!["cpu"]!["processorCount"]!);
        var batch = await AgentHost.ArrivedAsync(cloud, "batch", agent.Config.AgentId);
        Assert.Equal("Start", batch[0]!["Events"]![0]!["Message"]!.ToString());
    }

    [Fact]
    public async Task ShutdownSendsWhatIsLeftInTheBufferOnce()
    {
        // With a one-hour batch interval, the batch stored below is left for the send made on
        // shutdown.
        await using var agent = await AgentHost.StartAsync(cloud, c => c.BatchIntervalSeconds = 3600);
        var buffer = agent.Get<BufferService>();
        await buffer.StoreBatchAsync(new EventBatch { AgentId = agent.Config.AgentId, Events = [new ETWEventData { ProviderName = "Kernel:Process", Message = "Left over" }] });

        await agent.Host.StopAsync();

        Assert.Equal("Left over", (await AgentHost.ArrivedAsync(cloud, "batch", agent.Config.AgentId))[0]!["Events"]![0]!["Message"]!.ToString());
        // The buffer must be empty afterwards, meaning the shutdown send also marked the batch as
        // sent.
        Assert.Empty(await buffer.GetUnsentBatchesAsync());
    }

    [Fact]
    public async Task FullMonitoringCollectsBuffersAndSendsTheReplayedEvents()
    {
        // Declared before the agent, so it is disposed only after the agent has stopped.
        using var replay = new EtwReplay(File.ReadAllLines(Sample));
        await using var agent = await AgentHost.StartAsync(cloud, c => c.Mode = AgentMode.FullMonitoring);

        await AgentHost.ArrivedAsync(cloud, "registration", agent.Config.AgentId);
        // Flattens this agent's batch bodies into their Events and looks for the one whose
        // CommandLine matches the sample's.
        JsonNode? Sent() => cloud.ReceivedAsync("batch").Result.Where(r => r!["agentId"]!.ToString() == agent.Config.AgentId)
            .SelectMany(r => r!["body"]!.AsArray()).SelectMany(b => b!["Events"]!.AsArray())
            .FirstOrDefault(e => e!["CommandLine"]?.ToString() == "cmd.exe /c whoami");
        await EtwReplay.Until(() => Sent() != null, 30);

        Assert.Equal("cmd", Sent()!["ProcessName"]!.ToString());
        var saved = JsonNode.Parse(await File.ReadAllTextAsync(agent.ConfigPath))!["EventFiltering"]!.ToJsonString();
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(agent.Config.EventFiltering), saved);
        // Waiting over a second gives the buffered events some age before cleanup is called with
        // 0, which must then report removing at least one.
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
            // Correlation needs at least five events here, so the summary must report at least
            // five analysed.
            c.MinimumEventsForCorrelation = 5;
            c.CorrelationIntervalSeconds = 4;
        });

        var summary = await AgentHost.ArrivedAsync(cloud, "correlated", agent.Config.AgentId);

        Assert.True((int)summary[0]!["totalEventsAnalyzed"]! >= 5);
        Assert.NotEmpty(summary[0]!["keyEvents"]!.AsArray());
        // No raw batch from this agent may have arrived, because with correlation on, summaries
        // take their place.
        Assert.Empty(await cloud.ReceivedAsync("batch").ContinueWith(t => t.Result.Where(r => r!["agentId"]!.ToString() == agent.Config.AgentId)));
    }

    [Fact]
    public async Task HeartbeatMetricsAreThisMachinesFiguresServicesAndEventLog()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "log", "Application"));
        // A fake definition for the critical service; the test expects its last line as the
        // display name and its status as Stopped.
        File.WriteAllText(Path.Combine(folder, "JalnoLiaAgent"), "sleep 30\nAutomatic\nJalnoLia Agent\n");
        File.WriteAllText(Path.Combine(folder, "log", "Application", "1.json"),
            $"{{\"timeGenerated\":\"{DateTime.Now:s}\",\"source\":\"MyApp\",\"instanceId\":1000,\"message\":\"MyApp crashed\",\"entryType\":\"Error\"}}");
        Environment.SetEnvironmentVariable("JALNOLIA_SERVICES_DIR", folder);
        Environment.SetEnvironmentVariable("JALNOLIA_EVENTLOG_DIR", Path.Combine(folder, "log"));
        try
        {
            await using var agent = await AgentHost.StartAsync(cloud, c =>
            {
                c.CollectProcessMetrics = c.CollectServiceMetrics = c.CollectEventLogMetrics = true;
                c.CriticalServices = ["JalnoLiaAgent"];
            }, run: false);
            var collector = agent.Get<HealthMetricsCollector>();

            await Task.Delay(500);
            var busy = true;
            // Spins one core while metrics are collected, so overall and per-process CPU usage are
            // above zero.
            var spin = new Thread(() => { while (Volatile.Read(ref busy)) { } });
            spin.Start();
            var metrics = await collector.CollectMetricsAsync();
            Volatile.Write(ref busy, false);
            spin.Join();

            Assert.InRange(metrics.Cpu.UsagePercent, 0.0001f, 100f);
            Assert.True(metrics.Memory.AvailableMB > 0 && metrics.Memory.CommittedMB > 0 && metrics.Memory.UsedMB > 0);
            Assert.Equal(("JalnoLia Agent", "Stopped"), (metrics.Services!.CriticalServices.Single().DisplayName, metrics.Services.CriticalServices.Single().Status));
            Assert.Equal(1, metrics.EventLogs!.ErrorsLast1Hour);
            Assert.Equal("MyApp crashed", metrics.EventLogs.RecentErrors.Single().Message);
            // The process must show at least half of one core's share; with 8 processors that is
            // 100 / 8 / 2 = 6.25 percent.
            Assert.InRange(metrics.Processes!.TopProcessesByCpu.Single(p => p.ProcessId == Environment.ProcessId).CpuPercent, 100f / Environment.ProcessorCount / 2, 100f);
        }
        finally
        {
            // Cleared in finally so that later tests in the process do not read the fake folders.
            Environment.SetEnvironmentVariable("JALNOLIA_SERVICES_DIR", null);
            Environment.SetEnvironmentVariable("JALNOLIA_EVENTLOG_DIR", null);
            Directory.Delete(folder, true);
        }
    }
}
