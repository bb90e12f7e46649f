/*
 * Turns an enriched event collection and a local correlation result into a smaller
 * PreprocessedCorrelation for transmission. CompressForTransmission copies summary counts, cluster
 * metadata with a few key events each, and the local analysis verdict. It then asks
 * SelectEssentialEvents for a deduplicated, time-ordered subset of raw events and
 * EstimatePayloadSize for a rough size. Every outgoing event passes through CompressEvent, which
 * fills null text with defaults and shortens common Windows path prefixes through CompressPath.
 * The remaining classes are the data shapes passed between EventEnricher and this compressor.
 */
using JalnoLia.Core.Models;
using Serilog;
using System.Text.Json;

namespace JalnoLia.Core.Analysis
{
    /// <summary>
    /// Compresses enriched events and correlation for transmission
    /// </summary>
    public class EventCompressor
    {
        private readonly ILogger _logger;

        public EventCompressor(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Transforms enriched events into compressed transmission form
        /// </summary>
        public PreprocessedCorrelation CompressForTransmission(
            EnrichedEventCollection enriched,
            CorrelationResult localResult)
        {
            // Null Statistics, CriticalPath and analysis lists fall back to zero, TimeSpan.Zero or
            // empty lists, while RootCause, BaselineDeviation and Confidence can stay null.
            // EventCount adds central and related events, but KeyEvents holds only the first five
            // central events in list order, not time order. EstimatedSizeKB is set after
            // construction because it reads the finished Clusters and DetailedEvents.
            var preprocessed = new PreprocessedCorrelation
            {
                Question = enriched.OriginalQuestion,
                Domain = enriched.Domain,
                Timestamp = enriched.EnrichmentTimestamp,
                // Event summary (compressed version of stats)
                EventSummary = new EventSummary
                {
                    TotalCount = enriched.Statistics?.TotalEvents ?? 0,
                    FailureCount = enriched.Statistics?.FailureCount ?? 0,
                    TimeSpan = enriched.Statistics?.TimeSpan ?? TimeSpan.Zero,
                    CriticalPath = enriched.CriticalPath ?? new List<string>()
                },
                // Clusters (metadata only, no full events)
                Clusters = enriched.Clusters.Select(c => new CompressedCluster
                {
                    Type = c.ClusterType,
                    Name = c.Name,
                    EventCount = c.CentralEvents.Count + c.RelatedEvents.Count,
                    KeyEvents = c.CentralEvents.Take(5).Select(CompressEvent).ToList(),
                    Severity = c.Severity
                }).ToList(),
                // Analysis results
                LocalAnalysis = new LocalAnalysisSummary
                {
                    ConfidenceScore = localResult.ConfidenceScore,
                    StrategyUsed = localResult.Strategy,
                    RootCause = localResult.Analysis?.RootCause,
                    MissingExpected = localResult.Analysis?.Missing ?? new List<string>(),
                    UnexpectedFound = localResult.Analysis?.Unexpected ?? new List<string>(),
                    BaselineDeviation = localResult.BaselineComparison?.DeviationPercentage,
                    IsAnomalous = localResult.BaselineComparison?.IsAnomalous ?? false
                },
                // Confidence indicators
                Confidence = enriched.ConfidenceIndicators,
                // Keep selected raw events for LLM context
                DetailedEvents = SelectEssentialEvents(enriched, localResult)
            };

            // Estimate payload size
            preprocessed.EstimatedSizeKB = EstimatePayloadSize(preprocessed);

            return preprocessed;
        }

        /// <summary>
        /// Null Operation and ProcessName become empty strings and a null Result becomes "SUCCESS",
        /// although the selection step counts a null Result as not equal to "SUCCESS" when choosing
        /// events.
        /// </summary>
        private CompressedEvent CompressEvent(SystemEvent evt)
        {
            return new CompressedEvent
            {
                Timestamp = evt.Timestamp,
                Type = evt.Type.ToString(),
                Operation = evt.Operation ?? "",
                ProcessName = evt.ProcessName ?? "",
                Path = CompressPath(evt.Path),
                Result = evt.Result ?? "SUCCESS",
                Duration = evt.Duration
            };
        }

        /// <summary>
        /// Null or empty paths come back unchanged, and the ordinal, case-sensitive replacements
        /// leave lowercase prefixes as they are. Example: "C:\Users\name\AppData\Local\app.dll"
        /// becomes "%users%\name%local%\app.dll", because the users prefix is replaced first and
        /// the AppData token takes the backslash before it.
        /// </summary>
        private string? CompressPath(string? path)
        {
            if (string.IsNullOrEmpty(path)) return path;

            // Compress common paths
            path = path.Replace("C:\\Windows\\System32\\", "%sys32%\\");
            path = path.Replace("C:\\Program Files\\", "%prog%\\");
            // "C:\Program Files (x86)\" has a space after "Files", so the plain Program Files
            // replacement above does not touch it and this one still matches.
            path = path.Replace("C:\\Program Files (x86)\\", "%prog86%\\");
            path = path.Replace("C:\\Users\\", "%users%\\");
            path = path.Replace("\\AppData\\Local\\", "%local%\\");
            path = path.Replace("\\AppData\\Roaming\\", "%roaming%\\");

            return path;
        }

        /// <summary>
        /// Draws only on anchor events and cluster central events; related events are never
        /// included. The passes overlap, so one event can be added several times; DistinctBy on Id
        /// keeps the first copy and the stable OrderBy then sorts by timestamp before compression.
        /// </summary>
        private List<CompressedEvent> SelectEssentialEvents(
            EnrichedEventCollection enriched,
            CorrelationResult localResult)
        {
            var essential = new List<SystemEvent>();

            // Add anchor events (always essential)
            essential.AddRange(localResult.AnchorEvents);

            // Add failure events (critical for analysis)
            foreach (var cluster in enriched.Clusters)
            {
                // A null Result also differs from "SUCCESS", so events without a result are kept
                // here as failures.
                essential.AddRange(cluster.CentralEvents.Where(e => e.Result != "SUCCESS"));
            }

            // Add representative events from each cluster
            foreach (var cluster in enriched.Clusters)
            {
                if (cluster.CentralEvents.Any())
                {
                    // Sorting first makes Last() the latest event, both for the whole cluster and
                    // per group, because GroupBy keeps source order inside each group.
                    var sorted = cluster.CentralEvents.OrderBy(e => e.Timestamp).ToList();

                    switch (cluster.ClusterType)
                    {
                        case ClusterType.ProcessChain:
                        case ClusterType.DependencyLoading:
                            // Per process, add the slowest and the last event
                            foreach (var group in sorted.GroupBy(e => e.ProcessName ?? "unknown",
                                System.StringComparer.OrdinalIgnoreCase))
                            {
                                // Process names group case-insensitively, with null as "unknown".
                                // A null Duration counts as 0 and OrderByDescending is stable, so
                                // ties go to the earliest event; for durations 5, null and 12 the
                                // event with 12 is picked. In a one-event group both picks are the
                                // same event, which deduplication later collapses.
                                essential.Add(group.OrderByDescending(e => e.Duration ?? 0).First());
                                essential.Add(group.Last());
                            }
                            break;
                        default:
                            // Add first and last for other clusters
                            essential.Add(sorted.First());
                            essential.Add(sorted.Last());
                            break;
                    }
                }
            }

            // Add all events from process chain clusters
            foreach (var cluster in enriched.Clusters.Where(c => c.ClusterType == ClusterType.ProcessChain))
            {
                essential.AddRange(cluster.CentralEvents);
            }

            // Add memory events
            essential.AddRange(enriched.Clusters.SelectMany(c => c.CentralEvents).Where(e => e.Type == EventType.Memory));

            // Remove duplicates and convert to compressed
            return essential
                .DistinctBy(e => e.Id)
                .OrderBy(e => e.Timestamp)
                .Select(CompressEvent)
                .ToList();
        }

        /// <summary>
        /// Gives a rough figure, not a measured serialization: two bytes per question character,
        /// 200 per cluster, 150 per detailed event and 1000 fixed. Example: a 50-character
        /// question, 3 clusters and 20 events give 100 + 600 + 3000 + 1000 = 4700 bytes, about 4.59
        /// KB.
        /// </summary>
        private double EstimatePayloadSize(PreprocessedCorrelation preprocessed)
        {
            // Rough estimation in KB
            var estimatedBytes = 0L;
            estimatedBytes += preprocessed.Question.Length * 2; // Unicode
            estimatedBytes += preprocessed.Clusters.Count * 200; // Rough per-cluster estimate
            estimatedBytes += preprocessed.DetailedEvents.Count * 150; // Per detailed event
            estimatedBytes += 1000; // Overhead

            return estimatedBytes / 1024.0;
        }
    }

