namespace JalnoLia.Core.Dynamic;

/// <summary>
/// An AI-driven plan for one investigation round. Two paths the model
/// can return:
///
/// <list type="bullet">
///   <item><description><c>conclude=true</c> — findings are sufficient;
///   controller produces a diagnostic report from the accumulated
///   evidence and ends the investigation. No further captures.</description></item>
///   <item><description><c>conclude=false</c> — populate <see cref="Enables"/>
///   and optionally <see cref="Disables"/>. The driver applies the
///   delta (enable new, disable-by-guid the others) and runs a
///   sub-capture of <see cref="CaptureSeconds"/>, after which the
///   accumulated events go to the analyze path like round 1 did.</description></item>
/// </list>
///
/// Stays Windows-side serializable; same shape the Ducky AI client
/// returns from its parser.
/// </summary>
public sealed class InvestigationPlan
{
    /// <summary>True when the planner believes the captured evidence is
    /// already enough to conclude. Empty enable/disable lists in this
    /// case is the canonical shape.</summary>
    public bool Conclude { get; init; }

    /// <summary>Rationale the caller surfaces in the trace stream.
    /// Optional but important — operators read these to understand
    /// why the loop is iterating.</summary>
    public string? ConclusionRationale { get; init; }

    /// <summary>Providers to enable for the next sub-capture. Order
    /// preserved into sidecar.ap-cfg.json. Caller adds the baseline
    /// (kernel.eprocess + kernel.image) automatically — caller-side
    /// AI doesn't need to include those.</summary>
    public IReadOnlyList<PlanProviderOp> Enables { get; init; } = Array.Empty<PlanProviderOp>();

    /// <summary>Provider GUIDs to disable for the next sub-capture.
    /// The caller will only issue disables for GUIDs that were
    /// previously enabled on the sidecar — passing GUIDs that
    /// aren't currently on is a silent no-op (driver returns a
    /// non-fatal "provider not enabled" code).</summary>
    public IReadOnlyList<Guid> Disables { get; init; } = Array.Empty<Guid>();

    /// <summary>Capture window for the next sub-capture, in seconds.
    /// Driver caps at 30s self-cleanup; the investigation drawer
    /// also exposes a manual cancel so the operator can break out
    /// earlier with whatever events have flushed.</summary>
    public int CaptureSeconds { get; init; } = 20;

    /// <summary>Why THESE providers and THIS duration for the next
    /// round. Surfaces in the trace alongside the enable list.</summary>
    public string Rationale { get; init; } = "";

    /// <summary>Confidence the planner ascribes to this plan, 0..1.
    /// AI clients that don't have a confidence concept ship 0.5.</summary>
    public double Confidence { get; init; } = 0.5;
}

/// <summary>
/// One provider operation in an enable plan. Guid + Name are the
/// minimum — Name lets Configure enrich the back row's provider-name
/// column even though the driver only echoes the GUID back.
/// </summary>
public sealed record PlanProviderOp(
    Guid   Guid,
    string Name,
    ulong  KeywordsAny = ulong.MaxValue,
    int    Level       = 4);
