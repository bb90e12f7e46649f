/*
 * Answers dashboard questions about the active capture session from the agent's in-memory ETW
 * event buffer. A one-second loop polls the API for pending questions while a session id is set.
 * Each question is classified and split into keywords, recent events are scored and cut to at most
 * 120, and the survivors are condensed into an evidence-first prompt for the analyze endpoint. A
 * canned text replaces the model's answer when that call yields nothing, and every outcome is
 * posted back under its query id. SetActiveSession must run before any polling happens; it and
 * ClearActiveSession reset the session id, correlation service and conversation history that
 * follow-up prompts draw on.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using JalnoLia.Agent.Models;
using JalnoLia.Core.Models;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Background service that processes QUESTIONS from the dashboard.
/// 
/// An LLM will answer user questions, and JalnoLia will do its best to find the most relevant events to answer the question.  
/// This service injects only those events and their metadata when making the question so the LLM has a structured picture and ultimately answers the question in a much more acceptable way.
/// 
/// Flow:
/// 1. Receives user question in language form
/// 2. Classify into operational classes
/// 3. Filter/correlate system events (using the following data:
///     - Events: ~120 max
///     - Processes: top 12
///     - Time window: ~90s (recent errors up to 4 minutes)
///     - Relevance scoring applied)
/// 4. Serves as a structured prompt for the LLM to analyze the system events
/// 5. Submits the result/response back to the dashboard
/// 
/// </summary>
public class QueryProcessingService : BackgroundService
{
    private readonly ILogger<QueryProcessingService> _logger;
    private readonly AgentConfig _config;
    /// <summary>
    /// Source of the event buffer that every question is answered from; nothing here writes to it.
    /// </summary>
    private readonly CoreCaptureWrapper _coreCapture;
    /// <summary>
    /// Created and owned by this service, so Dispose releases it; one instance carries the base
    /// address and agent headers for polling, analysis and submission alike.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _sessionLock = new(1, 1);

    // CONVERSATION CONTEXT: Track recent Q&A for context in follow-up questions
    private readonly List<ConversationTurn> _conversationHistory = new();
    /// <summary>
    /// AddToConversationHistory trims the list to this count, while BuildAnalysisPrompt puts only
    /// the newest 5 of these turns into a prompt.
    /// </summary>
    private const int MaxHistoryTurns = 10; // Keep last 10 turns for context

    /// <summary>
    /// Upper bound on the list FindRelevantEvents returns, applied both after scoring and after the
    /// error top-up.
    /// </summary>
    private const int MaxRelevantEvents = 120;
    /// <summary>
    /// Cap on deduplicated event lines in the prompt; BuildRepresentativeEvents lets errors claim
    /// at most 20 of these slots before other events fill the rest.
    /// </summary>
    private const int MaxRepresentativeEvents = 40;
    /// <summary>
    /// Caps on the three ranked evidence lists: process rows, error clusters and notable paths.
    /// </summary>
    private const int MaxTopProcesses = 12;
    private const int MaxErrorClusters = 10;
    private const int MaxNotablePaths = 12;
    /// <summary>
    /// Truncation lengths passed to TrimOneLine; results and cluster sample targets use the short
    /// one, representative targets and notable paths the long one.
    /// </summary>
    private const int MaxFieldCharsShort = 120;
    private const int MaxFieldCharsLong = 240;

    // ACTIVE SESSION: Only process queries for the currently active session.
    // All other sessions are inactive and their queries are not processed.
    private string? _activeSessionId;
    private CorrelationService? _correlationService;

    // COMMON WORDS: Stopwords to filter out when extracting keywords
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "is", "are", "was", "were",
        "what", "which", "who", "when", "where", "why", "how",
        "can", "could", "would", "should",
        "my", "your", "me", "you", "it", "this", "that", "these", "those",
        "doing", "running", "using", "consuming", "taking", "right", "now",
        "please", "help", "with", "to", "of", "for", "in", "on", "at", "and", "or", "but",
        "then", "than", "from", "by", "about"
    };

    // QUERY PATTERNS: Map common questions to event filters
    private static readonly Dictionary<string, string[]> QueryPatterns = new()
    {
        ["process_list"] = new[] { "process", "processes", "running", "what's running", "which processes", "tasklist" },
        ["resource_usage"] = new[] { "resource", "cpu", "memory", "ram", "disk", "i/o", "io", "consuming", "using", "high", "spike" },
        ["errors"] = new[] { "error", "fail", "failed", "crash", "crashed", "exception", "fault", "appcrash", "hresult", "0x" },
        ["network"] = new[] { "network", "connection", "connect", "dns", "internet", "tcp", "udp", "tls", "certificate", "proxy", "timeout" },
        ["file_access"] = new[] { "file", "access", "denied", "permission", "read", "write", "path", "share", "unc", "ntfs" },
        ["performance"] = new[] { "slow", "hang", "freeze", "stuck", "performance", "lag", "unresponsive" },
        ["startup"] = new[] { "startup", "boot", "start", "launch", "logon" },
    };

    /// <summary>
    /// Matches 0x followed by 6 to 10 hex digits as a whole word; the x must be lower case because
    /// no IgnoreCase option is set. DetectQueryType runs it on the lowercased question and
    /// ExtractPrimaryCode on raw Result and Details text.
    /// </summary>
    private static readonly Regex HexCodeRegex = new(@"\b0x[0-9a-fA-F]{6,10}\b", RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive; the optional underscore-or-whitespace groups let ACCESS_DENIED, ACCESS
    /// DENIED and ACCESSDENIED all match, and the word boundaries keep it from matching inside
    /// longer tokens such as TIMEOUTS.
    /// </summary>
    private static readonly Regex CommonHresultTextRegex = new(@"\b(HRESULT|NTSTATUS|ACCESS[_\s]?DENIED|NAME[_\s]?NOT[_\s]?FOUND|PATH[_\s]?NOT[_\s]?FOUND|TIMEOUT)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads AgentConfig once. ApiEndpoint must be an absolute URI, because new Uri(string) throws
    /// for a relative one and that would fail service construction.
    /// </summary>
    public QueryProcessingService(
        ILogger<QueryProcessingService> logger,
        IOptions<AgentConfig> config,
        CoreCaptureWrapper coreCapture)
    {
        _logger = logger;
        _config = config.Value;
        _coreCapture = coreCapture;

        // The 120-second timeout bounds every call, including the analyze request that waits on
        // the model; a timed-out request surfaces as an exception, which GetAnalysisAsync turns
        // into null.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(_config.ApiEndpoint),
            Timeout = TimeSpan.FromSeconds(120)
        };
        // Default headers go on every request this client sends: the pending-query poll, the
        // analyze call and each response submission.
        _httpClient.DefaultRequestHeaders.Add("X-Agent-Id", _config.AgentId);
        _httpClient.DefaultRequestHeaders.Add("X-Organization-Key", _config.OrganizationKey);

        _logger.LogInformation("QueryProcessingService initialized for agent {AgentId}", _config.AgentId);
    }

    /// <summary>
    /// Sets the only session that should be processed for queries.
    /// Called when this agent intentionally starts capture for a session.
    /// </summary>
    public void SetActiveSession(string? sessionId, CorrelationService? correlationService)
    {
        // Plain field writes with no lock. The poll loop picks up the new id on its next
        // one-second pass, and CheckAndProcessQueriesAsync copies it to a local before use.
        _activeSessionId = sessionId;
        _correlationService = correlationService;
        // History is dropped so follow-up context from one session never reaches prompts for the
        // next. The list itself is the lock object shared with BuildAnalysisPrompt and
        // AddToConversationHistory.
        lock (_conversationHistory) _conversationHistory.Clear();

        _logger.LogInformation(
            "Query processing now active for session {SessionId}",
            sessionId);
    }

    /// <summary>
    /// Stops processing queries (used when capture stops).
    /// </summary>
    public void ClearActiveSession()
    {
        // Logged before the id is cleared, so the message still names the session being stopped.
        _logger.LogInformation(
            "Query processing stopped for session {SessionId}",
            _activeSessionId);

        // A null id makes the poll loop skip the HTTP call while it keeps ticking every second.
        _activeSessionId = null;
        _correlationService = null;
        lock (_conversationHistory) _conversationHistory.Clear();
    }

    /// <summary>
    /// Runs for the life of the host and returns only when the loop ends on cancellation.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Query Processing Service starting");
        await RunQueryPollLoopAsync(stoppingToken);
    }

    /// <summary>
    /// Main polling loop: checks for queries and processes them
    /// </summary>
    private async Task RunQueryPollLoopAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Live query session loop started");

        // Queries are handled inline, so a slow analyze call delays the next poll; the one-second
        // wait starts only after the whole batch has been answered.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Only poll when there's an active session
                if (!string.IsNullOrEmpty(_activeSessionId))
                {
                    await CheckAndProcessQueriesAsync(stoppingToken);
                }

                // Poll every second
                await Task.Delay(1000, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // A shutdown through stoppingToken ends the loop quietly instead of logging an
                // error.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in query poll loop");
                // Backs off five seconds after an unexpected error so a persistent failure is not
                // retried every second; a cancellation during this wait leaves the method as an
                // exception.
                await Task.Delay(5000, stoppingToken);
            }
        }
    }

    /// <summary>
    /// Checks dashboard for pending queries and processes them
    /// </summary>
    private async Task CheckAndProcessQueriesAsync(CancellationToken stoppingToken)
    {
        // Copied once so a concurrent ClearActiveSession cannot turn the id null between the check
        // and building the URL.
        var sessionId = _activeSessionId;
        if (string.IsNullOrEmpty(sessionId))
            return;

        try
        {
            var endpoint = $"/api/sessions/live/{sessionId}/queries/pending";
            _logger.LogInformation("POLL: Checking for queries at {Endpoint}{Url}", _config.ApiEndpoint, endpoint);
            _logger.LogInformation("POLL: Sending request with Agent={AgentId}", _config.AgentId);
            // Exceptions from the request, deserialization or per-query work are caught and logged
            // at the end of this method, so they never trigger the loop's five-second backoff.
            var response = await _httpClient.GetAsync(endpoint, stoppingToken);
            _logger.LogInformation("POLL: Got response {Status}", response.IsSuccessStatusCode ? "OK" : response.StatusCode.ToString());

            if (response.IsSuccessStatusCode)
            {
                // Maps the API's Question field onto PendingQueryDto.Query. A null body or null
                // Queries list yields null, which the check below treats like an empty batch.
                var queries = (await response.Content.ReadFromJsonAsync<PendingQueriesResponse>(stoppingToken))?.Queries?
                    .Select(q => new PendingQueryDto { QueryId = q.QueryId, Query = q.Question }).ToList();
                _logger.LogInformation("POLL: Deserialized {Count} queries", queries?.Count ?? 0);

                if (queries != null && queries.Count > 0)
                {
                    _logger.LogInformation("Retrieved {Count} pending queries for session {SessionId}", queries.Count, sessionId);

                    // Questions are handled one at a time in the order returned; each waits for
                    // its answer to be posted before the next starts.
                    foreach (var query in queries)
                    {
                        _logger.LogInformation("POLL: Processing query {QueryId}: {Query}", query.QueryId, query.Query);
                        await ProcessQuery(query, stoppingToken);
                    }
                }
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // Only a 400 body is read and logged. Other failure statuses are logged by status
                // alone above, and the batch is retried on the next poll.
                var content = await response.Content.ReadAsStringAsync(stoppingToken);
                _logger.LogWarning("POLL: Non-success status \"{Status}\": {Content}", response.StatusCode, content);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for queries");
        }
    }

    /// <summary>
    /// Processes a single query: gets events from local cache, filters, builds prompt, submits answer
    /// </summary>
    private async Task ProcessQuery(PendingQueryDto query, CancellationToken stoppingToken)
    {
        // Blank or whitespace questions still get a reply so the dashboard query is answered; like
        // every early return here, they are not added to history.
        if (string.IsNullOrWhiteSpace(query.Query))
        {
            _logger.LogWarning("Empty question received for query {QueryId}; returning placeholder response", query.QueryId);
            await SubmitResponse(query.QueryId, "No question provided.", stoppingToken);
            return;
        }

        // Start time for the final log line. The elapsed time is read before SubmitResponse, so it
        // excludes posting the answer.
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Processing query {QueryId}: \"{Query}\"", query.QueryId, query.Query);

            // STEP 1: Get events from local CoreCaptureWrapper cache
            // ---
            // We pull from the live in-memory buffer rather than querying the database directly because:
            // 1. Events are already on the agent machine -> no network latency
            // 2. We filter in real-time without waiting for API roundtrips
            // 3. Maintains fast response times for rapid-fire questions
            var allEvents = _coreCapture.GetAvailableEvents();
            
            // Zero events means capture has produced nothing yet; the reply says so instead of
            // running scoring.
            if (allEvents.Count == 0)
            {
                _logger.LogWarning("No events available yet - ETW may have just started");
                var emptyResponse = BuildNoEventsResponse(query.Query);
                await SubmitResponse(query.QueryId, emptyResponse, stoppingToken);
                return;
            }

            _logger.LogInformation("Retrieved {Count} total events", allEvents.Count);

            // STEP 2: Filter events relevant to this specific query
            var relevantEvents = FindRelevantEvents(query.Query, allEvents);
            _logger.LogInformation("Filtered to {Count} relevant events for query", relevantEvents.Count);

            // This return guarantees a non-empty relevantEvents for BuildAnalysisPrompt, whose
            // BuildEvidencePack calls First() and Last() and would throw on an empty list.
            if (relevantEvents.Count == 0)
            {
                var noMatchResponse = BuildNoRelevantEventsResponse(query.Query, allEvents);
                await SubmitResponse(query.QueryId, noMatchResponse, stoppingToken);
                return;
            }

            // STEP 3: Build analysis prompt
            var analysisPrompt = BuildAnalysisPrompt(query.Query, relevantEvents, allEvents.Count);

            // STEP 4: Call /api/agent/analyze with the prompt
            var analysis = await GetAnalysisAsync(analysisPrompt, stoppingToken);

            string finalResponse;

            // Null or blank from GetAnalysisAsync covers quota exhaustion, failed statuses and
            // exceptions alike; the canned summary uses most of the section headings the prompt
            // asks the model for.
            if (string.IsNullOrWhiteSpace(analysis))
            {
                finalResponse = BuildBasicResponse(query.Query, relevantEvents);
            }
            else
            {
                finalResponse = analysis;
            }

            // STEP 5: Add to conversation history for context in future queries
            AddToConversationHistory(query.Query, finalResponse);

            // STEP 6: Submit response back to API -> user sees answer
            var processingTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            // History is recorded before posting, and SubmitResponse swallows its own failures, so
            // a failed submission still leaves this turn in context for the next question.
            await SubmitResponse(query.QueryId, finalResponse, stoppingToken);

            _logger.LogInformation("Successfully processed query {QueryId} in {Ms}ms", query.QueryId, processingTime);
        }
        catch (Exception ex)
        {
            // Any exception from filtering, prompt building or the history update lands here. The
            // reply includes ex.Message, so the dashboard user sees the exception text.
            _logger.LogError(ex, "Error processing query {QueryId}", query.QueryId);
            
            var errorResponse = BuildErrorResponse(query.Query, ex);
            try
            {
                await SubmitResponse(query.QueryId, errorResponse, stoppingToken);
            }
            catch (Exception submitEx)
            {
                _logger.LogError(submitEx, "Failed to submit error response for query {QueryId}", query.QueryId);
            }
        }
    }

    /// <summary>
    /// Filters events relevant to the user query.
    /// 
    /// **CANDIDATES**: events from the last 90 seconds plus error events from the last 4 minutes.
    /// 
    /// **SCORING** (summed per event):
    /// 1. Error indicator
    /// 2. Query type weighting
    /// 3. Keyword matches (process name, path, operation, details, result, provider)
    /// 4. Recency
    /// 5. Event type and provider hints
    /// 
    /// Returns the top 120 scored events, newest first.
    /// </summary>
    private List<SystemEvent> FindRelevantEvents(string userQuery, List<SystemEvent> allEvents)
    {
        // Example: "Why is msiexec.exe failing?" also splits on the dot, giving keywords msiexec,
        // exe and failing; at most 12 distinct words longer than two characters that are not
        // stopwords survive.
        var keywords = ExtractKeywords(userQuery);
        // Classification reads the raw question, stopwords included, so a word like "running"
        // counts toward process_list while never becoming a keyword.
        var queryType = DetectQueryType(userQuery);
        _logger.LogInformation("Query type: {Type}, Keywords: {Keywords}", 
            queryType, string.Join(", ", keywords));

        // Prefer the most recent activity.
        var nowUtc = DateTime.UtcNow;
        // Ages come from SafeAgeSeconds, so events stamped in the future count as age 0 and fall
        // inside the window.
        var recentWindow = TimeSpan.FromSeconds(90);
        var recentEvents = allEvents
            .OrderByDescending(e => e.Timestamp)
            .Where(e => SafeAgeSeconds(nowUtc, e.Timestamp) <= recentWindow.TotalSeconds)
            .ToList();

        // Preserving a wider "recent error window" makes sense
        // because operators usually reference the most recent failure if it occurred.
        var errorWindow = TimeSpan.FromMinutes(4);
        // Errors get 240 seconds against 90 for everything else: an error 3 minutes old is a
        // candidate, while a non-error event of the same age is not.
        var recentErrorEvents = allEvents
            .OrderByDescending(e => e.Timestamp)
            .Where(IsErrorEvent)
            .Where(e => SafeAgeSeconds(nowUtc, e.Timestamp) <= errorWindow.TotalSeconds)
            .ToList();

        // Candidate set assembly: recent events + recent errors.
        var candidates = recentEvents
            .Concat(recentErrorEvents)
            .DistinctBy(e => (e.Timestamp, e.Type, e.ProcessName, e.Operation, e.Path, e.Details, e.Result, e.ProviderName))
            .ToList();

        // Errors younger than 90 seconds appear in both lists; the DistinctBy on the full field
        // tuple above keeps one copy before scoring.
        var scored = new List<(SystemEvent evt, int score)>(candidates.Count);

        foreach (var evt in candidates)
        {
            // Example for a network question: a 3-second-old Network event from a TCP provider
            // with operation Connect and no keyword hits scores 140 + 40 (query type) + 35
            // (recency) + 25 (event type) + 35 (provider) = 275, plus 200 more if it is also an
            // error.
            var score = 0;

            // HIGH BASELINE: recent errors are valuable even if they don't match keywords exactly
            if (IsErrorEvent(evt))
            {
                // This baseline is larger than any single query-type condition, the biggest of
                // which adds 150, so errors tend to stay near the top whatever the topic.
                score += 200;
            }

            // QUERY-TYPE WEIGHTING
            score += ScoreByQueryType(evt, queryType);

            // KEYWORD MATCHES
            score += ScoreByKeywords(evt, keywords);

            // RECENCY BOOST: Newer events more likely to be relevant
            score += ScoreByRecency(evt, nowUtc);

            // EVENT TYPE SPECIFICITY
            score += ScoreByEventType(evt, queryType);

            // PROVIDER NAME HINTS
            score += ScoreByProviderHints(evt, queryType);

            // Include only events that contributed some score so unrelated background noise is filtered out.
            if (score > 0)
            {
                scored.Add((evt, score));
            }
        }

        // Sort by score descending, then recency
        var relevant = scored
            .OrderByDescending(x => x.score)
            .ThenByDescending(x => x.evt.Timestamp)
            .Take(MaxRelevantEvents)
            .Select(x => x.evt)
            .OrderByDescending(e => e.Timestamp)
            .ToList();

        // If no error events made the cut, make sure some recent errors are included.
        if (!relevant.Any(IsErrorEvent) && recentErrorEvents.Count > 0)
        {
            // Merges up to the 15 newest recent errors, dedupes on the same field tuple, and keeps
            // the 120 newest of the merged set, so the result is again newest first.
            relevant = relevant
                .Concat(recentErrorEvents.Take(15))
                .DistinctBy(e => (e.Timestamp, e.Type, e.ProcessName, e.Operation, e.Path, e.Details, e.Result, e.ProviderName))
                .OrderByDescending(e => e.Timestamp)
                .Take(MaxRelevantEvents)
                .ToList();
        }

        // Returned newest first; score order only decided which events made the cut.
        return relevant;
    }

    /// <summary>
    /// Detects the type of operational question being asked.
    /// </summary>
    private string DetectQueryType(string query)
    {
        var lowerQuery = query.ToLowerInvariant();
        var scores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Every category starts at zero so the heuristics below can add to any key without a
        // missing-key check.
        foreach (var key in QueryPatterns.Keys)
        {
            scores[key] = 0;
        }

        foreach (var (type, patterns) in QueryPatterns)
        {
            foreach (var pattern in patterns)
            {
                if (string.IsNullOrWhiteSpace(pattern))
                {
                    continue;
                }

                // Substring match on the lowercased text: "cpu spike" gives resource_usage 2 for
                // "cpu" plus 3 for the five-letter "spike". Short patterns such as "io" or "0x"
                // also hit inside longer words.
                if (lowerQuery.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                {
                    scores[type] += pattern.Length >= 5 ? 3 : 2;
                }
            }
        }

        // Additional intent heuristics
        if (lowerQuery.Contains("access denied") || lowerQuery.Contains("permission"))
        {
            // Heuristic bonuses stack on top of pattern hits: a question whose only file_access
            // hit is "permission" scores 3 for the pattern plus 4 here, 7 in all.
            scores["file_access"] += 4;
        }

        if (lowerQuery.Contains("dns") || lowerQuery.Contains("timeout") || lowerQuery.Contains("tls") || lowerQuery.Contains("certificate"))
        {
            scores["network"] += 4;
        }

        if (HexCodeRegex.IsMatch(lowerQuery) || lowerQuery.Contains("hresult") || lowerQuery.Contains("exception") || lowerQuery.Contains("appcrash"))
        {
            // The question is already lowercased, which suits HexCodeRegex's lowercase 0x; this
            // bonus adds to the 2 the "0x" pattern gives.
            scores["errors"] += 5;
        }

        if (lowerQuery.Contains("cpu") || lowerQuery.Contains("memory") || lowerQuery.Contains("ram") || lowerQuery.Contains("disk"))
        {
            scores["resource_usage"] += 4;
        }

        if (lowerQuery.Contains("what is running") || lowerQuery.Contains("what's running") || lowerQuery.Contains("list processes") || lowerQuery.Contains("process list"))
        {
            scores["process_list"] += 5;
        }

        // OrderByDescending is stable, so on a tie the key met first in the dictionary's
        // enumeration wins. Every hit adds at least 2, so only a question with no hits at all
        // becomes "general"; "cpu spike in chrome" ends at resource_usage 2 + 3 + 4 = 9.
        var best = scores.OrderByDescending(kv => kv.Value).First();
        return best.Value <= 1 ? "general" : best.Key;
    }

    /// <summary>
    /// Extracts keywords from the query by dropping stopwords and short words.
    /// </summary>
    private List<string> ExtractKeywords(string query)
    {
        // Split query into words
        // FILTER OUT common words and short words (articles, prepositions, pronouns)
        // REASON: These don't help distinguish relevant events
        
        return query
            .ToLowerInvariant()
            .Split(new[] { ' ', ',', '?', '!', '.', ';', ':', '-', '_', '/', '\\', '\t', '\r', '\n', '(', ')', '[', ']', '{', '}', '"' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2 && !StopWords.Contains(w))
            .Distinct()
            .Take(12)
            .ToList();
    }

    private bool IsErrorEvent(SystemEvent evt)
    {
        // Only Result and Details are inspected; both null, or both blank, means not an error.
        if (evt.Result == null && evt.Details == null)
        {
            return false;
        }

        var result = evt.Result ?? string.Empty;
        var details = evt.Details ?? string.Empty;
        if (string.IsNullOrWhiteSpace(result) && string.IsNullOrWhiteSpace(details))
        {
            return false;
        }

        // Joined with a space and uppercased, so a marker may sit in either field and the checks
        // below ignore the original case.
        var resultUpper = (result + " " + details)
            .ToUpperInvariant();

        // Substring tests, so words such as FAILED or ERRORS and codes like ACCESS_DENIED all
        // match.
        if (resultUpper.Contains("ERROR") ||
            resultUpper.Contains("FAIL") ||
            resultUpper.Contains("DENIED") ||
            resultUpper.Contains("ACCESS_DENIED"))
        {
            return true;
        }

        // A hex code without a success marker counts as an error.
        if (HexCodeRegex.IsMatch(resultUpper) && !resultUpper.Contains("SUCCESS"))
        {
            return true;
        }

        // Catches bare error names without those words, e.g. a result that is exactly TIMEOUT or
        // NAME_NOT_FOUND.
        if (CommonHresultTextRegex.IsMatch(resultUpper))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Adds fixed bonuses for the detected category. Conditions within a case stack, and "general"
    /// or any unlisted type adds nothing.
    /// </summary>
    private int ScoreByQueryType(SystemEvent evt, string queryType)
    {
        var score = 0;

        switch (queryType)
        {
            case "process_list":
                // A Process event whose operation contains Start scores 160 here; the substring
                // test also matches names like "Started".
                if (evt.Type == EventType.Process) score += 120;
                if (evt.Operation?.Contains("Start", StringComparison.OrdinalIgnoreCase) == true) score += 40;
                if (evt.Operation?.Contains("Stop", StringComparison.OrdinalIgnoreCase) == true) score += 25;
                break;

            case "resource_usage":
                if (evt.Type == EventType.Process) score += 60;
                if (evt.Type == EventType.FileSystem && IsIoOperation(evt.Operation)) score += 70;
                if (evt.Type == EventType.Network) score += 70;
                break;

            case "errors":
                // Errors count twice for an errors question: 150 here on top of the 200 baseline
                // in FindRelevantEvents.
                if (IsErrorEvent(evt)) score += 150;
                if (evt.Operation?.Contains("Crash", StringComparison.OrdinalIgnoreCase) == true) score += 80;
                if (evt.Operation?.Contains("Stop", StringComparison.OrdinalIgnoreCase) == true) score += 40;
                break;

            case "network":
                if (evt.Type == EventType.Network) score += 140;
                // A Network event from a DNS provider whose operation contains Connect takes 140 +
                // 120 + 40 = 300 here.
                if (evt.ProviderName?.Contains("DNS", StringComparison.OrdinalIgnoreCase) == true) score += 120;
                if (evt.Operation?.Contains("Connect", StringComparison.OrdinalIgnoreCase) == true) score += 40;
                break;

            case "file_access":
                if (evt.Type == EventType.FileSystem) score += 120;
                // Only Result is checked here, whereas IsErrorEvent also reads Details.
                if (evt.Result?.Contains("DENIED", StringComparison.OrdinalIgnoreCase) == true || evt.Result?.Contains("ACCESS_DENIED", StringComparison.OrdinalIgnoreCase) == true)
                    score += 120;
                break;

            case "performance":
                if (evt.Type == EventType.Process) score += 50;
                if (evt.Type == EventType.FileSystem && IsIoOperation(evt.Operation)) score += 60;
                if (evt.Type == EventType.Network) score += 40;
                break;

            case "startup":
                // Both conditions need the type and the text: a FileSystem event counts only when
                // its Path contains "Startup".
                if (evt.Type == EventType.Process && evt.Operation?.Contains("Start", StringComparison.OrdinalIgnoreCase) == true) score += 140;
                if (evt.Type == EventType.FileSystem && evt.Path?.Contains("Startup", StringComparison.OrdinalIgnoreCase) == true) score += 80;
                break;
        }

        return score;
    }

    /// <summary>
    /// Bonuses add up per field and across keywords, so an event matching two keywords in several
    /// fields can outscore the error baseline alone.
    /// </summary>
    private int ScoreByKeywords(SystemEvent evt, List<string> keywords)
    {
        var score = 0;

        foreach (var keyword in keywords)
        {
            // Process name match (HIGHEST priority)
            if (!string.IsNullOrEmpty(evt.ProcessName))
            {
                // Exact process name match (e.g., "msiexec" matches "msiexec.exe")
                var nameWithoutExt = Path.GetFileNameWithoutExtension(evt.ProcessName);
                // Stem match and substring match are exclusive: keyword "msiexec" against
                // msiexec.exe earns 120, while "msi" earns 90 instead.
                if (nameWithoutExt?.Equals(keyword, StringComparison.OrdinalIgnoreCase) == true)
                {
                    score += 120;
                }
                else if (evt.ProcessName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    score += 90;
                }
            }

            // Path match (HIGH priority for file questions)
            if (!string.IsNullOrEmpty(evt.Path))
            {
                // The three path checks stack: keyword "temp" on
                // C:\Users\x\AppData\Local\Temp\a.log misses the file name but earns 60 for the
                // \temp\ segment and 35 for the substring, 95 in all.
                var fileName = Path.GetFileName(evt.Path);
                if (fileName?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true)
                    score += 80;

                if (evt.Path.Contains("\\" + keyword + "\\", StringComparison.OrdinalIgnoreCase))
                    score += 60;

                if (evt.Path.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    score += 35;
            }

            // Operation match
            if (evt.Operation?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true)
                score += 35;

            // Details match
            if (evt.Details?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true)
                score += 20;

            // Result/HRESULT match
            if (evt.Result?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true)
                score += 25;

            // Provider match
            if (evt.ProviderName?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true)
                score += 20;
        }

        return score;
    }

    private int ScoreByRecency(SystemEvent evt, DateTime nowUtc)
    {
        // Step function over age: 1 s scores 50, 7 s scores 25, 45 s scores 8, and anything 120 s
        // or older scores 0.
        var ageSec = SafeAgeSeconds(nowUtc, evt.Timestamp);

        // FAVOR RECENT EVENTS FOR RAPID-FIRE QUESTIONS

        // Last 2 seconds: MAX boost
        if (ageSec < 2.0) return 50;

        // Last 5 seconds
        if (ageSec < 5.0) return 35;

        // Last 10 seconds
        if (ageSec < 10.0) return 25;

        // Last 30 seconds
        if (ageSec < 30.0) return 15;

        // Last 60 seconds
        if (ageSec < 60.0) return 8;

        // Last 120 seconds: Small boost
        if (ageSec < 120.0) return 3;

        return 0;
    }

    /// <summary>
    /// The first matching rule returns, so a Network event under a network question gets 25, not 25
    /// plus 8.
    /// </summary>
    private int ScoreByEventType(SystemEvent evt, string queryType)
    {
        // HIGHEST: Events matching query type
        if (queryType == "process_list" && evt.Type == EventType.Process) return 25;
        if (queryType == "network" && evt.Type == EventType.Network) return 25;
        if (queryType == "file_access" && evt.Type == EventType.FileSystem) return 25;

        // MEDIUM: Broad useful event classes
        if (evt.Type == EventType.FileSystem && !string.IsNullOrEmpty(evt.Path)) return 12;
        if (evt.Type == EventType.Network) return 8;

        return 0;
    }

    /// <summary>
    /// Provider substrings give one bonus chosen by query type, and the first matching group
    /// returns; performance and general questions always get 0 here.
    /// </summary>
    private int ScoreByProviderHints(SystemEvent evt, string queryType)
    {
        if (string.IsNullOrWhiteSpace(evt.ProviderName)) return 0;

        // If the question is network-oriented, bias towards network providers
        if (queryType == "network")
        {
            if (evt.ProviderName.Contains("TCP", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("UDP", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("DNS", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("WinINet", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("Schannel", StringComparison.OrdinalIgnoreCase))
            {
                return 35;
            }
        }

        // If file-oriented, bias to file/SMB/NTFS providers
        if (queryType == "file_access" || queryType == "resource_usage")
        {
            if (evt.ProviderName.Contains("Kernel-File", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("File", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("NTFS", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("SMB", StringComparison.OrdinalIgnoreCase))
            {
                return 25;
            }
        }

        // If process-oriented, bias to process/Application providers
        if (queryType == "process_list" || queryType == "startup" || queryType == "errors")
        {
            if (evt.ProviderName.Contains("Kernel-Process", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("Process", StringComparison.OrdinalIgnoreCase) ||
                evt.ProviderName.Contains("Application", StringComparison.OrdinalIgnoreCase))
            {
                return 20;
            }
        }

        return 0;
    }

    /// <summary>
    /// Substring test on the operation name, so names like "ReadFile" or "FileCreate" both count;
    /// null or blank is not I/O.
    /// </summary>
    private static bool IsIoOperation(string? op)
    {
        if (string.IsNullOrWhiteSpace(op)) return false;

        // Kernel-File provider operations
        return op.Contains("Read", StringComparison.OrdinalIgnoreCase) ||
               op.Contains("Write", StringComparison.OrdinalIgnoreCase) ||
               op.Contains("Flush", StringComparison.OrdinalIgnoreCase) ||
               op.Contains("Create", StringComparison.OrdinalIgnoreCase) ||
               op.Contains("Close", StringComparison.OrdinalIgnoreCase) ||
               op.Contains("Rename", StringComparison.OrdinalIgnoreCase) ||
               op.Contains("Delete", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Local and Unspecified timestamps are converted with ToUniversalTime, which treats
    /// Unspecified as local time; negative ages from clock skew or future stamps clamp to 0.
    /// </summary>
    private static double SafeAgeSeconds(DateTime nowUtc, DateTime evtTime)
    {
        var age = nowUtc - (evtTime.Kind == DateTimeKind.Utc ? evtTime : evtTime.ToUniversalTime());
        return age.TotalSeconds < 0 ? 0.0 : age.TotalSeconds;
    }

    /// <summary>
    /// Builds an evidence-first analysis prompt so the model can answer the user's question with concrete support.
    /// Includes short conversation history for context about recent scenario.
    /// 
    /// Important: this prompt is intentionally prescriptive about output structure.
    /// </summary>
    private string BuildAnalysisPrompt(string userQuery, List<SystemEvent> relevantEvents, int totalEvents)
    {
        // Recomputed from the same question; both functions are deterministic, so these match what
        // FindRelevantEvents used.
        var queryType = DetectQueryType(userQuery);
        var keywords = ExtractKeywords(userQuery);

        var evidence = BuildEvidencePack(userQuery, queryType, keywords, relevantEvents, totalEvents);

        // Sections in order: role, recent turns, the question, capture statistics, whichever
        // evidence sections are non-empty, then the fixed answer template.
        var promptBuilder = new StringBuilder(8192);

        promptBuilder.AppendLine("Role: Windows systems administrator reviewing ETW activity captured by a local agent.");
        promptBuilder.AppendLine();

        // Only the last 5 of up to 10 stored turns go into the prompt, so the prompt size stays
        // bounded however long the session runs. They are copied under the history's lock, which a
        // session change or a recorded turn also takes.
        List<ConversationTurn> recentTurns;
        lock (_conversationHistory) recentTurns = _conversationHistory.TakeLast(5).ToList();
        if (recentTurns.Count > 0)
        {
            promptBuilder.AppendLine("Recent session context (most recent last):");
            foreach (var turn in recentTurns)
            {
                // Questions are cut to 140 characters and summaries, already at most 221 from
                // SummarizeForContext, to 180, each flattened to one line.
                promptBuilder.AppendLine($"- Q: {TrimOneLine(turn.UserQuery, 140)}");
                if (!string.IsNullOrWhiteSpace(turn.ResponseSummary))
                {
                    promptBuilder.AppendLine($"  Notes: {TrimOneLine(turn.ResponseSummary, 180)}");
                }
            }
            promptBuilder.AppendLine();
        }

        promptBuilder.AppendLine("Current question:");
        promptBuilder.AppendLine(userQuery);
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("Capture context:");
        promptBuilder.AppendLine($"- Total events captured: {totalEvents:N0}");
        promptBuilder.AppendLine($"- Events selected for review: {relevantEvents.Count:N0}");
        // Timestamps print as stored, without time-zone conversion; RangeStartLocal is the oldest
        // selected event and RangeEndLocal the newest.
        promptBuilder.AppendLine($"- Time range (selected events): {evidence.RangeStartLocal:HH:mm:ss.fff} to {evidence.RangeEndLocal:HH:mm:ss.fff} ({evidence.RangeSeconds:N0}s)");
        promptBuilder.AppendLine($"- Query classification: {queryType}");
        if (keywords.Count > 0)
        {
            promptBuilder.AppendLine($"- Keywords: {string.Join(", ", keywords)}");
        }
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("Evidence summary:");
        if (evidence.TopProcesses.Count > 0)
        {
            promptBuilder.AppendLine("Top processes (ranked):");
            foreach (var p in evidence.TopProcesses)
            {
                var errorPart = p.ErrorCount > 0 ? $", errors={p.ErrorCount}" : "";
                // Renders lines like "- app.exe: events=14, errors=2, last=..., ops=ReadFile(9),
                // CreateFile(5)"; the errors part is left out when it is zero.
                promptBuilder.AppendLine($"- {p.ProcessName}: events={p.EventCount}{errorPart}, last={p.LastSeen:HH:mm:ss.fff}, ops={p.TopOperations}");
            }
            promptBuilder.AppendLine();
        }

        if (evidence.ErrorClusters.Count > 0)
        {
            promptBuilder.AppendLine("Error clusters:");
            foreach (var c in evidence.ErrorClusters)
            {
                // Each cluster line is followed by its up to three newest samples, indented
                // beneath it.
                promptBuilder.AppendLine($"- count={c.Count} | {c.Signature}");
                foreach (var s in c.Samples)
                {
                    promptBuilder.AppendLine($"  - [{s.Timestamp:HH:mm:ss.fff}] {s.ProcessName} | {s.Operation} | {s.Target} | {s.Result}");
                }
            }
            promptBuilder.AppendLine();
        }

        if (evidence.NotablePaths.Count > 0)
        {
            promptBuilder.AppendLine("Notable paths (ranked):");
            foreach (var p in evidence.NotablePaths)
            {
                promptBuilder.AppendLine($"- {p}");
            }
            promptBuilder.AppendLine();
        }

        if (evidence.RepresentativeEvents.Count > 0)
        {
            promptBuilder.AppendLine("Representative events (deduplicated, newest first):");
            foreach (var e in evidence.RepresentativeEvents)
            {
                // Type is the EventType name as text, set in BuildRepresentativeEvents; the dedup
                // key is never printed.
                promptBuilder.AppendLine($"- [{e.Timestamp:HH:mm:ss.fff}] {e.ProcessName} | {e.Type} | {e.Operation} | {e.Target} | {e.Result}");
            }
            promptBuilder.AppendLine();
        }

        promptBuilder.AppendLine("Response requirements:");
        // The headings below largely match those BuildBasicResponse emits, so model and fallback
        // answers look alike on the dashboard.
        promptBuilder.AppendLine("Use this exact structure and keep it under 250 words.");
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("ETW Analysis Summary:");
        promptBuilder.AppendLine("- (2 to 4 bullets)");
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("Evidence:");
        promptBuilder.AppendLine("- (3 to 6 bullets; each bullet must include at least one of: process, operation, result/code, timestamp, path/target)");
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("Recommended Steps:");
        promptBuilder.AppendLine("1. ...");
        promptBuilder.AppendLine("2. ...");
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("Rollback:");
        promptBuilder.AppendLine("- (paired to the steps; include safe reversals such as undo config, stop service, revert policy, restore backup)");
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("Verification:");
        promptBuilder.AppendLine("- (what to check next and how to confirm the change worked)");
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("If missing data:");
        promptBuilder.AppendLine("- State what is missing and provide 1 to 3 follow-up questions to ask the agent.");
        promptBuilder.AppendLine();

        promptBuilder.AppendLine("Do not include marketing language. Do not use emojis.");

        return promptBuilder.ToString();
    }

    /// <summary>
    /// Condenses the selected events into four ranked views for the prompt: process rows, error
    /// clusters, notable paths and deduplicated representative events.
    /// </summary>
    private EvidencePack BuildEvidencePack(
        string userQuery,
        string queryType,
        List<string> keywords,
        List<SystemEvent> relevantEvents,
        int totalEvents)
    {
        // Newest first, so start below holds the newest timestamp and end the oldest.
        var ordered = relevantEvents.OrderByDescending(e => e.Timestamp).ToList();
        var start = ordered.First().Timestamp;
        var end = ordered.Last().Timestamp;

        // Build process summaries: this improves LLM attribution accuracy.
        var topProcesses = ordered
            .Where(e => !string.IsNullOrWhiteSpace(e.ProcessName))
            .GroupBy(e => e.ProcessName!)
            .Select(g =>
            {
                // The three most frequent operations per process, rendered as e.g. "ReadFile(9),
                // CreateFile(5)"; ties keep first-seen order, since GroupBy and OrderByDescending
                // both preserve order.
                var topOps = g
                    .Where(e => !string.IsNullOrWhiteSpace(e.Operation))
                    .GroupBy(e => e.Operation!)
                    .OrderByDescending(x => x.Count())
                    .Take(3)
                    .Select(x => $"{x.Key}({x.Count()})");

                // Names are trimmed only for display, since grouping used the full name. Rows then
                // sort by error count, event count and last seen, so a process with 3 errors in 5
                // events outranks one with 500 clean events.
                return new ProcessSummary
                {
                    ProcessName = TrimOneLine(g.Key, 80),
                    EventCount = g.Count(),
                    ErrorCount = g.Count(IsErrorEvent),
                    LastSeen = g.Max(x => x.Timestamp),
                    TopOperations = string.Join(", ", topOps)
                };
            })
            .OrderByDescending(p => p.ErrorCount)
            .ThenByDescending(p => p.EventCount)
            .ThenByDescending(p => p.LastSeen)
            .Take(MaxTopProcesses)
            .ToList();

        // Identify recurring error signatures: cluster by (result + provider + operation + target).
        var errorClusters = ordered
            .Where(IsErrorEvent)
            .Select(e => new
            {
                Event = e,
                Signature = BuildClusterSignature(e)
            })
            .GroupBy(x => x.Signature)
            .Select(g => new ErrorCluster
            {
                Signature = TrimOneLine(g.Key, 160),
                Count = g.Count(),
                Samples = g
                    .OrderByDescending(x => x.Event.Timestamp)
                    .Take(3)
                    .Select(x => new ClusterSample
                    {
                        Timestamp = x.Event.Timestamp,
                        ProcessName = TrimOneLine(x.Event.ProcessName ?? "Unknown", 80),
                        Operation = TrimOneLine(x.Event.Operation ?? "", 60),
                        Target = TrimOneLine(x.Event.Path ?? x.Event.Details ?? "", MaxFieldCharsShort),
                        Result = TrimOneLine(x.Event.Result ?? "", 80)
                    })
                    .ToList()
            })
            .OrderByDescending(c => c.Count)
            .Take(MaxErrorClusters)
            .ToList();

        // Notable paths: helps with "which file" style questions.
        var notablePaths = ordered
            .Where(e => !string.IsNullOrWhiteSpace(e.Path))
            .GroupBy(e => NormalizePathForGrouping(e.Path!))
            .OrderByDescending(g =>
            {
                // Paths group by their normalized form, so the same file name in different folders
                // shares one row.
                var c = g.Count();
                var deniedBoost = g.Count(e => (e.Result ?? "").Contains("DENIED", StringComparison.OrdinalIgnoreCase) ||
                                               (e.Result ?? "").Contains("ACCESS_DENIED", StringComparison.OrdinalIgnoreCase));
                // Each denied result is worth 1000 events: a path with 2 denials among 5 events
                // ranks at 2005, above a path seen 900 times with none.
                return deniedBoost * 1000 + c;
            })
            .Take(MaxNotablePaths)
            .Select(g => TrimOneLine(g.Key, MaxFieldCharsLong))
            .ToList();

        // Representative events: deduplicate near-identical events to make prompt more signal-dense.
        var representatives = BuildRepresentativeEvents(ordered);

        // RangeStartLocal takes end, the oldest timestamp, and RangeEndLocal takes start, the
        // newest; the seconds are newest minus oldest, floored at 0.
        return new EvidencePack
        {
            QueryType = queryType,
            Keywords = keywords,
            RangeStartLocal = end,
            RangeEndLocal = start,
            RangeSeconds = Math.Max(0, (start - end).TotalSeconds),
            TopProcesses = topProcesses,
            ErrorClusters = errorClusters,
            NotablePaths = notablePaths,
            RepresentativeEvents = representatives
        };
    }

    private List<RepresentativeEvent> BuildRepresentativeEvents(List<SystemEvent> orderedNewestFirst)
    {
        // Select a balanced representative set:
        // - Keep up to 20 error events first (most valuable)
        // - Then fill with other events until max
        // - Deduplicate repeated events by (Process, Type, Operation, Target, Result)

        void AddDeduped(List<RepresentativeEvent> list, SystemEvent k)
        {
            // Fields are trimmed before forming the key, so events that differ only beyond the
            // trim length, or only in timestamp, collapse into the first one added, which is the
            // newest.
            var target = TrimOneLine(k.Path ?? k.Details ?? "", MaxFieldCharsLong);
            var result = TrimOneLine(k.Result ?? "", MaxFieldCharsShort);
            var op = TrimOneLine(k.Operation ?? "", 60);
            var proc = TrimOneLine(k.ProcessName ?? "Unknown", 80);

            var key = $"{proc}|{k.Type}|{op}|{target}|{result}";
            if (list.Any(x => x.DedupKey.Equals(key, StringComparison.Ordinal)))
            {
                return;
            }

            list.Add(new RepresentativeEvent
            {
                Timestamp = k.Timestamp,
                ProcessName = proc,
                Type = k.Type.ToString(),
                Operation = op,
                Target = target,
                Result = result,
                DedupKey = key
            });
        }

        var reps = new List<RepresentativeEvent>(MaxRepresentativeEvents);

        // First pass: insert errors (deduped)
        foreach (var e in orderedNewestFirst.Where(IsErrorEvent))
        {
            // The check comes before the add and duplicates don't grow the list, so this pass may
            // walk past more than 20 errors to collect 20 distinct ones.
            if (reps.Count >= 20) break;
            AddDeduped(reps, e);
        }

        // Second pass: fill remainder with top remaining events
        foreach (var e in orderedNewestFirst)
        {
            // Walks every event again, errors included; errors already added are skipped by their
            // key, so the list ends with at most 40 distinct entries, errors in the first slots.
            if (reps.Count >= MaxRepresentativeEvents) break;
            AddDeduped(reps, e);
        }

        return reps;
    }

    /// <summary>
    /// A hex code found in Result or Details replaces the full Result text, so events sharing a
    /// code but differing in message cluster together. Example: Result "FAILED", provider "P",
    /// operation "Write", path C:\data\a.txt gives "result=FAILED | provider=P | op=Write |
    /// target=a.txt"; with every part blank the signature is "error".
    /// </summary>
    private static string BuildClusterSignature(SystemEvent e)
    {
        var provider = string.IsNullOrWhiteSpace(e.ProviderName) ? "" : $"provider={e.ProviderName}";
        var op = string.IsNullOrWhiteSpace(e.Operation) ? "" : $"op={e.Operation}";
        var code = ExtractPrimaryCode(e.Result, e.Details);
        var result = string.IsNullOrWhiteSpace(code) ? (e.Result ?? "").Trim() : code;
        var target = "";

        if (!string.IsNullOrWhiteSpace(e.Path))
        {
            var fileName = Path.GetFileName(e.Path);
            // A path ending in a separator has no file name, so the whole path is used instead.
            target = string.IsNullOrWhiteSpace(fileName) ? e.Path : fileName;
        }

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(result)) parts.Add($"result={result}");
        if (!string.IsNullOrWhiteSpace(provider)) parts.Add(provider);
        if (!string.IsNullOrWhiteSpace(op)) parts.Add(op);
        if (!string.IsNullOrWhiteSpace(target)) parts.Add($"target={target}");

        return parts.Count > 0 ? string.Join(" | ", parts) : "error";
    }

    /// <summary>
    /// Returns the first lowercase-0x code found in Result, then Details, or an empty string when
    /// there is none.
    /// </summary>
    private static string ExtractPrimaryCode(string? result, string? details)
    {
        var blob = (result ?? "") + " " + (details ?? "");
        var match = HexCodeRegex.Match(blob);
        if (match.Success) return match.Value;
        return "";
    }

    private static string NormalizePathForGrouping(string path)
    {
        // Trim paths to a reasonable granularity.
        // Example:
        // C:\Program Files\WindowsApps\Microsoft.WindowsTerminal_...\Terminal.exe
        // -> ...\Terminal.exe
        try
        {
            // UNC example: \\srv\share\dir\f.txt becomes \\srv\share\...\f.txt, and a share root
            // with no file name stays \\srv\share.
            var normalized = path.Trim();

            // If the path looks like a share (\\server\share\...), preserve the first 2 segments
            if (normalized.StartsWith(@"\\", StringComparison.Ordinal))
            {
                var parts = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    var root = @"\\" + parts[0] + @"\" + parts[1];
                    var fileName = Path.GetFileName(normalized);
                    return !string.IsNullOrWhiteSpace(fileName) ? root + @"\...\" + fileName : root;
                }
            }

            // Local paths keep only the file name, so C:\a\f.txt and D:\b\f.txt both group as
            // ...\f.txt.
            var simple = Path.GetFileName(normalized);
            if (!string.IsNullOrWhiteSpace(simple))
            {
                return @"...\" + simple;
            }

            // Reached when no file name can be taken, e.g. a path ending in a backslash; the
            // trimmed path is returned whole.
            return normalized;
        }
        catch
        {
            // Any exception from the path helpers falls back to the raw, untrimmed path.
            return path;
        }
    }

    private static string TrimOneLine(string s, int maxChars)
    {
        // Null, empty or whitespace input yields an empty string.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var oneLine = s.Replace("\r", " ").Replace("\n", " ").Trim();
        if (oneLine.Length <= maxChars) return oneLine;
        // Truncated output is maxChars plus the one-character ellipsis, e.g. 121 characters for a
        // limit of 120.
        return oneLine.Substring(0, maxChars) + "…";
    }

    /// <summary>
    /// Holds what BuildEvidencePack produces; BuildAnalysisPrompt reads the range and the four
    /// ranked lists from it.
    /// </summary>
    private sealed class EvidencePack
    {
        public string QueryType { get; set; } = "";
        public List<string> Keywords { get; set; } = new();

        /// <summary>
        /// The oldest and newest selected timestamps, as stored on the events, and the span between
        /// them in seconds.
        /// </summary>
        public DateTime RangeStartLocal { get; set; }
        public DateTime RangeEndLocal { get; set; }
        public double RangeSeconds { get; set; }

        public List<ProcessSummary> TopProcesses { get; set; } = new();
        public List<ErrorCluster> ErrorClusters { get; set; } = new();
        public List<string> NotablePaths { get; set; } = new();
        public List<RepresentativeEvent> RepresentativeEvents { get; set; } = new();
    }

    /// <summary>
    /// One row of the ranked process list; TopOperations is already rendered text.
    /// </summary>
    private sealed class ProcessSummary
    {
        public string ProcessName { get; set; } = "";
        public int EventCount { get; set; }
        public int ErrorCount { get; set; }
        public DateTime LastSeen { get; set; }
        public string TopOperations { get; set; } = "";
    }

    /// <summary>
    /// A group of error events sharing a BuildClusterSignature key; Signature is that key trimmed
    /// to 160 characters and Samples holds up to three of its newest members.
    /// </summary>
    private sealed class ErrorCluster
    {
        public string Signature { get; set; } = "";
        public int Count { get; set; }
        public List<ClusterSample> Samples { get; set; } = new();
    }

    /// <summary>
    /// Target holds the path, or the details when the event has no path.
    /// </summary>
    private sealed class ClusterSample
    {
        public DateTime Timestamp { get; set; }
        public string ProcessName { get; set; } = "";
        public string Operation { get; set; } = "";
        public string Target { get; set; } = "";
        public string Result { get; set; } = "";
    }

    /// <summary>
    /// DedupKey joins process, type, operation, target and result after trimming; it exists only to
    /// reject repeats.
    /// </summary>
    private sealed class RepresentativeEvent
    {
        public DateTime Timestamp { get; set; }
        public string ProcessName { get; set; } = "";
        public string Type { get; set; } = "";
        public string Operation { get; set; } = "";
        public string Target { get; set; } = "";
        public string Result { get; set; } = "";
        public string DedupKey { get; set; } = "";
    }

    /// <summary>
    /// Submits analysis request to API. Counts against organization quota.
    /// </summary>
    private async Task<string?> GetAnalysisAsync(string prompt, CancellationToken stoppingToken)
    {
        try
        {
            // Serialized as a JSON object with a single prompt property.
            var request = new { prompt = prompt };
            var response = await _httpClient.PostAsJsonAsync("/api/agent/analyze", request, stoppingToken);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<AgentAnalysisResponse>(stoppingToken);
                _logger.LogInformation("Analysis call successful. Quota: {Used}/{Total}", 
                    result?.QuotaUsed, result?.QuotaTotal);
                // A success body without a Response value also returns null, which ProcessQuery
                // treats like any failure.
                return result?.Response;
            }

            // 429 is reported as quota exhaustion; every failure path returns null rather than
            // throwing, so a bad analyze call never fails the query.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                _logger.LogWarning("Organization quota exceeded");
                return null;
            }

            _logger.LogWarning("Analyze API request failed with status {Status}", response.StatusCode);
            return null;
        }
        catch (Exception ex)
        {
            // Cancellation and HttpClient timeouts are caught here too and become null.
            _logger.LogError(ex, "Error calling analyze API");
            return null;
        }
    }

    /// <summary>
    /// Builds a reasonable fallback response if LLM analysis is unavailable.
    /// </summary>
    private string BuildBasicResponse(string originalQuery, List<SystemEvent> events)
    {
        // Lists the top 10 processes among the relevant events, ranked by error count then event
        // count, under the same headings the prompt requests.
        var response = new StringBuilder();
        response.AppendLine("ETW Analysis Summary:");
        // The question is quoted verbatim, without trimming.
        response.AppendLine($"- Unable to generate a structured response for: \"{originalQuery}\"");
        response.AppendLine();

        var processes = events
            .Where(e => !string.IsNullOrWhiteSpace(e.ProcessName))
            .GroupBy(e => e.ProcessName!)
            .Select(g => new
            {
                Name = g.Key,
                Count = g.Count(),
                Errors = g.Count(IsErrorEvent)
            })
            .OrderByDescending(x => x.Errors)
            .ThenByDescending(x => x.Count)
            .Take(10)
            .ToList();

        if (processes.Count > 0)
        {
            response.AppendLine("Evidence:");
            foreach (var p in processes)
            {
                var errPart = p.Errors > 0 ? $" (errors={p.Errors})" : "";
                response.AppendLine($"- {p.Name}: events={p.Count}{errPart}");
            }
            response.AppendLine();
        }

        response.AppendLine("Recommended Steps:");
        response.AppendLine("1. Ask a more specific question (process name, path, error code, or time of issue).");
        response.AppendLine("2. If the issue is current, retry after 10 to 30 seconds to capture more activity.");
        response.AppendLine();

        response.AppendLine("Rollback:");
        response.AppendLine("- No changes were made.");
        response.AppendLine();

        response.AppendLine("Verification:");
        response.AppendLine("- Confirm whether the issue is still occurring and re-run the query.");

        return response.ToString();
    }

    
    /// <summary>
    /// Builds response when no events are available yet (ETW just started).
    /// </summary>
    private string BuildNoEventsResponse(string query)
    {
        // Fixed two-paragraph text with the question echoed in quotes.
        return $"Unable to answer \"{query}\" - no events have been collected yet.\n\n" +
               "ETW monitoring may have just started. Wait a few seconds and try again.";
    }

    private string BuildNoRelevantEventsResponse(string query, List<SystemEvent> allEvents)
    {
        var nowUtc = DateTime.UtcNow;
        // Looks at the newest 200 events of the whole buffer, not the 90-second window, to show
        // what capture did see.
        var recentCandidates = allEvents
            .OrderByDescending(e => e.Timestamp)
            .Take(200)
            .ToList();

        var mostActive = recentCandidates
            .Where(e => !string.IsNullOrWhiteSpace(e.ProcessName))
            .GroupBy(e => e.ProcessName!)
            .OrderByDescending(g => g.Count())
            .Take(5)
            .Select(g => $"{g.Key}({g.Count()})")
            .ToList();

        // Printed oldest to newest: Last() of the newest-first list is the oldest of those 200.
        var sampleRange = recentCandidates.Count > 0
            ? $"{recentCandidates.Last().Timestamp:HH:mm:ss.fff} to {recentCandidates.First().Timestamp:HH:mm:ss.fff}"
            : "n/a";

        var activeList = mostActive.Count > 0 ? string.Join(", ", mostActive) : "n/a";

        return $"Unable to find relevant events for: \"{query}\"\n\n" +
               $"Recent capture window: {sampleRange}\n" +
               $"Most active processes in recent window: {activeList}\n\n" +
               $"Try:\n" +
               $"- Include a process name, filename, path, or error code (0x...).\n" +
               $"- If the issue is happening now, retry after 10 to 30 seconds.\n" +
               $"- If the issue occurred earlier, ask for errors/crashes and include the approximate time.";
    }


    /// <summary>
    /// Builds response with error status.
    /// </summary>
    private string BuildErrorResponse(string query, Exception ex)
    {
        // Carries only the exception message, not its stack trace or inner exceptions.
        return $"Error processing query: \"{query}\"\n\nError: {ex.Message}\n\n" +
               "Try again or rephrase the question.";
    }

    /// <summary>
    /// Records a conversation turn (user query + response summary) in local history.
    /// The history is used to provide context for future questions so users can ask follow-up questions
    /// without retyping them... example: ask "what was consuming CPU?" then ask "what files did it access?"
    /// </summary>
    private void AddToConversationHistory(string userQuery, string response)
    {
        // Locks the list itself, the same object BuildAnalysisPrompt and the session setters lock
        // on.
        lock (_conversationHistory)
        {
            // Stores a one-line summary, not the full answer, to keep later prompts short.
            _conversationHistory.Add(new ConversationTurn
            {
                UserQuery = userQuery,
                ResponseSummary = SummarizeForContext(response),
                Timestamp = DateTime.UtcNow
            });

            // Keep only recent turns to manage memory and API token usage
            while (_conversationHistory.Count > MaxHistoryTurns)
            {
                // With 10 turns stored, adding an eleventh removes the first, so the list never
                // exceeds MaxHistoryTurns once this loop ends.
                _conversationHistory.RemoveAt(0); // Remove oldest turn
            }
        }

        _logger.LogInformation("Conversation history now has {Count} turns", _conversationHistory.Count);
    }

    /// <summary>
    /// Creates a summarized version of the response for conversation context.
    /// Extracts key points so future queries understand the analysis.
    /// </summary>
    private static string SummarizeForContext(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
            return "";

        // Example: an answer starting "ETW Analysis Summary:" then "- High disk writes" becomes
        // "ETW Analysis Summary: | - High disk writes | ...", built from at most 8 non-empty lines
        // and then cut to 220 characters.
        var lines = response
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Take(8)
            .ToList();

        return TrimOneLine(string.Join(" | ", lines), 220);
    }

    /// <summary>
    /// Submits response back to API so dashboard can display it.
    /// </summary>
    private async Task SubmitResponse(string queryId, string response, CancellationToken stoppingToken)
    {
        try
        {
            var endpoint = $"/api/sessions/live/queries/{queryId}/response";
            _logger.LogInformation("SUBMIT: Sending response for query {QueryId} to {Endpoint}{Url}", queryId, _config.ApiEndpoint, endpoint);
            
            // Serialized as a JSON object with a single response property.
            var submitRequest = new { response = response };
            
            var httpResponse = await _httpClient.PostAsJsonAsync(endpoint, submitRequest, stoppingToken);
            _logger.LogInformation("SUBMIT: Got response {Status}", httpResponse.IsSuccessStatusCode ? "OK" : httpResponse.StatusCode.ToString());
            
            // Every failure is logged and swallowed; the caller is never told whether the answer
            // reached the dashboard.
            if (httpResponse.IsSuccessStatusCode)
            {
                _logger.LogInformation("Successfully submitted response for query {QueryId}", queryId);
            }
            else
            {
                var content = await httpResponse.Content.ReadAsStringAsync(stoppingToken);
                _logger.LogError("Failed to submit response: {Status} - {Content}", httpResponse.StatusCode, content);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error submitting response for query {QueryId}", queryId);
        }
    }

    public override void Dispose()
    {
        // Disposes the owned HttpClient and semaphore before the base BackgroundService cleanup.
        _httpClient?.Dispose();
        _sessionLock?.Dispose();
        base.Dispose();
    }

    // DTO for pending queries from API
    private class PendingQueryDto
    {
        /// <summary>
        /// Filled from the API response's QueryId and Question in CheckAndProcessQueriesAsync.
        /// </summary>
        public string QueryId { get; set; } = string.Empty;
        public string Query { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    // DTO for conversation history (tracks recent queries for context)
    private class ConversationTurn
    {
        /// <summary>
        /// UserQuery is the raw question; ResponseSummary is the one-line form SummarizeForContext
        /// produces.
        /// </summary>
        public string UserQuery { get; set; } = string.Empty;
        public string ResponseSummary { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
    }
}
