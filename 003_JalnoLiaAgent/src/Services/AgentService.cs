/*
 * Runs the agent as a hosted background service. At startup it registers with the cloud API,
 * decides from the configured mode whether to start ETW capture, and then runs seven loops side by
 * side: collection, send, heartbeat, cleanup, on-demand session polling, live query sessions and
 * interactive sessions. Captured events go into the buffer service, either as raw batches or as
 * correlated summaries, and the send loop and StopAsync later read them back out and upload them.
 * Start and stop of capture are serialized by _etwLock and signalled to the collection loop
 * through _isEtwActive. The event counters are updated by the collection and send loops and
 * reported by the heartbeat.
 */
using JalnoLia.Agent.Models;
using JalnoLia.Core.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using System.Net.Http;
using System.Text;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Background service for ET Ducky Agent
/// </summary>
public class AgentService : BackgroundService
{
    private readonly ILogger<AgentService> _logger;
    /// <summary>
    /// Holds the single options instance. Mode and EnableEtwCollection are changed at runtime and
    /// saved with SaveAsync. The same instance is wrapped again for each CorrelationService, so
    /// those changes are visible there too.
    /// </summary>
    private readonly AgentConfig _config;
    /// <summary>
    /// Hands data from collection to upload: the collection loop stores batches and summaries here,
    /// and the send loop and StopAsync read the unsent ones and mark them by sequence number.
    /// </summary>
    private readonly BufferService _bufferService;
    private readonly ApiClientService _apiClient;
    private readonly SessionManager _sessionManager;
    private readonly HealthMetricsCollector _healthMetricsCollector;
    private readonly QueryProcessingService _queryProcessingService;
    private readonly InteractiveSessionManager _interactiveSessions;
    /// <summary>
    /// Assigned only in the constructor and reused for every start and stop of capture.
    /// </summary>
    private CoreCaptureWrapper _etwService;
    /// <summary>
    /// Created anew by each StartEtwCollectionAsync call when correlation is enabled, and set to
    /// null by StopEtwCollectionAsync. The collection loop and ProcessQueryAsync both check it for
    /// null before using it.
    /// </summary>
    private CorrelationService? _correlationService; // Correlation engine for batch analysis
    /// <summary>
    /// Written only while _etwLock is held, by the start and stop methods. The collection loop and
    /// StartLiveSessionAsync read it without the lock.
    /// </summary>
    private bool _isEtwActive = false;
    public bool IsEtwActive => _isEtwActive;
    /// <summary>
    /// A binary semaphore that keeps one start or stop of capture running at a time. Startup,
    /// collection commands, interactive sessions, live sessions, auto-stop and orphan handling can
    /// all call these methods concurrently.
    /// </summary>
    private readonly SemaphoreSlim _etwLock = new(1, 1);
    /// <summary>
    /// The source for the pending timed auto-stop. It is replaced by each StartCollection command
    /// that carries a duration and cancelled by a StopCollection command.
    /// </summary>
    private CancellationTokenSource? _autoStop;
    /// <summary>
    /// Serializes StartLiveSessionAsync and StopLiveSessionAsync, so that only one live query
    /// session can be recorded at a time.
    /// </summary>
    private readonly SemaphoreSlim _liveSessionLock = new(1, 1);
    /// <summary>
    /// Null means no live session is active. The live query loop switches between discovering
    /// sessions and polling for queries based on this field.
    /// </summary>
    private LiveSessionInfo? _currentLiveSession;
    /// <summary>
    /// Stays at DateTime.MinValue until the first upload succeeds. The heartbeat reports it as is.
    /// </summary>
    private DateTime _lastSuccessfulSend = DateTime.MinValue;
    /// <summary>
    /// Counts raw ETW events as they are collected, before any correlation.
    /// </summary>
    private long _totalEventsCollected = 0;
    /// <summary>
    /// Adds TotalEventsAnalyzed for summaries but the real event count for raw batches. A summary
    /// built from 500 events with 40 key events therefore adds 500.
    /// </summary>
    private long _totalEventsSent = 0;
    /// <summary>
    /// Grows when correlated events are discarded with fallback disabled, and when events are left
    /// in the accumulator after capture stops.
    /// </summary>
    private long _totalEventsDropped = 0;

    /// <summary>
    /// Stores the injected services. The configuration is read from IOptions once, so every later
    /// change to Mode or EnableEtwCollection changes that one object.
    /// </summary>
    public AgentService(
        ILogger<AgentService> logger,
        IOptions<AgentConfig> config,
        BufferService bufferService,
        ApiClientService apiClient,
        SessionManager sessionManager,
        HealthMetricsCollector healthMetricsCollector,
        QueryProcessingService queryProcessingService,
        CoreCaptureWrapper etwService,
        InteractiveSessionManager interactiveSessions)
    {
        _logger = logger;
        _config = config.Value;
        _bufferService = bufferService;
        _apiClient = apiClient;
        _sessionManager = sessionManager;
        _healthMetricsCollector = healthMetricsCollector;
        _queryProcessingService = queryProcessingService;
        _etwService = etwService;
        _interactiveSessions = interactiveSessions;

        _logger.LogInformation("AgentService created in {Mode} mode", _config.Mode);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Startup sequence: log the settings, wait five seconds, register, optionally start
        // capture, then start all loops. If the host stops during the initial delay, the delay
        // throws and no loop is ever started.
        _logger.LogInformation("ET Ducky Agent v1.3.0 (Phase 3) starting on {Server}", _config.ServerName);
        _logger.LogInformation("Agent ID: {AgentId}", _config.AgentId);
        _logger.LogInformation("API Endpoint: {Endpoint}", _config.ApiEndpoint);
        _logger.LogInformation("Mode: {Mode}", _config.Mode);
        _logger.LogInformation("ETW Collection: {Status}", _config.EnableEtwCollection ? "ENABLED" : "DISABLED");
        
        // Register with cloud on startup
        // Wait a bit for the host to fully start
        await Task.Delay(5000, stoppingToken);
        
        // The registration result is only logged. Startup and every loop go ahead whether or not
        // registration succeeded.
        var registered = await _apiClient.RegisterAgentAsync();
        if (!registered)
        {
            _logger.LogWarning("Failed to register with cloud, will retry later");
        }

        // Mode-based startup behavior
        if (ShouldStartEtwOnStartup())
        {
            _logger.LogInformation("Starting ETW collection on startup (Mode: {Mode})", _config.Mode);
            // The stopping token lets the wait on _etwLock be cancelled if shutdown begins
            // meanwhile.
            await StartEtwCollectionAsync(stoppingToken);
        }
        else
        {
            _logger.LogInformation("ETW collection disabled - running in health-only mode");
            _logger.LogInformation("ETW can be started on-demand from dashboard");
        }

        // Start background tasks
        var collectionTask = RunCollectionLoopAsync(stoppingToken);
        // Each loop is started without awaiting it, so all seven run concurrently on the same
        // stopping token.
        var sendTask = RunSendLoopAsync(stoppingToken);
        var heartbeatTask = RunHeartbeatLoopAsync(stoppingToken);
        var cleanupTask = RunCleanupLoopAsync(stoppingToken);
        var sessionPollTask = RunSessionPollLoopAsync(stoppingToken);
        var liveQueryTask = RunLiveQuerySessionLoopAsync(stoppingToken);
        var interactiveTask = RunInteractiveSessionPollLoopAsync(stoppingToken);

        try
        {
            // Each loop catches cancellation inside its own try. Cancellation therefore reaches
            // the catch below only when it is thrown from a delay inside a loop's error handler,
            // which sits outside that loop's try.
            await Task.WhenAll(
                collectionTask,
                sendTask,
                heartbeatTask,
                cleanupTask,
                sessionPollTask,
                liveQueryTask,
                interactiveTask);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Agent service stopping...");
        }
        catch (Exception ex)
        {
            // Any other fault is logged and rethrown, so ExecuteAsync ends faulted and the host
            // sees the failure.
            _logger.LogError(ex, "Fatal error in agent service");
            throw;
        }
    }

