/*
 * Builds an EnrichedEventCollection from event clusters, a local correlation result and the full
 * event list, which EventCompressor then shrinks for transmission. EnrichEvents is the entry
 * point: it copies the question and domain from the result's context, derives a timeline from
 * cluster events, writes a numbered critical-path text list, counts over all events and sets
 * confidence flags with a data-quality label. The timeline uses only cluster events while
 * statistics and the quality grade use the full list, so the two can disagree.
 */
using JalnoLia.Core.Models;
using Serilog;

namespace JalnoLia.Core.Analysis
{
    /// <summary>
    /// Enriches raw events with structural metadata and signals
    /// </summary>
    public class EventEnricher
    {
        private readonly ILogger _logger;

        public EventEnricher(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Transforms raw events into enriched form with structure
        /// </summary>
        public EnrichedEventCollection EnrichEvents(
            List<EventCluster> clusters,
            CorrelationResult localResult,
            List<SystemEvent> allEvents)
        {
            // Clusters and UncertaintyFactors keep the caller's lists by reference, so changes
            // through either object show in the other. FailureCount treats a null Result as a
            // failure. The Any() guard is needed because Max and Min throw on an empty sequence.
            var enriched = new EnrichedEventCollection
            {
                OriginalQuestion = localResult.Context?.OriginalQuestion ?? "",
                Domain = localResult.Context?.Domain ?? QuestionDomain.General,
                Clusters = clusters,
                EnrichmentTimestamp = DateTime.UtcNow,
                // Build timeline
                Timeline = BuildTimeline(clusters),
                ProcessTree = null,
                // Create critical path
                CriticalPath = IdentifyCriticalPath(clusters, localResult),
                // Collect statistics
                Statistics = new EventStatistics
                {
                    TotalEvents = allEvents.Count,
                    FailureCount = allEvents.Count(e => e.Result != "SUCCESS"),
                    ProcessCount = allEvents.Count(e => e.Type == EventType.Process),
                    FileSystemCount = allEvents.Count(e => e.Type == EventType.FileSystem),
                    RegistryCount = allEvents.Count(e => e.Type == EventType.Registry),
                    NetworkCount = allEvents.Count(e => e.Type == EventType.Network),
                    TimeSpan = allEvents.Any() ?
                        allEvents.Max(e => e.Timestamp) - allEvents.Min(e => e.Timestamp) :
                        TimeSpan.Zero,
                    HighPriorityIssues = CountHighPriorityIssues(allEvents, localResult)
                },
                // Add confidence indicators
                ConfidenceIndicators = new CorrelationConfidence
                {
                    OverallScore = localResult.ConfidenceScore,
                    HasAnchorEvents = localResult.AnchorEvents.Any(),
                    HasCompleteChain = (localResult.Analysis?.CompletionPercentage ?? 0) > 75,
                    HasBaselineData = localResult.BaselineComparison != null,
                    UncertaintyFactors = localResult.UncertaintyReasons,
                    DataQuality = AssessDataQuality(allEvents, localResult)
                }
            };

            return enriched;
        }

        /// <summary>
        /// With no clusters or no events in them, the timeline keeps default DateTime values and
        /// zero duration. The span covers central and related events, while each key moment is the
        /// earliest central event of one cluster, added in cluster order rather than time order.
        /// Example: earliest event at 1000 ms and a cluster's first central event at 3500 ms give
        /// an offset of 2500 ms.
        /// </summary>
        private TimelineMetadata BuildTimeline(List<EventCluster> clusters)
        {
            var timeline = new TimelineMetadata();

            if (!clusters.Any())
                return timeline;

            var allEvents = clusters.SelectMany(c => c.CentralEvents.Concat(c.RelatedEvents)).ToList();
            if (!allEvents.Any())
                return timeline;

            timeline.StartTime = allEvents.Min(e => e.Timestamp);
            timeline.EndTime = allEvents.Max(e => e.Timestamp);
            timeline.Duration = timeline.EndTime - timeline.StartTime;

            // Add key moments
            foreach (var cluster in clusters)
            {
                if (cluster.CentralEvents.Any())
                {
                    var firstEvent = cluster.CentralEvents.OrderBy(e => e.Timestamp).First();
                    timeline.KeyMoments.Add(new TimelineMarker
                    {
                        Timestamp = firstEvent.Timestamp,
                        Label = cluster.Name,
                        Type = cluster.ClusterType.ToString(),
                        OffsetFromStart = firstEvent.Timestamp - timeline.StartTime
                    });
                }
            }

            return timeline;
        }

        /// <summary>
        /// The earliest process event becomes the root and each later one a direct child, with null
        /// names shown as "unknown"; returns null when there are no process events.
        /// </summary>
        private ProcessTreeNode? BuildProcessTree(List<SystemEvent> allEvents)
        {
            var processEvents = allEvents.Where(e => e.Type == EventType.Process)
                .OrderBy(e => e.Timestamp).ToList();

            if (!processEvents.Any())
                return null;

            // Flat tree: first process is the root
            var root = new ProcessTreeNode
            {
                ProcessName = processEvents.First().ProcessName ?? "unknown",
                StartTime = processEvents.First().Timestamp
            };

            // Add child processes
            foreach (var evt in processEvents.Skip(1))
            {
                root.Children.Add(new ProcessTreeNode
                {
                    ProcessName = evt.ProcessName ?? "unknown",
                    StartTime = evt.Timestamp
                });
            }

            return root;
        }

        /// <summary>
        /// Step numbers are fixed, so skipped steps leave gaps and the list can start at "3." or
        /// "4.", while step 4 is always added as either failure or success. Only the first anchor
        /// and the first cluster of each type are used, taking their first central event in list
        /// order. Example: Operation "Open" on "C:\data\report.txt" gives "1. User action: Open on
        /// report.txt"; a null Path leaves the file name empty.
        /// </summary>
        private List<string> IdentifyCriticalPath(List<EventCluster> clusters, CorrelationResult localResult)
        {
            var path = new List<string>();

            // Start with user actions
            if (localResult.AnchorEvents.Any())
            {
                var anchor = localResult.AnchorEvents.First();
                path.Add($"1. User action: {anchor.Operation} on {Path.GetFileName(anchor.Path)}");
            }

            // Add process launch
            var processCluster = clusters.FirstOrDefault(c => c.ClusterType == ClusterType.ProcessChain);
            if (processCluster != null && processCluster.CentralEvents.Any())
            {
                path.Add($"2. Process launch: {processCluster.CentralEvents.First().ProcessName}");
            }

            // Add dependency loading
            var depCluster = clusters.FirstOrDefault(c => c.ClusterType == ClusterType.DependencyLoading);
            if (depCluster != null)
            {
                // Added whenever a dependency cluster exists, so an empty one yields "Loaded 0
                // dependencies".
                path.Add($"3. Loaded {depCluster.CentralEvents.Count} dependencies");
            }

            // Add failures
            var failureCluster = clusters.FirstOrDefault(c => c.ClusterType == ClusterType.Failure);
            if (failureCluster != null && failureCluster.CentralEvents.Any())
            {
                var failure = failureCluster.CentralEvents.First();
                path.Add($"4. FAILED: {failure.Operation} on {Path.GetFileName(failure.Path)} - {failure.Result}");
            }
            else
            {
                path.Add("4. Completed successfully");
            }

            return path;
        }

        /// <summary>
        /// Each marker is a separate ordinal, case-sensitive substring count, so a result holding
        /// two markers counts twice and null results are skipped; missing expected events from the
        /// analysis are added on top.
        /// </summary>
        private int CountHighPriorityIssues(List<SystemEvent> events, CorrelationResult localResult)
        {
            int count = 0;

            // Count access denied
            count += events.Count(e => e.Result?.Contains("DENIED") == true);

            // Count file not found
            count += events.Count(e => e.Result?.Contains("NOT_FOUND") == true);

            // Count timeouts
            count += events.Count(e => e.Result?.Contains("TIMEOUT") == true);

            // Add missing expected events from analysis
            if (localResult.Analysis != null)
            {
                count += localResult.Analysis.Missing.Count;
            }

            return count;
        }

        /// <summary>
        /// Five independent checks add one point each, so scores run 0 to 5. The span check needs
        /// more than one event, which also keeps Max and Min off an empty list. The process-name
        /// check uses integer division: with 5 events, 5 / 2 is 2, so 3 named events are needed.
        /// Example: 100 events over 2 seconds with an anchor, two event types and 60 named
        /// processes score 4, Excellent.
        /// </summary>
        private string AssessDataQuality(List<SystemEvent> events, CorrelationResult localResult)
        {
            int qualityScore = 0;

            // Reasonable data size (not too small, not too large)
            if (events.Count >= 20 && events.Count <= 500)
                qualityScore++;

            // Has anchor events
            if (localResult.AnchorEvents.Any())
                qualityScore++;

            // Time span is reasonable (more than 100ms)
            if (events.Count > 1 && (events.Max(e => e.Timestamp) - events.Min(e => e.Timestamp)) > TimeSpan.FromMilliseconds(100))
                qualityScore++;

            // Has variety of event types
            if (events.Select(e => e.Type).Distinct().Count() >= 3)
                qualityScore++;

            // Has process information
            if (events.Count(e => !string.IsNullOrEmpty(e.ProcessName)) > events.Count / 2)
                qualityScore++;

            return qualityScore switch
            {
                >= 4 => "Excellent",
                3 => "Good",
                2 => "Fair",
                _ => "Poor"
            };
        }
    }
}
