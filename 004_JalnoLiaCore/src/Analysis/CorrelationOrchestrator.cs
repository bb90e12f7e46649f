/*
 * Turns a user question and a list of captured system events into one payload for server
 * transmission by running three analyzers in sequence: a local correlation engine, a preprocessor
 * that clusters and trims the events, and a semantic analyzer. Each analyzer is fed earlier
 * results. Statistics are then derived, a quality check reads them, and the AI context summary is
 * built last so it can draw on every earlier section. The three analyzers are created once per
 * orchestrator and share its logger. An exception in any stage is caught and recorded on the
 * payload rather than thrown, so callers check Success and ErrorMessage.
 */
using JalnoLia.Core.Models;
using Serilog;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Orchestrates complete correlation and preprocessing workflow.
/// Combines local correlation with server-side preparation.
/// </summary>
public class CorrelationOrchestrator
{
    /// <summary>
    /// Each stage helper is built once in the constructor with the same logger and reused by every
    /// call to PrepareForServerAsync.
    /// </summary>
    private readonly ILogger _logger;
    private readonly CorrelationEngine _correlationEngine;
    private readonly CorrelationPreprocessor _preprocessor;
    private readonly SemanticEventAnalyzer _semanticAnalyzer;

    public CorrelationOrchestrator(ILogger logger)
    {
        _logger = logger;
        _correlationEngine = new CorrelationEngine(logger);
        _preprocessor = new CorrelationPreprocessor(logger);
        _semanticAnalyzer = new SemanticEventAnalyzer(logger);
    }

