/*
 * Correlation strategy for performance questions. It picks anchors from memory allocations, hard
 * faults, operations over 100 ms and events of the named process. If none of these match, it falls
 * back to all process events. Expansion passes the whole capture through unchanged, so anomaly
 * detection works on every event. Detection ranks processes by event count, flags possible leaks,
 * paging and heavy I/O, and writes a joined diagnosis plus one statistics line per busy process.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis
{
    public class PerformanceIssueStrategy : ICorrelationStrategy
    {
        public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
        {
            var anchors = new List<SystemEvent>();

            // Memory allocation events
            anchors.AddRange(events.Where(e =>
                e.Type == EventType.Memory && e.Operation == "VirtualAlloc"));

            // Memory faults (expensive)
            anchors.AddRange(events.Where(e =>
                e.Type == EventType.Memory && e.Operation == "HardFault"));

            // Slow operations (> 100ms)
            anchors.AddRange(events.Where(e =>
                e.Duration.HasValue && e.Duration > 100000)); // microseconds

            // If a specific process was mentioned, start there
            if (!string.IsNullOrEmpty(context.PrimaryEntity))
            {
                // The match is a case-insensitive substring test. Events with a null ProcessName
                // compare as null, not true, so they are skipped.
                var processEvents = events.Where(e =>
                    e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) == true);
                anchors.AddRange(processEvents);
            }

            // If no anchors found, use all process events as starting points
            if (!anchors.Any())
            {
                anchors.AddRange(events.Where(e => e.Type == EventType.Process));
            }

            // An event can match several rules, for example a slow VirtualAlloc. DistinctBy keeps
            // only its first occurrence by Id.
            return anchors.DistinctBy(e => e.Id).ToList();
        }

        public EventChain GetExpectedChain(CorrelationContext context)
        {
            return new EventChain
            {
                Name = "Resource Usage Chain",
                Events = [] // Performance isn't about strict chains
            };
        }

        public List<SystemEvent> ExpandCorrelation(
            List<SystemEvent> anchors,
            List<SystemEvent> allEvents,
            TimeSpan window)
        {
            // The anchors and window are not consulted; the full list is returned, so
            // DetectAnomalies ranks every process in the capture.
            return allEvents;
        }

        public ChainAnalysis DetectAnomalies(
            EventChain expected,
            List<SystemEvent> actual,
            CorrelationContext context)
        {
            var analysis = new ChainAnalysis();

            // An empty input returns a hint about enabling providers instead of statistics.
            if (!actual.Any())
            {
                analysis.RootCause = "No process activity found in captured events. Ensure Process and Memory providers (VirtualAlloc, MemoryHardFaults) are enabled, then reproduce the issue.";
                return analysis;
            }

            // Rank processes by event count and collect per-process statistics
            var processStats = actual
                .Where(e => !string.IsNullOrEmpty(e.ProcessName))
                .GroupBy(e => e.ProcessName!, StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    ProcessName = g.Key,
                    TotalEvents = g.Count(),
                    MemoryAllocs = g.Count(e => e.Type == EventType.Memory && e.Operation == "VirtualAlloc"),
                    MemoryFrees = g.Count(e => e.Type == EventType.Memory && e.Operation == "VirtualFree"),
                    HardFaults = g.Count(e => e.Type == EventType.Memory && e.Operation == "HardFault"),
                    SlowOps = g.Count(e => e.Duration.HasValue && e.Duration > 100000),
                    AvgDurationMs = g.Where(e => e.Duration.HasValue).Select(e => e.Duration!.Value / 1000.0).DefaultIfEmpty(0).Average(),
                    MaxDurationMs = g.Where(e => e.Duration.HasValue).Select(e => e.Duration!.Value / 1000.0).DefaultIfEmpty(0).Max(),
                    FileIOCount = g.Count(e => e.Type == EventType.FileSystem),
                    NetworkCount = g.Count(e => e.Type == EventType.Network),
                    ErrorCount = g.Count(e => e.Result != "SUCCESS")
                })
                .OrderByDescending(p => p.TotalEvents)
                .Take(15)
                .ToList();

            // processStats holds at most the 15 busiest named processes, grouped
            // case-insensitively. DefaultIfEmpty(0) makes a process with no durations report 0 ms
            // instead of throwing. ErrorCount counts any Result other than exactly "SUCCESS". The
            // list is empty only when no event has a process name.
            if (!processStats.Any())
            {
                analysis.RootCause = "Events captured but no named processes found. Check that Process provider is enabled.";
                return analysis;
            }

            // Detect specific issues
            var memoryLeaks = processStats
                .Where(p => p.MemoryAllocs > 0 && p.MemoryAllocs > p.MemoryFrees * 1.5)
                .OrderByDescending(p => p.MemoryAllocs - p.MemoryFrees)
                .ToList();

            // "More than 5" means six or more hard faults. The worst process is listed first.
            var criticalFaults = processStats
                .Where(p => p.HardFaults > 5)
                .OrderByDescending(p => p.HardFaults)
                .ToList();

            // Slow operations dominate the ordering. For example, 1 slow op and 10 file ops scores
            // 110, which outranks 0 slow ops and 90 file ops at 90.
            var ioIssues = processStats
                .Where(p => p.FileIOCount > 50 || p.SlowOps > 0)
                .OrderByDescending(p => p.SlowOps * 100 + p.FileIOCount)
                .ToList();

            var diagnoses = new List<string>();

            // Always report the top process
            var top = processStats.First();
            // The checks above guarantee processStats is non-empty, so First cannot throw. It is
            // the process with the most events.
            diagnoses.Add($"Most active process: {top.ProcessName} " +
                $"({top.TotalEvents} events, {top.FileIOCount} file I/O, {top.NetworkCount} network, {top.ErrorCount} errors)");

            // A leak is flagged when allocations exceed 1.5 times frees. For example, 10 allocs
            // and 6 frees gives 10 > 9, flagged with 4 outstanding. 10 allocs and 7 frees gives 10
            // > 10.5, which is false, so it is not flagged.
            if (memoryLeaks.Any())
            {
                var leak = memoryLeaks.First();
                diagnoses.Add($"Potential memory leak: {leak.ProcessName} allocated {leak.MemoryAllocs} memory " +
                    $"regions but only freed {leak.MemoryFrees} " +
                    $"({leak.MemoryAllocs - leak.MemoryFrees} net outstanding)");
            }

            if (criticalFaults.Any())
            {
                diagnoses.Add($"Memory pressure: {criticalFaults.First().ProcessName} caused {criticalFaults.First().HardFaults} hard page faults — system is actively paging to disk");
            }

            if (ioIssues.Any())
            {
                var io = ioIssues.First();
                diagnoses.Add($"High I/O: {io.ProcessName} — {io.FileIOCount} file operations, {io.SlowOps} slow (avg {io.AvgDurationMs:F0}ms, worst {io.MaxDurationMs:F0}ms)");
            }

            // The parts carry no trailing period, so two diagnoses "A" and "B" become "A. B."
            analysis.RootCause = string.Join(". ", diagnoses) + ".";

            // Unexpected: the most active processes
            foreach (var p in processStats.Take(10))
            {
                // Only the first 10 of up to 15 ranked processes get a statistics line.
                analysis.Unexpected.Add($"{p.ProcessName}: events={p.TotalEvents} " +
                    $"alloc={p.MemoryAllocs} free={p.MemoryFrees} faults={p.HardFaults} " +
                    $"fileIO={p.FileIOCount} net={p.NetworkCount} " +
                    $"slowOps={p.SlowOps} avgMs={p.AvgDurationMs:F0} errors={p.ErrorCount}");
            }

            return analysis;
        }
    }
}
