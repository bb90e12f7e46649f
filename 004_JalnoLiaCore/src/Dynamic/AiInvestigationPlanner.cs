/*
 * Plans each round of a live event-tracing investigation by asking a language model which
 * providers to enable or disable, how long to capture, and whether to conclude. PlanNextRoundAsync
 * builds a fixed system prompt and a per-round user prompt from the request, sends both through
 * the completion client, then tolerantly extracts a JSON object from the reply. The parsed reply
 * is checked against the request: enables must name a catalog GUID, disables must name a currently
 * enabled GUID, and capture time and confidence are clamped. An empty catalog, a thrown client
 * call, an error result or an unparseable reply each yield the same conservative plan, differing
 * only in its note.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace JalnoLia.Core.Dynamic;

/// <summary>
/// Production implementation of <see cref="IAiInvestigationPlanner"/>. Drives
/// the per-round chat against the org's configured cloud LLM via
/// the supplied <see cref="IAiCompletionClient"/>.
///
/// **The system prompt teaches the LLM that the host's catalog is the
/// only valid set of providers** — it can't name a provider not in the
/// projected catalog and expect us to enable it. This prevents the AI
/// from hallucinating `Diskdump-Driver` or similar non-existent
/// providers.
///
/// **Falls back to a conservative plan** if the AI round-trip fails:
/// captures the current state for 20 seconds without concluding, so the
/// loop runs another round. That keeps the user's session productive even
/// when the cloud LLM is down.
/// </summary>
public sealed class AiInvestigationPlanner : IAiInvestigationPlanner
{
    /// <summary>
    /// Required completion client; every planning round except the empty-catalog case goes through
    /// it.
    /// </summary>
    private readonly IAiCompletionClient _ai;
    /// <summary>
    /// Optional logger; each log call uses ?. so a null logger silently drops the messages.
    /// </summary>
    private readonly ILogger? _logger;

    public AiInvestigationPlanner(IAiCompletionClient ai, ILogger? logger = null)
    {
        // Rejects a null client up front so PlanNextRoundAsync never has to check it.
        _ai = ai ?? throw new ArgumentNullException(nameof(ai));
        _logger = logger;
    }

    public async Task<InvestigationPlan> PlanNextRoundAsync(
        InvestigationPlanRequest request,
        CancellationToken ct = default)
    {
        // With nothing to choose from, the model is not called at all and the round falls back
        // immediately.
        if (request.AvailableProviders.Count == 0)
        {
            return ConservativeFallback("No providers in catalog projection — capturing current state.");
        }

        // Declared outside the try so the checks after the catch can read the completed result.
        AiCompletionResult result;
        try
        {
            // The catch below leaves the caller's own cancellation alone, so it reaches the caller;
            // any other failure, a client timeout included, ends in the fallback plan.
            result = await _ai.CompleteAsync(new AiCompletionRequest
            {
                SystemPrompt = BuildSystemPrompt(request.AgentOsFamily),
                UserPrompt = BuildUserPrompt(request),
                OrganizationId = request.OrganizationId,
                MaxTokens = 1200,
                Timeout = TimeSpan.FromSeconds(30),
            }, ct);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            // A thrown call is logged at Warning, while an error result or a bad parse below is
            // logged only at Information.
            _logger?.LogWarning(ex, "AiInvestigationPlanner: completion threw — conservative fallback");
            return ConservativeFallback("AI client threw; capturing current state.");
        }

        // An error result is logged with FailureReason, or "unknown" when that is null, and no
        // text is parsed.
        if (result.IsError)
        {
            _logger?.LogInformation(
                "AiInvestigationPlanner: AI returned error ({Reason}) — conservative fallback",
                result.FailureReason ?? "unknown");
            return ConservativeFallback("AI unavailable; capturing current state.");
        }

        // A null here covers empty text, no braces, and JSON that fails to deserialize.
        var parsed = ParseResponse(result.Text);
        if (parsed is null)
        {
            _logger?.LogInformation(
                "AiInvestigationPlanner: response didn't parse — conservative fallback. Body: {Body}",
                Truncate(result.Text, 300));
            return ConservativeFallback("AI returned an unparseable response.");
        }

        // Resolve catalog by GUID so the AI's emitted `name` is ignored
        // — the catalog is canonical.
        var catalogByGuid = request.AvailableProviders.ToDictionary(p => p.Guid);
        // Only enables whose GUID is in the catalog survive; KeywordsAny and Level are taken as
        // parsed, with the defaults from AiEnableEntry when omitted.
        var resolvedEnables = new List<PlanProviderOp>();
        foreach (var raw in parsed.Enables)
        {
            // ToDictionary above needs unique catalog GUIDs; a duplicate throws ArgumentException,
            // and that line is outside the try, so it reaches the caller.
            if (!catalogByGuid.TryGetValue(raw.Guid, out var catalogEntry))
            {
                _logger?.LogInformation(
                    "AiInvestigationPlanner: AI tried to enable unknown provider {Guid} — skipping",
                    raw.Guid);
                // Unknown GUIDs are dropped one by one, so a reply with three enables of which one
                // is unknown still yields a plan with two.
                continue;
            }
            resolvedEnables.Add(new PlanProviderOp(
                Guid: raw.Guid,
                Name: catalogEntry.Name,
                KeywordsAny: raw.KeywordsAny,
                Level: raw.Level
            ));
        }

        // Disables are kept only if the provider is currently enabled, so disabling something
        // already off is silently dropped; duplicates in the reply are kept as given.
        var enabledGuids = request.CurrentlyEnabled.Select(p => p.ProviderGuid).ToHashSet();
        var resolvedDisables = parsed.Disables.Where(enabledGuids.Contains).ToList();

        // Keeps the window between 5 and 120 seconds: a reply of 300 becomes 120, 0 becomes 5, and
        // an omitted value uses the default of 20.
        var capSeconds = Math.Clamp(parsed.CaptureSeconds, 5, 120);

        // Rationale is trimmed and null becomes empty; confidence is clamped, so 1.4 becomes 1.0
        // and an omitted value stays 0.0.
        return new InvestigationPlan
        {
            Enables = resolvedEnables,
            Disables = resolvedDisables,
            CaptureSeconds = capSeconds,
            Conclude = parsed.Conclude,
            Rationale = (parsed.Rationale ?? "").Trim(),
            ConclusionRationale = parsed.ConclusionRationale,
            Confidence = Math.Clamp(parsed.Confidence, 0.0, 1.0),
        };
    }

    // -------------------------------------------------------------------
    // Prompt construction
    // -------------------------------------------------------------------

    private static string BuildSystemPrompt(string osFamily) =>
        string.Join('\n', new[]
        {
            "You are the live ETW investigation planner for ET Ducky's dynamic diagnostic agent.",
            $"Target host runs {osFamily}.",
            "",
            "Each round you receive:",
            "  - The user's reported issue.",
            "  - What providers are currently enabled on the live engine.",
            "  - The most recent evidence snapshot (counts only — events stay on the host).",
            "  - The host's budget headroom for more providers.",
            "  - A catalog of providers available on this host (Tier1 always shown, Tier2 if recently active).",
            "",
            "You decide which providers to enable, disable, and how long to capture before re-planning.",
            "If the evidence is conclusive — you've identified what's wrong — set conclude=true and the",
            "loop hands off to the remediation generator.",
            "",
            "Hard rules:",
            "- Only enable providers from the catalog the request shows you. Unknown GUIDs are dropped.",
            "- Respect budget headroom: if providersHeadroom == 0, you must disable something before enabling.",
            "- Confirm before concluding: if the snapshot shows only sparse counts in your hypothesised",
            "  providers, run another round rather than guessing.",
            "- Prefer fewer providers per round. 1-3 enables per round is typical; >5 is suspicious.",
            "",
            "Respond with a single JSON object — no markdown fences, no prose around it:",
            "{",
            "  \"enables\":  [ { \"guid\": \"<guid>\", \"name\": \"<name>\", \"keywordsAny\": <ulong>, \"level\": <1-5> } ],",
            "  \"disables\": [ \"<guid>\", ... ],",
            "  \"captureSeconds\":      <int between 5 and 120>,",
            "  \"conclude\":            <bool>,",
            "  \"confidence\":          <float 0-1>,",
            "  \"rationale\":           \"<one paragraph on why this plan>\",",
            "  \"conclusionRationale\": \"<only when conclude=true: what you concluded>\"",
            "}",
        });

    /// <summary>
    /// Sections appear in a fixed order: issue, optional seed, optional round-1 hint, round
    /// counter, optional budget, enabled list, optional snapshot, then catalog.
    /// </summary>
    private static string BuildUserPrompt(InvestigationPlanRequest req)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## REPORTED ISSUE");
        sb.AppendLine(req.ReportedIssue);
        sb.AppendLine();

        // The seed is appended verbatim with no heading of its own, so it must carry its own
        // formatting.
        if (!string.IsNullOrEmpty(req.KnowledgeSeed))
        {
            sb.AppendLine(req.KnowledgeSeed);
            sb.AppendLine();
        }

        // The keyword hint is added only when RoundIndex is 1; later rounds rely on the snapshot
        // instead.
        if (req.RoundIndex == 1)
        {
            var categoryHint = BuildCategoryHint(req.ReportedIssue);
            if (!string.IsNullOrEmpty(categoryHint))
            {
                sb.AppendLine("## CATEGORY HINT");
                sb.AppendLine(categoryHint);
                sb.AppendLine();
            }
        }

        // Renders as, for example, "## ROUND 2 of 5", so the model can weigh how many rounds
        // remain.
        sb.AppendLine($"## ROUND {req.RoundIndex} of {req.MaxRounds}");
        sb.AppendLine();

        // The whole budget section is omitted when Budget is null, and the model then sees no
        // headroom figures.
        if (req.Budget is not null)
        {
            sb.AppendLine("## BUDGET HEADROOM");
            sb.AppendLine($"- Providers enabled: {req.Budget.ProvidersEnabled} (cap {req.Budget.Caps.MaxConcurrentProviders})");
            // N0 adds group separators, so 12345.6 events per second prints as 12,346.
            sb.AppendLine($"- Current events/sec: {req.Budget.CurrentEventsPerSecond:N0} (cap {req.Budget.Caps.MaxAggregateEventsPerSecond:N0})");
            sb.AppendLine($"- Providers headroom: {req.Budget.ProvidersHeadroom}");
            sb.AppendLine();
        }

        sb.AppendLine("## CURRENTLY ENABLED");
        // An empty list gets an explicit note instead of a bare heading, telling the model to pick
        // starting providers.
        if (req.CurrentlyEnabled.Count == 0)
        {
            sb.AppendLine("(nothing — engine is fresh; enable your starting providers this round)");
        }
        else
        {
            foreach (var p in req.CurrentlyEnabled)
            {
                sb.AppendLine($"- `{p.Name}` ({p.ProviderGuid}) level={p.Level}");
            }
        }
        sb.AppendLine();

        // The snapshot section appears only when a snapshot exists and has at least one bucket.
        if (req.PreviousSnapshot is not null && req.PreviousSnapshot.Breakdown.Count > 0)
        {
            sb.AppendLine($"## SNAPSHOT (most recent {req.PreviousSnapshot.TotalEvents:N0} events over {req.PreviousSnapshot.SessionAge.TotalSeconds:0.0}s)");
            sb.AppendLine("Top buckets:");
            // At most the first 20 buckets are listed, in whatever order Breakdown holds them.
            foreach (var bucket in req.PreviousSnapshot.Breakdown.Take(20))
            {
                sb.AppendLine($"- `{bucket.ProviderName}` evt={bucket.EventId} task={bucket.TaskName} op={bucket.Opcode}: {bucket.Count:N0}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("## CATALOG (providers available on this host)");
        // Only these two tiers are printed, Tier1Common first; catalog entries of any other tier
        // stay resolvable by GUID but are not shown to the model.
        foreach (var tier in new[] { ProviderTier.Tier1Common, ProviderTier.Tier2Featured })
        {
            var inTier = req.AvailableProviders.Where(p => p.Tier == tier).ToList();
            // Empty tiers are skipped entirely, heading included.
            if (inTier.Count == 0) continue;
            // The heading is the enum member's name, for example "### Tier1Common".
            sb.AppendLine($"### {tier}");
            foreach (var p in inTier)
            {
                var activeHint = p.RecentlyActive ? " [recently active]" : "";
                sb.AppendLine($"- `{p.Name}` ({p.Guid}){activeHint}");
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    // -------------------------------------------------------------------
    // Tolerant JSON parse — handles fenced JSON, preamble, trailing junk
    // -------------------------------------------------------------------

    private static AiPlanResponse? ParseResponse(string text)
    {
        // Null, empty or whitespace-only text fails the parse immediately.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();

        // Strip ```json ... ```
        var fenceStart = trimmed.IndexOf("```", StringComparison.Ordinal);
        // For "```json\n{...}\n```" the slice between the first two fences is "json\n{...}\n", and
        // the json tag is then cut off; with no closing fence, the text is left as is.
        if (fenceStart >= 0)
        {
            var fenceEnd = trimmed.IndexOf("```", fenceStart + 3, StringComparison.Ordinal);
            if (fenceEnd > fenceStart)
            {
                trimmed = trimmed[(fenceStart + 3)..fenceEnd];
            }
            // The tag check runs on the sliced text and is case-insensitive, so "JSON" is also
            // removed.
            if (trimmed.StartsWith("json", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed[4..];
            }
        }

        // Taking the first { and the last } keeps nested objects and drops prose on both sides:
        // "Plan: {...} Done." becomes "{...}".
        var lastBrace = trimmed.LastIndexOf('}');
        var firstBrace = trimmed.IndexOf('{');
        // No opening brace, or no closing brace after it, means there is no object to try.
        if (firstBrace < 0 || lastBrace <= firstBrace) return null;
        var candidate = trimmed[firstBrace..(lastBrace + 1)];

        try
        {
            // Property names match regardless of case and trailing commas are accepted; fields
            // missing from the JSON keep the defaults set in AiPlanResponse.
            return JsonSerializer.Deserialize<AiPlanResponse>(candidate, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
            });
        }
        catch
        {
            // Any deserialization exception becomes null, so callers see one failure signal.
            return null;
        }
    }

    /// <summary>
    /// The fallback enables and disables nothing, captures for 20 seconds, never concludes, leaves
    /// ConclusionRationale unset, and reports confidence 0.1.
    /// </summary>
    private static InvestigationPlan ConservativeFallback(string note) => new()
    {
        Enables = Array.Empty<PlanProviderOp>(),
        Disables = Array.Empty<Guid>(),
        CaptureSeconds = 20,
        Conclude = false,
        Rationale = "Fallback plan: " + note,
        Confidence = 0.1,
    };

    /// <summary>
    /// Pattern-match the user's issue against common symptom keywords
    /// and return a one-paragraph hint about which provider categories
    /// likely matter. Pure heuristic — runs locally on the agent so the
    /// LLM gets explicit guidance instead of relying on its training
    /// data to associate "slow" with "CPU + I/O" since the catalog
    /// isn't part of how it learned about ETW.
    ///
    /// Only fires on round 1; subsequent rounds use the prior snapshot
    /// as the signal. Returns empty string when no pattern matches —
    /// the LLM gets the standard system prompt alone.
    /// </summary>
    private static string BuildCategoryHint(string reportedIssue)
    {
        // Blank issues get no hint, which BuildUserPrompt treats the same as no match.
        if (string.IsNullOrWhiteSpace(reportedIssue)) return "";
        // Lowercasing makes the ordinal matching in HasAny case-insensitive, so every keyword
        // below is written in lowercase.
        var issue = reportedIssue.ToLowerInvariant();

        // Categories are tested in this order and the first match wins, so "slow boot" gets the
        // performance hint, not the boot hint.
        if (HasAny(issue, "slow", "sluggish", "lag", "laggy", "freeze", "freezing",
            "hang", "high cpu", "100% cpu", "cpu usage", "performance", "unresponsive",
            "slowness"))
        {
            return string.Join('\n', new[]
            {
                "The question is about performance / slowness. Strongly consider starting with kernel-level",
                "CPU sampling, context-switch tracing, and disk I/O — these reveal what's actually consuming",
                "CPU or blocking on I/O. The kernel composite provider (showing as `Kernel` in the catalog)",
                "covers Process / ImageLoad / DiskIO / FileIO via the agent's static profile bindings.",
                "Microsoft-Windows-Kernel-Process, Microsoft-Windows-Kernel-Disk, and",
                "Microsoft-Windows-Kernel-File are the standalone equivalents if present in the catalog.",
                "If chat/IDE apps (Discord, Slack, VS Code, Chrome) dominate ALPC traffic in your snapshot,",
                "they're almost certainly noise — disable any ALPC-heavy user-mode providers and re-focus.",
            });
        }

        // Matching is by substring, so "failed" also matches via "fail", and "0xc000" catches any
        // status code with that lowercase prefix.
        if (HasAny(issue, "error", "errors", "crash", "crashed", "crashing", "fail", "failed",
            "failure", "exception", "exit", "exited unexpectedly", "won't start", "service stopped",
            "0xc000", "stack overflow", "access violation", "wer", "watson", "fault"))
        {
            return string.Join('\n', new[]
            {
                "The question is about errors / crashes / failures. Strongly consider Application Error,",
                "Microsoft-Windows-WER, Microsoft-Windows-Wininit, and the Service Control Manager",
                "(Microsoft-Windows-Services-Svchost) providers. Kernel Process is useful too because",
                "exit codes and the image-load timeline around the crash reveal what loaded into the",
                "process before it died. Don't worry about networking unless the failures explicitly",
                "mention network operations.",
            });
        }

        // Short keywords match inside longer words, so "lan" also matches "plan" and "http"
        // matches "https".
        if (HasAny(issue, "network", "dns", "tcp", "http", "https", "connection", "connect",
            "winhttp", "wininet", "winsock", "dhcp", "intermittent", "timeout", "ping",
            "internet", "lan", "vpn", "proxy", "ssl", "tls", "handshake", "name resolution"))
        {
            return string.Join('\n', new[]
            {
                "The question is about network / connectivity. Strongly consider Microsoft-Windows-DNS-Client,",
                "Microsoft-Windows-TCPIP, Microsoft-Windows-WinHTTP, Microsoft-Windows-WinINet,",
                "Microsoft-Windows-Winsock-*, and Microsoft-Windows-DHCP-Client. Kernel TCPIP traffic",
                "(showing as `Kernel` composite) ties socket-level events back to process names. Avoid",
                "enabling everything at once — DNS + TCPIP first, add WinHTTP/WinINet only if the",
                "application layer is suspected.",
            });
        }

        // Only reached when none of the earlier categories matched.
        if (HasAny(issue, "boot", "startup", "start up", "logon", "log on", "log in", "login",
            "winlogon", "smss", "wininit", "slow boot", "boot time", "preparing windows",
            "stuck at"))
        {
            return string.Join('\n', new[]
            {
                "The question is about boot / logon / startup. Strongly consider",
                "Microsoft-Windows-Diagnostics-Performance (the canonical boot-phase timing provider),",
                "Microsoft-Windows-Wininit, Microsoft-Windows-Winlogon, and Microsoft-Windows-Subsys-SMSS",
                "if present in the catalog. Kernel Process and ImageLoad context everything: what started",
                "and what loaded. Note that the most valuable boot-phase data is captured BEFORE the user",
                "logged in — if you can't reproduce by rebooting, you're capturing the running state only,",
                "which is much less diagnostic.",
            });
        }

        // Last category tried before giving up with an empty hint.
        if (HasAny(issue, "disk", "iops", "thrash", "thrashing", "hotfile", "hot file",
            "filesystem", "ntfs", "antimalware scan", "scanning", "io wait", "writes", "reads from disk"))
        {
            return string.Join('\n', new[]
            {
                "The question is about disk / file I/O. Strongly consider enabling the kernel composite",
                "for DiskIO + DiskFileIO + FileIO (shows as `Kernel` in the catalog), which gives you",
                "per-file and per-process I/O attribution. This is high volume — keep the capture window",
                "short (10-20s) and watch the budget headroom. Antimalware scan storms typically show",
                "as repetitive read traffic from MsMpEng.exe across many directories.",
            });
        }

        return "";
    }

    /// <summary>
    /// Returns on the first needle found anywhere in the haystack; an empty needle list returns
    /// false.
    /// </summary>
    private static bool HasAny(string haystack, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (haystack.Contains(n, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// A 500-character body becomes its first 300 characters plus "…", 301 in all; shorter text is
    /// returned unchanged.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    // -------------------------------------------------------------------
    // Output shape the LLM is instructed to produce.
    // -------------------------------------------------------------------

    private sealed class AiPlanResponse
    {
        /// <summary>
        /// A missing enables array leaves an empty list, so the resolving loop simply adds nothing.
        /// </summary>
        [JsonPropertyName("enables")]
        public List<AiEnableEntry> Enables { get; set; } = new();

        /// <summary>
        /// Each entry must parse as a Guid, or the whole reply fails to deserialize.
        /// </summary>
        [JsonPropertyName("disables")]
        public List<Guid> Disables { get; set; } = new();

        /// <summary>
        /// Defaults to 20 when omitted, matching the fallback window, before clamping.
        /// </summary>
        [JsonPropertyName("captureSeconds")]
        public int CaptureSeconds { get; set; } = 20;

        /// <summary>
        /// Omitted means false, so the loop keeps running.
        /// </summary>
        [JsonPropertyName("conclude")]
        public bool Conclude { get; set; }

        [JsonPropertyName("confidence")]
        public double Confidence { get; set; }

        /// <summary>
        /// An explicit JSON null still sets this to null, which the plan builder converts to an
        /// empty string.
        /// </summary>
        [JsonPropertyName("rationale")]
        public string Rationale { get; set; } = "";

        /// <summary>
        /// Passed to the plan unchanged, even when conclude is false.
        /// </summary>
        [JsonPropertyName("conclusionRationale")]
        public string? ConclusionRationale { get; set; }
    }

    /// <summary>
    /// One requested enable; only Guid picks the catalog entry, and the plan's name always comes
    /// from the catalog.
    /// </summary>
    private sealed class AiEnableEntry
    {
        [JsonPropertyName("guid")]
        public Guid Guid { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Omitted keywords default to all bits set, so every keyword is requested.
        /// </summary>
        [JsonPropertyName("keywordsAny")]
        public ulong KeywordsAny { get; set; } = ulong.MaxValue;

        /// <summary>
        /// Omitted level defaults to 4, and the value is passed through without a range check.
        /// </summary>
        [JsonPropertyName("level")]
        public int Level { get; set; } = 4;
    }
}
