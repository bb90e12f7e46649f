/*
 * Turns a preprocessed correlation of event clusters into one SemanticAnalysis record of text and
 * scores. Analyze runs fixed steps: IntentRecognizer matches the question against keyword lists,
 * CausalityDetector orders clusters by their earliest key event and finds the first failing stage,
 * AnomalyScorer averages up to four factor scores, and private helpers write the behavior,
 * expected-behavior, pattern and suggestion strings. Investigation suggestions are built last
 * because they read the anomaly score already stored on the analysis. The NaturalLanguageSummary
 * properties on the result then join these pieces into one newline-separated text.
 */
using JalnoLia.Core.Models;
using Serilog;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Advanced semantic analysis for ETW events.
/// 
/// Adds:
/// 1. Intent Recognition - Understand user's goal, not just symptom
/// 2. Causality Detection - Understand cause-effect relationships
/// 3. Anomaly Scoring - Distinguish unusual from normal
/// 4. Natural Language Context - Enable better LLM reasoning
/// 5. Temporal Narrative - Build story of what happened
/// </summary>
public class SemanticEventAnalyzer
{
    private readonly ILogger _logger;
    /// <summary>
    /// None of the three helpers keeps state between calls in the shown code, so one analyzer
    /// instance can run Analyze repeatedly.
    /// </summary>
    private readonly IntentRecognizer _intentRecognizer;
    private readonly CausalityDetector _causalityDetector;
    private readonly AnomalyScorer _anomalyScorer;
    
    /// <summary>
    /// Only the logger comes from the caller; the three helpers are created here and, being
    /// readonly, are never replaced afterwards.
    /// </summary>
    public SemanticEventAnalyzer(ILogger logger)
    {
        _logger = logger;
        _intentRecognizer = new IntentRecognizer();
        _causalityDetector = new CausalityDetector();
        _anomalyScorer = new AnomalyScorer();
    }
    
    /// <summary>
    /// Perform complete semantic analysis with intent recognition, causality, and anomaly scoring
    /// </summary>
    public SemanticAnalysis Analyze(PreprocessedCorrelation preprocessed, List<SystemEvent> allEvents)
    {
        // Timestamp records when the analysis ran, in UTC, not when the captured events happened.
        var analysis = new SemanticAnalysis
        {
            Timestamp = DateTime.UtcNow
        };
        
        // 1. Intent Recognition - What was the user trying to do?
        analysis.UserIntent = _intentRecognizer.RecognizeIntent(
            preprocessed.Question, 
            preprocessed.Domain,
            preprocessed.Clusters);
        
        // 2. Build human-readable behavior description
        analysis.SystemBehavior = DescribeSystemBehavior(preprocessed);
        
        // 3. Causality Analysis - What caused what?
        analysis.CausalChain = _causalityDetector.BuildCausalChain(
            preprocessed.Clusters,
            allEvents);
        
        // 4. Anomaly Scoring - How unusual is this?
        analysis.AnomalyScore = _anomalyScorer.ScoreAnomaly(preprocessed, allEvents);
        
        // 5. Find similar known patterns
        analysis.SimilarPatterns = FindSimilarKnownPatterns(preprocessed);
        
        // 6. Describe what was expected to happen
        analysis.ExpectedBehavior = DescribeExpectedBehavior(preprocessed.LocalAnalysis);
        
        // 7. Build troubleshooting suggestions
        analysis.InvestigationAreas = SuggestInvestigationAreas(preprocessed, analysis);
        
        return analysis;
    }
    
