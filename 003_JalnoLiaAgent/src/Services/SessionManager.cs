using System.Collections.Concurrent;
using JalnoLia.Agent.Models;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Runs the on-demand collection sessions the dashboard queues: starts the agent's collection as a
/// StartCollection command does, reports each session as running, lets the capture engine collect for its
/// duration, stops the collection if the session started it, then reports it completed with the events
/// captured meanwhile. Live query sessions belong to the agent's live query loop and are left to it.
/// </summary>
public class SessionManager
{
    private readonly ILogger<SessionManager> _logger;
    private readonly ApiClientService _apiClient;
    private readonly CoreCaptureWrapper _capture;
    private readonly IServiceProvider _services;
    private readonly ConcurrentDictionary<string, CollectionSession> _sessions = new();

    public SessionManager(ILogger<SessionManager> logger, ApiClientService apiClient, CoreCaptureWrapper capture, IServiceProvider services)
    {
        _services = services;
        _logger = logger;
        _apiClient = apiClient;
        _capture = capture;
    }

    public async Task StartSessionAsync(CollectionSession session)
    {
        if (session.Type == SessionType.LiveQuery || !_sessions.TryAdd(session.SessionId, session)) return;

        // The agent service holds this manager, so it is looked up when a session comes, not handed in.
        var agent = _services.GetRequiredService<AgentService>();
        var wasCollecting = agent.IsEtwActive;
        var capturedBefore = _capture.EventsCaptured;
        await agent.StartEtwCollectionAsync();
        var startedCollection = !wasCollecting && agent.IsEtwActive;

        session.Status = SessionStatus.Running;
        session.StartedAt = DateTime.UtcNow;
        await _apiClient.SendSessionProgressAsync(new SessionProgress { SessionId = session.SessionId, Status = session.Status, Timestamp = DateTime.UtcNow });
        _logger.LogInformation("Session {SessionId} running for {Seconds}s", session.SessionId, session.DurationSeconds);
        _ = Task.Run(() => CompleteSessionAsync(session, agent, startedCollection, capturedBefore));
    }

    private async Task CompleteSessionAsync(CollectionSession session, AgentService agent, bool startedCollection, long capturedBefore)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(session.DurationSeconds));
            session.EventsCollected = (int)(_capture.EventsCaptured - capturedBefore);
            session.Status = SessionStatus.Completed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Session {SessionId} failed", session.SessionId);
            session.Status = SessionStatus.Failed;
            session.ErrorMessage = ex.Message;
        }

        if (startedCollection) await agent.StopEtwCollectionAsync();
        session.CompletedAt = DateTime.UtcNow;
        await _apiClient.SendSessionProgressAsync(new SessionProgress
        {
            SessionId = session.SessionId, Status = session.Status, EventsCollected = session.EventsCollected, PercentComplete = 100, Timestamp = DateTime.UtcNow
        });
        await _apiClient.SendSessionCompletedAsync(session);
        _logger.LogInformation("Session {SessionId} {Status} with {Count} events", session.SessionId, session.Status, session.EventsCollected);
    }
}
