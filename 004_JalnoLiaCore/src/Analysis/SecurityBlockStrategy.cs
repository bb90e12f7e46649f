/*
 * Anchors on events whose Result says denied or blocked, or whose process name mentions defender
 * or antivirus, all compared ignoring case. For each anchor it gathers events that share its path
 * or process name from five seconds before to one second after, then merges these sets. The first
 * denied or blocked event is reported as the security block.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Detects and correlates security software blocks (antivirus, Windows Defender).
/// </summary>
public class SecurityBlockStrategy : ICorrelationStrategy
{
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        return events
            .Where(e => e.Result?.Contains("DENIED", StringComparison.OrdinalIgnoreCase) == true ||
                        e.Result?.Contains("BLOCKED", StringComparison.OrdinalIgnoreCase) == true ||
                        e.ProcessName?.Contains("defender", StringComparison.OrdinalIgnoreCase) == true ||
                        e.ProcessName?.Contains("antivirus", StringComparison.OrdinalIgnoreCase) == true)
            .ToList();
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Security Check Chain",
            Events =
            [
                new ExpectedEvent { Description = "Security scan of file", AcceptedTypes = [EventType.FileSystem], IsRequired = false, Priority = 2 },
                new ExpectedEvent { Description = "Access decision", AcceptedTypes = [EventType.FileSystem, EventType.Process], IsRequired = true, Priority = 1 },
            ]
        };
    }

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        if (!anchors.Any()) return [];

        var results = new List<SystemEvent>();

        foreach (var anchor in anchors)
        {
            var windowStart = anchor.Timestamp.Subtract(TimeSpan.FromSeconds(5));
            var windowEnd = anchor.Timestamp.Add(TimeSpan.FromSeconds(1));

            // Both bounds are inclusive, and an event qualifies by matching either path or
            // process; two null paths compare equal under ==.
            var windowEvents = allEvents
                .Where(e => e.Timestamp >= windowStart &&
                           e.Timestamp <= windowEnd &&
                           (e.Path == anchor.Path || e.ProcessName == anchor.ProcessName))
                .ToList();

            results.AddRange(windowEvents);
        }

        // Windows of nearby anchors overlap: anchors at 3s and 5s cover -2s to 4s and 0s to 6s, so
        // events from 0s to 4s arrive twice and DistinctBy on Id keeps one copy before sorting by
        // time.
        return results.DistinctBy(e => e.Id).OrderBy(e => e.Timestamp).ToList();
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Look for security blocks
        var securityBlock = actual.FirstOrDefault(e =>
            e.Result?.Contains("DENIED", StringComparison.OrdinalIgnoreCase) == true ||
            e.Result?.Contains("BLOCKED", StringComparison.OrdinalIgnoreCase) == true);

        // The process-name anchor criteria are not reused here, so a set matched only through a
        // defender or antivirus process gets the generic message.
        if (securityBlock != null)
        {
            analysis.RootCause = "Security software blocked access to " + securityBlock.Path + ". Check Windows Defender or your antivirus settings to add an exception if this file is safe.";
            analysis.BreakPoint = "Security policy enforcement";
            analysis.Unexpected.Add("Blocked by security: " + securityBlock.Operation + " on " + securityBlock.Path);
        }
        else
        {
            analysis.RootCause = "Potential security block detected. Check antivirus logs and firewall settings.";
        }

        return analysis;
    }
}
