/*
 * Correlates a direct application launch by starting from process-start events and checking which
 * launch steps appear around them. FindAnchorEvents picks the anchors, and ExpandCorrelation
 * collects events in a forward time window after each anchor from the same process or from
 * processes whose names contain it. GetExpectedChain builds a four-step template, and
 * DetectAnomalies checks which template steps appear in an event list and turns missing steps and
 * failed events into a root cause. The methods keep no shared state, so each call works only on
 * its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoLia.Core.Analysis;
using JalnoLia.Core.Models;

namespace JalnoLia.Agent.Analysis;

/// <summary>
/// Strategy for correlating and analyzing direct application launches.
/// Tracks the complete chain: process creation -> DLL loading -> file access -> registry operations.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class ApplicationLaunchStrategy : ICorrelationStrategy
{
    /// <summary>
    /// An event counts as an anchor only if it is a Process event whose Operation contains "Start"
    /// in any case; events with a null Operation are dropped.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // For application launches, prioritize process creation events
        var processCreations = events
            .Where(e => e.Type == EventType.Process && 
                       (e.Operation?.Contains("Start", StringComparison.OrdinalIgnoreCase) ?? false))
            .ToList();

        // If PrimaryEntity is specified, prioritize that process
        if (string.IsNullOrEmpty(context.PrimaryEntity) == false)
        {
            // Matching is by substring on ProcessName, so a PrimaryEntity of "note" keeps a start
            // of "notepad.exe".
            var specificProcess = processCreations
                .Where(e => e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) ?? false)
                .ToList();
            
            // When nothing matches the entity, all process starts are returned, so a wrong entity
            // widens the anchors instead of emptying them.
            if (specificProcess.Any())
                return specificProcess;
        }

        return processCreations;
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        // Only null falls back to the default; an empty PrimaryEntity gives the description ".exe
        // process starts".
        var targetApp = context.PrimaryEntity ?? "application";
        
        return new EventChain
        {
            Name = "Application Launch Chain",
            Events = new List<ExpectedEvent>
            {
                new()
                {
                    // DetectAnomalies picks its root cause by finding "process starts" and
                    // "executable loaded" in these descriptions, so rewording them changes the
                    // diagnosis.
                    Description = $"{targetApp}.exe process starts",
                    AcceptedTypes = new[] { EventType.Process },
                    ExpectedOperations = new[] { "Start" },
                    TypicalDelay = TimeSpan.FromMilliseconds(0),
                    IsRequired = true,
                    Priority = 1
                },
                new()
                {
                    Description = "Main executable loaded",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    ExpectedOperations = new[] { "Read", "Execute" },
                    TypicalDelay = TimeSpan.FromMilliseconds(10),
                    IsRequired = true,
                    Priority = 1
                },
                new()
                {
                    Description = "DLL dependencies loaded",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    TypicalDelay = TimeSpan.FromMilliseconds(50),
                    IsRequired = false,
                    Priority = 2
                },
                new()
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

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        // No anchors means no correlation, even when allEvents is not empty.
        if (!anchors.Any())
            return new List<SystemEvent>();

        var correlated = new List<SystemEvent>();

        // For each anchor, find related events within the time window
        foreach (var anchor in anchors)
        {
            // The window only runs forward and includes both ends: an anchor at 10:00:00.000 with
            // a 2 s window covers 10:00:00.000 to 10:00:02.000.
            var windowStart = anchor.Timestamp;
            var windowEnd = anchor.Timestamp.Add(window);

            // Get events from the same process or closely related processes
            var relatedEvents = allEvents
                .Where(e => e.Timestamp >= windowStart && e.Timestamp <= windowEnd &&
                           (e.ProcessName == anchor.ProcessName ||
                            (e.ProcessName?.Contains(anchor.ProcessName?.Replace(".exe", "") ?? "", StringComparison.OrdinalIgnoreCase) ?? false)))
                .ToList();

            // The filter keeps events whose ProcessName equals the anchor's or contains it with
            // ".exe" removed (case-sensitive Replace), so "app.exe" also pulls in
            // "myapp_helper.exe". If the anchor's ProcessName is null the search text is empty and
            // every event with a name in the window matches. Overlapping anchors add the same
            // event more than once.
            correlated.AddRange(relatedEvents);
        }

        // DistinctBy keeps the first copy of each Id, and sorting on a bool puts every event whose
        // Result is not exactly "SUCCESS", including a null Result, ahead of the rest.
        return correlated
            .DistinctBy(e => e.Id)
            .OrderByDescending(e => e.Result != "SUCCESS")  // Prioritize failures first
            .ThenBy(e => e.Timestamp)  // Then chronological
            .ToList();
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        // ExpectedEventCount counts only required steps, and FoundEventCount below rises only for
        // required steps, so the two stay comparable.
        var analysis = new ChainAnalysis
        {
            ExpectedEventCount = expected.Events.Count(e => e.IsRequired),
            FoundEventCount = 0
        };

        // Check each expected event
        foreach (var expectedEvt in expected.Events)
        {
            // A step matches any event of an accepted type whose Operation contains one of the
            // listed operations; a step with no operations matches any event of that type. Only
            // presence is checked, and TypicalDelay and Priority are not used.
            var found = actual.Any(e => 
                expectedEvt.AcceptedTypes.Contains(e.Type) &&
                (expectedEvt.ExpectedOperations == null || 
                 expectedEvt.ExpectedOperations.Length == 0 ||
                 expectedEvt.ExpectedOperations.Any(op => e.Operation?.Contains(op, StringComparison.OrdinalIgnoreCase) ?? false)));

            if (found)
            {
                // Optional steps are listed as found but do not change the count.
                analysis.Found.Add(expectedEvt.Description);
                if (expectedEvt.IsRequired)
                    analysis.FoundEventCount++;
            }
            else if (expectedEvt.IsRequired)
            {
                analysis.Missing.Add(expectedEvt.Description);
            }
        }

        // Detect specific failure patterns
        if (analysis.Missing.Any())
        {
            // Process start is tested first, so it wins when both required steps are missing; if a
            // missing description matches neither text, RootCause and BreakPoint are left
            // unchanged.
            if (analysis.Missing.Any(m => m.Contains("process starts")))
            {
                analysis.RootCause = $"{context.PrimaryEntity ?? "The application"} failed to start. Check if the executable exists and you have permissions.";
                analysis.BreakPoint = "Process start";
            }
            else if (analysis.Missing.Any(m => m.Contains("executable loaded")))
            {
                analysis.RootCause = "The process started but couldn't load its main executable file. The file may be corrupted or locked.";
                analysis.BreakPoint = "Executable loading";
            }
        }
        else
        {
            // BreakPoint is not set on this path.
            analysis.RootCause = "The application launch sequence completed normally.";
        }

        // Add unexpected errors
        var errors = actual.Where(e => e.Result != "SUCCESS").Take(5).ToList();
        // This takes the first five non-"SUCCESS" events in the order given, and a null or empty
        // Result counts as an error here.
        if (errors.Any())
        {
            foreach (var error in errors)
            {
                analysis.Unexpected.Add($"{error.Type}: {error.Operation} failed on {error.Path} - {error.Result}");
            }
        }

        return analysis;
    }
}