    /// <summary>
    /// Complete correlation workflow ready for server transmission.
    /// </summary>
    /// <param name="userQuestion">User's question</param>
    /// <param name="rawEvents">All captured events</param>
    /// <returns>Server-ready analysis payload</returns>
    public async Task<ServerAnalysisPayload> PrepareForServerAsync(
        string userQuestion,
        List<SystemEvent> rawEvents)
    {
        // Each stage stores its output on the payload as soon as it finishes. If a later stage
        // throws, the sections already set stay on the returned payload and the rest stay null.
        _logger.Information("Starting correlation orchestration for: {Question}", userQuestion);
        _logger.Information("Raw event count: {Count}", rawEvents.Count);

        // CaptureTimestamp also serves as the start time for ProcessingTimeMs, so it is set before
        // any stage runs.
        var payload = new ServerAnalysisPayload
        {
            Question = userQuestion,
            CaptureTimestamp = DateTime.UtcNow,
            ClientVersion = "ET Ducky 1.0"
        };

        try
        {
            // Step 1: Run local correlation
            _logger.Information("Stage 1: Running local correlation engine...");
            var correlationResult = await _correlationEngine.AnalyzeAsync(userQuestion, rawEvents);
            payload.LocalCorrelation = correlationResult;

            // A failed correlation does not stop the run: the error becomes a warning and
            // preprocessing still receives the unsuccessful result.
            if (!correlationResult.Success)
            {
                _logger.Warning("Local correlation failed: {Error}", correlationResult.ErrorMessage);
                payload.Warnings.Add("Local correlation: " + correlationResult.ErrorMessage);
            }
            else
            {
                _logger.Information("Local correlation successful. Confidence: {Confidence:P0}", 
                    correlationResult.ConfidenceScore);
            }

            // Step 2: Preprocess for server
            _logger.Information("Stage 2: Preprocessing events...");
            // The preprocessor receives both the correlation result and the full raw list. Its
            // DetailedEvents count is what the statistics below treat as the filtered event count.
            var preprocessed = _preprocessor.PrepareForServerAnalysis(correlationResult, rawEvents);
            payload.PreprocessedData = preprocessed;

            _logger.Information("Preprocessing complete:");
            _logger.Information("  - Clusters: {ClusterCount}", preprocessed.Clusters.Count);
            _logger.Information("  - Essential events: {EventCount}", preprocessed.DetailedEvents.Count);
            _logger.Information("  - Estimated size: {Size:F1} KB", preprocessed.EstimatedSizeKB);
            _logger.Information("  - Compression ratio: {Ratio:F1}x", (double)rawEvents.Count / preprocessed.DetailedEvents.Count);

            // Step 3: Semantic analysis
            _logger.Information("Stage 3: Running semantic analysis...");
            // The semantic analyzer works from the preprocessed data plus the raw events, not from
            // the correlation result directly.
            var semanticAnalysis = _semanticAnalyzer.Analyze(preprocessed, rawEvents);
            payload.SemanticAnalysis = semanticAnalysis;

            _logger.Information("Semantic analysis complete:");
            _logger.Information("  - Intent: {Intent}", semanticAnalysis.UserIntent?.PrimaryIntent);
            _logger.Information("  - Anomaly score: {Score:P0}", semanticAnalysis.AnomalyScore?.OverallScore);
            _logger.Information("  - Investigation areas: {Count}", semanticAnalysis.InvestigationAreas.Count);

            // Step 6: Package statistics
            payload.Statistics = new PayloadStatistics
            {
                OriginalEventCount = rawEvents.Count,
                FilteredEventCount = preprocessed.DetailedEvents.Count,
                CompressionRatio = (double)rawEvents.Count / Math.Max(1, preprocessed.DetailedEvents.Count),
                ClusterCount = preprocessed.Clusters.Count,
                FailureCount = preprocessed.EventSummary.FailureCount,
                ProcessingTimeMs = (DateTime.UtcNow - payload.CaptureTimestamp).TotalMilliseconds,
                EstimatedPayloadSizeKB = preprocessed.EstimatedSizeKB
            };

            // Step 5: Quality assurance
            _logger.Information("Stage 5: Running quality check...");
            // The statistics block above must run before this call, because PerformQualityCheck
            // reads CompressionRatio from payload.Statistics. That ratio divides by Math.Max(1,
            // kept count), so 200 raw events with none kept gives 200 instead of a division by
            // zero. ProcessingTimeMs spans only from payload creation to that block, so it
            // excludes the quality check and AI context.
            var qualityCheck = PerformQualityCheck(payload, rawEvents.Count);
            payload.QualityCheck = qualityCheck;

            // Each issue is copied into Warnings with a "Quality: " prefix, so callers see it
            // without opening QualityCheck.
            if (!qualityCheck.IsAcceptable)
            {
                _logger.Warning("Quality check failed: {Issues}", string.Join(", ", qualityCheck.Issues));
                foreach (var issue in qualityCheck.Issues)
                {
                    payload.Warnings.Add("Quality: " + issue);
                }
            }

            // Step 4: Create AI context
            _logger.Information("Stage 4: Generating AI context...");
            // Runs after the quality check, so the summary built here includes its notes.
            payload.AIContext = GenerateAIContext(payload);

            // Success becomes true only when every stage has finished without throwing.
            payload.Success = true;
            _logger.Information("Orchestration complete. Ready for server transmission.");
            // The original size is estimated at 0.5 KB per raw event. For example, 1,000 events
            // give 500 KB, and a 50 KB payload then logs as a 90% reduction.
            _logger.Information("Final payload size: {Size:F1} KB (was {Original:F1} KB, {Reduction:P0} reduction)",
                payload.Statistics.EstimatedPayloadSizeKB,
                rawEvents.Count * 0.5, // ~0.5KB per event
                1 - (payload.Statistics.EstimatedPayloadSizeKB / (rawEvents.Count * 0.5)));
        }
        catch (Exception ex)
        {
            // Only the exception's Message reaches the payload; the full exception goes to the
            // log.
            _logger.Error(ex, "Orchestration failed");
            payload.Success = false;
            payload.ErrorMessage = "Processing error: " + ex.Message;
        }

        return payload;
    }