    /// <summary>
    /// Builds an arrow-joined sentence from at most four parts: the first Anchor cluster's name,
    /// the first ProcessChain cluster's process names, the first failing event of the first Failure
    /// cluster (or a completion note), and the duration. Example: anchor "Click", a process chain
    /// with notepad.exe twice, no Failure cluster and a 1.5 s span give "User triggered: Click →
    /// Started: notepad.exe → Completed without errors → Duration: 1.50s".
    /// </summary>
    private string DescribeSystemBehavior(PreprocessedCorrelation preprocessed)
    {
        var parts = new List<string>();
        
        // User trigger
        var anchor = preprocessed.Clusters.FirstOrDefault(c => c.Type == ClusterType.Anchor);
        if (anchor != null)
            parts.Add($"User triggered: {anchor.Name}");
        
        // Process behavior
        var processChain = preprocessed.Clusters.FirstOrDefault(c => c.Type == ClusterType.ProcessChain);
        if (processChain != null)
        {
            // Distinct keeps the order of first appearance, so repeated names are listed once;
            // null or empty names are dropped afterwards.
            var processes = processChain.KeyEvents.Select(e => e.ProcessName).Distinct().Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (processes.Any())
                parts.Add($"Started: {string.Join(", ", processes)}");
        }
        
        // Failure behavior
        var failure = preprocessed.Clusters.FirstOrDefault(c => c.Type == ClusterType.Failure);
        // A Failure cluster whose key events all report SUCCESS adds no part at all; "Completed
        // without errors" is used only when no Failure cluster exists.
        if (failure != null)
        {
            var errors = failure.KeyEvents.Where(e => e.Result != "SUCCESS").ToList();
            if (errors.Any())
                parts.Add($"Failed at: {errors.First().Operation} ({errors.First().Result})");
        }
        else
        {
            parts.Add("Completed without errors");
        }
        
        // A zero or negative span is left out rather than printed as a duration.
        if (preprocessed.EventSummary.TimeSpan > TimeSpan.Zero)
            parts.Add($"Duration: {preprocessed.EventSummary.TimeSpan.TotalSeconds:F2}s");
        
        return string.Join(" → ", parts);
    }
    
    /// <summary>
    /// Names at most the first three missing items; the full count appears in
    /// SuggestInvestigationAreas and the anomaly reasons.
    /// </summary>
    private string DescribeExpectedBehavior(LocalAnalysisSummary localAnalysis)
    {
        if (localAnalysis.MissingExpected.Any())
            return $"Expected to see: {string.Join(", ", localAnalysis.MissingExpected.Take(3))}";
        
        return "System behavior matched expected pattern";
    }
    
    /// <summary>
    /// Each check is independent, so the list holds zero to five hints in this fixed order. It
    /// reads analysis.AnomalyScore, which Analyze sets before calling this method.
    /// </summary>
    private List<string> SuggestInvestigationAreas(PreprocessedCorrelation preprocessed, SemanticAnalysis analysis)
    {
        var suggestions = new List<string>();
        
        // High failure rate
        if (preprocessed.EventSummary.TotalCount > 0)
        {
            // Example: 3 failures out of 10 events give 0.3, which passes the test below and is
            // printed rounded to a whole percent by the P0 format.
            var failureRate = (double)preprocessed.EventSummary.FailureCount / preprocessed.EventSummary.TotalCount;
            // The threshold here is 0.2, lower than the 0.3 the anomaly scorer uses for its reason
            // text, so a 25% rate produces this hint but no anomaly reason.
            if (failureRate > 0.2)
                suggestions.Add($"High failure rate ({failureRate:P0}) - investigate permission issues");
        }
        
        // Missing expected events
        if (preprocessed.LocalAnalysis.MissingExpected.Any())
            suggestions.Add($"Missing {preprocessed.LocalAnalysis.MissingExpected.Count} expected steps - check dependencies");
        
        // Baseline deviation
        if (preprocessed.LocalAnalysis.BaselineDeviation.HasValue)
        {
            // The deviation is compared by magnitude, so both -60 and +60 qualify, while the
            // printed value keeps its sign.
            if (Math.Abs(preprocessed.LocalAnalysis.BaselineDeviation.Value) > 50)
                suggestions.Add($"Performance deviation ({preprocessed.LocalAnalysis.BaselineDeviation:F0}%) - investigate resource contention");
        }
        
        // Anomaly detected
        if (analysis.AnomalyScore?.OverallScore > 0.7)
            suggestions.Add("Unusual event pattern detected - compare with successful runs");
        
        // Low confidence
        if (preprocessed.Confidence?.OverallScore < 0.5)
            suggestions.Add("Low correlation confidence - may need more event capture during issue reproduction");
        
        return suggestions;
    }
    
