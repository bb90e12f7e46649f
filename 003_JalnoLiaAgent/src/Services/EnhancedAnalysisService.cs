/*
 * Answers a user's question about recorded system events with help from an AI chat backend. The
 * question and events first go through the correlation engine. Any conversation history is then
 * cut down by ConversationCompressor, and BuildEnrichedPrompt folds all of it into one long
 * markdown prompt. That prompt is posted as JSON to "/api/chat" on the injected HttpClient, and
 * the reply text is returned. A failed correlation, a non-success HTTP status and any exception in
 * the HTTP step all come back as plain strings rather than exceptions.
 */
using System.Net.Http.Json;
using System.Text;
using JalnoLia.Agent.Analysis;
using JalnoLia.Core.Models;
using Microsoft.Extensions.Logging;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Enhanced AI analysis service that performs event correlation
/// before sending context-aware prompts to the AI
/// </summary>
public class EnhancedAnalysisService
{
    private readonly CorrelationEngine _correlationEngine;
    private readonly HttpClient _httpClient;
    private readonly ILogger? _logger;
    private readonly ConversationCompressor _conversationCompressor;
    
    public EnhancedAnalysisService(
        CorrelationEngine correlationEngine,
        HttpClient httpClient,
        ILogger? logger = null)
    {
        _correlationEngine = correlationEngine;
        _httpClient = httpClient;
        _logger = logger;
        // The compressor is created here rather than injected; it holds only constants, so one
        // instance serves every call.
        _conversationCompressor = new ConversationCompressor();
    }
    
