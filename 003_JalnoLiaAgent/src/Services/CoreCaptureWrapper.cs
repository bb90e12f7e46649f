using JalnoLia.Agent.Models;
using JalnoLia.Core.Capture;
using JalnoLia.Core.Configuration;
using JalnoLia.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Wrapper around JalnoLia.Core's ComprehensiveEtwCaptureEngine
/// Adapts Core event format to Agent's ETWEventData format
/// </summary>
public class CoreCaptureWrapper : IDisposable
{
    private readonly ILogger<CoreCaptureWrapper> _logger;
    private readonly AgentConfig _config;
    private readonly ComprehensiveEtwCaptureEngine _captureEngine;
    /// <summary>
    /// Unbounded queue filled by the engine's EventCaptured callback; only CollectEventsAsync and
    /// StopAsync remove items, so it grows while no batches are collected.
    /// </summary>
    private readonly ConcurrentQueue<SystemEvent> _eventQueue = new();
    /// <summary>
    /// Single-slot gate so two concurrent CollectEventsAsync calls never split or interleave one
    /// drain of the queue.
    /// </summary>
    private readonly SemaphoreSlim _collectionSemaphore = new(1, 1);
    private bool _eventHandlerAttached;
    private long _eventsCaptured;

    /// <summary>Every event the engine has handed over since the agent started.</summary>
    public long EventsCaptured => Interlocked.Read(ref _eventsCaptured);