    /// <summary>
    /// Determine if ETW should start automatically on agent startup
    /// </summary>
    private bool ShouldStartEtwOnStartup()
    {
        // For OnDemand mode the answer comes from the saved EnableEtwCollection flag, which the
        // start and stop methods write and save. An agent restarted while collecting therefore
        // resumes collecting, and one restarted after a stop stays idle. FullMonitoring always
        // starts capture, and HealthOnly and any unknown mode never do.
        return _config.Mode switch
        {
            AgentMode.FullMonitoring => true,
            AgentMode.OnDemand => _config.EnableEtwCollection, // Respect last state
            AgentMode.HealthOnly => false,
            _ => false
        };
    }

    /// <summary>
    /// Main collection loop - monitors ETW collection status
    /// </summary>
    private async Task RunCollectionLoopAsync(CancellationToken stoppingToken)
    {
        // Runs two nested loops. The outer loop idles in 10-second steps until capture is active.
        // The inner loop collects once per CollectionIntervalSeconds for as long as _isEtwActive
        // stays true, and it either stores raw batches directly or accumulates events for timed
        // correlation. When the inner loop ends, the outer loop goes back to idling, so capture
        // can be started and stopped many times within one run.
        _logger.LogInformation("Starting collection loop monitor");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Capture is switched on elsewhere, by StartEtwCollectionAsync. This poll picks the
            // change up within about 10 seconds.
            if (!_isEtwActive || _etwService == null)
            {
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                continue;
            }
            
            _logger.LogInformation("ETW activated - starting collection loop");
            _logger.LogInformation("  Collection interval: {Seconds}s", _config.CollectionIntervalSeconds);
            _logger.LogInformation("  Correlation: {Status}", _config.EnableCorrelation ? "enabled" : "disabled");
            if (_config.EnableCorrelation)
            {
                _logger.LogInformation("  Correlation interval: {Seconds}s", _config.CorrelationIntervalSeconds);
                _logger.LogInformation("  Min events for correlation: {Count}", _config.MinimumEventsForCorrelation);
            }

            // Created fresh for each activation, so no events carry over from one capture period
            // to the next.
            var eventAccumulator = new List<SystemEvent>(); // Store as SystemEvent for correlation
            // The correlation clock starts when capture is activated. The first correlation
            // therefore happens no earlier than one correlation interval after the start.
            var lastCorrelationTime = DateTime.UtcNow;

            // Inner loop - runs while ETW is active
            while (!stoppingToken.IsCancellationRequested && _isEtwActive)
            {
                // The inner loop re-reads _isEtwActive on every pass. A stop takes effect only
                // after the current collection call and delay have finished.
                try
                {
                    // Collect events with timeout cancellation
                    var batch = await _etwService.CollectEventsAsync(stoppingToken);

                    // An empty batch stores nothing, but the correlation-interval check below
                    // still runs, so correlation also happens on quiet cycles.
                    if (batch.Events.Any())
                    {
                        // Convert to SystemEvent for correlation
                        if (_config.EnableCorrelation && _correlationService != null)
                        {
                            // Accumulate as SystemEvent for correlation analysis
                            var systemEvents = EventAdapter.ToSystemEventBatch(batch.Events);
                            // The path is chosen per batch. If a stop clears _correlationService
                            // in the middle of an iteration, a batch that is already in hand goes
                            // to the raw path instead.
                            eventAccumulator.AddRange(systemEvents);
                            // Counts the raw events, not the converted SystemEvent objects.
                            _totalEventsCollected += batch.Events.Count;
                            _logger.LogDebug("Collected {Count} events, accumulator now has {Total}", 
                                batch.Events.Count, eventAccumulator.Count);
                        }
                        else
                        {
                            // Legacy mode - store as raw batch
                            await _bufferService.StoreBatchAsync(batch);
                            _totalEventsCollected += batch.Events.Count;
                            _logger.LogDebug("Collected and buffered {Count} raw events", batch.Events.Count);
                        }
                    }

                    // Check correlation interval
                    if (_config.EnableCorrelation && _correlationService != null && eventAccumulator.Any())
                    {
                        var timeSinceLastCorrelation = DateTime.UtcNow - lastCorrelationTime;
                        // The check runs only after a collection and its delay. Example: with a
                        // 15-second collection interval and a 60-second correlation interval,
                        // correlation fires at the first check that finds 60 or more seconds
                        // elapsed, typically about 60 to 75 seconds after the last one.
                        var shouldCorrelate = timeSinceLastCorrelation.TotalSeconds >= _config.CorrelationIntervalSeconds;

                        if (shouldCorrelate)
                        {
                            _logger.LogInformation("Correlating {Count} accumulated events...", eventAccumulator.Count);

                            // The whole accumulator is correlated in one call. A null result is
                            // treated as failure or too few events.
                            var correlatedSummary = await _correlationService.CorrelateEventsAsync(
                                eventAccumulator,
                                _config.AgentId,
                                _config.ServerName);

                            if (correlatedSummary != null)
                            {
                                // Store correlated summary
                                await _bufferService.StoreCorrelatedSummaryAsync(correlatedSummary);
                                
                                // Example: 1,000 accumulated events reduced to 50 key events gives
                                // (1 - 50/1000) * 100 = 95.0 percent reduction.
                                var reductionPercent = eventAccumulator.Count > 0
                                    ? (1.0 - (double)correlatedSummary.KeyEventsIncluded / eventAccumulator.Count) * 100
                                    : 0;
                                    
                                _logger.LogInformation(
                                    "[OK] Stored correlated summary: {Total} events -> {Key} key events ({Reduction:F1}% reduction, confidence: {Confidence:P})",
                                    correlatedSummary.TotalEventsAnalyzed,
                                    correlatedSummary.KeyEventsIncluded,
                                    reductionPercent,
                                    correlatedSummary.ConfidenceScore);
                            }
                            else
                            {
                                // Correlation failed or not enough events
                                if (_config.SendRawEventsFallback)
                                {
                                    _logger.LogWarning("Correlation failed or insufficient events, falling back to raw event batch");
                                    // Converts the accumulated SystemEvent list back to raw event
                                    // data and wraps it in a batch stamped with the configured
                                    // identity. The send loop then uploads it like any other raw
                                    // batch.
                                    var eventData = EventAdapter.ToETWEventDataBatch(eventAccumulator);
                                    var fallbackBatch = new EventBatch
                                    {
                                        AgentId = _config.AgentId,
                                        ServerName = _config.ServerName,
                                        BatchTimestamp = DateTime.UtcNow,
                                        Environment = _config.Environment,
                                        Tags = _config.Tags,
                                        Events = eventData
                                    };
                                    await _bufferService.StoreBatchAsync(fallbackBatch);
                                    _logger.LogInformation(
                                        "Stored fallback raw batch with {Count} events",
                                        eventAccumulator.Count);
                                }
                                else
                                {
                                    _logger.LogWarning(
                                        "Correlation failed and fallback disabled - {Count} events discarded",
                                        eventAccumulator.Count);
                                    // With fallback disabled, the events are neither stored nor
                                    // sent, so they are counted as dropped.
                                    _totalEventsDropped += eventAccumulator.Count;
                                }
                            }

                            // Clear accumulator regardless of success/failure
                            eventAccumulator.Clear();
                            // The timer resets after every attempt, successful or not. A failed
                            // correlation is therefore not retried on every cycle; the next
                            // attempt waits a full interval with fresh events.
                            lastCorrelationTime = DateTime.UtcNow;
                        }
                    }

                    // Check buffer size and warn if needed
                    var stats = await _bufferService.GetStatsAsync();
                    // Compares unsent raw batches plus unsent summaries against MaxBufferSize. The
                    // check only logs a warning; the send loop keeps its own schedule.
                    if (stats.UnsentBatches + stats.UnsentCorrelatedSummaries > _config.MaxBufferSize)
                    {
                        _logger.LogWarning(
                            "Buffer size ({Size}) exceeds maximum ({Max}), forcing send",
                            stats.UnsentBatches + stats.UnsentCorrelatedSummaries,
                            _config.MaxBufferSize);
                    }

                    // Wait for next collection interval
                    await Task.Delay(TimeSpan.FromSeconds(_config.CollectionIntervalSeconds), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the collection call or the delay ends the inner loop. The
                    // outer loop then sees the cancelled token and returns.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in collection loop");
                    // Backs off for 10 seconds after an error. This delay sits outside the try, so
                    // shutdown during it ends the whole method with an exception.
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                }
            }

            // Events accumulated since the last correlation are not correlated once ETW stops, so
            // they are counted as dropped.
            if (eventAccumulator.Count > 0)
            {
                _logger.LogWarning("Dropping {Count} accumulated events not yet correlated", eventAccumulator.Count);
                _totalEventsDropped += eventAccumulator.Count;
            }

            // The outer loop resumes idling. The next activation logs the settings again and
            // starts a new accumulator and correlation clock.
            _logger.LogInformation("ETW stopped - collection loop paused");
        }

        _logger.LogInformation("Collection loop monitor stopped");
    }

