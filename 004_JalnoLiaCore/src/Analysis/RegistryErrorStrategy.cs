/*
 * Correlation strategy for registry failures. Its anchors are registry events whose Result is
 * anything other than "SUCCESS". It expands around each anchor using fixed time spans. Anomaly
 * detection reports the first failed registry operation it finds, or a generic message if there is
 * none. There is no expected chain; each failure is treated on its own.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis
{
    public class RegistryErrorStrategy : ICorrelationStrategy
    {
        public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
        {
            return events.Where(e =>
                e.Type == EventType.Registry && e.Result != "SUCCESS").ToList();
        }

        public EventChain GetExpectedChain(CorrelationContext context)
        {
            return new EventChain
            {
                Name = "Registry Access Chain",
                Events = [] // Registry errors are independent
            };
        }

        public List<SystemEvent> ExpandCorrelation(
            List<SystemEvent> anchors,
            List<SystemEvent> allEvents,
            TimeSpan window)
        {
            // The window parameter is not passed on. The helper always gets one second and 500
            // milliseconds.
            return StrategyHelpers.ExpandAroundAnchors(
                anchors, allEvents, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(500));
        }

        public ChainAnalysis DetectAnomalies(
            EventChain expected,
            List<SystemEvent> actual,
            CorrelationContext context)
        {
            var analysis = new ChainAnalysis();

            // Find failed registry operations
            var failedOps = actual.Where(e =>
                e.Type == EventType.Registry && e.Result != "SUCCESS").FirstOrDefault();

            // Only the first failure in list order is described. When none is found, BreakPoint
            // stays unset and only the generic RootCause is written.
            if (failedOps != null)
            {
                analysis.RootCause = $"Registry operation failed: {failedOps.Operation} on {failedOps.Path}. " +
                                    $"Error: {failedOps.Result}. This may indicate corrupted registry keys or insufficient permissions.";
                analysis.BreakPoint = "Registry access";
            }
            else
            {
                analysis.RootCause = "Registry access pattern detected.";
            }

            return analysis;
        }
    }
}