    /// <summary>
    /// Each sub-context is filled only when its source section exists, so a partly processed
    /// payload still yields a summary with nulls for the absent parts.
    /// </summary>
    private AIContextSummary GenerateAIContext(ServerAnalysisPayload payload)
    {
        var context = new AIContextSummary
        {
            UserQuestion = payload.Question,
            QuestionDomain = payload.PreprocessedData?.Domain.ToString() ?? "Unknown"
        };

        // Local diagnosis summary
        if (payload.LocalCorrelation?.Analysis != null)
        {
            // The missing and unexpected lists are assigned by reference from the correlation
            // analysis, not copied, so a change to either list shows in both.
            context.LocalDiagnosis = new LocalDiagnosisContext
            {
                ConfidenceLevel = payload.LocalCorrelation.ConfidenceScore,
                IdentifiedRootCause = payload.LocalCorrelation.Analysis.RootCause,
                BreakPoint = payload.LocalCorrelation.Analysis.BreakPoint,
                MissingExpectedSteps = payload.LocalCorrelation.Analysis.Missing,
                UnexpectedOccurrences = payload.LocalCorrelation.Analysis.Unexpected,
                CompletionPercentage = payload.LocalCorrelation.Analysis.CompletionPercentage
            };
        }

        // Semantic context
        if (payload.SemanticAnalysis != null)
        {
            // Absent semantic sub-results become empty strings, and a missing anomaly score
            // reports its severity as "Low".
            context.SemanticContext = new SemanticContext
            {
                UserIntent = payload.SemanticAnalysis.UserIntent?.NaturalLanguageSummary ?? "",
                SystemBehavior = payload.SemanticAnalysis.SystemBehavior,
                CausalChainSummary = payload.SemanticAnalysis.CausalChain?.Summary ?? "",
                AnomalySeverity = payload.SemanticAnalysis.AnomalyScore?.Severity ?? "Low",
                SuggestedInvestigation = payload.SemanticAnalysis.InvestigationAreas
            };
        }

        // Execution path summary
        if (payload.PreprocessedData?.EventSummary != null)
        {
            // For example, a critical path of A, B, C becomes "A → B → C"; an empty path yields an
            // empty string.
            context.ExecutionPath = string.Join(" → ", payload.PreprocessedData.EventSummary.CriticalPath);
        }

        // Confidence indicators
        if (payload.PreprocessedData?.Confidence != null)
        {
            var conf = payload.PreprocessedData.Confidence;
            context.DataQuality = new DataQualityContext
            {
                Quality = conf.DataQuality,
                HasCompleteEventChain = conf.HasCompleteChain,
                HasHistoricalBaseline = conf.HasBaselineData,
                UncertaintyFactors = conf.UncertaintyFactors
            };
        }

        // Natural language summary for AI
        context.NaturalLanguageSummary = BuildNaturalLanguageSummary(payload);

        return context;
    }

    /// <summary>
    /// Collects lines in a list and joins them with newlines. Empty entries become blank separator
    /// lines between the question, semantic summary, local analysis, quality notes and the closing
    /// request section.
    /// </summary>
    private string BuildNaturalLanguageSummary(ServerAnalysisPayload payload)
    {
        var summary = new List<string>();

        summary.Add("USER QUESTION: " + payload.Question);
        summary.Add("");

        if (payload.SemanticAnalysis != null)
        {
            summary.Add(payload.SemanticAnalysis.NaturalLanguageSummary);
            summary.Add("");
        }

        if (payload.LocalCorrelation?.Analysis != null)
        {
            summary.Add("LOCAL ANALYSIS:");
            // P0 shows the score as a whole percentage, so 0.734 prints as about 73 percent.
            summary.Add($"  Confidence: {payload.LocalCorrelation.ConfidenceScore:P0}");
            
            if (!string.IsNullOrEmpty(payload.LocalCorrelation.Analysis.RootCause))
            {
                summary.Add("  Finding: " + payload.LocalCorrelation.Analysis.RootCause);
            }

            if (payload.LocalCorrelation.Analysis.Missing.Any())
            {
                summary.Add("  Missing steps: " + string.Join(", ", payload.LocalCorrelation.Analysis.Missing));
            }
            summary.Add("");
        }

        if (payload.QualityCheck != null && !payload.QualityCheck.IsAcceptable)
        {
            summary.Add("DATA QUALITY NOTES:");
            foreach (var issue in payload.QualityCheck.Issues)
            {
                summary.Add("  - " + issue);
            }
            summary.Add("");
        }

        // Recommendations for AI
        summary.Add("AI ASSISTANCE NEEDED:");
        // This is a lifted comparison: with no LocalCorrelation it evaluates to false, so no
        // low-confidence line is added. A score of 0.45 adds the line; a score of 0.6 does not.
        if (payload.LocalCorrelation?.ConfidenceScore < 0.6)
        {
            summary.Add("  - Local analysis has low confidence, need deeper investigation");
        }
        // Comparing to true treats a null SemanticAnalysis as false, which sends it to the generic
        // request below.
        if (payload.SemanticAnalysis?.InvestigationAreas.Any() == true)
        {
            summary.Add("  - Please investigate:");
            foreach (var area in payload.SemanticAnalysis.InvestigationAreas)
            {
                summary.Add("    • " + area);
            }
        }
        else
        {
            summary.Add("  - Please provide expert analysis and recommendations");
        }

        return string.Join("\n", summary);
    }

