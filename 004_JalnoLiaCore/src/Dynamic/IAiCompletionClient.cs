namespace JalnoLia.Core.Dynamic;

/// <summary>
/// Minimal abstraction over "the AI completer" for in-product internal
/// calls (profile selection, future adaptive planner). Intentionally
/// separate from <c>Ducky.AI.IChatCompletionService</c> because:
///
/// <list type="bullet">
///   <item><description>Internal-product code shouldn't depend on the full
///   chat-service surface (tool calls, consent queues, message
///   persistence) — those are for the user-facing chat path.</description></item>
///   <item><description>Future SaaS implementations (OpenAI, Anthropic,
///   Azure OpenAI for non-Foundry deployments) need a stable target
///   regardless of how Ducky.AI's subsystems evolve.</description></item>
/// </list>
///
/// The Zendesk app gets an adapter that bridges this to
/// <c>IFoundryClient</c>; SaaS would get its own.
/// </summary>
public interface IAiCompletionClient
{
    /// <summary>
    /// Send a single prompt and return its text response. Never throws —
    /// failures come back as <see cref="AiCompletionResult.IsError"/>.
    /// </summary>
    Task<AiCompletionResult> CompleteAsync(AiCompletionRequest request, CancellationToken ct = default);
}

/// <summary>
/// One-shot completion request. The implementer is free to assemble a
/// chat-completion API call however their LLM expects, but SHOULD keep
/// the single-turn shape: system prompt + user prompt → assistant text.
/// </summary>
public sealed record AiCompletionRequest
{
    /// <summary>
    /// Both prompts are required and must be non-null, because the implementer sends them as a
    /// single system/user turn.
    /// </summary>
    public required string SystemPrompt { get; init; }
    public required string UserPrompt { get; init; }

    /// <summary>
    /// Optional Ducky organization ID, forwarded to the underlying client
    /// so per-org token tracking and connection resolution work the same
    /// way they do in the chat subsystem.
    /// </summary>
    public int? OrganizationId { get; init; }

    /// <summary>
    /// Maximum tokens to request. Selector calls should keep this small
    /// (a JSON object plus brief rationale ≈ 200 tokens); higher values
    /// are wasted spend on a prompt that doesn't need prose.
    /// </summary>
    public int MaxTokens { get; init; } = 1024;

    /// <summary>Optional per-call timeout override.</summary>
    public TimeSpan? Timeout { get; init; }
}

/// <summary>
/// Result of a single completion call. Mirrors the shape of
/// <c>Ducky.AI.ProviderResponse</c> (success / error fields) but is
/// owned by JalnoLia.Core to keep this layer free of Ducky.AI type
/// references.
/// </summary>
public sealed record AiCompletionResult
{
    /// <summary>The assistant's response text. Ignored when <see cref="IsError"/> is true.</summary>
    public required string Text { get; init; }

    /// <summary>
    /// When this is true, Text holds the error detail or reason rather than model output, so
    /// callers must check this flag before reading Text.
    /// </summary>
    public bool IsError { get; init; }

    /// <summary>Free-text reason on error; ignored on success.</summary>
    public string? FailureReason { get; init; }

    /// <summary>
    /// Success does not check the text, so an empty reply counts as a success, and selectors must
    /// handle it when they parse.
    /// </summary>
    public static AiCompletionResult Success(string text) => new()
    {
        Text = text,
        IsError = false,
    };

    /// <summary>
    /// With no detail given, Text repeats the reason, so Text is never null on failure.
    /// </summary>
    public static AiCompletionResult Failure(string reason, string? detail = null) => new()
    {
        Text          = detail ?? reason,
        IsError       = true,
        FailureReason = reason,
    };
}
