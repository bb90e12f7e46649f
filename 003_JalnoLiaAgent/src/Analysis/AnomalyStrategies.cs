/*
 * Three diagnosis strategies for file-access, performance and registry problems share one shape: a
 * filter picks anchor events from the captured list, the expected chain is a named chain with no
 * events, expansion hands the anchors back unchanged without using the time window, and anomaly
 * detection turns the events it receives into a root-cause sentence. The analysis reads only those
 * events, not the expected chain or the context.
 */
using JalnoLia.Core.Analysis;
using JalnoLia.Core.Models;

namespace JalnoLia.Agent.Analysis;

public class FileAccessDeniedStrategy : ICorrelationStrategy
{
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // Matching is a case-sensitive substring search on Result, so "ACCESS" also matches any
        // result containing that word; a null Result makes the comparison false and the event is
        // skipped.
        return events.Where(e =>
            e.Type == EventType.FileSystem &&
            (e.Result?.Contains("DENIED") == true || e.Result?.Contains("ACCESS") == true))
            .ToList();
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "File Access Chain",
            Events = new List<ExpectedEvent>()
        };
    }

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        // Returns the same list instance, so no further events from allEvents are added around the
        // anchors.
        return anchors;
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        // Only the first event in the list shapes the message; on an empty list the generic
        // message is used and BreakPoint stays unset.
        var firstEvent = actual.FirstOrDefault();
        var analysis = new ChainAnalysis();

        if (firstEvent != null)
        {
            analysis.RootCause = $"Access denied when {firstEvent.ProcessName} tried to {firstEvent.Operation} {firstEvent.Path}. " +
                        $"Check file permissions, run as administrator, or verify file ownership.";
            analysis.BreakPoint = "Permission check";
        }
        else
        {
            analysis.RootCause = "Access denied error detected.";
        }

        return analysis;
    }
}

public class PerformanceIssueStrategy : ICorrelationStrategy
{
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // Null durations compare false and are skipped; with the divide-by-1000 millisecond
        // conversion below, this threshold equals 1000 ms.
        return events.Where(e => e.Duration > 1000000).ToList();
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Performance Chain",
            Events = new List<ExpectedEvent>()
        };
    }

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        return anchors;
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();
        // Sorted longest first and capped at five, so the first element is the slowest; e.g.
        // durations 1,500,000 and 4,200,000 give 4200 ms in the root cause, then one Unexpected
        // line for each of the two events.
        var slowEvents = actual.Where(e => e.Duration > 1000000).OrderByDescending(e => e.Duration).Take(5).ToList();

        if (slowEvents.Any())
        {
            var slowest = slowEvents.First();
            var durationMs = (slowest.Duration ?? 0) / 1000;
            analysis.RootCause = $"Performance degradation detected. Slowest operation: {slowest.Operation} on {slowest.Path} " +
                        $"took {durationMs}ms. Check for disk I/O issues, antivirus scanning, or resource contention.";
            foreach (var slow in slowEvents)
            {
                var slowDurationMs= (slow.Duration??0) / 1000;
                analysis.Unexpected.Add($"Slow: {slow.Operation} on {slow.Path} ({slowDurationMs}ms)");
            }
        }
        else
        {
            analysis.RootCause = "No significant performance issues detected in captured events.";
        }

        return analysis;
    }
}

public class RegistryErrorStrategy : ICorrelationStrategy
{
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // Any result other than the exact string SUCCESS counts as a failure, including a null
        // Result.
        return events.Where(e => e.Type == EventType.Registry && e.Result != "SUCCESS").ToList();
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Registry Access Chain",
            Events = new List<ExpectedEvent>()
        };
    }

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        return anchors;
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();
        var firstEvent = actual.FirstOrDefault();

        if (firstEvent != null)
        {
            // The message echoes the first event's raw Result text as the error.
            analysis.RootCause = $"Registry operation failed: {firstEvent.Operation} on {firstEvent.Path}. " +
                        $"Error: {firstEvent.Result}. This may indicate corrupted registry keys or insufficient permissions.";
            analysis.BreakPoint = "Registry access";
        }
        else
        {
            analysis.RootCause = "Registry access pattern detected.";
        }

        return analysis;
    }
}