    /// <summary>
    /// Collects the distinct Result strings of key events in every Failure cluster, including
    /// SUCCESS results, and maps each to at most one pattern text. A span over 10 seconds adds the
    /// slow-startup entry whether or not anything failed.
    /// </summary>
    private List<string> FindSimilarKnownPatterns(PreprocessedCorrelation preprocessed)
    {
        var patterns = new List<string>();
        
        // Simple pattern matching against common failures
        var failureEvents = preprocessed.Clusters
            .Where(c => c.Type == ClusterType.Failure)
            .SelectMany(c => c.KeyEvents)
            .Select(e => e.Result)
            .Distinct()
            .ToList();
        
        foreach (var failure in failureEvents)
        {
            // Branches are tried in order and the first case-insensitive substring match wins.
            // Only the results are de-duplicated, so two different results both containing
            // ACCESS_DENIED add the same pattern text twice.
            if (failure.Contains("ACCESS_DENIED", StringComparison.OrdinalIgnoreCase))
                patterns.Add("Permission issue pattern (similar to UAC elevation problems)");
            else if (failure.Contains("NOT_FOUND", StringComparison.OrdinalIgnoreCase))
                patterns.Add("Missing file pattern (similar to broken shortcuts or moved files)");
            else if (failure.Contains("TIMEOUT", StringComparison.OrdinalIgnoreCase))
                patterns.Add("Network timeout pattern (similar to firewall blocks or slow connections)");
            else if (failure.Contains("SHARING_VIOLATION", StringComparison.OrdinalIgnoreCase))
                patterns.Add("File locking pattern (similar to antivirus interference)");
        }
        
        // Check for hang patterns
        if (preprocessed.EventSummary.TimeSpan > TimeSpan.FromSeconds(10))
            patterns.Add("Slow startup pattern (similar to disk I/O bottlenecks)");
        
        return patterns;
    }
}

/// <summary>
/// Infers user's intent from their question and event patterns.
/// </summary>
public class IntentRecognizer
{
    /// <summary>
    /// Keys are intent names and values are lowercase substrings searched for in the lowercased
    /// question, so "run" also matches inside "running".
    /// </summary>
    private static readonly Dictionary<string, List<string>> IntentKeywords = new()
    {
        ["launch_application"] = new List<string> { "start", "open", "launch", "run", "click", "shortcut" },
        ["install_software"] = new List<string> { "install", "setup", "msi", "installer" },
        ["access_file"] = new List<string> { "open file", "access", "read", "edit" },
        ["network_connect"] = new List<string> { "connect", "network", "internet", "url", "download" },
        ["troubleshoot_crash"] = new List<string> { "crash", "crashed", "terminated", "stopped working", "freeze" },
        ["troubleshoot_slow"] = new List<string> { "slow", "hang", "laggy", "stuck", "freeze" }
    };

    /// <summary>
    /// Keyword matching sets PrimaryIntent with a fixed 0.8 confidence, the domain picks a fixed
    /// context sentence, and ExtractTargetEntity picks a target. With no keyword match
    /// PrimaryIntent keeps "unknown" and Confidence stays 0.
    /// </summary>
    public UserIntent RecognizeIntent(string question, QuestionDomain domain, List<CompressedCluster> clusters)
    {
        var intent = new UserIntent
        {
            OriginalQuestion = question,
            Domain = domain
        };

        // Check for keyword matches
        var lowerQuestion = question.ToLower();
        foreach (var (primaryIntent, keywords) in IntentKeywords)
        {
            // The first intent with any matching keyword wins and the loop stops, so a question
            // matching several lists gets only one intent.
            if (keywords.Any(keyword => lowerQuestion.Contains(keyword)))
            {
                intent.PrimaryIntent = primaryIntent;
                intent.Confidence = 0.8;
                break;
            }
        }

        // Describe the context of the question domain
        intent.DomainSpecificContext = domain switch
        {
            QuestionDomain.ShortcutLaunch => "User attempting to launch application via desktop/taskbar shortcut",
            QuestionDomain.ApplicationCrash => "User investigating why application terminated unexpectedly",
            QuestionDomain.Performance => "User investigating slowness or responsiveness issues",
            QuestionDomain.NetworkFailure => "User investigating connectivity or data transfer problems",
            QuestionDomain.FileAccessDenied => "User investigating file permission or access problems",
            _ => "General system troubleshooting"
        };

        // Extract target entity (what are they trying to use?)
        intent.TargetEntity = ExtractTargetEntity(question, clusters);

        return intent;
    }