    /// <summary>
    /// Analyzes a user question with correlated events and sends an enriched prompt to AI
    /// </summary>
    public async Task<string> AnalyzeWithCorrelationAsync(
        string userQuestion,
        List<SystemEvent> events,
        string? authToken = null,
        List<ConversationMessage>? conversationHistory = null)
    {
        _logger?.LogInformation("Enhanced analysis for: {Question}", userQuestion);

        // Correlation runs before anything else, and a failed result returns its error text (or a
        // fallback) before any HTTP traffic. Exceptions thrown by AnalyzeAsync are outside the try
        // block below and reach the caller.
        var correlation = await _correlationEngine.AnalyzeAsync(userQuestion, events);
        
        if (!correlation.Success)
        {
            _logger?.LogWarning("Correlation failed: {Error}", correlation.ErrorMessage);
            return correlation.ErrorMessage ?? "Unable to correlate events for this question.";
        }
        
        // The P format shows the fraction as a percentage, so a confidence of 0.82 is logged as
        // about "82.00 %", depending on culture.
        _logger?.LogInformation("Correlation succeeded with confidence: {Confidence:P}", correlation.ConfidenceScore);
        
        // Compress conversation history if needed
        var compressedHistory = conversationHistory != null && conversationHistory.Any()
            ? _conversationCompressor.Compress(conversationHistory)
            : conversationHistory;
        
        // Build enriched prompt with correlation context and conversation history
        var enrichedPrompt = BuildEnrichedPrompt(userQuestion, correlation, compressedHistory);
        
        // History is now null, empty, or at most 11 messages (the last 10 plus an optional
        // summary), so prompt size depends mostly on the correlation content.
        _logger?.LogDebug("Sending enriched prompt to AI ({CharCount} chars)", enrichedPrompt.Length);
        
        // Send to AI service
        try
        {
            // The relative URI is resolved against the HttpClient's BaseAddress; without one,
            // SendAsync throws InvalidOperationException, which the catch below turns into an
            // error string.
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/chat");
            
            // Add auth token if provided
            if (!string.IsNullOrEmpty(authToken))
            {
                // Headers.Add validates the value, so a malformed token throws here and ends in
                // the catch block's message.
                request.Headers.Add("Authorization", $"Bearer {authToken}");
            }
            
            // Send as JSON object with "message" property (backend expects this format)
            var requestBody = new { message = enrichedPrompt };
            // JsonContent.Create serializes the anonymous object, producing a body of the form
            // {"message": "<prompt>"}.
            request.Content = JsonContent.Create(requestBody);
            
            using var response = await _httpClient.SendAsync(request);
            
            // The error body is read only for the log; the caller receives just the status code in
            // the returned text.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger?.LogError("AI request failed: {StatusCode} - {Error}", response.StatusCode, error);
                return $"AI analysis failed: {response.StatusCode}";
            }
            
            // ReadFromJsonAsync uses web defaults, which match property names case-insensitively,
            // so a "response" field fills Response; a null result or missing field gives the
            // fallback text.
            var result = await response.Content.ReadFromJsonAsync<ChatResponse>();
            return result?.Response ?? "No response from AI";
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and JSON errors all land here, so callers get success and
            // failure alike as plain text.
            _logger?.LogError(ex, "Failed to get AI response");
            return $"Error communicating with AI service: {ex.Message}";
        }
    }
    
    /// <summary>
    /// Builds an enriched prompt with correlation context that guides AI to use ALL information
    /// </summary>
    private string BuildEnrichedPrompt(string originalQuestion, CorrelationResult correlation, List<ConversationMessage>? conversationHistory)
    {
        // Sections are appended in a fixed order. The question, confidence, correlation core,
        // event sample and output contract always appear; every other section is skipped when its
        // data is null or empty.
        var sb = new StringBuilder();

        // ---------- 1. Conversation history (oldest -> newest, as compressed: last 10 max after any summary) ----------
        if (conversationHistory != null && conversationHistory.Any())
        {
            _logger?.LogInformation("Including {Count} conversation messages in prompt", conversationHistory.Count);
            sb.AppendLine("# Conversation History");
            sb.AppendLine("You are having an ongoing conversation with the user. Use prior context when relevant.");
            sb.AppendLine();
            // History must be passed in chronological order (oldest -> newest)
            foreach (var msg in conversationHistory)
            {
                // The compressor's summary message has IsUser false, so it is rendered as an
                // Assistant line at the top of the history.
                sb.AppendLine(msg.IsUser ? $"**User**: {msg.Text}" : $"**Assistant**: {msg.Text}");
                sb.AppendLine();
            }
            sb.AppendLine("---");
            sb.AppendLine();
        }

        // ---------- 2. Current question + confidence ----------
        sb.AppendLine("# Current User Question");
        sb.AppendLine(originalQuestion);
        sb.AppendLine();
        sb.AppendLine("# Analysis Confidence");
        // P0 rounds to a whole percent, so 0.734 is printed as about "73 %".
        sb.AppendLine($"Confidence Score: {correlation.ConfidenceScore:P0}");
        if (correlation.UncertaintyReasons.Any())
            sb.AppendLine($"Uncertainty Factors: {string.Join(", ", correlation.UncertaintyReasons)}");
        sb.AppendLine();

        // ---------- 3. Correlation core ----------
        sb.AppendLine("# Correlation Analysis");
        // A null Context leaves "Domain: " with no value, while the primary entity falls back to
        // "unknown".
        sb.AppendLine($"Domain: {correlation.Context?.Domain}");
        sb.AppendLine($"Strategy Used: {correlation.Strategy}");
        sb.AppendLine($"Primary Entity: {correlation.Context?.PrimaryEntity ?? "unknown"}");
        // Secondary entities are listed only when the context is marked multi-entity and the list
        // is non-empty.
        if (correlation.Context?.IsMultiEntity == true && correlation.Context.SecondaryEntities.Any())
            sb.AppendLine($"Secondary Entities: {string.Join(", ", correlation.Context.SecondaryEntities)}");
        if (correlation.Context?.TemporalPattern != null)
            sb.AppendLine($"Temporal Pattern: {correlation.Context.TemporalPattern.Type} - {correlation.Context.TemporalPattern.Description}");
        sb.AppendLine();


        // ---------- 4. Baseline comparison (important when present / anomalous) ----------
        if (correlation.BaselineComparison != null)
        {
            sb.AppendLine("## Baseline Comparison");
            // Launch times are printed in seconds to one decimal, so a 2.345 s TimeSpan becomes
            // "2.3s".
            sb.AppendLine($"Normal Launch Time: {correlation.BaselineComparison.NormalLaunchTime.TotalSeconds:F1}s");
            sb.AppendLine($"Actual Launch Time: {correlation.BaselineComparison.ActualLaunchTime.TotalSeconds:F1}s");
            // The deviation is printed as given and rounded to a whole number, so 150.4 becomes
            // "150%".
            sb.AppendLine($"Deviation: {correlation.BaselineComparison.DeviationPercentage:F0}%");
            if (correlation.BaselineComparison.IsAnomalous)
                sb.AppendLine($"Anomaly Detected: {correlation.BaselineComparison.AnomalyDescription}");
            if (correlation.BaselineComparison.MissingDependencies.Any())
                sb.AppendLine($"Missing Dependencies: {string.Join(", ", correlation.BaselineComparison.MissingDependencies)}");
            if (correlation.BaselineComparison.UnexpectedDependencies.Any())
                sb.AppendLine($"Unexpected Dependencies: {string.Join(", ", correlation.BaselineComparison.UnexpectedDependencies)}");
            sb.AppendLine();
        }

        // ---------- 5. Dependency graph ----------
        if (correlation.DependencyGraph != null && correlation.DependencyGraph.Nodes.Any())
        {
            sb.AppendLine("## Dependency Graph");
            sb.AppendLine($"Root: {correlation.DependencyGraph.RootEntity}");
            sb.AppendLine("Dependencies:");
            // Only the first 10 nodes in graph order are shown, and nothing in the prompt says
            // that any were dropped.
            foreach (var dep in correlation.DependencyGraph.Nodes.Take(10))
            {
                var status = dep.IsPresent ? "Present" : "Missing";
                var req = dep.IsRequired ? "Required" : "Optional";
                var error = !string.IsNullOrEmpty(dep.ErrorReason) ? $" | Error: {dep.ErrorReason}" : "";
                // A node with IsPresent false, IsRequired true and an error reason renders as "-
                // Missing | <Type>: <Name> | Required | Error: <reason>".
                sb.AppendLine($"- {status} | {dep.Type}: {dep.Name} | {req}{error}");
            }
            sb.AppendLine();
        }

        // ---------- 6. Anchor events (starting points) ----------
        if (correlation.AnchorEvents.Any())
        {
            sb.AppendLine("## Anchor Events (Starting Points)");
            // Only the first three anchor events are included.
            foreach (var evt in correlation.AnchorEvents.Take(3))
            {
                sb.AppendLine($"- [{evt.Timestamp:HH:mm:ss.fff}] {evt.ProcessName} | {evt.Type} | {evt.Operation} | {evt.Path}");
            }
            sb.AppendLine();
        }

        // ---------- 7. Expected chain ----------
        if (correlation.ExpectedChain != null && correlation.ExpectedChain.Events.Any())
        {
            sb.AppendLine("## Expected Event Chain");
            foreach (var e in correlation.ExpectedChain.Events)
            {
                // Priority 1 maps to CRITICAL and 2 to IMPORTANT; every other value, including 0
                // or 3, is labelled OPTIONAL.
                var pri = e.Priority switch { 1 => "CRITICAL", 2 => "IMPORTANT", _ => "OPTIONAL" };
                sb.AppendLine($"- [{pri}] {e.Description}");
            }
            sb.AppendLine();
        }

        // ---------- 8. Expected vs found ----------
        if (correlation.Analysis != null)
        {
            sb.AppendLine("## What Was Found vs Expected");
            // The completion line is skipped when no events were expected, which avoids printing a
            // 0/0 ratio.
            if (correlation.Analysis.ExpectedEventCount > 0)
            {
                sb.AppendLine($"Event Chain Completion: {correlation.Analysis.CompletionPercentage:F0}% ({correlation.Analysis.FoundEventCount}/{correlation.Analysis.ExpectedEventCount} required events)");
                sb.AppendLine();
            }
            if (correlation.Analysis.Found.Any())
            {
                sb.AppendLine("Found:");
                foreach (var f in correlation.Analysis.Found) sb.AppendLine($"- {f}");
                sb.AppendLine();
            }
            if (correlation.Analysis.Missing.Any())
            {
                sb.AppendLine("Missing (expected but not observed):");
                foreach (var m in correlation.Analysis.Missing) sb.AppendLine($"- {m}");
                sb.AppendLine();
            }
            if (correlation.Analysis.Unexpected.Any())
            {
                sb.AppendLine("Unexpected Errors:");
                // Unexpected errors are capped at five, while the Found and Missing lists are
                // written in full.
                foreach (var u in correlation.Analysis.Unexpected.Take(5)) sb.AppendLine($"- {u}");
                sb.AppendLine();
            }
            if (!string.IsNullOrEmpty(correlation.Analysis.RootCause))
            {
                sb.AppendLine("## Preliminary Root Cause");
                sb.AppendLine(correlation.Analysis.RootCause);
                sb.AppendLine();
            }
            if (!string.IsNullOrEmpty(correlation.Analysis.BreakPoint))
            {
                sb.AppendLine($"Break Point: {correlation.Analysis.BreakPoint}");
                sb.AppendLine();
            }
        }

        // ---------- 9. Correlated events sample ----------
        sb.AppendLine("## Correlated Events (Time-Ordered Sample)");
        // This total counts every correlated event, while the list below holds only the filtered
        // sample.
        sb.AppendLine($"Total Correlated Events: {correlation.CorrelatedEvents.Count}");
        sb.AppendLine();

        // Include up to 50 notable events
        var sampledEvents = correlation.CorrelatedEvents
            .Where(e => e.Result != "SUCCESS" || e.Type == EventType.Process || e.Path?.Contains(".lnk", StringComparison.OrdinalIgnoreCase) == true || e.Path?.Contains(".dll", StringComparison.OrdinalIgnoreCase) == true)
            .Take(50)
            .ToList();

        // The sample keeps events whose Result is not exactly "SUCCESS", so null, empty or
        // differently cased results qualify. It also keeps Process events and paths containing
        // ".lnk" or ".dll" in any case. The first 50 matches are taken in the order
        // CorrelatedEvents already has.
        foreach (var evt in sampledEvents)
        {
            // A null or whitespace Result drops the "| Result=" part entirely rather than printing
            // an empty value.
            var resultPart = string.IsNullOrWhiteSpace(evt.Result) ? "" : $" | Result={evt.Result}";
            sb.AppendLine($"[{evt.Timestamp:HH:mm:ss.fff}] {evt.ProcessName} | {evt.Type} | {evt.Operation} | {evt.Path}{resultPart}");
        }
        sb.AppendLine();

        // ---------- 10. Instructions & response contract ----------
        sb.AppendLine("---");
        sb.AppendLine();
        // The contract tells the model which section headers to use and in what order.
        sb.AppendLine("OUTPUT CONTRACT (follow exactly):");
        sb.AppendLine("Use the exact section headers below, in the exact order. Do not add extra top-level sections.");
        sb.AppendLine();
        sb.AppendLine("# ETW Analysis Summary");
        sb.AppendLine("- 2 to 5 sentences.");
        sb.AppendLine("- Merge primary factors into this summary. No separate 'Primary Factors' section.");
        sb.AppendLine("- State what is happening now, whether it is normal vs concerning, and why (based on the correlated events).");
        sb.AppendLine();
        sb.AppendLine("# Recommended Steps");
        sb.AppendLine("- Provide 2 to 6 steps max.");
        sb.AppendLine("- Steps MUST appear immediately after the summary.");
        sb.AppendLine("- Each step MUST include these labeled subparts:");
        sb.AppendLine("  - Action");
        sb.AppendLine("  - Expected Impact");
        sb.AppendLine("  - Verification");
        sb.AppendLine("  - Rollback");
        sb.AppendLine("  - Best Practice");
        sb.AppendLine("- If no remediation is needed: say 'No immediate action required' and provide 1 to 2 safe verification steps anyway.");
        sb.AppendLine();
        sb.AppendLine("# Relevant Components");
        sb.AppendLine("- 3 to 6 bullets.");
        sb.AppendLine("- Only include components implied by the events or correlation analysis. Short technical definitions. No advice.");
        sb.AppendLine();
        sb.AppendLine("# Common Scenarios (optional)");
        sb.AppendLine("- Include only if it adds clarity. 1 to 3 bullets.");
        sb.AppendLine();
        sb.AppendLine("# Safety Notes & Anti-Patterns");
        sb.AppendLine("- 2 to 5 bullets of risky actions to avoid.");
        sb.AppendLine();
        sb.AppendLine("# Expected Outcome");
        sb.AppendLine("- 1 to 3 bullets describing realistic outcomes/timeframes.");
        sb.AppendLine();
        sb.AppendLine("# Follow-Up (optional)");
        sb.AppendLine("- Ask at most ONE question, only if it improves next-step diagnosis.");
        sb.AppendLine();
        sb.AppendLine("STYLE RULES:");
        sb.AppendLine("- Professional, concise, no emojis.");
        sb.AppendLine("- Prefer concrete paths/commands when appropriate.");
        sb.AppendLine("- Avoid speculation. If data is missing, say what and how to capture it.");
        sb.AppendLine("- If user references a prior numbered item (e.g., 'step 4'), use Conversation History to expand that specific item.");
        sb.AppendLine();
        // Only scores strictly below 0.5 add the low-confidence note, so 0.49 gets it and 0.5 does
        // not.
        if (correlation.ConfidenceScore < 0.5)
        {
            sb.AppendLine($"NOTE: Confidence is LOW ({correlation.ConfidenceScore:P0}).");
            sb.AppendLine("- Prefer safe verification steps, ask for reproduction with monitoring, and present multiple plausible causes if needed.");
            sb.AppendLine();
        }

        return sb.ToString();
    }
    
    /// <summary>
    /// Only the "response" field of the backend reply is read; other fields are ignored.
    /// </summary>
    private class ChatResponse
    {
        public string? Response { get; set; }
    }
}