    /// <summary>
    /// Final preprocessed correlation ready for transmission
    /// </summary>
    public class PreprocessedCorrelation
    {
        public string Question { get; set; } = "";
        public QuestionDomain Domain { get; set; }
        public DateTime Timestamp { get; set; }
        public EventSummary EventSummary { get; set; } = new EventSummary();
        public List<CompressedCluster> Clusters { get; set; } = new List<CompressedCluster>();
        public LocalAnalysisSummary LocalAnalysis { get; set; } = new LocalAnalysisSummary();
        public CorrelationConfidence? Confidence { get; set; }
        public List<CompressedEvent> DetailedEvents { get; set; } = new List<CompressedEvent>();
        public double EstimatedSizeKB { get; set; }
    }

    public class EventSummary
    {
        public int TotalCount { get; set; }
        public int FailureCount { get; set; }
        public TimeSpan TimeSpan { get; set; }
        public List<string> CriticalPath { get; set; } = new List<string>();
    }

    public class CompressedCluster
    {
        public ClusterType Type { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Central plus related events of the source cluster, so it can far exceed the at most five
        /// KeyEvents.
        /// </summary>
        public int EventCount { get; set; }
        public List<CompressedEvent> KeyEvents { get; set; } = new List<CompressedEvent>();
        public string? Severity { get; set; }
    }

