using JalnoLia.Agent.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Manages interactive troubleshooting sessions with live ETW collection.
/// </summary>
public class InteractiveSessionManager
{
    private readonly ILogger<InteractiveSessionManager> _logger;
    private readonly CoreCaptureWrapper _etwService;
    private readonly ApiClientService _apiClient;
    private readonly ConcurrentDictionary<string, InteractiveTroubleshootingSession> _activeSessions = new();
    private readonly ConcurrentDictionary<string, Channel<LiveETWEvent>> _eventStreams = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _sessionCancellations = new();

    public InteractiveSessionManager(
        ILogger<InteractiveSessionManager> logger,
        CoreCaptureWrapper etwService,
        ApiClientService apiClient)
    {
        _logger = logger;
        _etwService = etwService;
        _apiClient = apiClient;
    }

    /// <summary>
    /// Start an interactive troubleshooting session with live ETW collection.
    /// </summary>
    public async Task<bool> StartInteractiveSessionAsync(InteractiveTroubleshootingSession session)
    {
        // A duplicate start leaves the running session untouched and reports false. The check
        // adds the session, so two concurrent starts cannot both pass it.
        if (!_activeSessions.TryAdd(session.SessionId, session))
        {
            _logger.LogWarning("Interactive session {SessionId} already active", session.SessionId);
            return false;
        }

        _logger.LogInformation(
            "Starting interactive troubleshooting session {SessionId} on {Server} for user {User}",
            session.SessionId, session.ServerName, session.UserName);

        // Create event stream channel (unbounded)
        var eventChannel = Channel.CreateUnbounded<LiveETWEvent>(new UnboundedChannelOptions
        {
            SingleWriter = true,
            SingleReader = false
        });
        // The collection loop is the only writer, which matches SingleWriter above.
        _eventStreams.TryAdd(session.SessionId, eventChannel);

        // Create cancellation token for this session
        var cts = new CancellationTokenSource();
        _sessionCancellations.TryAdd(session.SessionId, cts);

        // Start live collection loop
        _ = Task.Run(async () => await RunInteractiveCollectionAsync(session, eventChannel.Writer, cts.Token));

        // Start event streaming to cloud
        _ = Task.Run(async () => await StreamEventsToCloudAsync(session.SessionId, eventChannel.Reader, cts.Token));

        return true;
    }

    /// <summary>
    /// Process a command from the portal (remote control).
    /// </summary>
    public async Task<bool> ProcessCommandAsync(SessionCollectionCommand command)
    {
        if (!_activeSessions.TryGetValue(command.SessionId, out var session))
        {
            _logger.LogWarning("Session {SessionId} not found", command.SessionId);
            return false;
        }

        _logger.LogInformation(
            "Processing command {Type} for session {SessionId} from {IssuedBy}",
            command.Type, command.SessionId, command.IssuedBy);

        // These stamps are applied for every command type, including Pause, Resume and EndSession.
        var config = session.CollectionConfig;
        config.LastModified = DateTime.UtcNow;
        config.ModifiedBy = command.IssuedBy;

        switch (command.Type)
        {
            case CollectionCommandType.AddProviders:
                if (command.Parameters.TryGetValue("providers", out var addProviders))
                {
                    // The parameter must be a list of strings (a JSON array or a List<string>); any
                    // other value throws to the caller after the stamps above are already set.
                    var providers = Strings(addProviders);
                    // AddRange keeps duplicates, and Remove below removes one occurrence per
                    // listed name.
                    lock (config) config.ActiveProviders.AddRange(providers);
                    _logger.LogInformation("Added providers: {Providers}", string.Join(", ", providers));
                }
                break;

            case CollectionCommandType.RemoveProviders:
                if (command.Parameters.TryGetValue("providers", out var removeProviders))
                {
                    var providers = Strings(removeProviders);
                    lock (config)
                        foreach (var provider in providers)
                            config.ActiveProviders.Remove(provider);
                    _logger.LogInformation("Removed providers: {Providers}", string.Join(", ", providers));
                }
                break;

            case CollectionCommandType.SetVerbosity:
                if (command.Parameters.TryGetValue("level", out var level))
                {
                    config.EventLevel = Convert.ToInt32(Text(level));
                    _logger.LogInformation("Set verbosity to level {Level}", config.EventLevel);
                }
                break;

            case CollectionCommandType.WatchProcess:
                // When both are given, processId wins and processName is ignored. Unwatching works
                // by ID only.
                if (command.Parameters.TryGetValue("processId", out var pid))
                {
                    lock (config) config.WatchProcessIds.Add(Convert.ToInt32(Text(pid)));
                    _logger.LogInformation("Watching process ID {PID}", pid);
                }
                else if (command.Parameters.TryGetValue("processName", out var name))
                {
                    lock (config) config.WatchProcessNames.Add(Text(name));
                    _logger.LogInformation("Watching process name {Name}", name);
                }
                break;

            case CollectionCommandType.UnwatchProcess:
                if (command.Parameters.TryGetValue("processId", out var unwatchPid))
                {
                    lock (config) config.WatchProcessIds.Remove(Convert.ToInt32(Text(unwatchPid)));
                    _logger.LogInformation("Stopped watching process ID {PID}", unwatchPid);
                }
                break;

            case CollectionCommandType.TrackActivity:
                if (command.Parameters.TryGetValue("activityId", out var activityId))
                {
                    // Guid.Parse throws FormatException for a string that is not a GUID.
                    lock (config) config.TrackActivityIds.Add(Guid.Parse(Text(activityId)));
                    _logger.LogInformation("Tracking activity ID {ActivityId}", activityId);
                }
                break;

            case CollectionCommandType.AddFilter:
                if (command.Parameters.TryGetValue("keyword", out var keyword))
                {
                    lock (config) config.KeywordFilters.Add(Text(keyword));
                    _logger.LogInformation("Added keyword filter: {Keyword}", keyword);
                }
                break;

            case CollectionCommandType.Pause:
                session.Status = InteractiveSessionStatus.Paused;
                _logger.LogInformation("Session paused");
                break;

            case CollectionCommandType.Resume:
                session.Status = InteractiveSessionStatus.Active;
                _logger.LogInformation("Session resumed");
                break;

            case CollectionCommandType.EndSession:
                // Ending returns here, so no config update is sent for an ended session.
                await EndSessionAsync(command.SessionId);
                return true;
        }

        // Notify portal of config change
        await _apiClient.SendSessionConfigUpdateAsync(command.SessionId, config);
        return true;
    }

