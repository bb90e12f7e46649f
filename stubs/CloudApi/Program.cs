// Stand-in for the cloud API server that the agent (003) and AgentConfig (005) call; the real server
// cannot be had here. It keeps everything in memory. It serves the routes the code calls, issues
// registration tokens, keeps what agents send, and lets a user or a test queue what a dashboard would
// and read back what arrived, through its own routes under /stub. The AI routes answer with a digest of
// the prompt they get; no model stands behind them.
// Start: dotnet run --project stubs/CloudApi -- --urls http://127.0.0.1:5080 [--AnalyzeQuota 100]
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var quotaTotal = app.Configuration.GetValue("AnalyzeQuota", 100);
var quotaUsed = 0;

var tokens = new ConcurrentDictionary<string, (string OrgId, string OrgName)>();
var agents = new ConcurrentDictionary<string, string>();            // agent id -> organization id
var queues = new ConcurrentDictionary<string, List<JsonObject>>();  // queue name -> pending items
var received = new List<JsonObject>();
var endedSessions = new ConcurrentDictionary<string, bool>();

// Every agent route needs the agent's own id and the organization it was registered to.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    var open = path.StartsWith("/stub") || path is "/api/health" or "/api/agents/register-with-token" or "/api/chat";
    var agentId = context.Request.Headers["X-Agent-Id"].ToString();
    if (!open && !(agents.TryGetValue(agentId, out var org) && org == context.Request.Headers["X-Organization-Key"].ToString()))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

async Task<JsonNode?> Body(HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    var text = await reader.ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
}

JsonNode? Record(string kind, string agentId, string? id, JsonNode? body)
{
    lock (received) received.Add(new JsonObject { ["kind"] = kind, ["id"] = id, ["agentId"] = agentId, ["at"] = DateTime.UtcNow, ["body"] = body });
    return body;
}

async Task<JsonNode?> KeepBody(HttpContext context, string kind, string? id = null) =>
    Record(kind, context.Request.Headers["X-Agent-Id"].ToString(), id, await Body(context.Request));

async Task<IResult> Keep(HttpContext context, string kind, string? id = null)
{
    await KeepBody(context, kind, id);
    return Results.Ok(new { received = true });
}

List<JsonObject> Queue(string name) => queues.GetOrAdd(name, _ => new List<JsonObject>());

JsonObject Enqueue(string name, JsonNode? item, string idName)
{
    var obj = item as JsonObject ?? new JsonObject();
    obj[idName] ??= Guid.NewGuid().ToString();
    obj["createdAt"] ??= DateTime.UtcNow;
    var queue = Queue(name);
    lock (queue) queue.Add(obj);
    return obj;
}

// Pending items are handed out once; a pending session stays until the agent reports on it.
JsonArray Take(string name, bool keep = false)
{
    var queue = Queue(name);
    lock (queue)
    {
        var items = new JsonArray(queue.Select(i => (JsonNode)i.DeepClone()).ToArray());
        if (!keep) queue.Clear();
        return items;
    }
}

IResult HandOut(string name, bool keep = false) => Results.Text(Take(name, keep).ToJsonString(), "application/json");

void Acknowledge(string sessionId)
{
    foreach (var (name, queue) in queues.Where(q => q.Key.StartsWith("sessions:")))
        lock (queue) queue.RemoveAll(s => s["sessionId"]?.ToString() == sessionId);
}

static string Digest(string prompt)
{
    var lines = prompt.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var problems = lines.Where(l => l.Contains("error", StringComparison.OrdinalIgnoreCase) || l.Contains("fail", StringComparison.OrdinalIgnoreCase)).ToList();
    var first = lines.FirstOrDefault() ?? "";
    return $"Digest of {lines.Length} prompt lines ({prompt.Length} characters). First line: \"{(first.Length > 160 ? first[..160] : first)}\". "
         + $"{problems.Count} lines mention errors or failures" + (problems.Count > 0 ? $", e.g. \"{(problems[0].Length > 160 ? problems[0][..160] : problems[0])}\"." : ".");
}

// ---- Routes the code calls ----
app.MapGet("/api/health", () => Results.Ok(new { status = "healthy", time = DateTime.UtcNow }));

app.MapPost("/api/agents/register-with-token", async (HttpRequest request) =>
{
    var body = await Body(request);
    var token = body?["registrationToken"]?.GetValue<string>() ?? "";
    var agentId = body?["agentId"]?.GetValue<string>() ?? "";
    if (!tokens.TryGetValue(token, out var org) || agentId.Length == 0)
        return Results.Json(new { success = false, error = "Invalid or expired registration token" }, statusCode: 401);
    agents[agentId] = org.OrgId;
    Record("token-registration", agentId, null, body);
    return Results.Ok(new { success = true, organizationId = org.OrgId, organizationName = org.OrgName, bearerToken = "brr_" + Guid.NewGuid().ToString("N") });
});

app.MapPost("/api/agents/register", (HttpContext c) => Keep(c, "registration"));
app.MapPost("/api/agents/heartbeat", (HttpContext c) => Keep(c, "heartbeat"));
app.MapPost("/api/events/batch", (HttpContext c) => Keep(c, "batch"));
app.MapPost("/api/events/correlated", (HttpContext c) => Keep(c, "correlated"));
app.MapPost("/api/sessions/progress", async (HttpContext c) =>
{
    Acknowledge((await KeepBody(c, "session-progress"))?["sessionId"]?.ToString() ?? "");
    return Results.Ok(new { received = true });
});
app.MapPost("/api/sessions/completed", (HttpContext c) => Keep(c, "session-completed"));