    /// <summary>
    /// A process name from the first key event of the first ProcessChain cluster takes precedence;
    /// the question is scanned only when that name is missing or empty.
    /// </summary>
    private string ExtractTargetEntity(string question, List<CompressedCluster> clusters)
    {
        // Look for process names in process clusters
        var processCluster = clusters.FirstOrDefault(c => c.Type == ClusterType.ProcessChain);
        if (processCluster != null && processCluster.KeyEvents.Any())
        {
            // Every ".exe" occurrence is removed regardless of case, so "Notepad.EXE" becomes
            // "Notepad".
            var processName = processCluster.KeyEvents.First().ProcessName;
            if (!string.IsNullOrEmpty(processName))
                return processName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
        }

        // Look for capitalized words in question (likely app names)
        var words = question.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            // Example: "Why does Outlook crash" returns "Outlook"; words of three letters or fewer
            // already fail the length test. Words keep attached punctuation, so "Outlook?" would
            // be returned with its question mark, and the stop list is compared case-sensitively.
            if (word.Length > 3 && char.IsUpper(word[0]) &&
                !(new[] { "Why", "What", "How", "When", "Where", "The" }).Contains(word))
            {
                return word;
            }
        }

        // Returned when neither the process chain nor the question yields a candidate.
        return "Unknown";
    }
}

/// <summary>
/// Detects causal relationships between event clusters.
/// 
/// Example:
/// Cluster A (Anchor): User clicked shortcut
/// → Cluster B (ProcessChain): Started shortcut.exe
/// → Cluster C (Failure): File not found
/// → Result: Process terminated
/// 
/// Causality = A caused B which caused C which caused termination
/// </summary>
public class CausalityDetector
{
    /// <summary>
    /// Clusters without key events sort last through DateTime.MaxValue and are skipped, so they
    /// never become stages. OrderBy is stable, so clusters that start at the same moment keep their
    /// input order.
    /// </summary>
    public CausalChain BuildCausalChain(
        List<CompressedCluster> clusters,
        List<SystemEvent> allEvents)
    {
        var chain = new CausalChain();

        // Order clusters by logical sequence
        var orderedClusters = clusters.OrderBy(c =>
            c.KeyEvents.Any() ? c.KeyEvents.Min(e => e.Timestamp) : DateTime.MaxValue).ToList();

        foreach (var cluster in orderedClusters)
        {
            if (cluster.KeyEvents.Any())
            {
                // A stage succeeds only when every key event's Result is exactly "SUCCESS",
                // compared case-sensitively. Its KeyEvent is the first failing event, or the first
                // event when none failed.
                chain.Stages.Add(new CausalStage
                {
                    Name = cluster.Name,
                    Type = cluster.Type,
                    Timestamp = cluster.KeyEvents.Min(e => e.Timestamp),
                    Success = !cluster.KeyEvents.Any(e => e.Result != "SUCCESS"),
                    KeyEvent = cluster.KeyEvents.FirstOrDefault(e => e.Result != "SUCCESS") ?? cluster.KeyEvents.First()
                });
            }
        }

        // Detect break point in chain
        var breakPoint = chain.Stages.FirstOrDefault(s => !s.Success);
        // Only the earliest failing stage is recorded; later failures remain visible only in
        // Stages.
        if (breakPoint != null)
        {
            chain.BreakPoint = breakPoint.Name;
            var breakIndex = chain.Stages.IndexOf(breakPoint);
            // When the break is the first stage there is no predecessor, and LastSuccessfulStage
            // stays null.
            if (breakIndex > 0)
            {
                chain.LastSuccessfulStage = chain.Stages[breakIndex - 1].Name;
            }
            // FailureReason comes from the stage's key event, its first failing one.
            chain.FailureReason = breakPoint.KeyEvent.Result;
        }

        // Calculate duration for each stage
        for (int i = 0; i < chain.Stages.Count - 1; i++)
        {
            // Each stage's Duration is the gap to the next stage's start. Stages at t=0 s and t=2
            // s give the first one 2 s, while the last stage keeps TimeSpan.Zero because nothing
            // follows it.
            chain.Stages[i].Duration = chain.Stages[i + 1].Timestamp - chain.Stages[i].Timestamp;
        }

        return chain;
    }
}

