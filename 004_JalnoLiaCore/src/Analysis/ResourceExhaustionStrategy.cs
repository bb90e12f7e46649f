/*
 * Picks out events whose Result mentions memory, disk, space or quota in any casing, widens them
 * with the shared helper from three seconds before to one second after, and classifies the
 * correlated set. Categories are tried in a fixed order of memory, then disk or space, then quota,
 * and only the first that matches writes the root cause, break point and sample lines, so a set
 * holding both memory and disk failures is reported as memory exhaustion. The expected chain has
 * no events.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Detects and correlates resource exhaustion failures (memory, disk space, CPU quotas).
/// </summary>
public class ResourceExhaustionStrategy : ICorrelationStrategy
{
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        return events
            .Where(e => e.Result?.Contains("MEMORY", StringComparison.OrdinalIgnoreCase) == true ||
                        e.Result?.Contains("DISK", StringComparison.OrdinalIgnoreCase) == true ||
                        e.Result?.Contains("SPACE", StringComparison.OrdinalIgnoreCase) == true ||
                        e.Result?.Contains("QUOTA", StringComparison.OrdinalIgnoreCase) == true)
            .ToList();
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain { Name = "Resource Allocation Chain", Events = [] };
    }

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        return StrategyHelpers.ExpandAroundAnchors(
            anchors, allEvents,
            before: TimeSpan.FromSeconds(3),
            after: TimeSpan.FromSeconds(1),
            sameProcessOnly: false);
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        var memoryErrors = actual.Where(e => e.Result?.Contains("MEMORY", StringComparison.OrdinalIgnoreCase) == true).ToList();
        // SPACE is grouped with DISK, so a result mentioning space lands here even without the
        // word disk.
        var diskErrors = actual.Where(e => e.Result?.Contains("DISK", StringComparison.OrdinalIgnoreCase) == true ||
                                           e.Result?.Contains("SPACE", StringComparison.OrdinalIgnoreCase) == true).ToList();
        var quotaErrors = actual.Where(e => e.Result?.Contains("QUOTA", StringComparison.OrdinalIgnoreCase) == true).ToList();

        if (memoryErrors.Any())
        {
            // At most five distinct non-empty process names are listed, while the counts in the
            // message still cover every memory failure and every affected process.
            var allAffectedProcesses = memoryErrors
                .Select(e => e.ProcessName)
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct()
                .ToList();
            var affectedProcesses = allAffectedProcesses.Take(5).ToList();

            // Example: seven failures from processes named A, A, B, C, D, E and F read '7
            // allocation failure(s) across 6 process(es) (A, B, C, D, E)', so F is counted but not
            // named.
            analysis.RootCause = $"Memory exhaustion: {memoryErrors.Count} allocation failure(s) across {allAffectedProcesses.Count} process(es) ({string.Join(", ", affectedProcesses)}). " +
                $"Close unused applications or investigate for memory leaks.";
            analysis.BreakPoint = "Memory allocation failure";

            // At most five sample lines are added, in list order, with millisecond timestamps.
            foreach (var evt in memoryErrors.Take(5))
            {
                analysis.Unexpected.Add($"[{evt.Timestamp:HH:mm:ss.fff}] {evt.ProcessName}: {evt.Result}");
            }
        }
        else if (diskErrors.Any())
        {
            // Path.GetPathRoot returns null for a null Path, which falls back to the placeholder;
            // on Windows 'C:\temp\a.log' gives 'C:\', and Distinct collapses repeated drives.
            var affectedDrives = diskErrors.Select(e => Path.GetPathRoot(e.Path) ?? "unknown drive").Distinct();
            analysis.RootCause = $"Disk space exhaustion on {string.Join(", ", affectedDrives)}: {diskErrors.Count} write failure(s). " +
                $"Run Disk Cleanup or expand storage.";
            analysis.BreakPoint = "Disk write failure";

            foreach (var evt in diskErrors.Take(5))
            {
                analysis.Unexpected.Add($"[{evt.Timestamp:HH:mm:ss.fff}] {evt.ProcessName}: {evt.Operation} → {evt.Result} ({evt.Path})");
            }
        }
        else if (quotaErrors.Any())
        {
            // Quota violations add no sample lines to Unexpected.
            analysis.RootCause = $"Resource quota exceeded: {quotaErrors.Count} quota violation(s). " +
                $"Check disk quotas or process handle limits.";
            analysis.BreakPoint = "Quota limit reached";
        }
        else if (actual.Any())
        {
            // Reached only when no correlated event matches any keyword, such as neighbours pulled
            // in by the expansion; with an empty list the analysis is returned without RootCause
            // or BreakPoint being set.
            analysis.RootCause = $"Resource exhaustion detected across {actual.Count} events: {actual.First().Result}";
            analysis.BreakPoint = "Resource limit reached";
        }

        return analysis;
    }
}
