/*
 * Correlates update and installation failures, anchoring on processes whose name contains "update"
 * or on paths under WindowsUpdate or SoftwareDistribution. ExpandCorrelation passes fixed spans to
 * StrategyHelpers instead of limiting to one process. DetectAnomalies counts every event that did
 * not succeed and lists up to five of them. The context's PrimaryEntity does not narrow the
 * anchors.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Correlation strategy for update and installation failures
/// </summary>
public class UpdateFailureStrategy : ICorrelationStrategy
{
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // The three tests are case-insensitive substring checks, and a null ProcessName or Path
        // fails its test rather than throwing.
        return events.Where(e =>
            e.ProcessName?.Contains("update", StringComparison.OrdinalIgnoreCase) == true ||
            e.Path?.Contains("WindowsUpdate", StringComparison.OrdinalIgnoreCase) == true ||
            e.Path?.Contains("SoftwareDistribution", StringComparison.OrdinalIgnoreCase) == true
        ).ToList();
    }

    public EventChain? GetExpectedChain(CorrelationContext context)
    {
        // Only the file access step is required; registry writes are optional and have lower
        // priority.
        return new EventChain
        {
            Name = "Update Process Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent
                {
                    Description = "Update service accessing update files",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    IsRequired = true,
                    Priority = 1
                },
                new ExpectedEvent
                {
                    Description = "Registry updates for installation",
                    AcceptedTypes = new[] { EventType.Registry },
                    IsRequired = false,
                    Priority = 2
                }
            }
        };
    }

    public List<SystemEvent> ExpandCorrelation(
        List<SystemEvent> anchors,
        List<SystemEvent> allEvents,
        TimeSpan window)
    {
        // This passes spans of 5 s and 30 s to the helper, with sameProcessOnly false, since
        // installers can touch files from several processes.
        return StrategyHelpers.ExpandAroundAnchors(
            anchors,
            allEvents,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(30),
            sameProcessOnly: false);
    }

    public ChainAnalysis DetectAnomalies(
        EventChain expected,
        List<SystemEvent> actual,
        CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Collect events that did not succeed
        var errors = actual.Where(e =>
            e.Result != "SUCCESS").ToList();

        if (errors.Any())
        {
            // The message reports the full error count, while only the first five errors in list
            // order are added to Unexpected; for example, 12 errors give "12 error(s)" and five
            // Unexpected entries.
            analysis.RootCause = $"Update process encountered {errors.Count} error(s). " +
                "Check Windows Update logs and ensure sufficient disk space.";
            foreach (var err in errors.Take(5))
                analysis.Unexpected.Add($"{err.Operation} failed: {err.Result}");
        }
        else
        {
            analysis.RootCause = "Update activity detected. Monitor Windows Update service for completion.";
        }

        return analysis;
    }
}
