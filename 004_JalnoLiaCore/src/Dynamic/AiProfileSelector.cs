using JalnoLia.Core.Capture.Profiles.Definitions;
using Microsoft.Extensions.Logging;

namespace JalnoLia.Core.Dynamic;

/// <summary>
/// AI-driven profile selection: takes the user's reported issue and asks
/// the completion client to pick the single best-fit profile from the
/// curated catalog. Reuses the same <see cref="IAiCompletionClient"/>
/// contract as the rest of the AI orchestration (Foundry today, anything
/// tomorrow).
///
/// Degrades gracefully: any AI error (timeout, parse failure, unknown
/// profile name in the response, client not configured) falls back to
/// the wrapped <see cref="IProfileSelector"/> (normally
/// <see cref="KeywordProfileSelector"/>). The investigation drawer never
/// hangs on a slow or failed AI selection.
/// </summary>
public sealed class AiProfileSelector : IProfileSelector
{
    private readonly IAiCompletionClient _ai;
    private readonly IProfileSelector _fallback;
    private readonly ILogger? _logger;

    /// <summary>
    /// The catalog of profiles the AI is allowed to choose from. Order
    /// matters: the prompt lists them in this order, so put broadly-useful
    /// ones first.
    /// </summary>
    private static readonly (string Name, string Description)[] Catalog =
    [
        (BootDiagnosticsProfile.Name,
         "Slow / failed boot investigation. Kernel process and image-load events plus the Microsoft Diagnostics-Performance boot-phase timing provider. Best for: slow boot, slow logon, Wininit/SMSS questions."),
        (NetworkConnectionsProfile.Name,
         "DNS, TCP, HTTP, DHCP, Winsock activity, plus kernel TCPIP. Best for: connectivity questions, name resolution failures, intermittent network issues, 'which process is talking to what'."),
        (DiskIoHotspotsProfile.Name,
         "Kernel disk and file I/O. Best for: high disk activity, hot files, hot processes, IOPS spikes, antimalware-scan storms. Higher event volume than other profiles."),
        (ServiceCrashesProfile.Name,
         "Process exit + image-load + Application Error + WER + SCM + Wininit. Best for: service crashes, app crashes, won't-start questions, reconstructing what was loaded at the time of a fault."),
    ];

    public AiProfileSelector(
        IAiCompletionClient ai,
        IProfileSelector fallback,
        ILogger? logger = null)
    {
        _ai       = ai       ?? throw new ArgumentNullException(nameof(ai));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        _logger   = logger;
    }

    public async Task<ProfileSelection> SelectAsync(ProfileSelectionContext context, CancellationToken ct = default)
    {
        var systemPrompt = BuildSystemPrompt(context.AgentOsFamily);
        var userPrompt   = BuildUserPrompt(context);

        AiCompletionResult result;
        try
        {
            result = await _ai.CompleteAsync(new AiCompletionRequest
            {
                SystemPrompt   = systemPrompt,
                UserPrompt     = userPrompt,
                OrganizationId = context.OrganizationId,
                // Small JSON response — 400 tokens is plenty and keeps the
                // call cheap, with headroom for an extended rationale.
                MaxTokens      = 400,
                // 20s ceiling — capped aggressively at the selector level so
                // a hung call can't stall the first-turn investigation flow.
                Timeout        = TimeSpan.FromSeconds(20),
            }, ct);
        }
        catch (Exception ex)
        {
            // The client contract says CompleteAsync never throws, but an implementation might, so
            // any exception (cancellation included) is routed to the fallback rather than
            // surfacing to the caller.
            _logger?.LogWarning(ex, "AiProfileSelector: completion client threw — falling back to static");
            // The same token is passed on, so a caller cancellation that landed here can also
            // cancel the fallback selection.
            return await _fallback.SelectAsync(context, ct);
        }

        if (result.IsError)
        {
            _logger?.LogInformation(
                "AiProfileSelector: AI client returned error ({Reason}) — falling back to static",
                result.FailureReason ?? "unknown");
            return await _fallback.SelectAsync(context, ct);
        }

        var parsed = ParseResponse(result.Text);
        if (parsed is null)
        {
            _logger?.LogInformation(
                "AiProfileSelector: response did not parse cleanly — falling back to static. Response was: {Text}",
                Truncate(result.Text, 300));
            return await _fallback.SelectAsync(context, ct);
        }

        // Matching is case-insensitive, so "Disk-IO-Hotspots" is accepted here and lowercased
        // below; any other name, including an empty one from a response that omitted profileName,
        // goes on to the "none" check and then the fallback.
        if (!Catalog.Any(p => string.Equals(p.Name, parsed.ProfileName, StringComparison.OrdinalIgnoreCase)))
        {
            // "none" is the one non-catalog answer that does not fall back: it returns an empty
            // ProfileName with confidence 0, leaving the caller to decide whether to try the
            // keyword picker.
            if (string.Equals(parsed.ProfileName, "none", StringComparison.OrdinalIgnoreCase))
            {
                // Honest "none" — caller can decide whether to fall back.
                // We surface it as an empty profile name with a clear
                // "AI said none" rationale.
                return new ProfileSelection
                {
                    ProfileName           = string.Empty,
                    SelectorName          = "AiProfileSelector",
                    Confidence            = 0.0,
                    Rationale             = "AI: no profile is a good fit; reasoning on baseline evidence only.",
                };
            }

            _logger?.LogInformation(
                "AiProfileSelector: AI picked unknown profile '{Pick}' — falling back to static.",
                parsed.ProfileName);
            return await _fallback.SelectAsync(context, ct);
        }

        // Confidence is clamped because the model may ignore the 0..1 instruction, so 1.7 becomes
        // 1.0 and -0.2 becomes 0.0. DurationSeconds is passed through unchecked, so a value
        // outside the prompted 10..300 range reaches the caller as given.
        return new ProfileSelection
        {
            ProfileName              = parsed.ProfileName.ToLowerInvariant(),
            DurationSecondsOverride  = parsed.DurationSeconds,
            SelectorName             = "AiProfileSelector",
            Confidence               = Math.Clamp(parsed.Confidence, 0.0, 1.0),
            Rationale                = $"AI: {parsed.Rationale}".Trim(),
        };
    }