    /// <summary>
    /// Background loop that sends buffered data to cloud
    /// Handles both legacy raw batches and correlated summaries
    /// </summary>
    private async Task RunSendLoopAsync(CancellationToken stoppingToken)
    {
        // Every BatchIntervalSeconds it uploads up to 10 summaries, when correlation is enabled,
        // and then up to 10 raw batches. Items are marked sent by sequence number only when the
        // upload call returns true. Failed items stay unsent and are picked up again on the next
        // cycle. The delay comes first, so nothing is sent until one interval after startup.
        _logger.LogInformation("Starting send loop (interval: {Seconds}s)", _config.BatchIntervalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_config.BatchIntervalSeconds), stoppingToken);

                // Send correlated summaries
                if (_config.EnableCorrelation)
                {
                    // Reads at most 10 per cycle, so a backlog drains slowly. Example: 35 unsent
                    // summaries with a 30-second interval take four cycles, about two minutes.
                    var unsentSummaries = await _bufferService.GetUnsentCorrelatedSummariesAsync(10);

                    if (unsentSummaries.Any())
                    {
                        // A false result leaves the summaries unsent. The raw batches are still
                        // tried in the same cycle.
                        var success = await _apiClient.SendCorrelatedSummariesAsync(unsentSummaries);

                        if (success)
                        {
                            var sequenceNumbers = unsentSummaries
                                .Select(s => s.SequenceNumber)
                                .ToList();

                            await _bufferService.MarkCorrelatedSummariesSentAsync(sequenceNumbers);

                            _lastSuccessfulSend = DateTime.UtcNow;
                            // Adds the analyzed-event totals of the summaries just sent, not their
                            // key-event counts.
                            _totalEventsSent += unsentSummaries.Sum(s => s.TotalEventsAnalyzed);
                        }
                    }
                }

                // Send raw event batches (legacy fallback)
                var unsentBatches = await _bufferService.GetUnsentBatchesAsync(10);

                // Raw batches are sent whether or not correlation is enabled. This covers fallback
                // batches as well as batches stored while correlation was off.
                if (unsentBatches.Any())
                {
                    var success = await _apiClient.SendBatchesAsync(unsentBatches);

                    if (success)
                    {
                        var sequenceNumbers = unsentBatches
                            .Select(b => b.SequenceNumber)
                            .ToList();

                        await _bufferService.MarkBatchesSentAsync(sequenceNumbers);

                        _lastSuccessfulSend = DateTime.UtcNow;
                        // For raw batches, the counter grows by the number of events actually
                        // uploaded.
                        _totalEventsSent += unsentBatches.Sum(b => b.Events.Count);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // An exception while sending summaries also skips the raw batches for that cycle.
                // Both are tried again after the next delay.
                _logger.LogError(ex, "Error in send loop");
            }
        }

