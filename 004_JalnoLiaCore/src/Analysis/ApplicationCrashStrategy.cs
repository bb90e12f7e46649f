/*
 * Correlates application crashes by treating process stop, terminate or exit events as anchors and
 * then looking backward in time for what the same process did before it ended. Anchors from
 * FindAnchorEvents feed ExpandCorrelation, which gathers same-process events from shortly before
 * each anchor to just after it and puts failures first. DetectAnomalies then reads the failed
 * results from that list and builds a root-cause sentence around the most recent one. No state is
 * kept between calls.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Correlation strategy for application crash/termination issues
/// </summary>
public class ApplicationCrashStrategy : ICorrelationStrategy
{
    /// <summary>
    /// Matching is case-insensitive substring matching on Operation, and events with a null
    /// Operation never match because the null-conditional yields null, which is not equal to true.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // Look for process exit/termination events
        var anchors = events.Where(e =>
            e.Type == EventType.Process &&
            (e.Operation?.Contains("Stop", StringComparison.OrdinalIgnoreCase) == true ||
             e.Operation?.Contains("Terminate", StringComparison.OrdinalIgnoreCase) == true ||
             e.Operation?.Contains("Exit", StringComparison.OrdinalIgnoreCase) == true)
        ).ToList();

        // Filter by entity if specified
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // This narrows the anchors to processes whose name contains the entity text.
            var entityEvents = anchors.Where(e =>
                e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) == true
            ).ToList();

            // If no anchor matches the entity, the code falls back to every termination anchor
            // rather than returning an empty list.
            if (entityEvents.Any())
                return entityEvents;
        }

        return anchors;
    }

    public EventChain? GetExpectedChain(CorrelationContext context)
    {
        // For crashes, we look BACKWARD from the crash to find causes
        return new EventChain
        {
            Name = "Application Crash Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent
                {
                    Description = "Errors or exceptions before termination",
                    AcceptedTypes = new[] {
                        EventType.FileSystem,
                        EventType.Registry,
                        EventType.Memory
                    },
                    IsRequired = false,
                    Priority = 1
                },
                new ExpectedEvent
                {
                    Description = "Process termination",
                    AcceptedTypes = new[] { EventType.Process },
                    ExpectedOperations = new[] { "Stop", "Terminate" },
                    IsRequired = true,
                    Priority = 1
                }
            }
        };
    }

    public List<SystemEvent> ExpandCorrelation(
        List<SystemEvent> anchors,
        List<SystemEvent> allEvents,
        TimeSpan window)
    {
        // With no anchors there is no time reference, so an empty list is returned at once.
        if (!anchors.Any()) return new List<SystemEvent>();

        var extended = new List<SystemEvent>();

        foreach (var anchor in anchors)
        {
            // For crashes, look at what happened BEFORE the termination
            var windowStart = anchor.Timestamp.Subtract(window);
            // The window runs from `window` before the anchor to 500 ms after it, so events logged
            // just after termination are kept; for example, an anchor at 10:00:05.000 with a 5 s
            // window covers 10:00:00.000 to 10:00:05.500.
            var windowEnd = anchor.Timestamp.Add(TimeSpan.FromMilliseconds(500));

            // ProcessName is compared with exact, case-sensitive equality, so two anchors with a
            // null name match each other's null-named events.
            var relatedEvents = allEvents.Where(e =>
                e.Timestamp >= windowStart &&
                e.Timestamp <= windowEnd &&
                e.ProcessName == anchor.ProcessName
            ).ToList();

            // Windows of nearby anchors can overlap, so the same event may be added more than
            // once; DistinctBy on Id below removes these duplicates.
            extended.AddRange(relatedEvents);
        }

        // Focus on error events leading to crash
        return extended
            .DistinctBy(e => e.Id)
            .OrderByDescending(e => e.Result != "SUCCESS")
            .ThenBy(e => e.Timestamp)
            .ToList();
    }

    public ChainAnalysis DetectAnomalies(
        EventChain expected,
        List<SystemEvent> actual,
        CorrelationContext context)
    {
        // ExpectedEventCount is fixed at 1, and FoundEventCount is 1 when any process event is
        // present, regardless of which operation it performed.
        var analysis = new ChainAnalysis
        {
            ExpectedEventCount = 1,
            FoundEventCount = actual.Any(e => e.Type == EventType.Process) ? 1 : 0
        };

        // Look for error chains
        var errors = actual
            .Where(e => e.Result != "SUCCESS" && !string.IsNullOrEmpty(e.Result))
            .OrderByDescending(e => e.Timestamp)
            .Take(10)
            .ToList();

        // The query above keeps only non-empty results other than "SUCCESS", sorts them newest
        // first and takes at most 10, so these are the failures closest to the crash.
        if (errors.Any())
        {
            foreach (var err in errors)
            {
                analysis.Unexpected.Add($"[{err.Timestamp:HH:mm:ss.fff}] {err.Type} error: {err.Operation} on {err.Path} - {err.Result}");
            }

            // Because the list is sorted newest first, First() is the last failure before
            // termination.
            var lastError = errors.First();
            analysis.RootCause = $"The application crashed after encountering {errors.Count} error(s). " +
                $"The last error before termination was a {lastError.Type} error: {lastError.Result}. " +
                $"This occurred when trying to {lastError.Operation} {lastError.Path}";
            analysis.BreakPoint = "Error cascade leading to crash";
        }
        else
        {
            // BreakPoint is not set on this branch.
            analysis.RootCause = "The application terminated but no obvious errors were captured in " +
                "the event log. The crash may have been caused by an internal exception, " +
                "access violation, or unhandled error.";
        }

        return analysis;
    }
}
