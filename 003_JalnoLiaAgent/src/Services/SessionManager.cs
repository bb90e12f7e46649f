using System.Collections.Concurrent;
using JalnoLia.Agent.Models;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Runs the on-demand collection sessions the dashboard queues: reports each as running, lets the
/// capture engine collect for the session's duration, then reports it completed with the events it saw.
/// Live query sessions belong to the agent's live query loop and are left to it.
/// </summary>
public class SessionManager
{
    private readonly ILogger<SessionManager> _logger;
    private readonly ApiClientService _apiClient;
    private readonly CoreCaptureWrapper _capture;
    private readonly ConcurrentDictionary<string, CollectionSession> _sessions = new();

    public SessionManager(ILogger<SessionManager> logger, ApiClientService apiClient, CoreCaptureWrapper capture)
    {
        _logger = logger;
        _apiClient = apiClient;
        _capture = capture;
    }

    public async Task StartSessionAsync(CollectionSession session)
    {
        if (session.Type == SessionType.LiveQuery || !_sessions.TryAdd(session.SessionId, session)) return;

        session.Status = SessionStatus.Running;
        session.StartedAt = DateTime.UtcNow;
        await _apiClient.SendSessionProgressAsync(new SessionProgress { SessionId = session.SessionId, Status = session.Status, Timestamp = DateTime.UtcNow });
        _logger.LogInformation("Session {SessionId} running for {Seconds}s", session.SessionId, session.DurationSeconds);
        _ = Task.Run(() => CompleteSessionAsync(session));
    }

    private async Task CompleteSessionAsync(CollectionSession session)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(session.DurationSeconds));
            session.EventsCollected = _capture.GetRecentEvents(session.DurationSeconds).Count;
            session.Status = SessionStatus.Completed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Session {SessionId} failed", session.SessionId);
            session.Status = SessionStatus.Failed;
            session.ErrorMessage = ex.Message;
        }

        session.CompletedAt = DateTime.UtcNow;
        await _apiClient.SendSessionProgressAsync(new SessionProgress
        {
            SessionId = session.SessionId, Status = session.Status, EventsCollected = session.EventsCollected, PercentComplete = 100, Timestamp = DateTime.UtcNow
        });
        await _apiClient.SendSessionCompletedAsync(session);
        _logger.LogInformation("Session {SessionId} {Status} with {Count} events", session.SessionId, session.Status, session.EventsCollected);
    }
}