        _logger.LogInformation("Send loop stopped");
    }

    /// <summary>
    /// Heartbeat loop
    /// </summary>
    private async Task RunHeartbeatLoopAsync(CancellationToken stoppingToken)
    {
        // Every 60 seconds it sends machine metrics plus the event counters. IsHealthy is always
        // true, and LastCollectionTime is simply the moment the heartbeat is built. A not-found
        // response switches the agent to a dormant state.
        _logger.LogInformation("Starting heartbeat loop (interval: 60 seconds)");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);

                // Collect real machine metrics
                var metrics = await _healthMetricsCollector.CollectMetricsAsync();

                // Builds the heartbeat from counters that the other loops update concurrently, so
                // each value is a snapshot taken at this moment.
                var heartbeat = new AgentHeartbeat
                {
                    AgentId = _config.AgentId,
                    ServerName = _config.ServerName,
                    Timestamp = DateTime.UtcNow,
                    AgentVersion = "1.3.0",
                    Health = new AgentHealth
                    {
                        IsHealthy = true,
                        EventsCollected = _totalEventsCollected,
                        EventsSent = _totalEventsSent,
                        EventsDropped = _totalEventsDropped,
                        LastSuccessfulSend = _lastSuccessfulSend,
                        LastCollectionTime = DateTime.UtcNow
                    },
                    Metrics = metrics
                };

                try
                {
                    // Only an HttpRequestException whose message contains "404" or "NotFound" is
                    // handled here. Every other failure reaches the outer catch and is only
                    // logged.
                    await _apiClient.SendHeartbeatAsync(heartbeat);
                }
                catch (HttpRequestException httpEx) when (
                    httpEx.Message.Contains("404") || 
                    httpEx.Message.Contains("NotFound"))
                {
                    // Agent has been deleted from cloud database
                    _logger.LogWarning("⚠️ AGENT ORPHANED: Not found in cloud database");
                    // Handles the agent being removed on the server side: stop capture if it is
                    // running, then switch to HealthOnly and persist that.
                    _logger.LogWarning("This agent has been deleted from the dashboard");
                    _logger.LogWarning("Switching to dormant mode - ETW collection stopped");
                    _logger.LogWarning("To restore: Delete agent from Add/Remove Programs and reinstall");

                    // Stop ETW collection
                    if (_isEtwActive)
                    {
                        _logger.LogInformation("Stopping ETW collection due to orphaned status");
                        // StopEtwCollectionAsync itself clears EnableEtwCollection and saves. The
                        // mode change below is a separate step.
                        await StopEtwCollectionAsync();
                    }

                    // Switch to health-only mode and save to config
                    if (_config.Mode != AgentMode.HealthOnly)
                    {
                        // HealthOnly makes ShouldStartEtwOnStartup return false on the next run.
                        // The session poll loop still handles collection commands in this mode, so
                        // a StartCollection command can re-enable capture.
                        _config.Mode = AgentMode.HealthOnly;
                        _config.EnableEtwCollection = false;
                        // Saves only when a ConfigPath is set; otherwise the switch lives in
                        // memory for this run. Once the mode is HealthOnly, later 404 responses
                        // only stop capture if it is active again.
                        if (!string.IsNullOrEmpty(_config.ConfigPath))
                        {
                            await _config.SaveAsync();
                            _logger.LogInformation("Switched to HealthOnly mode - minimal resource usage");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Errors other than the not-found case, including failures to collect metrics, are
                // logged and the next heartbeat is tried 60 seconds later.
                _logger.LogError(ex, "Error in heartbeat loop");
            }
        }

        _logger.LogInformation("Heartbeat loop stopped");
    }

    /// <summary>
    /// Cleanup loop
    /// </summary>
    private async Task RunCleanupLoopAsync(CancellationToken stoppingToken)
    {
        // Every hour it asks the buffer to delete records older than LocalRetentionHours. The
        // first cleanup runs one hour after startup.
        _logger.LogInformation("Starting cleanup loop (interval: 1 hour)");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken);

                // The returned count is used only to decide whether to log.
                var cleaned = await _bufferService.CleanupOldEventsAsync(_config.LocalRetentionHours);

                if (cleaned > 0)
                {
                    _logger.LogInformation("Cleaned up {Count} old records", cleaned);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in cleanup loop");
            }
        }

        _logger.LogInformation("Cleanup loop stopped");
    }

    /// <summary>
    /// Session polling loop
    /// </summary>
    private async Task RunSessionPollLoopAsync(CancellationToken stoppingToken)
    {
        // Polls straight away and then every 30 seconds, or one minute after an error. Each
        // pending on-demand session is handed to SessionManager. Collection commands are also
        // checked, but only in OnDemand and HealthOnly modes.
        _logger.LogInformation("Starting session poll loop (interval: 30 seconds)");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var sessions = await _apiClient.GetPendingSessionsAsync();

                foreach (var session in sessions)
                {
                    _logger.LogInformation(
                        "Received on-demand session request: {SessionId} ({Type})",
                        session.SessionId,
                        session.Type);

                    // Sessions are started one after another. A slow start delays the ones after
                    // it and the next poll.
                    await _sessionManager.StartSessionAsync(session);
                }

                // Also handle collection commands for OnDemand and HealthOnly modes
                if (_config.Mode == AgentMode.OnDemand || _config.Mode == AgentMode.HealthOnly)
                {
                    // In FullMonitoring mode this step is skipped, so start and stop collection
                    // commands are not processed at all.
                    await HandleCollectionCommandsAsync(stoppingToken);
                }

                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in session poll loop");
                // This back-off delay is outside the try, so shutdown during it ends the method
                // with an exception.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }

        _logger.LogInformation("Session poll loop stopped");
    }

    /// <summary>
    /// Interactive session polling loop: starts the pending interactive sessions (with ETW collection),
    /// then applies and acknowledges the commands of the active ones.
    /// </summary>
    private async Task RunInteractiveSessionPollLoopAsync(CancellationToken stoppingToken)
    {
        // Every 5 seconds, or 30 seconds after an error, it takes each pending interactive session
        // and starts capture and then the session. It then fetches pending commands for every
        // active session.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                foreach (var session in await _apiClient.GetPendingInteractiveSessionsAsync())
                {
                    // Start returns quietly when capture is already active or fails to initialize.
                    // The interactive session is started in either case.
                    await StartEtwCollectionAsync(stoppingToken);
                    await _interactiveSessions.StartInteractiveSessionAsync(session);
                }

                // Commands are fetched and processed in order per session. A command is
                // acknowledged only when ProcessCommandAsync returns true; the rest stay
                // unacknowledged.
                foreach (var session in _interactiveSessions.GetActiveSessions())
                    foreach (var command in await _apiClient.GetPendingCommandsAsync(session.SessionId))
                        if (await _interactiveSessions.ProcessCommandAsync(command))
                            await _apiClient.AcknowledgeCommandAsync(command.CommandId);

                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in interactive session poll loop");
                // Any failure in one pass, such as fetching commands for one session, skips the
                // rest of that pass.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Flushes the buffer once at shutdown: up to 50 summaries and then up to 50 raw batches,
        // each marked sent only when its upload succeeds. Nothing is retried, and the final
        // counters are logged.
        _logger.LogInformation("ET Ducky Agent stopping gracefully...");

        // Base StopAsync cancels stoppingToken and waits for the background loops, so the send loop
        // has stopped before the final data is sent below.
        await base.StopAsync(cancellationToken);

        // Send any remaining buffered data
        try
        {
            // Send correlated summaries first
            if (_config.EnableCorrelation)
            {
                // A larger limit than the send loop's 10, since this is the only flush attempt.
                var summaries = await _bufferService.GetUnsentCorrelatedSummariesAsync(50);
                if (summaries.Any())
                {
                    _logger.LogInformation(
                        "Sending {Count} remaining correlated summaries before shutdown",
                        summaries.Count);
                    // If the upload returns false, the summaries are left unmarked in the buffer.
                    if (await _apiClient.SendCorrelatedSummariesAsync(summaries))
                        await _bufferService.MarkCorrelatedSummariesSentAsync(summaries.Select(s => s.SequenceNumber).ToList());
                }
            }

            // Send raw batches
            var batches = await _bufferService.GetUnsentBatchesAsync(50);
            // Raw batches are flushed whether or not correlation is enabled, as in the send loop.
            if (batches.Any())
            {
                _logger.LogInformation("Sending {Count} remaining raw batches before shutdown", batches.Count);
                if (await _apiClient.SendBatchesAsync(batches))
                    await _bufferService.MarkBatchesSentAsync(batches.Select(b => b.SequenceNumber).ToList());
            }
        }
        catch (Exception ex)
        {
            // An exception anywhere in the flush, including during summaries, skips everything
            // after it.
            _logger.LogWarning(ex, "Failed to send remaining data on shutdown");
        }

        _logger.LogInformation("ET Ducky Agent stopped");
        _logger.LogInformation("Final stats: Collected={Collected}, Sent={Sent}, Dropped={Dropped}",
            _totalEventsCollected, _totalEventsSent, _totalEventsDropped);
    }

    /// <summary>
    /// Start ETW collection (can be called on-demand)
    /// </summary>
    public async Task StartEtwCollectionAsync(CancellationToken stoppingToken = default)
    {
        // The wait honours the token. A cancelled wait throws before the try, so the finally does
        // not release a lock that was never taken.
        await _etwLock.WaitAsync(stoppingToken);
        try
        {
            // Repeated starts are harmless: a second call only logs a warning.
            if (_isEtwActive)
            {
                _logger.LogWarning("ETW collection already active");
                return;
            }

            _logger.LogInformation("Starting ETW collection...");

            // Initialize ETW capture session through the abstraction layer
            try
            {
                // If initialization fails, the method logs and returns with _isEtwActive still
                // false. The lock is released in the finally, and the caller is not told that the
                // start failed.
                await _etwService.InitializeAsync();
                _logger.LogInformation("[OK] ETW capture session initialized");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize ETW capture");
                return;
            }

            // Validate providers are available
            await _etwService.ValidateProvidersAsync();

            // Initialize correlation service if enabled
            if (_config.EnableCorrelation)
            {
                // Each start builds a new CorrelationService. Its ILogger comes from a
                // LoggerFactory with no providers, so that logger writes nowhere. It also gets the
                // global Serilog logger and options wrapping the same config object.
                var serilogLogger = Log.Logger;
                var loggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => { });
                var minimalLogger = loggerFactory.CreateLogger<CorrelationService>();
                
                _correlationService = new CorrelationService(
                    minimalLogger,
                    Microsoft.Extensions.Options.Options.Create(_config),
                    serilogLogger);
                
                _logger.LogInformation("[OK] Correlation service created");
            }

            // The flag is set only after initialization has succeeded. The collection loop notices
            // it within its 10-second idle poll.
            _isEtwActive = true;
            _config.EnableEtwCollection = true;
            
            try
            {
                // A failed save is logged and ignored. Capture stays active, with the flag set
                // only in memory.
                await _config.SaveAsync();
                _logger.LogInformation("[OK] Config saved: ETW enabled");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save config after enabling ETW");
            }

            _logger.LogInformation("[OK] ETW collection started successfully");
        }
        finally
        {
            // Released on every path, including the early returns for already-active and failed
            // initialization.
            _etwLock.Release();
        }
    }

    /// <summary>
    /// Stop ETW collection (can be called on-demand)
    /// </summary>
    public async Task StopEtwCollectionAsync()
    {
        // This wait has no token, so a stop cannot be cancelled while it waits behind a start.
        await _etwLock.WaitAsync();
        try
        {
            if (!_isEtwActive && _etwService == null)
            {
                _logger.LogWarning("ETW collection already stopped");
                return;
            }

            _logger.LogInformation("Stopping ETW collection...");

            // Set flag first so collection loop exits cleanly
            _isEtwActive = false;

            // Stop ETW service with timeout to avoid hanging
            if (_etwService != null)
            {
                try
                {
                    _logger.LogInformation("Stopping ETW service...");
                    
                    // StopAsync is raced against a 10-second delay. Example: if it takes 15
                    // seconds, the warning is logged at 10 seconds and the method goes on to save
                    // config and release the lock while the stop task keeps running unobserved.
                    var stopTask = _etwService.StopAsync();
                    
                    // Wait max 10 seconds for graceful shutdown
                    var timeoutTask = Task.Delay(10000);
                    var completedTask = await Task.WhenAny(stopTask, timeoutTask);
                    
                    if (completedTask == stopTask)
                    {
                        _logger.LogInformation("ETW service stopped successfully");
                    }
                    else
                    {
                        _logger.LogWarning("ETW service StopAsync timed out after 10 seconds");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error stopping ETW service (non-fatal)");
                }
                finally
                {
                    // Cleared in the finally whatever the stop outcome. From then on the
                    // collection loop uses the raw path and ProcessQueryAsync reports the
                    // correlation service as unavailable.
                    _correlationService = null;
                    _logger.LogInformation("ETW service references cleared");
                }
            }
            
            // Save config state
            if (_config.EnableEtwCollection)
            {
                // Saves only if the flag was set, so repeated stops do not rewrite the config
                // file.
                _config.EnableEtwCollection = false;
                try
                {
                    await _config.SaveAsync();
                    _logger.LogInformation("[OK] Config saved: ETW disabled");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to save config after disabling ETW");
                }
            }

            _logger.LogInformation("[OK] ETW collection stopped");
        }
        finally
        {
            _etwLock.Release();
        }
    }

    /// <summary>
    /// Poll and handle collection commands
    /// </summary>
    private async Task HandleCollectionCommandsAsync(CancellationToken stoppingToken)
    {
        // Processes each fetched command in order. StartCollection starts capture, activates query
        // processing and may schedule an auto-stop. StopCollection cancels any auto-stop, stops
        // capture and clears query processing. Unknown types do nothing. Every command that gets
        // through its switch is acknowledged, even when the start failed to initialize. An
        // exception stops the remaining commands in this batch, and the failing command stays
        // unacknowledged.
        try
        {
            var commands = await _apiClient.GetPendingCollectionCommandsAsync();

            foreach (var command in commands)
            {
                // Each command is acknowledged right after its switch finishes.
                _logger.LogInformation(
                    "Received collection command: {Type} (Duration: {Duration} min)",
                    command.Type,
                    command.DurationMinutes);

                switch (command.Type)
                {
                    case "StartCollection":
                        await StartEtwCollectionAsync(stoppingToken);
                        
                        // Activate query processing for this session
                        if (!string.IsNullOrEmpty(command.SessionId))
                        {
                            // Reads _correlationService after the start call, so it passes the
                            // instance just created. The value is null when correlation is
                            // disabled or initialization failed.
                            _queryProcessingService.SetActiveSession(command.SessionId, _correlationService);
                            _logger.LogInformation("Query processing activated for session {SessionId}", command.SessionId);
                        }
                        
                        // Schedule auto-stop if duration specified
                        if (command.DurationMinutes.HasValue && command.DurationMinutes.Value > 0)
                        {
                            // A manual stop or a later timed start cancels this auto-stop, so it
                            // never stops a newer collection.
                            _autoStop?.Cancel();
                            // Stores the new source before the task starts, so a later
                            // StopCollection or timed StartCollection can cancel it. A
                            // StartCollection without a duration leaves any earlier auto-stop
                            // pending.
                            var autoStop = (_autoStop = new CancellationTokenSource()).Token;
                            // The stopping token passed to Task.Run only prevents the task from
                            // starting; the delay itself watches the auto-stop token. Example:
                            // with a duration of 15 minutes, capture stops after 15 minutes. If a
                            // StopCollection arrives at minute 5, the delay throws inside this
                            // task and the stop lines are skipped.
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(TimeSpan.FromMinutes(command.DurationMinutes.Value), autoStop);
                                _logger.LogInformation(
                                    "Auto-stopping collection after {Duration} minutes",
                                    command.DurationMinutes.Value);
                                await StopEtwCollectionAsync();
                                _queryProcessingService.ClearActiveSession();
                            }, stoppingToken);
                        }
                        break;

                    case "StopCollection":
                        // Cancelling first keeps an earlier timed stop from firing against a
                        // collection that is started later.
                        _autoStop?.Cancel();
                        await StopEtwCollectionAsync();
                        _queryProcessingService.ClearActiveSession();
                        _logger.LogInformation("Query processing deactivated");
                        break;
                }

                // Acknowledge command
                await _apiClient.AcknowledgeCollectionCommandAsync(command.CommandId);
            }
        }
        catch (Exception ex)
        {
            // Logged as a warning; the session poll loop tries again on its next pass.
            _logger.LogWarning(ex, "Error handling collection commands");
        }
    }

    /// <summary>
    /// Handle SignalR notification for new live session
    /// </summary>
    public async Task HandleLiveSessionNotificationAsync(AgentSignalRService.LiveSessionNotification notification)
    {
        // Takes the same path as the polled sessions. A notification that arrives while another
        // session is active is rejected by StartLiveSessionAsync with a warning.
        _logger.LogInformation("Processing SignalR notification for live session {SessionId}", notification.SessionId);
        
        await StartLiveSessionAsync(notification.SessionId);
    }

    /// <summary>
    /// Live query session loop - polls for pending live sessions and queries
    /// </summary>
    private async Task RunLiveQuerySessionLoopAsync(CancellationToken stoppingToken)
    {
        // Switches between two states. With no session, it waits 30 seconds, fetches pending live
        // sessions and starts only the first one; the others are left for later polls. With a
        // session, it polls every second for queries and processes them one at a time. When the
        // server reports the session inactive, the local session is stopped.
        _logger.LogInformation("Live query session loop started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Check for pending live sessions
                if (_currentLiveSession == null)
                {
                    // Nothing is polled until 30 seconds after the loop starts or after the last
                    // session ended.
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                    
                    var pendingSessions = await _apiClient.GetPendingLiveSessionsAsync();
                    if (pendingSessions != null && pendingSessions.Any())
                    {
                        var session = pendingSessions.First();
                        await StartLiveSessionAsync(session.SessionId);
                    }
                    continue;
                }

                // Poll for pending queries in active session
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

                List<PendingQuery>? pendingQueries = null;
                try
                {
                    // Only an exception whose runtime type name is exactly
                    // SessionInactiveException ends the session. Any other failure goes to the
                    // outer catch and waits 30 seconds.
                    pendingQueries = await _apiClient.GetPendingQueriesAsync(_currentLiveSession.SessionId);
                }
                catch (Exception inactiveEx) when (inactiveEx.GetType().Name == "SessionInactiveException")
                {
                    _logger.LogInformation("Live session {SessionId} is no longer active on server; stopping local session", 
                        _currentLiveSession.SessionId);
                    // Clearing _currentLiveSession sends the next pass back to the discovery
                    // branch.
                    await StopLiveSessionAsync(_currentLiveSession.SessionId);
                    continue;
                }

                if (pendingQueries != null && pendingQueries.Any())
                {
                    _logger.LogInformation("Found {Count} pending queries in session {SessionId}", 
                        pendingQueries.Count, _currentLiveSession.SessionId);
                    
                    // Queries are processed one by one. A slow AI call delays the remaining
                    // queries and the next poll.
                    foreach (var query in pendingQueries)
                    {
                        await ProcessQueryAsync(query);
                    }
                }
            }
            catch (Exception ex)
            {
                // On shutdown the cancelled delay also lands here. The 30-second delay below then
                // throws again, which ends the loop.
                _logger.LogError(ex, "Error in live query session loop");
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }
    }

    /// <summary>
    /// Start a live query session
    /// </summary>
    private async Task StartLiveSessionAsync(string sessionId)
    {
        // Under the lock, it rejects a second session, records the new one and starts capture if
        // it is off. The capture start runs while the live-session lock is held.
        await _liveSessionLock.WaitAsync();
        try
        {
            if (_currentLiveSession != null)
            {
                _logger.LogWarning("Cannot start session {SessionId}, already in session {CurrentSessionId}", 
                    sessionId, _currentLiveSession.SessionId);
                return;
            }

            _logger.LogInformation("Starting live query session {SessionId}", sessionId);
            
            // The session is recorded before capture starts and kept even if that start returns
            // without activating. Each query is then settled by the checks in ProcessQueryAsync.
            _currentLiveSession = new LiveSessionInfo
            {
                SessionId = sessionId,
                StartedAt = DateTime.UtcNow
            };

            // Auto-start ETW if not running (don't wait for correlation engine)
            if (!_isEtwActive)
            {
                _logger.LogInformation("Starting ETW collection for live query session");
                // Called without a token, so the wait on _etwLock cannot be cancelled.
                await StartEtwCollectionAsync();
            }

            _logger.LogInformation("Live query session {SessionId} active. Polling for queries every 1 second.", sessionId);
        }
        finally
        {
            _liveSessionLock.Release();
        }
    }

    /// <summary>
    /// Process a pending query - collect recent events, correlate, get AI answer, submit
    /// </summary>
    private async Task ProcessQueryAsync(PendingQuery query)
    {
        // Steps: mark the query as processing, take the events already collected by the capture
        // service, correlate them, render the result as text, ask the AI endpoint, then submit the
        // answer. Every early exit marks the query failed with a reason. The stopwatch covers
        // everything from marking to receiving the AI answer.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        _logger.LogInformation("Processing query {QueryId}: {Question}", query.QueryId, query.Question);

        try
        {
            // Mark as processing
            await _apiClient.MarkQueryProcessingAsync(query.QueryId);

            // Checked before reading events, so a missing capture service fails the query with a
            // clear reason instead of an exception.
            if (_etwService == null)
            {
                _logger.LogError("ETW service not initialized");
                await _apiClient.MarkQueryFailedAsync(query.QueryId, "ETW collection not active");
                return;
            }

            // Get recently collected events from ETW service
            var events = _etwService.GetCollectedEvents();

            // An empty event list fails the query with a message asking the user to retry, rather
            // than correlating nothing.
            if (events.Count == 0)
            {
                _logger.LogWarning("No events collected yet. Waiting for ETW to collect...");
                await _apiClient.MarkQueryFailedAsync(query.QueryId, 
                    "No events available yet. Please wait a few seconds and try again.");
                return;
            }

            _logger.LogInformation("Retrieved {Count} events from ETW service", events.Count);

            // Null when correlation is disabled or capture has been stopped, because the stop
            // method clears it.
            if (_correlationService == null)
            {
                _logger.LogError("Correlation service not initialized");
                await _apiClient.MarkQueryFailedAsync(query.QueryId, "Correlation service not available");
                return;
            }

            // Correlate events into summary
            var correlatedSummary = await _correlationService.CorrelateEventsAsync(events, _config.AgentId, _config.ServerName);
            // A null summary fails the query instead of sending an empty context to the AI.
            if (correlatedSummary == null)
            {
                await _apiClient.MarkQueryFailedAsync(query.QueryId, "Correlation found nothing to summarize");
                return;
            }

            // Build readable summary for AI
            var correlationSummaryText = BuildCorrelationSummaryText(correlatedSummary);
            
            // Logs the size of the rendered text along with the key-event and pattern counts sent
            // to the AI.
            _logger.LogInformation("Correlation complete. Summary length: {Length} chars, Key events: {KeyEvents}, Patterns: {Patterns}",
                correlationSummaryText.Length, correlatedSummary.KeyEventsIncluded, correlatedSummary.Patterns.Count);

            // Call AI analysis with correlation summary
            var answer = await GetAIAnswerAsync(query.Question, correlationSummaryText);

            // GetAIAnswerAsync turns both a null response and an exception into an empty string,
            // so an empty answer is treated as failure here.
            if (string.IsNullOrEmpty(answer))
            {
                await _apiClient.MarkQueryFailedAsync(query.QueryId, "Failed to get AI response");
                return;
            }

            // Stopped before submission, so the reported time leaves out the upload of the answer.
            stopwatch.Stop();

            _logger.LogInformation("Query {QueryId} answered in {Ms}ms. Events: {Events}",
                query.QueryId, stopwatch.ElapsedMilliseconds, events.Count);

            // Submit the answer
            await _apiClient.SubmitQueryAnswerAsync(query.QueryId, new QueryAnswer
            {
                Answer = answer,
                ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds,
                TokensUsed = null,
                CorrelationEventsAnalyzed = events.Count
            });

            // Update session metrics
            if (_currentLiveSession != null)
            {
                // Updated without taking the live-session lock, and only for queries that were
                // answered successfully.
                _currentLiveSession.QueriesProcessed++;
                _currentLiveSession.LastQueryProcessed = DateTime.UtcNow;
            }
            
            _logger.LogInformation("Answer submitted successfully to CloudAPI");
        }
        catch (Exception ex)
        {
            // If MarkQueryFailedAsync throws inside this catch, the exception reaches the live
            // query loop's catch.
            _logger.LogError(ex, "Error processing query {QueryId}", query.QueryId);
            await _apiClient.MarkQueryFailedAsync(query.QueryId, $"Processing error: {ex.Message}");
        }
    }

    /// <summary>
    /// Call AI provider to analyze correlation summary
    /// </summary>
    private async Task<string> GetAIAnswerAsync(string question, string correlationSummary)
    {
        // Sends one user-role message holding the full prompt. It returns the response's Answer,
        // or an empty string when the response is null or the call throws.
        try
        {
            // Anonymous objects with role and content properties form the message list handed to
            // the API client.
            var messages = new List<object>
            {
                new { role = "user", content = BuildPromptContent(question, correlationSummary) }
            };

            var response = await _apiClient.CallAIAnalysisAsync(messages);
            return response?.Answer ?? "";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting AI answer");
            return "";
        }
    }

    /// <summary>
    /// Build prompt content for AI analysis
    /// </summary>
    private string BuildPromptContent(string userQuestion, string correlationSummary)
    {
        // The summary and the question are inserted verbatim into a fixed Markdown layout: the
        // system state first, then the user's question, then the instructions.
        return $@"# Current System State

The following is a correlation analysis of recent Windows ETW events collected from the system:

{correlationSummary}

# User Question

{userQuestion}

# Instructions

Analyze the correlation summary and answer the user's question. Focus on:
1. Root cause identification - What's actually causing the problem?
2. Specific components - Which processes, drivers, or services are involved?
3. Severity assessment - How critical is this issue?
4. Actionable recommendations - What should be done to fix it?

Be direct and technical. The user is a system administrator or IT professional.";
    }

    /// <summary>
    /// Build a readable text summary from correlation results for AI consumption
    /// </summary>
    private string BuildCorrelationSummaryText(CorrelatedEventSummary summary)
    {
        // Builds Markdown-style text. Each section is appended only when the summary has data for
        // it: header, patterns, the top key events, chain analysis, baseline comparison and
        // dependency graph.
        var text = new StringBuilder();
        
        text.AppendLine("## Correlation Analysis Summary");
        // Times are written without a time zone marker, as stored in the summary.
        text.AppendLine($"Time Range: {summary.StartTime:yyyy-MM-dd HH:mm:ss} to {summary.EndTime:yyyy-MM-dd HH:mm:ss}");
        text.AppendLine($"Events Analyzed: {summary.TotalEventsAnalyzed}");
        text.AppendLine($"Key Events: {summary.KeyEventsIncluded}");
        text.AppendLine($"Strategy: {summary.CorrelationStrategy}");
        // P0 writes the score as a whole percentage in the current culture. Example: 0.873 is
        // rendered as 87 percent.
        text.AppendLine($"Confidence: {summary.ConfidenceScore:P0}");
        text.AppendLine();

        // Add detected patterns
        if (summary.Patterns.Any())
        {
            text.AppendLine("### Detected Patterns:");
            foreach (var pattern in summary.Patterns)
            {
                text.AppendLine($"- [{pattern.Severity}] {pattern.PatternType}: {pattern.Description}");
                text.AppendLine($"  Confidence: {pattern.Confidence:P0}, Occurrences: {pattern.OccurrenceCount}");
            }
            text.AppendLine();
        }

        // Add key events
        if (summary.KeyEvents.Any())
        {
            text.AppendLine("### Key Events:");
            // Takes only the 20 most important key events. Example: with 35 key events, the 15
            // lowest-scoring are left out, while the header still reports 35.
            foreach (var evt in summary.KeyEvents.OrderByDescending(e => e.ImportanceScore).Take(20))
            {
                // Anchor events get a visible prefix so the reader can tell them apart.
                var anchor = evt.IsAnchor ? "[ANCHOR] " : "";
                text.AppendLine($"- {anchor}{evt.Timestamp:HH:mm:ss.fff} | {evt.ProcessName} (PID {evt.ProcessId})");
                text.AppendLine($"  {evt.EventType}: {evt.Operation}");
                if (!string.IsNullOrEmpty(evt.Path))
                    text.AppendLine($"  Path: {evt.Path}");
                if (!string.IsNullOrEmpty(evt.Result))
                    text.AppendLine($"  Result: {evt.Result}");
                if (!string.IsNullOrEmpty(evt.Details))
                    text.AppendLine($"  Details: {evt.Details}");
                // The "/10" text is only appended here; this method does not enforce that scale.
                text.AppendLine($"  Importance: {evt.ImportanceScore}/10");
            }
            text.AppendLine();
        }

        if (summary.ChainAnalysis != null)
        {
            var chain = summary.ChainAnalysis;
            text.AppendLine("### Event Chain Analysis:");
            text.AppendLine($"Chain: {chain.ChainName}");
            // F0 rounds the percentage. Example: 66.7 with 2 of 3 events is shown as "67% (2/3
            // events)".
            text.AppendLine($"Completion: {chain.CompletionPercentage:F0}% ({chain.FoundEventCount}/{chain.ExpectedEventCount} events)");
            
            if (chain.MissingSteps.Any())
            {
                text.AppendLine("Missing Steps:");
                foreach (var step in chain.MissingSteps)
                {
                    text.AppendLine($"  - {step}");
                }
            }
            
            if (chain.UnexpectedSteps.Any())
            {
                text.AppendLine("Unexpected Steps:");
                foreach (var step in chain.UnexpectedSteps)
                {
                    text.AppendLine($"  - {step}");
                }
            }
            
            if (!string.IsNullOrEmpty(chain.BreakPoint))
            {
                text.AppendLine($"Break Point: {chain.BreakPoint}");
            }
            
            if (!string.IsNullOrEmpty(chain.RootCause))
            {
                text.AppendLine($"Root Cause: {chain.RootCause}");
            }
            
            text.AppendLine();
        }

        if (summary.BaselineComparison != null)
        {
            var baseline = summary.BaselineComparison;
            text.AppendLine("### Baseline Comparison:");
            text.AppendLine($"Entity: {baseline.EntityName}");
            text.AppendLine($"Deviation: {baseline.DeviationPercentage:F0}%");
            text.AppendLine($"Anomalous: {baseline.IsAnomalous}");
            
            if (!string.IsNullOrEmpty(baseline.AnomalyDescription))
            {
                text.AppendLine($"Description: {baseline.AnomalyDescription}");
            }
            
            if (baseline.MissingDependencies.Any())
            {
                text.AppendLine("Missing Dependencies:");
                foreach (var dep in baseline.MissingDependencies)
                {
                    text.AppendLine($"  - {dep}");
                }
            }
            
            text.AppendLine();
        }

        if (summary.Dependencies != null)
        {
            var deps = summary.Dependencies;
            text.AppendLine("### Dependency Graph:");
            text.AppendLine($"Root: {deps.RootEntity}");
            text.AppendLine($"Total Nodes: {deps.TotalNodes}");
            text.AppendLine($"Missing Nodes: {deps.MissingNodes}");
            
            // Lists only nodes that are missing or carry an error reason. Present nodes without
            // errors are left out, though the totals above still count them.
            foreach (var node in deps.Nodes.Where(n => !n.IsPresent || !string.IsNullOrEmpty(n.ErrorReason)))
            {
                text.AppendLine($"  - {node.Name} ({node.Type}): {(node.IsPresent ? "Present" : "MISSING")}");
                if (!string.IsNullOrEmpty(node.ErrorReason))
                {
                    text.AppendLine($"    Error: {node.ErrorReason}");
                }
            }
        }

        // The dependency section is the last one, so no blank line is added after it.
        return text.ToString();
    }
    /// <summary>
    /// Stop a live query session
    /// </summary>
    private async Task StopLiveSessionAsync(string reason)
    {
        // The parameter is logged as the reason. Stopping is a no-op when no session is active,
        // and capture is left as it is.
        await _liveSessionLock.WaitAsync();
        try
        {
            if (_currentLiveSession == null)
                return;

            var sessionId = _currentLiveSession.SessionId;
            
            _logger.LogInformation("Stopping live query session {SessionId}. Reason: {Reason}. Queries processed: {Count}",
                sessionId, reason, _currentLiveSession.QueriesProcessed);

            // Cleared under the lock, so a new StartLiveSessionAsync call can record the next
            // session.
            _currentLiveSession = null;
            
            _logger.LogInformation("Live query session {SessionId} stopped", sessionId);
        }
        finally
        {
            _liveSessionLock.Release();
        }
    }
}