    private static string BuildSystemPrompt(string? osFamily)
    {
        // Only the exact strings "Windows" and "Linux" match; null or any other casing gets the
        // generic note.
        var osNote = osFamily switch
        {
            "Windows" => "The target host runs Windows. All profiles below are Windows-only.",
            "Linux"   => "The target host runs Linux. Profiles below are Windows-only and may not apply; return \"none\" if so.",
            _         => "Profiles below are Windows-only.",
        };

        return string.Join('\n',
            "You are the diagnostic-profile selector for ET Ducky's dynamic ETW agent.",
            "Given a user's reported issue, pick ONE profile from the catalog that's the",
            "best starting point for an investigation. Profiles are bundles of ETW providers",
            "the agent enables in a short sidecar capture to gather evidence before the AI",
            "proposes diagnostic commands.",
            "",
            osNote,
            "",
            "Respond with a single JSON object, no markdown, no prose:",
            "{",
            "  \"profileName\":   \"boot-diagnostics\" | \"network-connections\" | \"disk-io-hotspots\" | \"service-crashes\" | \"none\",",
            "  \"durationSeconds\": <int between 10 and 300, or null to use the profile's default>,",
            "  \"confidence\":    <float between 0 and 1>,",
            "  \"rationale\":     \"<one sentence explaining the choice>\"",
            "}",
            "",
            "Pick \"none\" only when the reported issue doesn't map to any profile (e.g.,",
            "purely UI/configuration questions where no live capture would help). When",
            "uncertain between two profiles, pick the one with broader baseline coverage",
            "and lower event volume.");
    }

    private static string BuildUserPrompt(ProfileSelectionContext context)
    {
        var catalogBlock = string.Join('\n',
            Catalog.Select(p => $"- {p.Name}: {p.Description}"));

        // The ticket block is left out when there is no title. When it is present, a missing
        // system or ID shows as "?", for example "Title (?#123)".
        var ticketBlock = string.IsNullOrWhiteSpace(context.TicketTitle)
            ? ""
            : $"## TICKET\n{context.TicketTitle} ({context.TicketSystem ?? "?"}#{context.TicketId ?? "?"})\n";

        return string.Join('\n',
            "## PROFILE CATALOG",
            catalogBlock,
            "",
            ticketBlock,
            "## REPORTED ISSUE",
            context.ReportedIssue?.Trim() ?? "(none provided)");
    }

    /// <summary>
    /// Parses the AI's JSON response. Tolerates markdown fences and minor
    /// preamble (some model variants emit a one-line lead-in before the
    /// JSON despite the explicit instruction). Returns null if no
    /// recognisable JSON object is found.
    /// </summary>
    private static AiResponse? ParseResponse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Strip markdown code fences if present.
        var trimmed = text.Trim();
        // The search for the opening fence is culture-sensitive while the search for the closing
        // fence is ordinal. With only one fence, the text is left as is and the brace scan below
        // still finds the JSON.
        var fenceStart = trimmed.IndexOf("```");
        if (fenceStart >= 0)
        {
            var fenceEnd = trimmed.IndexOf("```", fenceStart + 3, StringComparison.Ordinal);
            if (fenceEnd > fenceStart)
            {
                trimmed = trimmed[(fenceStart + 3)..fenceEnd];
            }
            // This drops the "json" language tag after the fence, so "```json\n{...}```" becomes
            // "\n{...}" and the brace scan below trims the leading newline.
            if (trimmed.StartsWith("json", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed[4..];
            }
        }

        // Find the first '{' through the last '}' so a stray leading
        // sentence doesn't break deserialization.
        var first = trimmed.IndexOf('{');
        var last  = trimmed.LastIndexOf('}');
        // Slicing from the first '{' to the last '}' keeps nested objects intact. Two separate
        // objects in one reply would produce invalid JSON, which returns null and triggers the
        // fallback.
        if (first < 0 || last <= first) return null;

        var json = trimmed[first..(last + 1)];
        try
        {
            // Case-insensitive names map the prompt's camelCase keys onto the PascalCase
            // properties. The options are built again on every call.
            return System.Text.Json.JsonSerializer.Deserialize<AiResponse>(
                json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true });
        }
        catch
        {
            // Any deserialization failure, such as a confidence sent as a string, counts as "did
            // not parse" and the selector falls back.
            return null;
        }
    }

    /// <summary>
    /// n counts UTF-16 chars, so a response of 300 chars or fewer is logged whole, and a longer one
    /// is cut to 300 plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int n) =>
        s.Length <= n ? s : s[..n] + "…";

    /// <summary>
    /// These defaults let an absent key deserialize cleanly: profileName "" falls through to the
    /// fallback, and confidence 0 is kept.
    /// </summary>
    private sealed class AiResponse
    {
        public string ProfileName { get; set; } = string.Empty;
        public int? DurationSeconds { get; set; }
        public double Confidence { get; set; }
        public string Rationale { get; set; } = string.Empty;
    }
}
