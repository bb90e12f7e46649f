/*
 * Drives a running agent end to end against a local cloud API server process. Each test queues
 * work through the server's stub routes, starts or reuses an agent host, then waits for the
 * agent's reports to arrive back at the server and asserts on them. Most tests replay recorded
 * trace events so the agent has real input, and build the host with run: false so the work is
 * queued before the agent's first poll. The last test calls the analysis services directly instead
 * of going through a host.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using JalnoLia.Agent.Analysis;
using JalnoLia.Agent.Models;
using JalnoLia.Agent.Services;

namespace JalnoLia.Tests.Agent;

using AgentConfig = JalnoLia.Agent.Models.AgentConfig;

/// <summary>What a dashboard queues at the cloud stand-in, carried out by a running agent.</summary>
[Collection("EtwReplay")]
public class AgentRemoteJobTests(CloudApiServer cloud) : IClassFixture<CloudApiServer>
{
    /// <summary>
    /// Recorded trace lines, resolved five directories up from the test output folder, which tests
    /// feed to EtwReplay so the agent collects real-looking events.
    /// </summary>
    private static readonly string[] Sample = File.ReadAllLines(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/TraceEvent/samples/agent.jsonl")));

    /// <summary>
    /// Enqueues work on the server for the agent to pick up when it polls; the response is not
    /// checked, so a rejected post surfaces only as a later wait that times out.
    /// </summary>
    private Task Queue(string route, object body) => cloud.Client.PostAsJsonAsync(route, body);

    /// <summary>
    /// Counts the sessions the server still holds for this agent, sending the agent's own id and
    /// organization key headers. A count of zero means the agent has claimed what was queued.
    /// </summary>
    private int PendingSessions(AgentConfig config)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/agents/{config.AgentId}/sessions/pending")
            { Headers = { { "X-Agent-Id", config.AgentId }, { "X-Organization-Key", config.OrganizationKey } } };
        return cloud.Client.Send(request).Content.ReadFromJsonAsync<JsonArray>().Result!.Count;
    }

    /// <summary>
    /// Sets the collection interval to 600 seconds, which is longer than any test here runs, so a
    /// scheduled collection cycle does not take the replayed events during a test.
    /// </summary>
    private static void KeepEventsQueued(AgentConfig config) => config.CollectionIntervalSeconds = 600;

    [Fact]
    public async Task SessionsCollectTheReplayedEventsAndStopTheCollectionTheyStarted()
    {
        using var replay = new EtwReplay(Sample);
        // The session is queued before the host starts, so the agent finds it on its first poll
        // even in HealthOnly mode.
        await using var agent = await AgentHost.StartAsync(cloud, c => c.Mode = AgentMode.HealthOnly, run: false);
        await Queue($"/stub/agents/{agent.Config.AgentId}/sessions", new { sessionId = "s-diag", type = "Diagnostic", durationSeconds = 3 });
        await agent.Host.StartAsync();

        // Blocks until the agent reports a completed session to the server.
        var completed = await AgentHost.ArrivedAsync(cloud, "session-completed", agent.Config.AgentId);

        // Status arrives as a number and is cast back to the enum before comparing.
        Assert.Equal(("s-diag", SessionStatus.Completed), (completed["sessionId"]!.ToString(), (SessionStatus)(int)completed["status"]!));
        // The server must also have received at least one progress report showing the session as
        // Running before it completed.
        Assert.Contains(await cloud.ReceivedAsync("session-progress"), p => p!["body"]!["sessionId"]!.ToString() == "s-diag" && (int)p["body"]!["status"]! == (int)SessionStatus.Running);
        Assert.True((int)completed["eventsCollected"]! > 0);
        // Once the session has finished, the agent's trace collection must be off again.
        Assert.False(agent.Get<AgentService>().IsEtwActive);
    }

    [Fact]
    public async Task QueryProcessingAnswersTheActiveSessionsQuestionsAndFallsBackPastTheQuota()
    {
        using var replay = new EtwReplay(Sample);
        // OnDemand mode leaves collection off until the StartCollection command below turns it on.
        await using var agent = await AgentHost.StartAsync(cloud, c => { c.Mode = AgentMode.OnDemand; KeepEventsQueued(c); }, run: false);
        await Queue($"/stub/agents/{agent.Config.AgentId}/collection-commands", new { type = "StartCollection", sessionId = "s-qp" });
        await agent.Host.StartAsync();
        await AgentHost.ArrivedAsync(cloud, "collection-ack", agent.Config.AgentId);
        // Gives the replayed events about 4.5 seconds to be collected before any question is
        // asked.
        await Task.Delay(4500);

        // Four questions against a server started with an analyze quota of 3. Questions q-0 to q-2
        // get a server answer prefixed "Digest of"; q-3 is past the quota, and the agent must
        // answer it some other way.
        for (var i = 0; i < 4; i++)
            await Queue("/stub/sessions/s-qp/queries", new { queryId = $"q-{i}", question = "Why did winword start cmd and fail to open the file?" });
        var answers = new List<string>();
        for (var i = 0; i < 4; i++)
            answers.Add((await AgentHost.ArrivedAsync(cloud, "query-response", agent.Config.AgentId, $"q-{i}"))["response"]!.ToString());

        Assert.All(answers.Take(3), a => Assert.StartsWith("Digest of", a));
        Assert.DoesNotContain("Digest of", answers[3]);
    }

    [Fact]
    public async Task LiveQuerySessionsAnswerQuestionsAndEndWhenTheServerEndsThem()
    {
        using var replay = new EtwReplay(Sample);
        // Correlation is enabled with a low threshold of 5 events, so the replayed sample is
        // enough to trigger it.
        await using var agent = await AgentHost.StartAsync(cloud, c => { KeepEventsQueued(c); c.EnableCorrelation = true; c.MinimumEventsForCorrelation = 5; }, run: false);
        await Queue($"/stub/agents/{agent.Config.AgentId}/sessions", new { sessionId = "s-lq", type = "LiveQuery" });
        await agent.Host.StartAsync();
        // Waits, with a limit of 45, until the agent has claimed the queued LiveQuery session.
        await EtwReplay.Until(() => PendingSessions(agent.Config) == 0, 45);
        await Task.Delay(4500);

        await Queue("/stub/sessions/s-lq/queries", new { queryId = "lq-1", question = "What did winword do?" });
        var answer = await AgentHost.ArrivedAsync(cloud, "query-response", agent.Config.AgentId, "lq-1");
        // Ends the session and then sends one more question. The 3-second wait lets the agent poll
        // again, so a question it still handled would show up in the check at the end.
        await Queue("/stub/sessions/s-lq/end", new { });
        await Queue("/stub/sessions/s-lq/queries", new { queryId = "lq-2", question = "Still there?" });
        await Task.Delay(3000);

        Assert.StartsWith("Digest of", answer["answer"]!.ToString());
        // lq-1 must have produced a query-processing report, which shows that the missing report
        // for lq-2 comes from the session having ended.
        await AgentHost.ArrivedAsync(cloud, "query-processing", agent.Config.AgentId, "lq-1");
        Assert.DoesNotContain(await cloud.ReceivedAsync("query-processing"), r => r!["id"]!.ToString() == "lq-2");
    }

    [Fact]
    public async Task ConfigUpdatesRewriteTheFileAndAreAcknowledged()
    {
        // This host runs at once, and PatchScanEnabled is set in its starting config so the test
        // can check that the update keeps it.
        await using var agent = await AgentHost.StartAsync(cloud, c => c.PatchScanEnabled = true);
        await Queue($"/stub/agents/{agent.Config.AgentId}/config-commands", new
        {
            commandId = "cfg-1", configJson = System.Text.Json.JsonSerializer.Serialize(new { DiagnosticMode = true, EventFiltering = new { MinimumEventLevel = 4 } })
        });

        // Waits for the acknowledgement that carries the command id cfg-1.
        var ack = await AgentHost.ArrivedAsync(cloud, "config-ack", agent.Config.AgentId, "cfg-1");

        Assert.True((bool)ack["success"]!);
        var file = JsonNode.Parse(await File.ReadAllTextAsync(agent.ConfigPath))!;
        // The file must hold both changed values, including the nested event level, and still have
        // PatchScanEnabled true, so the update is merged into the existing file rather than
        // replacing it.
        Assert.Equal((true, 4, true), ((bool)file["DiagnosticMode"]!, (int)file["EventFiltering"]!["MinimumEventLevel"]!, (bool)file["PatchScanEnabled"]!));
    }

    [Fact]
    public async Task InteractiveSessionsStreamFilteredEventsAndApplyTheirCommands()
    {
        using var replay = new EtwReplay(Sample);
        // The interactive session and its WatchProcess command are both queued before start, so
        // the agent receives them in one pass.
        await using var agent = await AgentHost.StartAsync(cloud, KeepEventsQueued, run: false);
        await Queue($"/stub/agents/{agent.Config.AgentId}/interactive-sessions", new { sessionId = "i-1", userName = "alex" });
        await Queue("/stub/sessions/i-1/commands", new { commandId = "ic-1", sessionId = "i-1", type = (int)CollectionCommandType.WatchProcess, parameters = new { processName = "winword" } });
        await agent.Host.StartAsync();
        await AgentHost.ArrivedAsync(cloud, "session-command-ack", agent.Config.AgentId, "ic-1");
        // Lets events stream for five seconds before the EndSession command is queued.
        await Task.Delay(5000);
        await Queue("/stub/sessions/i-1/commands", new { commandId = "ic-2", sessionId = "i-1", type = (int)CollectionCommandType.EndSession });

        await AgentHost.ArrivedAsync(cloud, "session-ended", agent.Config.AgentId, "i-1");
        var streamed = await AgentHost.ArrivedAsync(cloud, "event-stream", agent.Config.AgentId, "i-1");

        Assert.NotEmpty(streamed.AsArray());
        // Every streamed event must come from the watched process, so the stream is filtered and
        // does not carry all collected events.
        Assert.All(streamed.AsArray(), e => Assert.Equal("winword", e!["processName"]!.ToString()));
        Assert.Equal("winword", (await AgentHost.ArrivedAsync(cloud, "session-config", agent.Config.AgentId, "i-1"))["watchProcessNames"]![0]!.ToString());
    }

    [Fact]
    public async Task EnhancedAnalysisAsksTheChatRouteWithTheCorrelatedEvents()
    {
        var events = new List<JalnoLia.Core.Models.SystemEvent>
        {
            new() { Timestamp = DateTime.UtcNow, Type = JalnoLia.Core.Models.EventType.Process, ProcessName = "winword", Operation = "Start", Result = "SUCCESS" },
            new() { Timestamp = DateTime.UtcNow, Type = JalnoLia.Core.Models.EventType.FileSystem, ProcessName = "winword", Operation = "Create", Path = @"C:\doc.docx", Result = "ACCESS_DENIED" },
        };
        // The service is pointed at the server's base address, so its chat request goes to the
        // server, which replies with a "Digest of" answer.
        var service = new EnhancedAnalysisService(new CorrelationEngine(Serilog.Core.Logger.None), new HttpClient { BaseAddress = new Uri(cloud.Endpoint) });

        var answer = await service.AnalyzeWithCorrelationAsync("Why can't winword open doc.docx? access denied", events);
        // A separate engine classifies a launch complaint. The question contains "password", but
        // "word" must not be picked out of it as an entity.
        var launch = await new CorrelationEngine(Serilog.Core.Logger.None).AnalyzeAsync("My password app won't open on a regular basis", events);

        Assert.StartsWith("Digest of", answer);
        Assert.Equal(JalnoLia.Agent.Analysis.QuestionDomain.ApplicationLaunch, launch.Context!.Domain);
        Assert.DoesNotContain("word", launch.Context.Entities);
    }
}
