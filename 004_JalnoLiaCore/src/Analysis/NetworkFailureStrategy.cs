/*
 * Treats network events, and any event whose Result mentions NETWORK or CONNECTION, as anchors,
 * and reports the first non-SUCCESS event among the correlated ones as the root cause. Correlation
 * here is not tied to time: every network-typed event in the full list is returned.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Detects and correlates network connection failures.
/// </summary>
public class NetworkFailureStrategy : ICorrelationStrategy
{
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // The type check alone admits successful network events, while the case-sensitive Result
        // checks add events of any type.
        return events
            .Where(e => e.Type == EventType.Network ||
                       e.Result?.Contains("NETWORK") == true ||
                       e.Result?.Contains("CONNECTION") == true)
            .ToList();
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Network Connection Chain",
            Events =
            [
                new ExpectedEvent { Description = "Network connection attempt", AcceptedTypes = [EventType.Network], IsRequired = true, Priority = 1 },
            ]
        };
    }

    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        // Anchors are not consulted, so an anchor matched only by its Result text drops out here
        // unless it is also network-typed.
        return allEvents.Where(e => e.Type == EventType.Network).ToList();
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Exact comparison with SUCCESS means a null Result, or one in other casing, counts as an
        // error.
        var networkErrors = actual.Where(e => e.Result != "SUCCESS").ToList();

        if (networkErrors.Any())
        {
            analysis.RootCause = "Network failures detected: " + networkErrors.First().Result +
                ". Check your internet connection, firewall settings, and proxy configuration.";

            // Only the first three errors are listed, while the root cause quotes the first one's
            // Result.
            foreach (var evt in networkErrors.Take(3))
            {
                analysis.Unexpected.Add("Network error: " + evt.Operation + " - " + evt.Result);
            }
        }
        else
        {
            analysis.RootCause = "Network activity detected but no obvious failures.";
        }

        return analysis;
    }
}
