/*
 * Supplies the correlation logic for shortcut-launch problems. It finds .lnk reads as anchors,
 * describes the four-step chain a launch should produce, gathers events near the anchors, and
 * compares them with that chain to name a break point and root cause. DetectAnomalies chooses its
 * diagnosis by searching the missing steps' Description text, so the descriptions in
 * GetExpectedChain and the substrings tested there must change together. A static helper offers
 * the same window expansion with separate before and after spans and an optional same-process
 * filter.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis
{
    /// <summary>
    /// Shared helper methods for correlation strategies.
    /// </summary>
    public static class StrategyHelpers
    {
        /// <summary>
        /// Keeps every event from anchor − before to anchor + after, inclusive at both ends, around
        /// each anchor, optionally only from the anchor's process by case-insensitive name.
        /// Overlapping windows yield repeats; DistinctBy on Id keeps the first copy, and the result
        /// is sorted oldest first. For example, an anchor at 5.500 s with before 200 ms and after 1
        /// s keeps events from 5.300 s to 6.500 s.
        /// </summary>
        public static List<SystemEvent> ExpandAroundAnchors(
            List<SystemEvent> anchors, 
            List<SystemEvent> allEvents, 
            TimeSpan before, 
            TimeSpan after,
            bool sameProcessOnly = false)
        {
            // No anchors means an empty result, even when allEvents is non-empty.
            if (!anchors.Any())
                return new List<SystemEvent>();

            var expanded = new List<SystemEvent>();
            
            foreach (var anchor in anchors)
            {
                var windowStart = anchor.Timestamp - before;
                var windowEnd = anchor.Timestamp + after;

                var inWindow = allEvents.Where(e => 
                    e.Timestamp >= windowStart && 
                    e.Timestamp <= windowEnd &&
                    (!sameProcessOnly || string.Equals(e.ProcessName, anchor.ProcessName, StringComparison.OrdinalIgnoreCase)));

                expanded.AddRange(inWindow);
            }

            return expanded.DistinctBy(e => e.Id).OrderBy(e => e.Timestamp).ToList();
        }
    }

    /// <summary>
    /// Strategy for correlating shortcut-launch failures.
    /// Focuses on: .lnk Read → Registry Lookup → Process Start → Executable File Access chain
    /// </summary>
    public class ShortcutLaunchStrategy : ICorrelationStrategy
    {
        /// <summary>
        /// Anchors are file-system events on a path ending in .lnk, made either by a process whose
        /// name contains "explorer" or by an operation containing "Read". A null path, process name
        /// or operation counts as no match.
        /// </summary>
        public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
        {
            // Look for .lnk file access by explorer or read operations
            var anchors = events.Where(e =>
                e.Type == EventType.FileSystem &&
                (e.Path?.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ?? false) &&
                ((e.ProcessName?.Contains("explorer", StringComparison.OrdinalIgnoreCase) ?? false) ||
                 (e.Operation?.Contains("Read", StringComparison.OrdinalIgnoreCase) ?? false)))
                .ToList();

            // If we have an entity, prioritize events related to it
            if (!string.IsNullOrEmpty(context.PrimaryEntity))
            {
                // Narrowing to paths that mention the entity is a preference, not a filter: if
                // none match, all .lnk anchors are returned.
                var entityRelated = anchors.Where(e =>
                    e.Path?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) ?? false).ToList();
                if (entityRelated.Any())
                    return entityRelated;
            }

            return anchors;
        }

        /// <summary>
        /// With no PrimaryEntity, the process step accepts any process name and its description
        /// reads "application.exe process creation".
        /// </summary>
        public EventChain GetExpectedChain(CorrelationContext context)
        {
            var targetName = context.PrimaryEntity ?? "application";

            return new EventChain
            {
                Name = "Shortcut Launch Chain",
                Events = new List<ExpectedEvent>
                {
                    new()
                    {
                        // DetectAnomalies looks for ".lnk", "Registry lookup", "process creation"
                        // and "executable file access" in these descriptions, so rewording them
                        // changes which root cause is chosen.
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
                        Description = $"{targetName}.exe process creation",
                        AcceptedTypes = new[] { EventType.Process },
                        ExpectedOperations = new[] { "Start" },
                        ExpectedProcesses = context.PrimaryEntity == null ? null : new[] { context.PrimaryEntity },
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

        /// <summary>
        /// Unlike the helper, this window is symmetric and has no process filter. After duplicates
        /// are removed by Id, events whose Result is not exactly "SUCCESS" come first, each group
        /// in time order. A null or empty Result counts as a failure here.
        /// </summary>
        public List<SystemEvent> ExpandCorrelation(
            List<SystemEvent> anchors, 
            List<SystemEvent> allEvents, 
            TimeSpan window)
        {
            if (!anchors.Any())
                return new List<SystemEvent>();

            var correlatedEvents = new List<SystemEvent>();

            foreach (var anchor in anchors)
            {
                var windowStart = anchor.Timestamp.Subtract(window);
                var windowEnd = anchor.Timestamp.Add(window);

                var eventsInWindow = allEvents
                    .Where(e => e.Timestamp >= windowStart && e.Timestamp <= windowEnd)
                    .ToList();

                correlatedEvents.AddRange(eventsInWindow);
            }

            return correlatedEvents
                .DistinctBy(e => e.Id)
                .OrderByDescending(e => e.Result != "SUCCESS") // Failures first
                .ThenBy(e => e.Timestamp)
                .ToList();
        }

        /// <summary>
        /// A step counts as found if any event has an accepted type and an operation containing one
        /// of the expected operations. The match is a case-insensitive substring test, so "Query"
        /// matches "QueryValue". The event's process name must also contain an expected process. A
        /// null operation list, an empty operation list or a null process list accepts anything.
        /// </summary>
        public ChainAnalysis DetectAnomalies(
            EventChain expected, 
            List<SystemEvent> actual,
            CorrelationContext context)
        {
            // ExpectedEventCount counts only required steps, but FoundEventCount counts every
            // matched step.
            var analysis = new ChainAnalysis
            {
                ExpectedEventCount = expected.Events.Count(e => e.IsRequired),
                FoundEventCount = 0
            };

            var targetName = context.PrimaryEntity ?? "target application";

            foreach (var expectedEvt in expected.Events)
            {
                var matched = actual.Any(e =>
                    expectedEvt.AcceptedTypes.Contains(e.Type) &&
                    (expectedEvt.ExpectedOperations == null ||
                     expectedEvt.ExpectedOperations.Length == 0 ||
                     expectedEvt.ExpectedOperations.Any(op =>
                         e.Operation?.Contains(op, StringComparison.OrdinalIgnoreCase) ?? false)) &&
                    (expectedEvt.ExpectedProcesses == null ||
                     expectedEvt.ExpectedProcesses.Any(proc =>
                         e.ProcessName?.Contains(proc, StringComparison.OrdinalIgnoreCase) ?? false)));

                if (matched)
                {
                    analysis.Found.Add(expectedEvt.Description);
                    analysis.FoundEventCount++;
                }
                else if (expectedEvt.IsRequired)
                {
                    // An unmatched optional step is recorded as neither found nor missing.
                    analysis.Missing.Add(expectedEvt.Description);
                }
            }

            // Determine root cause based on missing events
            if (analysis.Missing.Any())
            {
                // The precedence order is: a missing process start, then a missing registry
                // lookup, then a missing executable access, then a missing .lnk read. The
                // executable step is searched in all missing steps because it has Priority 2. If
                // both the registry and executable steps are missing, the registry explanation
                // wins. Matching is ordinal and case-sensitive.
                var highPriorityMissing = expected.Events
                    .Where(e => e.Priority == 1 && analysis.Missing.Contains(e.Description))
                    .ToList();

                if (highPriorityMissing.Any(m => m.Description.Contains("process creation")))
                {
                    analysis.RootCause = $"The shortcut was clicked (Explorer accessed the .lnk file) but {targetName}.exe never started. " +
                        "This usually means the shortcut's target path is invalid, the executable is missing, or access is denied.";
                    analysis.BreakPoint = "Process creation";
                }
                else if (highPriorityMissing.Any(m => m.Description.Contains("Registry lookup")))
                {
                    analysis.RootCause = "The shortcut file was read but Windows couldn't resolve the file association. " +
                        "This may indicate a corrupted shortcut or missing registry entries.";
                    analysis.BreakPoint = "Registry lookup";
                }
                else if (analysis.Missing.Any(m => m.Contains("executable file access")))
                {
                    analysis.RootCause = $"The process tried to start but couldn't access the {targetName}.exe file. " +
                        "Check if the file exists and is not locked by another process.";
                    analysis.BreakPoint = "Executable file access";
                }
                else if (highPriorityMissing.Any(m => m.Description.Contains(".lnk")))
                {
                    analysis.RootCause = "Explorer never read the .lnk file, so the shortcut was not opened through the shell. " +
                        "Check that the shortcut was clicked in Explorer and that the .lnk file exists.";
                    analysis.BreakPoint = "Shortcut read";
                }
            }
            else
            {
                analysis.RootCause = "The expected event chain appears complete. The shortcut launch may have succeeded, " +
                    "or the issue occurred after the initial launch sequence.";
            }

            // Check for failures in the correlated events
            var failures = actual
                .Where(e => e.Result != "SUCCESS" && !string.IsNullOrEmpty(e.Result))
                .OrderByDescending(e => e.Timestamp)
                .Take(5)
                .ToList();

            // Unlike the ordering in ExpandCorrelation, this failure list excludes events with a
            // null or empty Result. Only the five newest are kept, newest first.
            if (failures.Any())
            {
                foreach (var failure in failures)
                {
                    // For example, a line reads "[14:03:07.042] ..." with millisecond precision. A
                    // null Path or Operation prints as empty text.
                    analysis.Unexpected.Add($"[{failure.Timestamp:HH:mm:ss.fff}] {failure.Type} error: {failure.Operation} on {failure.Path} - {failure.Result}");
                }
            }

            return analysis;
        }
    }
}
