/*
 * Correlates a shortcut (.lnk) launch by starting from reads of the .lnk file and collecting every
 * event close in time to them. FindAnchorEvents picks the .lnk accesses, and ExpandCorrelation
 * gathers all events within a window on both sides of each anchor, whatever process they come
 * from. GetExpectedChain builds four required steps, two of them tied to Explorer. DetectAnomalies
 * checks each step by event type, operation and process name, then picks one root cause from the
 * missing steps, trying them in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoLia.Core.Analysis;
using JalnoLia.Core.Models;

namespace JalnoLia.Agent.Analysis;

/// <summary>
/// Strategy for correlating and analyzing shortcut (.lnk) file launches.
/// Tracks the complete chain: shortcut access -> file association lookup -> process creation -> target access.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class ShortcutLaunchStrategy : ICorrelationStrategy
{
    /// <summary>
    /// An anchor is a FileSystem event on a path ending in ".lnk" whose process name contains
    /// "explorer" or whose operation contains "Read", so a read of a .lnk by any process also
    /// counts.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // For shortcut launches, look for .lnk file access first
        var shortcutAccesses = events
            .Where(e => e.Type == EventType.FileSystem &&
                       (e.Path?.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ?? false) &&
                       ((e.ProcessName?.Contains("explorer", StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (e.Operation?.Contains("Read", StringComparison.OrdinalIgnoreCase) ?? false)))
            .ToList();

        // If a target is specified, prefer shortcut accesses whose path mentions it
        if (string.IsNullOrEmpty(context.PrimaryEntity) == false)
        {
            // This filter works on Path, not process name, so a PrimaryEntity of "chrome" keeps an
            // access to "...\Google Chrome.lnk".
            var targetFileProcesses = shortcutAccesses
                .Where(e => e.Path?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) ?? false)
                .ToList();
            
            // With no path match, every .lnk access is returned.
            if (targetFileProcesses.Any())
                return targetFileProcesses;
        }

        return shortcutAccesses;
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        // Only null falls back; an empty entity gives ".exe process creation".
        var targetApp = context.PrimaryEntity ?? "application";
        
        return new EventChain
        {
            Name = "Shortcut Launch Chain",
            Events = new List<ExpectedEvent>
            {
                new()
                {
                    // The root-cause branches search these descriptions for ".lnk", "Registry
                    // lookup", "process creation" and "executable file access", so the wording is
                    // what links each step to its diagnosis.
                    Description = "Explorer.exe reads .lnk file",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    ExpectedOperations = new[] { "Read", "Open", "Query" },
                    ExpectedProcesses = new[] { "explorer" },
                    TypicalDelay = TimeSpan.FromMilliseconds(0),
                    IsRequired = true,
                    Priority = 1
                },
                new()
                {
                    Description = "Registry lookup for file association/app path",
                    AcceptedTypes = new[] { EventType.Registry },
                    ExpectedOperations = new[] { "Open", "Query", "QueryValue" },
                    ExpectedProcesses = new[] { "explorer" },
                    TypicalDelay = TimeSpan.FromMilliseconds(10),
                    IsRequired = true,
                    Priority = 1
                },
                new()
                {
                    Description = $"{targetApp}.exe process creation",
                    AcceptedTypes = new[] { EventType.Process },
                    ExpectedOperations = new[] { "Start" },
                    TypicalDelay = TimeSpan.FromMilliseconds(100),
                    IsRequired = true,
                    Priority = 1
                },
                new()
                {
                    Description = "Target executable file access",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    ExpectedOperations = new[] { "Read", "Execute" },
                    TypicalDelay = TimeSpan.FromMilliseconds(50),
                    IsRequired = true,
                    Priority = 2
                }
            }
        };
    }

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        if (!anchors.Any())
            return new List<SystemEvent>();

        var correlated = new List<SystemEvent>();

        // For each anchor, find ALL events in the time window regardless of process
        foreach (var anchor in anchors)
        {
            // Unlike the forward-only window used for direct launches, this one covers events
            // before the anchor as well: an anchor at 10:00:05 with a 2 s window covers 10:00:03
            // to 10:00:07.
            var windowStart = anchor.Timestamp.Subtract(window);
            var windowEnd = anchor.Timestamp.Add(window);

            // Get ALL events within the window (no process filtering)
            var relatedEvents = allEvents
                .Where(e => e.Timestamp >= windowStart && e.Timestamp <= windowEnd)
                .ToList();

            // No process filter is applied, so unrelated activity in the window is included, and
            // overlapping windows add duplicates that are removed below.
            correlated.AddRange(relatedEvents);
        }

        return correlated
            .DistinctBy(e => e.Id)
            .OrderByDescending(e => e.Result != "SUCCESS")  // Prioritize failures first
            .ThenBy(e => e.Timestamp)  // Then chronological
            .ToList();
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        // Here FoundEventCount rises for every found step, required or not.
        var analysis = new ChainAnalysis
        {
            ExpectedEventCount = expected.Events.Count(e => e.IsRequired),
            FoundEventCount = 0
        };

        var targetApp = context.PrimaryEntity ?? "target application";

        // Check each expected event
        foreach (var expectedEvt in expected.Events)
        {
            // The process condition passes when ExpectedProcesses is null; a non-null empty array
            // makes Any false, so that step could never be found.
            var found = actual.Any(e => 
                expectedEvt.AcceptedTypes.Contains(e.Type) &&
                (expectedEvt.ExpectedOperations == null || 
                 expectedEvt.ExpectedOperations.Length == 0 ||
                 expectedEvt.ExpectedOperations.Any(op => e.Operation?.Contains(op, StringComparison.OrdinalIgnoreCase) ?? false)) &&
                (expectedEvt.ExpectedProcesses == null ||
                 expectedEvt.ExpectedProcesses.Any(proc => e.ProcessName?.Contains(proc, StringComparison.OrdinalIgnoreCase) ?? false)));

            if (found)
            {
                analysis.Found.Add(expectedEvt.Description);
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
            // Only Priority 1 steps are treated as critical. The executable-access step has
            // Priority 2 and never appears here, which is why its branch checks Missing directly.
            var criticalMissing = expected.Events
                .Where(e => e.Priority == 1 && analysis.Missing.Contains(e.Description))
                .ToList();

            // Branches are tried in the order process creation, registry lookup, executable
            // access, .lnk read. If both the .lnk read and the process start are missing, the
            // reported cause is the process start.
            if (criticalMissing.Any(m => m.Description.Contains("process creation")))
            {
                analysis.RootCause = $"The shortcut was clicked (Explorer accessed the .lnk file) but {targetApp}.exe never started. " +
                                    "This usually means the shortcut's target path is invalid, the executable is missing, or access is denied.";
                analysis.BreakPoint = "Process creation";
            }
            else if (criticalMissing.Any(m => m.Description.Contains("Registry lookup")))
            {
                analysis.RootCause = "The shortcut file was read but Windows couldn't resolve the file association. " +
                                    "This may indicate a corrupted shortcut or missing registry entries.";
                analysis.BreakPoint = "Registry lookup";
            }
            else if (analysis.Missing.Any(m => m.Contains("executable file access")))
            {
                // Reached only when process creation and registry lookup were both found.
                analysis.RootCause = $"The process tried to start but couldn't access the {targetApp}.exe file. " +
                                    "Check if the file exists and is not locked by another process.";
                analysis.BreakPoint = "Executable file access";
            }
            else if (criticalMissing.Any(m => m.Description.Contains(".lnk")))
            {
                // Reached only when all three later steps were found but Explorer's read of the
                // .lnk was not.
                analysis.RootCause = "Explorer never read the .lnk file, so the shortcut was not opened through the shell. " +
                    "Check that the shortcut was clicked in Explorer and that the .lnk file exists.";
                analysis.BreakPoint = "Shortcut read";
            }
        }
        else
        {
            // BreakPoint stays unset when nothing required is missing.
            analysis.RootCause = "The expected event chain appears complete. The shortcut launch may have succeeded, " +
                               "or the issue occurred after the initial launch sequence.";
        }

        // Look for unexpected events/failures
        var unexpectedEvents = actual
            .Where(e => e.Result != "SUCCESS" && !string.IsNullOrEmpty(e.Result))
            .OrderByDescending(e => e.Timestamp)
            .Take(5)
            .ToList();

        // Unlike the direct-launch check, events with a null or empty Result are skipped here, and
        // the newest five failures are kept.
        if (unexpectedEvents.Any())
        {
            foreach (var evt in unexpectedEvents)
            {
                // The timestamp is shown on a 24-hour clock with milliseconds, such as
                // "[14:03:07.125]".
                analysis.Unexpected.Add($"[{evt.Timestamp:HH:mm:ss.fff}] {evt.Type} error: {evt.Operation} on {evt.Path} - {evt.Result}");
            }
        }

        return analysis;
    }
}