/// <summary>
/// A null BreakPoint is what marks a chain in which no stage failed.
/// </summary>
public class CausalChain
{
    public List<CausalStage> Stages { get; set; } = new();
    public string? BreakPoint { get; set; }
    public string? LastSuccessfulStage { get; set; }
    public string? FailureReason { get; set; }
    
    public string Summary
    {
        get
        {
            if (BreakPoint == null)
                return $"Chain completed successfully through {Stages.Count} stages";
            
            return $"Chain broke at '{BreakPoint}' after '{LastSuccessfulStage}'. Reason: {FailureReason}";
        }
    }
}

/// <summary>
/// One cluster reduced to its start time, pass/fail flag and representative event. The chain
/// builder fills in Duration afterwards.
/// </summary>
public class CausalStage
{
    public string Name { get; set; } = "";
    public ClusterType Type { get; set; }
    public DateTime Timestamp { get; set; }
    public bool Success { get; set; }
    public CompressedEvent KeyEvent { get; set; } = new();
    public TimeSpan Duration { get; set; }
}

/// <summary>
/// Scores events for anomalies vs. noise.
/// 
/// Challenge: Not every FAILURE is an error. Some are expected and recoverable.
/// 
/// Example:
/// - Registry read fail for optional feature flag = NORMAL
/// - Access denied on critical file = ANOMALY
/// </summary>
public class AnomalyScorer
{
    /// <summary>
    /// Averages only the factors that apply, so one applicable factor decides the score alone.
    /// Example: 10 events with 4 failures (0.4) and 2 missing expected events (2/3 ≈ 0.67), with no
    /// baseline or unexpected data, give (0.4 + 0.67) / 2 ≈ 0.53, severity Medium.
    /// </summary>
    public AnomalyScore ScoreAnomaly(PreprocessedCorrelation preprocessed, List<SystemEvent> allEvents)
    {
        var score = new AnomalyScore();

        // Average the scores of the available factors
        var totalScore = 0.0;
        var factors = 0;

        // Factor 1: Failure rate compared to expected
        if (preprocessed.EventSummary.TotalCount > 0)
        {
            var failureRate = (double)preprocessed.EventSummary.FailureCount / preprocessed.EventSummary.TotalCount;
            score.FailureRateScore = failureRate;
            totalScore += failureRate;
            factors++;

            if (failureRate > 0.3)
                score.Reasons.Add($"High failure rate: {failureRate:P0}");
        }

        // Factor 2: Missing expected events
        if (preprocessed.LocalAnalysis.MissingExpected.Any())
        {
            // Three or more missing events reach the 1.0 cap; one missing event scores about 0.33.
            var missingScore = Math.Min(1.0, preprocessed.LocalAnalysis.MissingExpected.Count / 3.0);
            score.MissingEventsScore = missingScore;
            totalScore += missingScore;
            factors++;
            score.Reasons.Add($"Missing {preprocessed.LocalAnalysis.MissingExpected.Count} expected events");
        }

        // Factor 3: Baseline deviation
        if (preprocessed.LocalAnalysis.BaselineDeviation.HasValue)
        {
            var deviation = Math.Abs(preprocessed.LocalAnalysis.BaselineDeviation.Value);
            // A deviation of 100% or more reaches the 1.0 cap; -40 becomes 0.4.
            var deviationScore = Math.Min(1.0, deviation / 100.0);
            score.BaselineDeviationScore = deviationScore;
            totalScore += deviationScore;
            factors++;

            if (deviation > 50)
                score.Reasons.Add($"Large baseline deviation: {deviation:F0}%");
        }

        // Factor 4: Unexpected events
        if (preprocessed.LocalAnalysis.UnexpectedFound.Any())
        {
            // Five or more unexpected events reach the 1.0 cap; two score 0.4.
            var unexpectedScore = Math.Min(1.0, preprocessed.LocalAnalysis.UnexpectedFound.Count / 5.0);
            score.UnexpectedEventsScore = unexpectedScore;
            totalScore += unexpectedScore;
            factors++;
            score.Reasons.Add($"{preprocessed.LocalAnalysis.UnexpectedFound.Count} unexpected events");
        }

        // With no applicable factor the score is 0.0 and the severity is Low.
        score.OverallScore = factors > 0 ? totalScore / factors : 0.0;
        // Boundaries are inclusive, so exactly 0.7 is High and exactly 0.4 is Medium.
        score.Severity = score.OverallScore switch
        {
            >= 0.7 => "High",
            >= 0.4 => "Medium",
            _ => "Low"
        };

        return score;
    }
}

