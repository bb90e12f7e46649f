namespace JalnoLia.Core.Dynamic;

/// <summary>
/// Result of the LLM-decision step's tooling-selector ask: which capture profile (if
/// any) the orchestrator should overlay onto baseline.wprp for the round. Small and
/// immutable.
/// </summary>
/// <remarks>
/// Selector implementers MUST return a valid decision: if no profile fits, set
/// <see cref="ProfileName"/> to an empty string (or <c>"no-match"</c>) and
/// <see cref="Confidence"/> to <c>0</c>. The orchestrator falls through to
/// baseline-only when either of those sentinels is observed. Returning <see langword="null"/>
/// is allowed and treated identically to a no-match decision—selectors that
/// time out or crash do not get a free pass to bring down the round loop.
/// </remarks>
public sealed record ProfileSelection
{
    /// <summary>
    /// Profile name to overlay onto <c>baseline.wprp</c>. Resolved against the walker's
    /// catalogue at <em>baseline-write time</em> — invalid names surface as a hard
    /// <see cref="JalnoLia.Core.Configuration.ValidationException"/> from
    /// <see cref="JalnoLia.Core.Capture.BaselineProfile.Write(string, IReadOnlyList{JalnoLia.Core.Capture.WprProfile})"/>
    /// rather than a silent fallback.
    /// </summary>
    public required string ProfileName { get; init; }

    /// <summary>
    /// Optional per-round duration override in seconds. <see langword="null"/> means
    /// "use the loop's default <c>MaxMinutesPerRound * 60</c>". The selector should
    /// only override when its domain reasoning has a stronger signal—e.g. a slow-boot
    /// repro wants a longer trace than the default.
    /// </summary>
    public int? DurationSecondsOverride { get; init; }

    /// <summary>
    /// Stable identifier for which selector produced this decision—e.g.
    /// <c>"StaticKeywordProfileSelector"</c> or <c>"CapturePromptBuilderSelector"</c>.
    /// Surfaced in the round summary so post-hoc analysis can spot which selector led
    /// to which capture. Cheap; costs nothing at runtime.
    /// </summary>
    public required string SelectorName { get; init; }

    /// <summary>
    /// Selector's self-reported confidence, clamped to <c>[0.0, 1.0]</c>. Used by the
    /// orchestrator to decide whether to honour the chosen profile or fall back to
    /// baseline at near-zero confidence. The two values that matter:
    /// <list type="bullet">
    /// <item><description><c>0</c> — no-match sentinel; orchestrator falls through to baseline-only.</description></item>
    /// <item><description>≥ <c>0.5</c> — accepted; selected profile is anchored on baseline and applied for the round.</description></item>
    /// </list>
    /// </summary>
    public required double Confidence { get; init; }

    /// <summary>
    /// Free-text rationale ("Boot-time keyword + slow start hint"). Surfaced verbatim in
    /// round summaries and the activity log when the orchestrator bot broadcasts a
    /// DEBUG line. Optional, but strongly encouraged—operator review of "why did the
    /// round pick this profile?" is otherwise opaque.
    /// </summary>
    public required string Rationale { get; init; }

    /// <summary>True when <see cref="Confidence"/> is the no-match sentinel (&lt;= 0).</summary>
    public bool IsNoMatch => Confidence <= 0;
}