    public class CompressedEvent
    {
        public DateTime Timestamp { get; set; }
        public string Type { get; set; } = "";
        public string Operation { get; set; } = "";
        public string ProcessName { get; set; } = "";
        public string Result { get; set; } = "";
        public string? Path { get; set; }
        public int? Duration { get; set; }
    }

    public class LocalAnalysisSummary
    {
        public double ConfidenceScore { get; set; }
        public string StrategyUsed { get; set; } = "";
        public string? RootCause { get; set; }
        public List<string> MissingExpected { get; set; } = new List<string>();
        public List<string> UnexpectedFound { get; set; } = new List<string>();
        public double? BaselineDeviation { get; set; }
        public bool IsAnomalous { get; set; }
    }

    public class CorrelationConfidence
    {
        public double OverallScore { get; set; }
        public bool HasAnchorEvents { get; set; }
        /// <summary>
        /// True only when the analysis completion percentage is strictly above 75.
        /// </summary>
        public bool HasCompleteChain { get; set; }
        public bool HasBaselineData { get; set; }
        public List<string> UncertaintyFactors { get; set; } = new List<string>();
        /// <summary>
        /// Set by EventEnricher.AssessDataQuality from a 0 to 5 point score: 4 or more is
        /// Excellent, 3 Good, 2 Fair, anything lower Poor.
        /// </summary>
        public string DataQuality { get; set; } = ""; // "Poor", "Fair", "Good", "Excellent"
    }

    public class EnrichedEventCollection
    {
        public string OriginalQuestion { get; set; } = "";
        public QuestionDomain Domain { get; set; }
        /// <summary>
        /// EventEnricher stores the caller's cluster list itself, so changes to that list show
        /// here.
        /// </summary>
        public List<EventCluster> Clusters { get; set; } = new List<EventCluster>();
        public TimelineMetadata? Timeline { get; set; }
        public ProcessTreeNode? ProcessTree { get; set; }
        public EventStatistics? Statistics { get; set; }
        public CorrelationConfidence? ConfidenceIndicators { get; set; }
        public DateTime EnrichmentTimestamp { get; set; }
        public List<string> CriticalPath { get; set; } = new List<string>();
    }

    public class TimelineMetadata
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get; set; }
        public List<TimelineMarker> KeyMoments { get; set; } = new List<TimelineMarker>();
    }

    public class TimelineMarker
    {
        public DateTime Timestamp { get; set; }
        public string Label { get; set; } = "";
        /// <summary>
        /// Never negative, because StartTime is the minimum over the same events the markers come
        /// from.
        /// </summary>
        public TimeSpan OffsetFromStart { get; set; }
        public string Type { get; set; } = "";
    }

    public class ProcessTreeNode
    {
        public string ProcessName { get; set; } = "";
        public DateTime StartTime { get; set; }
        /// <summary>
        /// BuildProcessTree fills this only one level deep: each later process event becomes a
        /// direct child of the first.
        /// </summary>
        public List<ProcessTreeNode> Children { get; set; } = new List<ProcessTreeNode>();
    }
}