    /// <summary>
    /// Tests the payload against fixed thresholds and records one message per issue. Severity is
    /// raised with Math.Max, so a milder later check never lowers a higher earlier one.
    /// </summary>
    private QualityCheckResult PerformQualityCheck(ServerAnalysisPayload payload, int originalEventCount)
    {
        var result = new QualityCheckResult { IsAcceptable = true };

        // Check if too few events captured
        if (originalEventCount < 10)
        {
            result.Issues.Add("Very few events captured (< 10) - may need longer capture window");
            result.Severity = Math.Max(result.Severity, 2);
        }

        // Check if no anchor events were found
        if (payload.LocalCorrelation?.AnchorEvents.Count == 0)
        {
            result.Issues.Add("No anchor events found - correlation may be unreliable");
            result.Severity = Math.Max(result.Severity, 2);
        }

        // Check if confidence is too low
        if (payload.LocalCorrelation?.ConfidenceScore < 0.3)
        {
            result.Issues.Add("Very low correlation confidence - results may be inaccurate");
            result.Severity = Math.Max(result.Severity, 2);
        }

        // Check for compression thresholds
        if (payload.Statistics?.CompressionRatio > 50)
        {
            result.Issues.Add($"High compression ratio ({payload.Statistics.CompressionRatio:F0}x) - some context may be lost");
            result.Severity = Math.Max(result.Severity, 1);
        }

        // Check for extreme failure rates (might indicate permission issues)
        if (payload.PreprocessedData?.EventSummary.TotalCount > 0 &&
            payload.PreprocessedData.EventSummary.FailureCount == payload.PreprocessedData.EventSummary.TotalCount)
        {
            result.Issues.Add("100% failure rate - may indicate permission or access issues");
            result.Severity = Math.Max(result.Severity, 1);
        }

        result.IsAcceptable = result.Severity < 3;
        return result;
    }
}

/// <summary>
/// Complete payload ready for server transmission.
/// </summary>
public class ServerAnalysisPayload
{
    /// <summary>
    /// Set true only at the end of a run that threw nothing. On failure, ErrorMessage carries the
    /// prefixed exception message.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string Question { get; set; } = "";
    public DateTime CaptureTimestamp { get; set; }
    public string ClientVersion { get; set; } = "";

    public CorrelationResult? LocalCorrelation { get; set; }
    public PreprocessedCorrelation? PreprocessedData { get; set; }
    public SemanticAnalysis? SemanticAnalysis { get; set; }
    public AIContextSummary? AIContext { get; set; }
    public QualityCheckResult? QualityCheck { get; set; }
    public PayloadStatistics? Statistics { get; set; }

    /// <summary>
    /// Accumulates correlation-failure and quality messages, each prefixed with its source.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// AI context summary for server-side processing.
/// </summary>
public class AIContextSummary
{
    public string UserQuestion { get; set; } = "";
    public string QuestionDomain { get; set; } = "";

    public LocalDiagnosisContext? LocalDiagnosis { get; set; }
    public SemanticContext? SemanticContext { get; set; }
    public DataQualityContext? DataQuality { get; set; }

    public string ExecutionPath { get; set; } = "";
    public string NaturalLanguageSummary { get; set; } = "";
}

/// <summary>
/// The local correlation findings in the shape sent to the AI; its values are passed through
/// unchanged from the correlation analysis.
/// </summary>
public class LocalDiagnosisContext
{
    public double ConfidenceLevel { get; set; }
    public string? IdentifiedRootCause { get; set; }
    public string? BreakPoint { get; set; }
    public List<string> MissingExpectedSteps { get; set; } = new();
    public List<string> UnexpectedOccurrences { get; set; } = new();
    public double CompletionPercentage { get; set; }
}

/// <summary>
/// A text-only view of the semantic analysis, where empty strings stand for absent sub-results.
/// </summary>
public class SemanticContext
{
    public string UserIntent { get; set; } = "";
    public string SystemBehavior { get; set; } = "";
    public string CausalChainSummary { get; set; } = "";
    public string AnomalySeverity { get; set; } = "";
    public List<string> SuggestedInvestigation { get; set; } = new();
}

public class DataQualityContext
{
    public string Quality { get; set; } = "";
    public bool HasCompleteEventChain { get; set; }
    public bool HasHistoricalBaseline { get; set; }
    public List<string> UncertaintyFactors { get; set; } = new();
}

public class QualityCheckResult
{
    public bool IsAcceptable { get; set; }
    public int Severity { get; set; } // 0-3
    public List<string> Issues { get; set; } = new();
}

/// <summary>
/// CompressionRatio is raw events per kept detailed event; for example, 1,000 raw and 40 kept gives
/// 25.
/// </summary>
public class PayloadStatistics
{
    public int OriginalEventCount { get; set; }
    public int FilteredEventCount { get; set; }
    public double CompressionRatio { get; set; }
    public int ClusterCount { get; set; }
    public int FailureCount { get; set; }
    public double ProcessingTimeMs { get; set; }
    public double EstimatedPayloadSizeKB { get; set; }
}
