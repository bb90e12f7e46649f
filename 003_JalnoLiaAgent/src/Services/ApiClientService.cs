/*
 * Wraps one HttpClient as the agent's channel to a cloud API. It registers the agent, sends
 * heartbeats and event batches, fetches configuration, and polls for sessions, commands and live
 * queries, then reports their progress, answers and failures back. The constructor sets the base
 * address, identity headers and timeout on the client, and every later call relies on that setup.
 * Most methods catch their own exceptions and turn failure into false, null or an empty list, so
 * callers learn of errors through return values. CallAIAnalysisAsync rethrows instead, and
 * GetPendingQueriesAsync lets SessionInactiveException escape on a 400. JSON handling varies by
 * call: web defaults, plain serializer defaults, case-insensitive reads, or the shared JsonOptions
 * with its tolerant SessionType converter.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using JalnoLia.Agent.Models;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Holds no state between calls beyond the configured client and config. The id parameters of the
/// acknowledge, mark and submit methods only address server records through the request path.
/// </summary>
public class ApiClientService
{
    private readonly ILogger<ApiClientService> _logger;
    /// <summary>
    /// The constructor changes this instance's base address, default headers and timeout, so those
    /// changes apply to any other code holding the same client.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Captured once from IOptions.Value. GetConfigurationAsync returns fetched settings but never
    /// writes them here, so AgentId, keys and endpoint stay as they were at construction.
    /// </summary>
    private readonly AgentConfig _config;

    /// <summary>
    /// Starts from the web defaults, so property names are camelCase.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };
        // System.Text.Json uses the first registered converter that can handle a type.
        // SafeSessionTypeConverter must therefore precede JsonStringEnumConverter, which claims
        // every enum; swapping them would send SessionType through the strict name converter.
        options.Converters.Add(new SafeSessionTypeConverter());
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// Built once and shared by all instances. Only GetPendingSessionsAsync passes it, so the
    /// tolerant SessionType parsing applies to that read alone.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    /// <summary>
    /// Reads SessionType leniently, so an unexpected value maps to Diagnostic instead of raising
    /// JsonException and failing the whole list it sits in.
    /// </summary>
    private sealed class SafeSessionTypeConverter : JsonConverter<SessionType>
    {
        public override SessionType Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                // A JSON null string becomes empty, normalizes to empty, fails both passes below
                // and ends as Diagnostic.
                var raw = reader.GetString() ?? string.Empty;
                var normalized = NormalizeEnumToken(raw);

                // Catches case and separator variants: "live-query" normalizes to "LiveQuery", and
                // "LIVE_QUERY" to "LIVEQUERY", which ignoreCase matches to LiveQuery.
                // Enum.TryParse also accepts numeric strings, so "3" yields (SessionType)3 whether
                // or not 3 names a member.
                if (Enum.TryParse<SessionType>(normalized, ignoreCase: true, out var exactOrLoose))
                {
                    return exactOrLoose;
                }

                // The second pass normalizes the declared names too, so a member whose name
                // contains underscores still matches. For example, a member spelled Live_Query
                // would normalize to LiveQuery and match the input "live query".
                var enumNames = Enum.GetNames(typeof(SessionType));
                foreach (var name in enumNames)
                {
                    if (string.Equals(NormalizeEnumToken(name), normalized, StringComparison.OrdinalIgnoreCase) &&
                        Enum.TryParse<SessionType>(name, ignoreCase: true, out var mapped))
                    {
                        return mapped;
                    }
                }

                // Unknown server value should not break command polling; fallback to diagnostic.
                return SessionType.Diagnostic;
            }

            // TryGetInt32 fails for values like 1.5 or numbers beyond the Int32 range, which fall
            // to Diagnostic below. An integer that fits is cast directly, with no check that it
            // names a member.
            if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var numeric))
            {
                return (SessionType)numeric;
            }

            // Any other token kind, such as true or false, also maps to Diagnostic.
            return SessionType.Diagnostic;
        }

        public override void Write(Utf8JsonWriter writer, SessionType value, JsonSerializerOptions options)
        {
            // Writes the member name. A value with no named member is written as its digits in a
            // string, such as "7", which Read parses back through TryParse.
            writer.WriteStringValue(value.ToString());
        }

        /// <summary>
        /// Splits on hyphens, spaces and underscores and raises only the first letter of each part,
        /// so "  live query " becomes "LiveQuery". The remaining letters keep their case, so "lIVE"
        /// becomes "LIVE". Input made only of separators, such as "--", returns an empty string.
        /// </summary>
        private static string NormalizeEnumToken(string value)
        {
            var trimmed = value.Trim().Replace("-", "_", StringComparison.Ordinal).Replace(" ", "_", StringComparison.Ordinal);
            var parts = trimmed.Split('_', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var part in parts)
            {
                if (part.Length == 0)
                {
                    continue;
                }

                builder.Append(char.ToUpperInvariant(part[0]));
                if (part.Length > 1)
                {
                    builder.Append(part.Substring(1));
                }
            }

            return builder.ToString();
        }
    }

    public ApiClientService(
        ILogger<ApiClientService> logger,
        HttpClient httpClient,
        IOptions<AgentConfig> config)
    {
        _logger = logger;
        _httpClient = httpClient;
        _config = config.Value;

        // new Uri throws for a null, relative or malformed endpoint, which fails construction.
        // Request paths below begin with '/', so they replace any path in ApiEndpoint rather than
        // extend it: with an endpoint ending in /v1, "/api/health" resolves without the /v1.
        _httpClient.BaseAddress = new Uri(_config.ApiEndpoint);
        // Default headers go out on every request this client sends, including requests that also
        // add them per message.
        _httpClient.DefaultRequestHeaders.Add("X-Agent-Id", _config.AgentId);
        _httpClient.DefaultRequestHeaders.Add("X-Organization-Key", _config.OrganizationKey);
        // A call that exceeds 30 seconds surfaces as TaskCanceledException, which each method's
        // general catch turns into its failure value.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Register agent with cloud platform
    /// </summary>
    public async Task<bool> RegisterAgentAsync()
    {
        try
        {
            // PostAsJsonAsync uses web defaults, so these properties go out camelCase (agentId,
            // serverName, and so on). AgentVersion is a fixed literal, and StartTime is the moment
            // of this call.
            var registration = new
            {
                AgentId = _config.AgentId,
                ServerName = _config.ServerName,
                Environment = _config.Environment,
                Tags = _config.Tags,
                AgentVersion = "1.3.0",
                OperatingSystem = Environment.OSVersion.ToString(),
                Hostname = Environment.MachineName,
                AgentType = "managed",
                StartTime = DateTime.UtcNow
            };

            var response = await _httpClient.PostAsJsonAsync("/api/agents/register", registration);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Agent registered successfully with cloud");
                return true;
            }

            // The body is read only on failure, so the server's error text reaches the log.
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("Failed to register agent: {StatusCode} - {Error}", response.StatusCode, error);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during agent registration");
            return false;
        }
    }

    /// <summary>
    /// Send batched events to cloud API
    /// </summary>
    public async Task<bool> SendBatchesAsync(List<EventBatch> batches)
    {
        // An empty list counts as success without a request. A null list throws
        // ArgumentNullException here, outside the try, straight to the caller.
        if (!batches.Any()) return true;

        try
        {
            // Serialize without options keeps C# property casing, unlike the camelCase bodies sent
            // by PostAsJsonAsync and JsonContent.Create.
            var json = JsonSerializer.Serialize(batches);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // Size is the character count integer-divided by 1024, so a 1,500-character body logs
            // as 1 and anything under 1,024 logs as 0.
            _logger.LogDebug("Sending {Count} batches ({Size} KB)", batches.Count, json.Length / 1024);

            var response = await _httpClient.PostAsync("/api/events/batch", content);

            if (response.IsSuccessStatusCode)
            {
                // The event count is computed only after success and serves only this log line.
                var totalEvents = batches.Sum(b => b.Events.Count);
                _logger.LogInformation("Successfully sent {BatchCount} batches ({EventCount} events)",
                    batches.Count, totalEvents);
                return true;
            }

            var error = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("Failed to send batches: {StatusCode} - {Error}", response.StatusCode, error);
            return false;
        }
        catch (HttpRequestException ex)
        {
            // Network-level failures log as warnings and anything else as errors; both return
            // false, leaving any resend to the caller.
            _logger.LogWarning(ex, "Network error sending batches (will retry)");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error sending batches");
            return false;
        }
    }

    /// <summary>
    /// Send lightweight correlated event summaries (for high-volume environments)
    /// </summary>
    public async Task<bool> SendCorrelatedSummariesAsync(List<CorrelatedEventSummary> summaries)
    {
        // Same empty-list rule as SendBatchesAsync: nothing to send counts as success.
        if (!summaries.Any()) return true;

        try
        {
            _logger.LogInformation("Sending {Count} correlated summaries to cloud", summaries.Count);

            // JsonContent.Create uses web defaults, so this body is camelCase like the
            // PostAsJsonAsync calls.
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/events/correlated")
            {
                Content = JsonContent.Create(summaries)
            };

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("Failed to send correlated summaries: {StatusCode} - {Error}",
                    response.StatusCode, error);
                return false;
            }

            // Example: two summaries with 5,000 and 3,000 events analyzed and 40 and 10 key events
            // log as 8000 total events -> 50 key events.
            var totalEvents = summaries.Sum(s => s.TotalEventsAnalyzed);
            var keyEvents = summaries.Sum(s => s.KeyEventsIncluded);
            _logger.LogInformation(
                "Successfully sent {Count} correlated summaries ({TotalEvents} total events -> {KeyEvents} key events)",
                summaries.Count, totalEvents, keyEvents);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending correlated summaries");
            return false;
        }
    }

    /// <summary>
    /// Send agent heartbeat with metrics
    /// </summary>
    public async Task<bool> SendHeartbeatAsync(AgentHeartbeat heartbeat)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("/api/agents/heartbeat", heartbeat);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Heartbeat sent successfully");
                return true;
            }

            // Only the status is logged here; the response body is not read.
            _logger.LogWarning("Heartbeat failed: {StatusCode}", response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send heartbeat");
            return false;
        }
    }

    /// <summary>
    /// Get updated configuration from cloud
    /// </summary>
    public async Task<AgentConfig?> GetConfigurationAsync()
    {
        try
        {
            // AgentId goes into the path exactly as configured.
            var response = await _httpClient.GetAsync($"/api/agents/{_config.AgentId}/config");

            if (response.IsSuccessStatusCode)
            {
                // ReadFromJsonAsync without options uses web defaults. A body of JSON null also
                // yields null, so null means no configuration was obtained.
                var config = await response.Content.ReadFromJsonAsync<AgentConfig>();
                _logger.LogInformation("Retrieved updated configuration from cloud");
                return config;
            }

            // A non-success status returns null without logging; only exceptions are logged.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve configuration");
            return null;
        }
    }

    /// <summary>
    /// Test connection to cloud API
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            // A bare catch swallows everything, timeouts included, so only a 2xx response counts
            // as connected.
            var response = await _httpClient.GetAsync("/api/health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    #region Session Management

    /// <summary>
    /// Get pending collection sessions from cloud
    /// </summary>
    public async Task<List<CollectionSession>> GetPendingSessionsAsync()
    {
        try
        {
            // GetPendingLiveSessionsAsync requests this same path but reads the response
            // differently.
            var response = await _httpClient.GetAsync($"/api/agents/{_config.AgentId}/sessions/pending");

            if (response.IsSuccessStatusCode)
            {
                var sessions = await response.Content.ReadFromJsonAsync<List<CollectionSession>>(JsonOptions);
                // Every path returns a non-null list, so a JSON null body also becomes an empty
                // list.
                return sessions ?? new List<CollectionSession>();
            }

            return new List<CollectionSession>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve pending sessions");
            return new List<CollectionSession>();
        }
    }

    /// <summary>
    /// Send session progress update to cloud
    /// </summary>
    public async Task<bool> SendSessionProgressAsync(SessionProgress progress)
    {
        try
        {
            // Returns only whether the status was 2xx; the response body is ignored.
            var response = await _httpClient.PostAsJsonAsync("/api/sessions/progress", progress);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send session progress");
            return false;
        }
    }

    /// <summary>
    /// Notify cloud that session is completed
    /// </summary>
    public async Task<bool> SendSessionCompletedAsync(CollectionSession session)
    {
        try
        {
            // Posts the whole session object as the completion notice.
            var response = await _httpClient.PostAsJsonAsync("/api/sessions/completed", session);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send session completion");
            return false;
        }
    }

    #endregion

    #region Interactive Sessions

    /// <summary>
    /// Send configuration update for active interactive session
    /// </summary>
    public async Task<bool> SendSessionConfigUpdateAsync(string sessionId, LiveCollectionConfig config)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync($"/api/sessions/{sessionId}/config", config);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send session config update");
            return false;
        }
    }

    /// <summary>
    /// Notify cloud that session has ended
    /// </summary>
    public async Task<bool> SendSessionEndedAsync(InteractiveTroubleshootingSession session)
    {
        try
        {
            // The path id comes from the session itself, and the same object is the body.
            var response = await _httpClient.PostAsJsonAsync($"/api/sessions/{session.SessionId}/ended", session);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send session ended notification");
            return false;
        }
    }

    /// <summary>
    /// Stream live ETW events to cloud (for real-time console)
    /// </summary>
    public async Task<bool> StreamLiveEventsAsync(string sessionId, List<LiveETWEvent> events)
    {
        try
        {
            // Posts the whole list as one JSON array. An empty list is still sent, unlike in
            // SendBatchesAsync.
            var response = await _httpClient.PostAsJsonAsync($"/api/sessions/{sessionId}/events/stream", events);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stream live events");
            return false;
        }
    }

    /// <summary>
    /// Get pending interactive sessions from cloud
    /// </summary>
    public async Task<List<InteractiveTroubleshootingSession>> GetPendingInteractiveSessionsAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync($"/api/agents/{_config.AgentId}/sessions/interactive/pending");

            if (response.IsSuccessStatusCode)
            {
                var sessions = await response.Content.ReadFromJsonAsync<List<InteractiveTroubleshootingSession>>();
                // A JSON null body becomes an empty list, as does every failure path below.
                return sessions ?? new List<InteractiveTroubleshootingSession>();
            }

            return new List<InteractiveTroubleshootingSession>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve pending interactive sessions");
            return new List<InteractiveTroubleshootingSession>();
        }
    }

    /// <summary>
    /// Get pending commands for a session (command polling via API)
    /// </summary>
    public async Task<List<SessionCollectionCommand>> GetPendingCommandsAsync(string sessionId)
    {
        try
        {
            var response = await _httpClient.GetAsync($"/api/sessions/{sessionId}/commands/pending");

            if (response.IsSuccessStatusCode)
            {
                // Web-default reading applies here, not the shared JsonOptions.
                var commands = await response.Content.ReadFromJsonAsync<List<SessionCollectionCommand>>();
                return commands ?? new List<SessionCollectionCommand>();
            }

            return new List<SessionCollectionCommand>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve pending commands");
            return new List<SessionCollectionCommand>();
        }
    }

    /// <summary>
    /// Acknowledge command receipt to prevent re-sending
    /// </summary>
    public async Task<bool> AcknowledgeCommandAsync(string commandId)
    {
        try
        {
            // Posts with no body. This path sits under /api/sessions, while
            // AcknowledgeCollectionCommandAsync posts under /api/agents, so the two kinds of
            // command ids go to different endpoints.
            var response = await _httpClient.PostAsync($"/api/sessions/commands/{commandId}/ack", null);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to acknowledge command");
            return false;
        }
    }

    #endregion

    #region Collection Commands (Real-Time)

    /// <summary>
    /// Get pending collection commands (real-time ETW collection)
    /// </summary>
    public async Task<List<CollectionCommand>> GetPendingCollectionCommandsAsync()
    {
        try
        {
            var url = $"/api/agents/{_config.AgentId}/commands/collection/pending";
            var response = await _httpClient.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                var commands = await response.Content.ReadFromJsonAsync<List<CollectionCommand>>();
                return commands ?? new List<CollectionCommand>();
            }

            // A 404 means nothing to do and is not logged; any other non-success status is logged
            // below.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // No endpoint or no commands - this is fine
                return new List<CollectionCommand>();
            }

            _logger.LogWarning("Failed to retrieve collection commands: {StatusCode}", response.StatusCode);
            return new List<CollectionCommand>();
        }
        catch (HttpRequestException ex)
        {
            // Every path returns a non-null list, so callers need no null check.
            _logger.LogWarning(ex, "Network error retrieving collection commands");
            return new List<CollectionCommand>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving collection commands");
            return new List<CollectionCommand>();
        }
    }

    /// <summary>
    /// Acknowledge collection command receipt
    /// </summary>
    public async Task<bool> AcknowledgeCollectionCommandAsync(string commandId)
    {
        try
        {
            var url = $"/api/agents/commands/{commandId}/ack";
            var response = await _httpClient.PostAsync(url, null);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Acknowledged collection command: {CommandId}", commandId);
                return true;
            }

            _logger.LogWarning("Failed to acknowledge command {CommandId}: {StatusCode}",
                commandId, response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error acknowledging collection command {CommandId}", commandId);
            return false;
        }
    }

    #endregion

    #region Live Query Sessions Methods

    /// <summary>
    /// Get pending live query sessions for this agent
    /// </summary>
    public async Task<List<PendingLiveSession>?> GetPendingLiveSessionsAsync()
    {
        try
        {
            // GetPendingSessionsAsync requests this same path and parses it with the shared
            // JsonOptions.
            var url = $"/api/agents/{_config.AgentId}/sessions/pending";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The identity headers are added to this message as well as the client defaults, as in
            // the query methods below.
            request.Headers.Add("X-Organization-Key", _config.OrganizationKey);
            request.Headers.Add("X-Agent-Id", _config.AgentId);

            var response = await _httpClient.SendAsync(request);

            // Null reports a failed request or an unexpected error. An empty list means no
            // sessions or an unreadable body.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get pending live sessions. Status: {Status}", response.StatusCode);
                return null;
            }

            var content = await response.Content.ReadAsStringAsync();

            // These are exact text matches. A padded body like "[ ]" misses them but still parses
            // below as an empty list.
            if (string.IsNullOrWhiteSpace(content) || content == "[]" || content == "{}")
            {
                _logger.LogDebug("No pending live sessions");
                return new List<PendingLiveSession>();
            }

            // Cloud API returns format: { "sessions": [...] }
            try
            {
                // The wrapped shape is tried first; a JSON array in the body goes to the direct list.
                var wrappedResponse = content.TrimStart().StartsWith('[') ? null : JsonSerializer.Deserialize<PendingLiveSessionsResponse>(
                    content,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Wrapped sessions are returned as they are, without the LiveQuery filter applied
                // to the direct list below.
                if (wrappedResponse?.Sessions != null)
                {
                    return wrappedResponse.Sessions;
                }

                // Fallback: try direct list format
                var directList = JsonSerializer.Deserialize<List<PendingLiveSession>>(
                    content,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // From a bare array, only LiveQuery entries are kept.
                return directList?.Where(s => s.Type == SessionType.LiveQuery).ToList() ?? new List<PendingLiveSession>();
            }
            catch (JsonException jsonEx)
            {
                // The logged body is cut to its first 200 characters plus "...".
                _logger.LogError(jsonEx, "Failed to deserialize pending sessions. Response: {Response}",
                    content.Length > 200 ? content.Substring(0, 200) + "..." : content);
                return new List<PendingLiveSession>();
            }
        }
        catch (Exception ex)
        {
            // Unlike the inner JSON catch, this returns null, so callers can tell a failed request
            // from an empty result.
            _logger.LogError(ex, "Error getting pending live sessions");
            return null;
        }
    }

    /// <summary>
    /// Get pending queries for a session
    /// </summary>
    public async Task<List<PendingQuery>?> GetPendingQueriesAsync(string sessionId)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"/api/sessions/live/{sessionId}/queries/pending");
            request.Headers.Add("X-Organization-Key", _config.OrganizationKey);
            request.Headers.Add("X-Agent-Id", _config.AgentId);

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                // Session might not exist anymore (400 error), which is normal when session completes
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    _logger.LogInformation("Session {SessionId} no longer active", sessionId);
                    throw new SessionInactiveException(sessionId); // the live query loop ends the session
                }
                // Statuses other than 400 return null without logging.
                return null;
            }

            var content = await response.Content.ReadAsStringAsync();
            var queriesResponse = JsonSerializer.Deserialize<PendingQueriesResponse>(content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Null when the body is JSON null or has no queries property; an empty array gives an
            // empty list.
            return queriesResponse?.Queries;
        }
        catch (Exception ex) when (ex is not SessionInactiveException)
        {
            _logger.LogError(ex, "Error getting pending queries for session {SessionId}", sessionId);
            return null;
        }
    }

    /// <summary>
    /// Mark query as processing
    /// </summary>
    public async Task<bool> MarkQueryProcessingAsync(string queryId)
    {
        try
        {
            // Posts with no body; only the status decides the result.
            var request = new HttpRequestMessage(HttpMethod.Post, $"/api/sessions/live/queries/{queryId}/processing");
            request.Headers.Add("X-Organization-Key", _config.OrganizationKey);
            request.Headers.Add("X-Agent-Id", _config.AgentId);

            var response = await _httpClient.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking query {QueryId} as processing", queryId);
            return false;
        }
    }

    /// <summary>
    /// Submit query answer
    /// </summary>
    public async Task<bool> SubmitQueryAnswerAsync(string queryId, QueryAnswer answer)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"/api/sessions/live/queries/{queryId}/response");
            request.Headers.Add("X-Organization-Key", _config.OrganizationKey);
            request.Headers.Add("X-Agent-Id", _config.AgentId);

            // JsonSerializer.Serialize here has no naming policy and writes names as declared, so
            // camelCase comes from writing them that way.
            var payload = new
            {
                answer = answer.Answer,
                processingTimeMs = answer.ProcessingTimeMs,
                tokensUsed = answer.TokensUsed,
                correlationEventsAnalyzed = answer.CorrelationEventsAnalyzed
            };

            var json = JsonSerializer.Serialize(payload);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to submit answer for query {QueryId}. Status: {Status}", queryId, response.StatusCode);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error submitting answer for query {QueryId}", queryId);
            return false;
        }
    }

    /// <summary>
    /// Mark query as failed
    /// </summary>
    public async Task<bool> MarkQueryFailedAsync(string queryId, string errorMessage)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"/api/sessions/live/queries/{queryId}/failed");
            request.Headers.Add("X-Organization-Key", _config.OrganizationKey);
            request.Headers.Add("X-Agent-Id", _config.AgentId);

            // The shorthand member takes its name from the parameter, giving a property named
            // errorMessage.
            var payload = new { errorMessage };
            var json = JsonSerializer.Serialize(payload);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking query {QueryId} as failed", queryId);
            return false;
        }
    }

    /// <summary>
    /// Call AI analysis via CloudAPI
    /// </summary>
    public async Task<AIAnalysisResponse?> CallAIAnalysisAsync(List<object> messages)
    {
        try
        {
            // The URL is built by string concatenation, so BaseAddress is not applied and any path
            // in ApiEndpoint is kept. Unlike the other paths, this one has no /api prefix.
            var url = $"{_config.ApiEndpoint}/ai/analyze";

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("X-Organization-Key", _config.OrganizationKey);
            request.Headers.Add("X-Agent-Id", _config.AgentId);

            // Elements typed as object are serialized by their runtime types, so each message
            // keeps all of its own properties.
            var payload = new { messages = messages };
            var json = JsonSerializer.Serialize(payload);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            // A non-2xx status throws HttpRequestException, which the catch logs and rethrows.
            // Unlike the other methods, callers must handle exceptions here.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            var aiResponse = JsonSerializer.Deserialize<AIAnalysisResponse>(content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Null if the response body is JSON null.
            return aiResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error calling AI analysis via CloudAPI");
            throw;
        }
    }

    #endregion
}

/// <summary>The server no longer knows a live session the agent is polling.</summary>
public class SessionInactiveException : Exception
{
    /// <summary>
    /// The session id survives only inside the message text; the exception has no property holding
    /// it, so code that catches it must keep the id itself.
    /// </summary>
    public SessionInactiveException(string sessionId)
        : base($"Live session {sessionId} is no longer active")
    {
    }
}