/// <summary>
/// Represents a single message in conversation history
/// </summary>
public class ConversationMessage
{
    public bool IsUser { get; set; }
    public string Text { get; set; } = "";
    /// <summary>
    /// Timestamp is read only by the compressor, to date the summary message it inserts.
    /// </summary>
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Manages conversation history with truncation and summarization
/// </summary>
public class ConversationCompressor
{
    /// <summary>
    /// The two limits give three cases. Up to 10 messages pass through untouched. From 11 to 20,
    /// only the last 10 are kept and the rest are dropped without a summary. At 21 or more, the
    /// last 10 are kept with one summary message in front, giving 11.
    /// </summary>
    private const int MaxHistoryLength = 10;
    private const int SummaryThreshold = 20; // Start summarizing after this many messages
    
    /// <summary>
    /// Compresses conversation history by truncating and summarizing
    /// </summary>
    public List<ConversationMessage> Compress(List<ConversationMessage> history)
    {
        if (history.Count <= MaxHistoryLength)
        {
            // The caller's own list instance is returned here, not a copy, unlike the truncated
            // paths, which build new lists.
            return history;
        }
        
        // Keep the most recent messages
        var recentHistory = history.TakeLast(MaxHistoryLength).ToList();
        
        // If we have many messages, create a summary of the older ones
        if (history.Count > SummaryThreshold)
        {
            // Everything before the last 10 is summarized, so with 25 messages the first 15 feed
            // the summary.
            var oldHistory = history.Take(history.Count - MaxHistoryLength).ToList();
            // The summary takes the timestamp of the newest summarized message, so it still sorts
            // before the 10 kept messages.
            var summary = CreateSummary(oldHistory);
            
            // Insert summary at the beginning
            recentHistory.Insert(0, new ConversationMessage
            {
                Text = $"[Earlier conversation summary: {summary}]",
                IsUser = false,
                Timestamp = oldHistory.Last().Timestamp
            });
        }
        
        return recentHistory;
    }
    