app.MapGet("/api/agents/{agentId}/sessions/pending", (string agentId) => HandOut($"sessions:{agentId}", keep: true));
app.MapGet("/api/agents/{agentId}/commands/collection/pending", (string agentId) => HandOut($"collection:{agentId}"));
app.MapPost("/api/agents/commands/{commandId}/ack", (HttpContext c, string commandId) => Keep(c, "collection-ack", commandId));
app.MapGet("/api/agents/{agentId}/config/pending", (string agentId) => HandOut($"config:{agentId}"));
app.MapPost("/api/agents/{agentId}/config/commands/{commandId}/ack", (HttpContext c, string commandId) => Keep(c, "config-ack", commandId));

app.MapGet("/api/sessions/live/{sessionId}/queries/pending", (string sessionId) =>
{
    if (endedSessions.ContainsKey(sessionId)) return Results.BadRequest(new { error = "Session is not active" });
    Acknowledge(sessionId);
    return Results.Text(new JsonObject { ["queries"] = Take($"queries:{sessionId}") }.ToJsonString(), "application/json");
});
app.MapPost("/api/sessions/live/queries/{queryId}/processing", (HttpContext c, string queryId) => Keep(c, "query-processing", queryId));
app.MapPost("/api/sessions/live/queries/{queryId}/response", (HttpContext c, string queryId) => Keep(c, "query-response", queryId));
app.MapPost("/api/sessions/live/queries/{queryId}/failed", (HttpContext c, string queryId) => Keep(c, "query-failed", queryId));

app.MapGet("/api/agents/{agentId}/sessions/interactive/pending", (string agentId) => HandOut($"interactive:{agentId}"));
app.MapGet("/api/sessions/{sessionId}/commands/pending", (string sessionId) => HandOut($"session-commands:{sessionId}"));
app.MapPost("/api/sessions/commands/{commandId}/ack", (HttpContext c, string commandId) => Keep(c, "session-command-ack", commandId));
app.MapPost("/api/sessions/{sessionId}/config", (HttpContext c, string sessionId) => Keep(c, "session-config", sessionId));
app.MapPost("/api/sessions/{sessionId}/ended", (HttpContext c, string sessionId) => Keep(c, "session-ended", sessionId));
app.MapPost("/api/sessions/{sessionId}/events/stream", (HttpContext c, string sessionId) => Keep(c, "event-stream", sessionId));

app.MapPost("/ai/analyze", async (HttpRequest request) =>
{
    var messages = (await Body(request))?["messages"]?.AsArray() ?? new JsonArray();
    var prompt = string.Join("\n", messages.Select(m => m?["content"]?.ToString() ?? ""));
    return Results.Ok(new { answer = Digest(prompt) });
});

app.MapPost("/api/agent/analyze", async (HttpRequest request) =>
{
    var prompt = (await Body(request))?["prompt"]?.ToString() ?? "";
    if (Interlocked.Increment(ref quotaUsed) > quotaTotal)
    {
        Interlocked.Decrement(ref quotaUsed);
        return Results.Json(new { error = "Quota exceeded", quotaUsed = quotaTotal, quotaTotal }, statusCode: 429);
    }
    return Results.Ok(new { response = Digest(prompt), quotaUsed, quotaTotal });
});

app.MapPost("/api/chat", async (HttpRequest request) =>
{
    var message = (await Body(request))?["message"]?.ToString() ?? "";
    return Results.Ok(new { response = Digest(message) });
});

// ---- The stand-in's own routes, for a user or a test ----
app.MapPost("/stub/tokens", async (HttpRequest request) =>
{
    var body = await Body(request);
    var orgId = body?["organizationId"]?.ToString() ?? "org-" + Guid.NewGuid().ToString("N")[..8];
    var orgName = body?["organizationName"]?.ToString() ?? orgId;
    var token = "etd_" + Guid.NewGuid().ToString("N");
    tokens[token] = (orgId, orgName);
    return Results.Ok(new { token, organizationId = orgId, organizationName = orgName });
});

app.MapGet("/stub/received", (string? kind, string? agentId) =>
{
    lock (received)
        return Results.Text(new JsonArray(received
            .Where(r => (kind == null || r["kind"]?.ToString() == kind) && (agentId == null || r["agentId"]?.ToString() == agentId))
            .Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString(), "application/json");
});

app.MapPost("/stub/agents/{agentId}/sessions", async (HttpRequest r, string agentId) => Enqueue($"sessions:{agentId}", await Body(r), "sessionId"));
app.MapPost("/stub/agents/{agentId}/collection-commands", async (HttpRequest r, string agentId) => Enqueue($"collection:{agentId}", await Body(r), "commandId"));
app.MapPost("/stub/agents/{agentId}/interactive-sessions", async (HttpRequest r, string agentId) => Enqueue($"interactive:{agentId}", await Body(r), "sessionId"));
app.MapPost("/stub/sessions/{sessionId}/queries", async (HttpRequest r, string sessionId) => Enqueue($"queries:{sessionId}", await Body(r), "queryId"));
app.MapPost("/stub/sessions/{sessionId}/end", (string sessionId) =>
{
    Acknowledge(sessionId);
    return Results.Ok(new { ended = endedSessions[sessionId] = true });
});
app.MapPost("/stub/sessions/{sessionId}/commands", async (HttpRequest r, string sessionId) => Enqueue($"session-commands:{sessionId}", await Body(r), "commandId"));
app.MapPost("/stub/agents/{agentId}/config-commands", async (HttpRequest r, string agentId) =>
{
    // The configuration travels as a JSON string in configJson, as the agent reads it.
    var body = await Body(r) as JsonObject ?? new JsonObject();
    if (body["configJson"] is JsonObject config) body["configJson"] = config.ToJsonString();
    body["agentId"] = agentId;
    return Enqueue($"config:{agentId}", body, "commandId");
});

app.Run();
