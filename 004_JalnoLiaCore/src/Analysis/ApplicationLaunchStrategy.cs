/*
 * Diagnoses application launch problems by anchoring on process start events and checking that the
 * expected launch steps follow them. ExpandCorrelation collects events in a forward window after
 * each start, matching processes by name. DetectAnomalies checks that list against the chain from
 * GetExpectedChain by event type and operation text. The root-cause branches find missing steps by
 * substrings of the descriptions built in GetExpectedChain, so those texts must change together.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Correlation strategy for application launch issues
/// </summary>
public class ApplicationLaunchStrategy : ICorrelationStrategy
{
    /// <summary>
    /// Matching mirrors the crash strategy, but on "Start": the match is a case-insensitive
    /// substring, and a null Operation never matches.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // Look for process start events
        var anchors = events.Where(e =>
            e.Type == EventType.Process &&
            e.Operation?.Contains("Start", StringComparison.OrdinalIgnoreCase) == true
        ).ToList();

        // If an entity is specified, prioritize that entity's events
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            var entityEvents = anchors.Where(e =>
                e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) == true
            ).ToList();

            // When the entity matches none of the start events, all start events are returned as a
            // fallback.
            if (entityEvents.Any())
                return entityEvents;
        }

        return anchors;
    }

    public EventChain? GetExpectedChain(CorrelationContext context)
    {
        // The description below embeds this value, and DetectAnomalies later looks for the fixed
        // substring "process starts" in it.
        var app = context.PrimaryEntity ?? "application";
        return new EventChain
        {
            Name = "Application Launch Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent
                {
                    Description = $"{app}.exe process starts",
                    AcceptedTypes = new[] { EventType.Process },
                    ExpectedOperations = new[] { "Start" },
                    TypicalDelay = TimeSpan.FromMilliseconds(0),
                    IsRequired = true,
                    Priority = 1
                },
                new ExpectedEvent
                {
                    Description = "Main executable loaded",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    ExpectedOperations = new[] { "Read", "Execute" },
                    TypicalDelay = TimeSpan.FromMilliseconds(10),
                    IsRequired = true,
                    Priority = 1
                },
                new ExpectedEvent
                {
                    Description = "DLL dependencies loaded",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    TypicalDelay = TimeSpan.FromMilliseconds(50),
                    IsRequired = false,
                    Priority = 2
                },
                new ExpectedEvent
                {
                    Description = "Configuration files accessed",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    TypicalDelay = TimeSpan.FromMilliseconds(100),
                    IsRequired = false,
                    Priority = 3
                }
            }
        };
    }

    public List<SystemEvent> ExpandCorrelation(
        List<SystemEvent> anchors,
        List<SystemEvent> allEvents,
        TimeSpan window)
    {
        // With no anchors there is nothing to measure the window from, so the result is empty.
        if (!anchors.Any())
            return new List<SystemEvent>();

        var extended = new List<SystemEvent>();

        foreach (var anchor in anchors)
        {
            var windowStart = anchor.Timestamp;
            // The window only looks forward from each start; for example, a start at 09:15:00.000
            // with a 3 s window covers 09:15:00.000 through 09:15:03.000 inclusive.
            var windowEnd = anchor.Timestamp.Add(window);

            // Get all events in time window
            var windowEvents = allEvents.Where(e =>
                e.Timestamp >= windowStart &&
                e.Timestamp <= windowEnd &&
                (e.ProcessName == anchor.ProcessName ||
                 e.ProcessName?.Contains(anchor.ProcessName?.Replace(".exe", "") ?? "",
                    StringComparison.OrdinalIgnoreCase) == true)
            ).ToList();

            // The windows of repeated starts can overlap, which DistinctBy on Id resolves below.
            extended.AddRange(windowEvents);
        }

        // Remove duplicates and put errors first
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
        // Only required steps are counted, so the chain built here yields an ExpectedEventCount of
        // 2.
        var analysis = new ChainAnalysis
        {
            ExpectedEventCount = expected.Events.Count(e => e.IsRequired),
            FoundEventCount = 0
        };

        // Check each expected event
        foreach (var expectedEvt in expected.Events)
        {
            // A step counts as found if any event anywhere in the list has an accepted type and,
            // when operations are listed, an Operation containing one of them. Order and
            // TypicalDelay play no part.
            var found = actual.Any(e =>
                expectedEvt.AcceptedTypes.Contains(e.Type) &&
                (expectedEvt.ExpectedOperations == null ||
                 expectedEvt.ExpectedOperations.Length == 0 ||
                 expectedEvt.ExpectedOperations.Any(op =>
                     e.Operation?.Contains(op, StringComparison.OrdinalIgnoreCase) == true))
            );

            if (found)
            {
                // Optional steps are recorded in Found but add nothing to FoundEventCount. When
                // missing, they are not reported.
                analysis.Found.Add(expectedEvt.Description);
                if (expectedEvt.IsRequired)
                    analysis.FoundEventCount++;
            }
            else if (expectedEvt.IsRequired)
            {
                analysis.Missing.Add(expectedEvt.Description);
            }
        }

        // Determine root cause
        if (analysis.Missing.Any())
        {
            // The order of these checks matters: a missing process start is reported ahead of a
            // missing executable load. If Missing holds neither substring, RootCause and
            // BreakPoint are left unset here.
            if (analysis.Missing.Any(m => m.Contains("process starts")))
            {
                analysis.RootCause = $"{context.PrimaryEntity ?? "The application"} failed to start. " +
                    "Check if the executable exists and you have permissions.";
                analysis.BreakPoint = "Process start";
            }
            else if (analysis.Missing.Any(m => m.Contains("executable loaded")))
            {
                analysis.RootCause = "The process started but couldn't load its main executable file. " +
                    "The file may be corrupted or locked.";
                analysis.BreakPoint = "Executable loading";
            }
        }
        else
        {
            analysis.RootCause = "The application launch sequence completed normally.";
        }

        // Identify unexpected events (errors)
        var errors = actual.Where(e => e.Result != "SUCCESS").Take(5).ToList();
        // The query above keeps the first five events, in list order, whose Result is anything but
        // "SUCCESS", including a null Result.
        if (errors.Any())
        {
            foreach (var err in errors)
            {
                analysis.Unexpected.Add($"{err.Type}: {err.Operation} failed on {err.Path} - {err.Result}");
            }
        }

        return analysis;
    }
}
