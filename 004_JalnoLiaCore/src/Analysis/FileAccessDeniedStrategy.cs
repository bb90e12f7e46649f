/*
 * Flags file-system events whose Result mentions DENIED or ACCESS as anchors, widens them through
 * the shared helper, and turns the first matching event into a permissions root cause. The
 * expected chain it supplies has no events, so the analysis rests only on the matched events.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Detects and correlates file access denied errors.
/// </summary>
public class FileAccessDeniedStrategy : ICorrelationStrategy
{
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // Both substring checks are case-sensitive, and a null Result fails them because the
        // null-conditional result is compared with true.
        return events
            .Where(e => e.Type == EventType.FileSystem &&
                       (e.Result?.Contains("DENIED") == true ||
                        e.Result?.Contains("ACCESS") == true))
            .ToList();
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain { Name = "File Access Chain", Events = [] };
    }

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        return StrategyHelpers.ExpandAroundAnchors(
            anchors, allEvents,
            before: TimeSpan.FromSeconds(2),
            after: TimeSpan.FromMilliseconds(500),
            sameProcessOnly: false);
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        // Unlike the anchor filter, this search does not check the event type, so any event with a
        // matching Result can become the reported one.
        var denied = actual.FirstOrDefault(e =>
            e.Result?.Contains("DENIED") == true ||
            e.Result?.Contains("ACCESS") == true);

        var analysis = new ChainAnalysis();
        if (denied != null)
        {
            analysis.RootCause = $"Access denied when {denied.ProcessName} tried to {denied.Operation} {denied.Path}. " +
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
