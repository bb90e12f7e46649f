/*
 * Correlates driver-loading problems by anchoring on .sys file paths, process names containing
 * "driver", or results containing "DRIVER". It widens around those anchors with StrategyHelpers,
 * using fixed spans rather than a per-process filter. It then judges the outcome from the first
 * .sys event found. The context's PrimaryEntity does not narrow the anchors.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Correlation strategy for driver loading issues
/// </summary>
public class DriverFailureStrategy : ICorrelationStrategy
{
    /// <summary>
    /// All three tests are case-insensitive, and a null field simply fails its test, so an event
    /// qualifies if any one of them holds.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // Look for driver files or driver-related events
        return events.Where(e =>
            e.Path?.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) == true ||
            e.ProcessName?.Contains("driver", StringComparison.OrdinalIgnoreCase) == true ||
            e.Result?.Contains("DRIVER", StringComparison.OrdinalIgnoreCase) == true
        ).ToList();
    }

    public EventChain? GetExpectedChain(CorrelationContext context)
    {
        // Both steps are marked required: the file access step accepts FileSystem events, and the
        // load step accepts Process or Registry events.
        return new EventChain
        {
            Name = "Driver Load Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent
                {
                    Description = "Driver file (.sys) access",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    IsRequired = true,
                    Priority = 1
                },
                new ExpectedEvent
                {
                    Description = "Driver loading/initialization",
                    AcceptedTypes = new[] { EventType.Process, EventType.Registry },
                    IsRequired = true,
                    Priority = 1
                }
            }
        };
    }

    public List<SystemEvent> ExpandCorrelation(
        List<SystemEvent> anchors,
        List<SystemEvent> allEvents,
        TimeSpan window)
    {
        // This passes the fixed spans of 2 s and 1 s to the helper, with sameProcessOnly set to
        // false, so events from other processes near a driver anchor are included.
        return StrategyHelpers.ExpandAroundAnchors(
            anchors,
            allEvents,
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(1),
            sameProcessOnly: false);
    }

    public ChainAnalysis DetectAnomalies(
        EventChain expected,
        List<SystemEvent> actual,
        CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Check for driver file access errors
        var driverFile = actual.FirstOrDefault(e =>
            e.Path?.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) == true);

        // A null Result also counts as not "SUCCESS" and takes the failure branch.
        if (driverFile != null && driverFile.Result != "SUCCESS")
        {
            analysis.RootCause = $"Driver load failed: {driverFile.Path}. " +
                $"Error: {driverFile.Result}. " +
                "This may indicate an incompatible or corrupted driver, or insufficient permissions.";
            analysis.BreakPoint = "Driver initialization";
        }
        else
        {
            // BreakPoint is not set when the first .sys event succeeded or none exists.
            analysis.RootCause = "Driver-related events detected. Check Windows Event Viewer " +
                "for detailed driver errors.";
        }

        return analysis;
    }
}