    /// <summary>
    /// End an interactive session.
    /// </summary>
    public async Task EndSessionAsync(string sessionId)
    {
        // TryRemove means only the first call for a session ends it and notifies the portal; later
        // calls do nothing.
        if (_activeSessions.TryRemove(sessionId, out var session))
        {
            _logger.LogInformation("Ending interactive session {SessionId}", sessionId);
            session.Status = InteractiveSessionStatus.Completed;
            session.EndedAt = DateTime.UtcNow;

            // Cancel the collection loop
            if (_sessionCancellations.TryRemove(sessionId, out var cts))
            {
                // Cancelling stops the collection loop; the streaming task ends when the writer
                // completes, after it has sent what is left.
                cts.Cancel();
                cts.Dispose();
            }

            // Complete the event stream
            if (_eventStreams.TryRemove(sessionId, out var channel))
            {
                // Completing the writer lets the streaming loop finish; TryComplete does not throw
                // if the collection loop already completed it.
                channel.Writer.TryComplete();
            }

            // Notify portal
            await _apiClient.SendSessionEndedAsync(session);
        }
    }

    // Command parameters arrive as JSON elements; these read them as the values the commands need.
    private static List<string> Strings(object value) =>
        value is System.Text.Json.JsonElement element ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(element) ?? new() : (List<string>)value;

    private static string Text(object value) => value.ToString() ?? string.Empty;

    /// <summary>
    /// Get all active sessions.
    /// </summary>
    public List<InteractiveTroubleshootingSession> GetActiveSessions()
    {
        // ToList returns a snapshot, so sessions ending later do not change the returned list.
        return _activeSessions.Values.ToList();
    }