    /// <summary>
    /// Creates a summary of older conversation messages
    /// </summary>
    private string CreateSummary(List<ConversationMessage> messages)
    {
        // Only user messages feed topic extraction; assistant replies do not contribute.
        var userQuestions = messages
            .Where(m => m.IsUser)
            .Select(m => m.Text)
            .ToList();
        
        // Extract key topics from questions
        var topics = ExtractKeyTopics(userQuestions);
        
        if (topics.Any())
        {
            return $"User previously asked about: {string.Join(", ", topics)}";
        }
        
        // This fallback is used when no question contained any of the keywords.
        return "Earlier conversation about system troubleshooting";
    }
    
    /// <summary>
    /// Extracts key topics from questions
    /// </summary>
    private List<string> ExtractKeyTopics(List<string> questions)
    {
        // The HashSet keeps each keyword once, no matter how many questions mention it.
        var topics = new HashSet<string>();
        
        // Simple keyword extraction
        var keywords = new[] { "crash", "slow", "error", "launch", "fail", "hang", "freeze", 
                               "discord", "chrome", "outlook", "network", "update" };
        
        foreach (var question in questions)
        {
            // Matching is on substrings of the lower-cased text, so "failed" matches "fail" and
            // "crashing" matches "crash".
            var lowerQuestion = question.ToLower();
            foreach (var keyword in keywords)
            {
                if (lowerQuestion.Contains(keyword))
                {
                    topics.Add(keyword);
                }
            }
        }
        
        // Topics are not ranked by frequency; the five kept are the first five in the set's
        // enumeration order.
        return topics.Take(5).ToList(); // Limit to top 5 topics
    }
}