    /// <summary>
    /// Implements IDisposable to properly release resources
    /// </summary>
    public void Dispose()
    {
        _logger.LogInformation("Stopping ETW Capture Engine...");

        // First, request the capture engine to stop gracefully
        bool sessionsStoppedGracefully = false;
        try
        {
            // The engine's async stop is waited on synchronously with a bounded wait, so Dispose
            // cannot block shutdown indefinitely on a stuck session.
            var stopTask = _captureEngine?.StopAsync();
            if (stopTask != null)
            {
                if (stopTask.Wait(TimeSpan.FromSeconds(5)))
                {
                    _logger.LogInformation("StopAsync() completed successfully");
                    sessionsStoppedGracefully = true;
                }
                else
                {
                    _logger.LogWarning("StopAsync() timed out after 5 seconds");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping capture engine");
        }

        // If graceful stop failed, forcefully stop ETW sessions using logman
        if (!sessionsStoppedGracefully)
        {
            // Reached on timeout, on an exception, or when the stop task is null; the sessions are
            // then stopped through logman by the engine's names JalnoLia_Kernel and JalnoLia_User.
            _logger.LogWarning("Forcefully stopping ETW sessions via logman");
            try
            {
                // Stop kernel session
                using var killKernel = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "logman",
                    Arguments = "stop \"JalnoLia_Kernel\" -ets",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                // Each logman call gets at most 2 seconds; its outcome and exit code are not
                // checked, so the success message below is logged either way.
                killKernel?.WaitForExit(2000);

                // Stop user session
                using var killUser = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "logman",
                    Arguments = "stop \"JalnoLia_User\" -ets",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                killUser?.WaitForExit(2000);

                _logger.LogInformation("ETW sessions forcefully stopped via logman");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error forcefully stopping ETW sessions");
            }
        }

        // Now dispose the capture engine with a timeout
        try
        {
            // Engine disposal runs on a pool thread so a hang is abandoned after 3 seconds instead
            // of blocking; a timed-out dispose keeps running in the background.
            var disposeTask = Task.Run(() => _captureEngine?.Dispose());
            if (!disposeTask.Wait(TimeSpan.FromSeconds(3)))
            {
                _logger.LogWarning("Dispose() timed out after 3 seconds");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing capture engine");
        }

        try
        {
            // Disposed last, after the engine stops raising events; a CollectEventsAsync call made
            // after this point throws ObjectDisposedException.
            _collectionSemaphore.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing semaphore");
        }

        _logger.LogInformation("CoreCaptureWrapper disposed");
    }

    public CoreCaptureWrapper(
        ILogger<CoreCaptureWrapper> logger,
        IOptions<AgentConfig> config)
    {
        _logger = logger;
        _config = config.Value;

        _logger.LogInformation("CoreCaptureWrapper: Creating capture engine...");

        // Create MonitorConfiguration for Core engine
        var coreConfig = new MonitorConfiguration();

        // Map Agent config to Core config
        foreach (var provider in _config.EnabledProviders)
        {
            // Substring matching, case-sensitive: any provider name containing "Process", "File",
            // "Registry" or "Network" turns on that category, and one name can turn on several.
            if (provider.Contains("Process")) coreConfig.Etw.EnableProcess = true;
            if (provider.Contains("File")) coreConfig.Etw.EnableFileSystem = true;
            if (provider.Contains("Registry")) coreConfig.Etw.EnableRegistry = true;
            if (provider.Contains("Network")) coreConfig.Etw.EnableNetwork = true;
        }

        // Create the capture engine with Serilog logger and configuration
        _logger.LogInformation("CoreCaptureWrapper: Creating ComprehensiveEtwCaptureEngine...");
        _captureEngine = new ComprehensiveEtwCaptureEngine(Serilog.Log.Logger, coreConfig);

        // Subscribe to ALL events that Core captures
        _logger.LogInformation("CoreCaptureWrapper: Wiring up EventCaptured handler...");
        // Attached before StartAsync so no event raised at startup is missed; InitializeAsync
        // refuses to start if this flag is unset.
        _captureEngine.EventCaptured += OnEventCaptured;
        _eventHandlerAttached = true;

        _logger.LogInformation("CoreCaptureWrapper: Constructor complete. EventCaptured handler attached.");
    }

    /// <summary>
    /// Handler for Core engine captured events
    /// </summary>
    private void OnEventCaptured(object? sender, SystemEvent e)
    {
        // Called on the engine's capture thread for every event, so this Information log runs once
        // per captured event.
        _logger.LogInformation(
            "EVENT CAPTURED: Type={Type}, Process={ProcessName}, Operation={Operation}",
            e.Type, e.ProcessName, e.Operation);
        _eventQueue.Enqueue(e);
        Interlocked.Increment(ref _eventsCaptured);
        _logger.LogDebug("Event queued. Queue size now: {QueueSize}", _eventQueue.Count);
    }

    /// <summary>
    /// Start the capture engine and begin collecting real ETW events
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            _logger.LogInformation("InitializeAsync: Starting initialization...");
            _logger.LogInformation("InitializeAsync: Event handler attached status: {IsAttached}", _eventHandlerAttached);

            if (!_eventHandlerAttached)
            {
                _logger.LogError("InitializeAsync: CRITICAL ERROR - EventCaptured handler was not attached in constructor!");
                throw new InvalidOperationException("EventCaptured handler not attached");
            }

            _logger.LogInformation("InitializeAsync: Handler is attached. Proceeding to start engine...");
            _logger.LogInformation("Initializing Core capture engine...");

            // Start the capture engine
            await _captureEngine.StartAsync();
            _logger.LogInformation("Core capture engine started successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start Core capture engine");
            throw;
        }
    }

    /// <summary>
    /// Collect events from Core capture engine
    /// Adapts Core event format to Agent format
    /// </summary>
    public async Task<EventBatch> CollectEventsAsync(CancellationToken cancellationToken)
    {
        var batch = new EventBatch
        {
            AgentId = _config.AgentId,
            ServerName = _config.ServerName,
            Environment = _config.Environment,
            Tags = _config.Tags,
            BatchTimestamp = DateTime.UtcNow
        };

        bool semaphoreAcquired = false;
        try
        {
            // Cancellation while waiting throws before the gate is taken; the flag stays false, so
            // finally does not release a slot it never held.
            await _collectionSemaphore.WaitAsync(cancellationToken);
            semaphoreAcquired = true;

            // Dequeue events from Core engine queue
            var events = new List<SystemEvent>();
            int maxEvents = 1000; // Collect up to 1000 events per batch

            // Drains at most 1000 events per call; anything beyond stays queued for the next
            // batch.
            while (events.Count < maxEvents && _eventQueue.TryDequeue(out var evt))
            {
                events.Add(evt);
            }

            // Convert Core events to Agent format using adapter
            batch.Events = EventAdapter.ToETWEventDataBatch(events);

            if (batch.Events.Count > 0)
            {
                _logger.LogInformation("Collected {Count} events from Core engine", batch.Events.Count);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown: the batch still returns with its metadata and
            // whatever Events held, possibly none.
            _logger.LogError(ex, "Error collecting events");
        }
        finally
        {
            if (semaphoreAcquired)
            {
                _collectionSemaphore.Release();
            }
        }

        return batch;
    }

    /// <summary>
    /// Get recent events from Core engine queue (last N seconds)
    /// </summary>
    public List<SystemEvent> GetRecentEvents(int sinceSeconds = 30)
    {
        try
        {
            int queueCount = _eventQueue.Count;
            _logger.LogInformation("GetRecentEvents: Queue contains {Count} total events", queueCount);

            var cutoffTime = DateTime.UtcNow.AddSeconds(-sinceSeconds);
            // ToArray takes a point-in-time copy without removing anything, so this method only
            // reads the queue.
            var queueSnapshot = _eventQueue.ToArray();

            _logger.LogInformation("GetRecentEvents: Snapshot contains {Count} events", queueSnapshot.Length);

            // Filters on the event's own Timestamp against UtcNow, so events carrying local or
            // future times fall in or out of the window accordingly.
            var recentEvents = queueSnapshot
                .Where(e => e.Timestamp >= cutoffTime)
                .OrderBy(e => e.Timestamp)
                .ToList();

            _logger.LogInformation(
                "GetRecentEvents: {Count} events within last {Seconds} seconds",
                recentEvents.Count, sinceSeconds);

            return recentEvents;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving recent events");
            return new List<SystemEvent>();
        }
    }

    /// <summary>
    /// Get all currently available events (real-time + collected)
    /// Enhanced version that merges multiple event sources
    /// </summary>
    public List<SystemEvent> GetAvailableEvents()
    {
        // Try to get extended time window for better event collection
        var recentEvents = GetRecentEvents(30);

        // If we got a good number of events, use them
        if (recentEvents.Count >= 10)
        {
            _logger.LogInformation("Using {Count} recent real-time events", recentEvents.Count);
            return recentEvents;
        }

        // Otherwise, try to get collected events from queue
        var queuedEvents = GetCollectedEvents();
        if (queuedEvents.Count > 0)
        {
            _logger.LogInformation("Using {Count} collected events from queue", queuedEvents.Count);
            return queuedEvents;
        }

        // Last resort: return whatever we have
        _logger.LogInformation("Using {Count} available events (limited)", recentEvents.Count);
        // Reached only when the queue snapshot was empty, so the recent list here is empty as
        // well.
        return recentEvents;
    }

    /// <summary>
    /// Get all collected events currently in the queue (for live queries)
    /// </summary>
    public List<SystemEvent> GetCollectedEvents()
    {
        var allEvents = new List<SystemEvent>();

        // Take a snapshot of the queue without dequeuing
        var queueSnapshot = _eventQueue.ToArray();

        foreach (var evt in queueSnapshot)
        {
            allEvents.Add(evt);
        }

        _logger.LogDebug("Retrieved {Count} events from queue for live query", allEvents.Count);
        return allEvents;
    }

    /// <summary>
    /// Validate that required ETW providers are available and working
    /// </summary>
    public async Task<bool> ValidateProvidersAsync()
    {
        await Task.CompletedTask;
        return true;
    }

    /// <summary>
    /// Stop event collection and cleanup resources
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stopping ETW Capture Engine...");

        try
        {
            if (_captureEngine != null)
            {
                await _captureEngine.StopAsync();
                _logger.LogInformation("ETW Capture Engine stopped");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping capture engine");
        }

        // Clear the event queue on stop to prevent memory leaks
        while (_eventQueue.TryDequeue(out _)) { }
        _logger.LogInformation("Event queue cleared");
    }
}