    /// <summary>
    /// Main collection loop for interactive session with dynamic configuration.
    /// </summary>
    private async Task RunInteractiveCollectionAsync(
        InteractiveTroubleshootingSession session,
        ChannelWriter<LiveETWEvent> eventWriter,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting interactive collection for session {SessionId}", session.SessionId);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Check if paused
                if (session.Status == InteractiveSessionStatus.Paused)
                {
                    // While paused the loop checks the status once a second and the channel stays
                    // open, so the streaming task keeps waiting for events.
                    await Task.Delay(1000, cancellationToken);
                    continue;
                }

                // Collect ETW events with current configuration
                var events = await CollectWithCurrentConfigAsync(session, cancellationToken);

                // Stream events to cloud via Channel
                foreach (var evt in events)
                {
                    var liveEvent = new LiveETWEvent
                    {
                        SessionId = session.SessionId,
                        Timestamp = evt.Timestamp,
                        ProviderName = evt.ProviderName,
                        EventId = evt.EventId,
                        Level = evt.Level,
                        Message = evt.Message,
                        ProcessId = evt.ProcessId,
                        ProcessName = evt.ProcessName,
                        Properties = evt.Properties
                    };

                    await eventWriter.WriteAsync(liveEvent, cancellationToken);
                    // Counters change only after the event has been written to the channel.
                    session.EventsCollected++;
                    session.LastEventTime = evt.Timestamp;
                }

                // Small delay before next collection cycle
                await Task.Delay(1000, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Interactive collection cancelled for session {SessionId}", session.SessionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in interactive collection for session {SessionId}", session.SessionId);
            // A failed session keeps its entry in the active sessions until EndSessionAsync
            // removes it.
            session.Status = InteractiveSessionStatus.Failed;
        }
        finally
        {
            // Completing the writer ends the reader's ReadAllAsync loop. TryComplete is used
            // because EndSessionAsync may already have completed this channel.
            eventWriter.TryComplete();
        }
    }

    /// <summary>
    /// Collect ETW events with current session configuration.
    /// </summary>
    private async Task<List<ETWEventData>> CollectWithCurrentConfigAsync(
        InteractiveTroubleshootingSession session,
        CancellationToken cancellationToken)
    {
        var config = session.CollectionConfig;
        var allEvents = new List<ETWEventData>();

        // Collect from CoreCapture wrapper
        var result = await _etwService.CollectEventsAsync(cancellationToken);
        // The wrapper returns all captured events; the session's filters are applied only
        // afterwards.
        allEvents.AddRange(result.Events);

        // Apply dynamic filtering based on current config, under the lock that portal commands
        // take to change its lists
        List<ETWEventData> filteredEvents;
        lock (config) filteredEvents = allEvents.Where(evt =>
        {
            // Filter by process IDs if watching specific processes
            if (config.WatchProcessIds.Any())
            {
                // An event with no process ID passes this filter; only events whose ID is known
                // and not in the watch list are dropped.
                if (evt.ProcessId.HasValue && !config.WatchProcessIds.Contains(evt.ProcessId.Value))
                    return false;
            }

            // Filter by process names if watching by name
            if (config.WatchProcessNames.Any())
            {
                // A null process name passes. Matching is a case-insensitive substring test, so a
                // watched name "sql" keeps a process named "SQLServer".
                if (evt.ProcessName != null && !config.WatchProcessNames.Any(name =>
                    evt.ProcessName.Contains(name, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }

            // Filter by keywords
            if (config.KeywordFilters.Any())
            {
                // One matching keyword is enough to keep an event, while the process, keyword and
                // level checks must all pass.
                if (!config.KeywordFilters.Any(kw =>
                    evt.Message.Contains(kw, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }

            // Filter by event level
            if (evt.Level > config.EventLevel)
                return false;

            // Reaching here means the event's level is at or below EventLevel, so with EventLevel
            // 3 levels 1 to 3 are kept and 4 and above are dropped.
            return true;
        }).ToList();

        return filteredEvents;
    }

    /// <summary>
    /// Background task to stream events to cloud portal.
    /// </summary>
    private async Task StreamEventsToCloudAsync(
        string sessionId,
        ChannelReader<LiveETWEvent> eventReader,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting event stream to cloud for session {SessionId}", sessionId);
        var batchBuffer = new List<LiveETWEvent>();
        const int batchSize = 50; // Send in batches for efficiency

        try
        {
            await foreach (var evt in eventReader.ReadAllAsync())
            {
                batchBuffer.Add(evt);

                // With 50 per batch, 120 events go out as two sends of 50 while reading and a
                // final send of 20 once the channel completes.
                if (batchBuffer.Count >= batchSize)
                {
                    await _apiClient.StreamLiveEventsAsync(sessionId, batchBuffer);
                    batchBuffer.Clear();
                }
            }

            // Send any remaining events
            if (batchBuffer.Any())
            {
                // The leftover partial batch is sent once the channel completes, which ending the
                // session does.
                await _apiClient.StreamLiveEventsAsync(sessionId, batchBuffer);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Event streaming cancelled for session {SessionId}", sessionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error streaming events for session {SessionId}", sessionId);
        }
    }
}
