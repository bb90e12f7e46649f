using JalnoLia.Core.Capture.Dynamic;

namespace JalnoLia.Core.Dynamic;

/// <summary>
/// Inputs the adaptive planner needs to decide what to do next in an
/// investigation round. Caller (the product controller in Capture-relay
/// or the in-process Windows app) snapshots these on the Windows side
/// and ships them to whoever's holding the Ducky AI client — same
/// machine for in-process scenarios, AI gateway for relay scenarios.
/// </summary>
public sealed class InvestigationPlanRequest
{
    /// <summary>1-based index of the round about to be planned.</summary>
    public required int RoundIndex { get; init; }

    /// <summary>Round budget — caller already enforces this; passed in
    /// for the AI prompt so it knows how much room it has.</summary>
    public required int MaxRounds { get; init; }

    /// <summary>The operator's reported issue. Same string the profile
    /// selector and the existing per-round-1 default-plan use.</summary>
    public required string ReportedIssue { get; init; }

    /// <summary>
    /// Providers currently enabled on the sidecar — same set returned
    /// by Engine.ListEnabledProviders. Empty on round 1 of a default
    /// seed.
    /// </summary>
    public IReadOnlyList<EnabledProviderInfo> CurrentlyEnabled { get; init; } = Array.Empty<EnabledProviderInfo>();

    /// <summary>
    /// Snapshot of the previous round's findings + AI reasoning. Null
    /// for round 1.
    /// </summary>
    public DynamicSessionSnapshot? PreviousSnapshot { get; init; }

    /// <summary>
    /// Catalog subset the planner is allowed to pick from. Caller
    /// pre-filters by the driver's capabilities.json so the AI doesn't
    /// hallucinate an unavailable provider name.
    /// </summary>
    public IReadOnlyList<RegisteredProvider> AvailableProviders { get; init; } = Array.Empty<RegisteredProvider>();

    /// <summary>Remaining-budget snapshot for the AI prompt.</summary>
    public BudgetSnapshot? Budget { get; init; }

    /// <summary>
    /// AI target OS — drives which sections of the planner system
    /// prompt the Ducky AI client emits. "Windows" | "Linux".
    /// </summary>
    public string AgentOsFamily { get; init; } = "Windows";

    /// <summary>Optional Ducky organization ID for per-org connection resolution.</summary>
    public int? OrganizationId { get; init; }

    /// <summary>
    /// Free-text hint about which incident class the operator's
    /// reported issue falls into and roughly what evidence to run
    /// first. Pre-computed by the gateway's pre-flight on the Ducky
    /// AI client; the planner consumes it as <c>## KNOWLEDGE PRIOR</c>
    /// in the system prompt.
    ///
    /// Null when the Ducky AI client isn't configured / the operator had no
    /// token at gateway start / the pre-flight call failed. The
    /// planner is defensive about null and falls back to its
    /// baseline-only prompt body.
    /// </summary>
    public string? KnowledgeSeed { get; init; }
}