/// <summary>
/// A factor field left at 0 may mean that factor was not applied. Reasons holds only the texts the
/// factors added.
/// </summary>
public class AnomalyScore
{
    public double OverallScore { get; set; }
    public double FailureRateScore { get; set; }
    public double MissingEventsScore { get; set; }
    public double BaselineDeviationScore { get; set; }
    public double UnexpectedEventsScore { get; set; }
    public string Severity { get; set; } = "Low";
    public List<string> Reasons { get; set; } = new();
}

/// <summary>
/// Complete semantic analysis combining intent, causality, and anomalies
/// </summary>
public class SemanticAnalysis
{
    public DateTime Timestamp { get; set; }
    public UserIntent? UserIntent { get; set; }
    public string SystemBehavior { get; set; } = "";
    public string ExpectedBehavior { get; set; } = "";
    public CausalChain? CausalChain { get; set; }
    public AnomalyScore? AnomalyScore { get; set; }
    public List<string> SimilarPatterns { get; set; } = new();
    public List<string> InvestigationAreas { get; set; } = new();
    
    /// <summary>
    /// Natural language description of everything that happened and why it matters
    /// </summary>
    public string NaturalLanguageSummary
    {
        // Labeled lines are joined by newlines. USER INTENT, CAUSALITY and ANOMALY appear only
        // when their data is set, while WHAT HAPPENED and EXPECTED always appear, even when empty.
        get
        {
            var parts = new List<string>();

            if (UserIntent != null)
                parts.Add($"USER INTENT: {UserIntent.NaturalLanguageSummary}");

            parts.Add($"WHAT HAPPENED: {SystemBehavior}");

            if (CausalChain != null)
                parts.Add($"CAUSALITY: {CausalChain.Summary}");

            // This line needs a score above 0.5, above the 0.4 Medium floor, so a Medium score
            // between 0.4 and 0.5 is not shown. The reasons go on an indented second line.
            if (AnomalyScore?.OverallScore > 0.5)
            {
                parts.Add($"ANOMALY: {AnomalyScore.Severity} severity ({AnomalyScore.OverallScore:P0})");
                if (AnomalyScore.Reasons.Any())
                    parts.Add($"  - {string.Join(", ", AnomalyScore.Reasons)}");
            }

            parts.Add($"EXPECTED: {ExpectedBehavior}");

            if (InvestigationAreas.Any())
                parts.Add($"INVESTIGATE: {string.Join("; ", InvestigationAreas)}");

            return string.Join("\n", parts);
        }
    }
}

/// <summary>
/// User's recognized intent
/// </summary>
public class UserIntent
{
    public string OriginalQuestion { get; set; } = "";
    public string PrimaryIntent { get; set; } = "unknown";
    public double Confidence { get; set; }
    public QuestionDomain Domain { get; set; }
    public string DomainSpecificContext { get; set; } = "";
    public string TargetEntity { get; set; } = "";

    /// <summary>
    /// Example: "launch_application" with target "Outlook" reads "User wants to launch application
    /// Outlook. Context: ..."; with no keyword match it reads "User wants to unknown ...".
    /// </summary>
    public string NaturalLanguageSummary =>
        $"User wants to {PrimaryIntent.Replace('_', ' ')} {TargetEntity}. Context: {DomainSpecificContext}";
}

/// <summary>
/// Summary of event analysis
/// </summary>
public class EventStatistics
{
    public int TotalEvents { get; set; }
    public int FailureCount { get; set; }
    public int ProcessCount { get; set; }
    public int FileSystemCount { get; set; }
    public int RegistryCount { get; set; }
    public int NetworkCount { get; set; }
    public TimeSpan TimeSpan { get; set; }
    public int HighPriorityIssues { get; set; }
}
