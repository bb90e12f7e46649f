/*
 * Turns a batch of captured system events into one compact summary. CorrelateEventsAsync checks
 * two config gates and then runs the correlation engine over the whole list with a fixed query.
 * ConvertToSummary then maps the engine's result into a CorrelatedEventSummary with trimmed key
 * events and optional chain, baseline and dependency sections. The instance keeps two running
 * counters, advanced only after the engine reports success; the sequence number is stamped on each
 * summary and both are read by GetStats.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using JalnoLia.Agent.Analysis;
using JalnoLia.Agent.Models;
using JalnoLia.Core.Models;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Service that orchestrates event correlation
/// Takes raw ETW events and produces concise correlated summaries
/// Integrates with the comprehensive multi-stage correlation engine
/// </summary>
public class CorrelationService
{
    private readonly ILogger<CorrelationService> _logger;
    private readonly AgentConfig _config;
    private readonly CorrelationEngine _correlationEngine;
    /// <summary>
    /// Starts at 0, so the first successful summary carries sequence number 1; skipped or failed
    /// batches do not consume a number.
    /// </summary>
    private long _sequenceNumber = 0;
    /// <summary>
    /// Total of input events across successful correlations only, not across every call.
    /// </summary>
    private long _eventsProcessed = 0;

    public CorrelationService(
        ILogger<CorrelationService> logger,
        IOptions<AgentConfig> config,
        Serilog.ILogger serilogLogger)
    {
        _logger = logger;
        _config = config.Value;
        // The engine is given the Serilog logger passed in, not the Microsoft logger held in
        // _logger.
        _correlationEngine = new CorrelationEngine(serilogLogger);
    }

    /// <summary>
    /// Correlate raw ETW events into a concise summary
    /// </summary>
    public async Task<CorrelatedEventSummary?> CorrelateEventsAsync(
        List<SystemEvent> events,
        string agentId,
        string serverName)
    {
        // Null means "no summary" in every case here: correlation disabled, too few events, engine
        // failure, or any exception. Callers must handle it.
        if (!_config.EnableCorrelation)
        {
            _logger.LogDebug("Correlation disabled in config, skipping");
            return null;
        }

        // With MinimumEventsForCorrelation set to 5, a batch of 4 events returns null without
        // calling the engine.
        if (events.Count < _config.MinimumEventsForCorrelation)
        {
            _logger.LogDebug("Not enough events ({Count}) for correlation, minimum is {Min}",
                events.Count, _config.MinimumEventsForCorrelation);
            return null;
        }

        try
        {
            _logger.LogInformation("Correlating {Count} events...", events.Count);

            // Use the comprehensive correlation engine with a generic query
            var query = "What happened in the last time window?";
            // The engine gets the fixed generic query and the full event list; nothing is filtered
            // beforehand.
            var correlationResult = await _correlationEngine.AnalyzeAsync(query, events);

            if (!correlationResult.Success)
            {
                _logger.LogWarning("Correlation failed: {Error}", correlationResult.ErrorMessage);
                return null;
            }

            // Increment sequence number
            _sequenceNumber++;
            // The counters advance before ConvertToSummary runs. If conversion throws, the catch
            // returns null but the counters keep the new values.
            _eventsProcessed += events.Count;

            // Convert CorrelationResult to CorrelatedEventSummary
            var summary = ConvertToSummary(correlationResult, events, agentId, serverName);
            summary.SequenceNumber = _sequenceNumber;

            _logger.LogInformation(
                "✓ Correlated {EventCount} events → {KeyEvents} key events (confidence: {Confidence:P}, strategy: {Strategy})",
                events.Count, summary.KeyEventsIncluded, summary.ConfidenceScore, summary.CorrelationStrategy);

            // Log bandwidth savings
            var rawBandwidth = events.Count * 500; // Rough estimate: 500 bytes per event
            // Worked example: 100 events give 50,000 raw bytes; 10 key events give 2,000 bytes, so
            // savings = 100 × (1 − 2000/50000) = 96%. KeyEventsIncluded is the full correlated
            // count, not the 50-capped list. The figures are only logged.
            var correlatedBandwidth = summary.KeyEventsIncluded * 200; // Rough estimate: 200 bytes per key event
            var savings = 100.0 * (1.0 - (double)correlatedBandwidth / rawBandwidth);

            _logger.LogDebug(
                "Bandwidth: {RawKB} KB → {CorrKB} KB (saved {Savings:F1}%)",
                rawBandwidth / 1024.0, correlatedBandwidth / 1024.0, savings);

            return summary;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during event correlation");
            return null;
        }
    }

    /// <summary>
    /// Convert CorrelationResult from the analysis layer to our Agent model
    /// </summary>
    private CorrelatedEventSummary ConvertToSummary(
        JalnoLia.Agent.Analysis.CorrelationResult result,
        List<SystemEvent> allEvents,
        string agentId,
        string serverName)
    {
        // TotalEventsAnalyzed counts all input events, while KeyEventsIncluded counts everything
        // the engine correlated, even though KeyEvents below keeps at most the first 50. StartTime
        // and EndTime span the input events and fall back to the current UTC time when the list is
        // empty.
        var summary = new CorrelatedEventSummary
        {
            AgentId = agentId,
            ServerName = serverName,
            CorrelationTimestamp = DateTime.UtcNow,
            CorrelationStrategy = result.Strategy,
            ConfidenceScore = result.ConfidenceScore,
            TotalEventsAnalyzed = allEvents.Count,
            KeyEventsIncluded = result.CorrelatedEvents.Count,
            StartTime = allEvents.Any() ? allEvents.Min(e => e.Timestamp) : DateTime.UtcNow,
            EndTime = allEvents.Any() ? allEvents.Max(e => e.Timestamp) : DateTime.UtcNow
        };

        // Convert key events (only essential fields to save bandwidth)
        summary.KeyEvents = result.CorrelatedEvents
            .Take(50) // Limit to 50 key events max
            .Select((e, index) => new KeyEvent
            {
                Timestamp = e.Timestamp,
                EventType = e.Type.ToString(),
                Operation = e.Operation ?? "",
                ProcessName = e.ProcessName ?? "",
                ProcessId = e.ProcessId,
                Path = e.Path,
                Result = e.Result,
                Details = TruncateDetails(e.Details, 200), // Truncate for bandwidth
                IsAnchor = result.AnchorEvents.Contains(e),
                ImportanceScore = CalculateImportanceScore(e, index, result.AnchorEvents)
            })
            .ToList();

        // Add chain analysis if available
        if (result.Analysis != null)
        {
            // ChainName becomes "Unknown" when the engine produced an analysis but no expected
            // chain.
            summary.ChainAnalysis = new EventChainSummary
            {
                ChainName = result.ExpectedChain?.Name ?? "Unknown",
                ExpectedEventCount = result.Analysis.ExpectedEventCount,
                FoundEventCount = result.Analysis.FoundEventCount,
                CompletionPercentage = result.Analysis.CompletionPercentage,
                FoundSteps = result.Analysis.Found,
                MissingSteps = result.Analysis.Missing,
                UnexpectedSteps = result.Analysis.Unexpected,
                BreakPoint = result.Analysis.BreakPoint,
                RootCause = result.Analysis.RootCause
            };
        }

        // Add baseline comparison if available
        if (result.BaselineComparison != null)
        {
            summary.BaselineComparison = new BaselineComparisonSummary
            {
                EntityName = result.BaselineComparison.EntityName,
                DeviationPercentage = result.BaselineComparison.DeviationPercentage,
                IsAnomalous = result.BaselineComparison.IsAnomalous,
                AnomalyDescription = result.BaselineComparison.AnomalyDescription,
                MissingDependencies = result.BaselineComparison.MissingDependencies,
                UnexpectedDependencies = result.BaselineComparison.UnexpectedDependencies
            };
        }

        // Add dependency analysis if available
        if (result.DependencyGraph != null)
        {
            // TotalNodes and MissingNodes count every node, but the Nodes list keeps only missing
            // or required ones. For example, a present optional node is counted yet not listed.
            summary.Dependencies = new DependencyGraphSummary
            {
                RootEntity = result.DependencyGraph.RootEntity,
                TotalNodes = result.DependencyGraph.Nodes.Count,
                MissingNodes = result.DependencyGraph.Nodes.Count(n => !n.IsPresent),
                Nodes = result.DependencyGraph.Nodes
                    .Where(n => !n.IsPresent || n.IsRequired)
                    .Select(n => new DependencyNodeSummary
                    {
                        Name = n.Name,
                        Type = n.Type.ToString(),
                        IsRequired = n.IsRequired,
                        IsPresent = n.IsPresent,
                        ErrorReason = n.ErrorReason
                    })
                    .ToList()
            };
        }

        return summary;
    }

    /// <summary>
    /// Calculate importance score for an event (1-10 scale)
    /// </summary>
    private int CalculateImportanceScore(SystemEvent evt, int index, List<SystemEvent> anchorEvents)
    {
        // Anchor events get highest score
        if (anchorEvents.Contains(evt))
            return 10;

        // Earlier events get higher importance
        int score = 10 - (index / 5);

        // Errors/failures get boosted
        if (evt.Result?.Contains("error", StringComparison.OrdinalIgnoreCase) == true ||
            evt.Result?.Contains("fail", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Index scoring uses integer division, so indices 0–4 score 10, 5–9 score 9, and so
            // on. Index 12 scores 8, and a Result containing "Failed" lifts it to 10. Anchors
            // return 10 before this point.
            score = Math.Min(10, score + 2);
        }

        // Clamps to 1–10. Because callers pass at most 50 events, the index part alone bottoms out
        // at 1 for indices 45–49.
        return Math.Max(1, Math.Min(10, score));
    }

    /// <summary>
    /// Truncate details to save bandwidth
    /// </summary>
    private string TruncateDetails(string details, int maxLength)
    {
        // Null or empty details are returned unchanged, so a null stays null in the KeyEvent.
        if (string.IsNullOrEmpty(details))
            return details;

        if (details.Length <= maxLength)
            return details;

        // Output can be maxLength plus three characters. For example, 250 characters of details
        // become the first 200 followed by "...".
        return details.Substring(0, maxLength) + "...";
    }

    /// <summary>
    /// Get correlation statistics
    /// </summary>
    public (long totalCorrelations, long eventsProcessed) GetStats()
    {
        // Summaries made, and the events they were made from.
        return (_sequenceNumber, _eventsProcessed);
    }
}
