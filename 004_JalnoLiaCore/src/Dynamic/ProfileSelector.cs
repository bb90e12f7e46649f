namespace JalnoLia.Core.Dynamic;

/// <summary>
/// Picks a <see cref="CaptureProfile"/> for an investigation given the
/// context the caller knows about: the ticket (if the surface is
/// ticket-backed), the operator's reported issue, and the chosen
/// agent OS family.
///
/// Implementations:
/// <list type="bullet">
///   <item><description><see cref="KeywordProfileSelector"/> — static
///   keyword-overlap match. No AI call; ships as the safe default and
///   as the fallback when the AI-driven selector errors out or returns
///   no candidate.</description></item>
///   <item><description><c>AiProfileSelector</c> sends the issue
///   text + a condensed catalog summary to the AI completion client,
///   gets back a single profile pick.</description></item>
/// </list>
/// </summary>
public interface IProfileSelector
{
    /// <summary>
    /// Implementations return a selection rather than throwing on AI trouble. The AI selector falls
    /// back to a wrapped selector, and "no profile" comes back as an empty ProfileName, not as
    /// null.
    /// </summary>
    Task<ProfileSelection> SelectAsync(ProfileSelectionContext context, CancellationToken ct = default);
}

/// <summary>Inputs the selector consumes. Lean by design — caller pulls
/// in only what the selector actually uses so the AI prompt doesn't
/// inflate.</summary>
public sealed record ProfileSelectionContext
{
    /// <summary>The operator's reported issue text. Required.</summary>
    public required string ReportedIssue { get; init; }

    /// <summary>Optional ticket title for richer context. Null on the
    /// WPF in-process path that doesn't carry a ticket.</summary>
    public string? TicketTitle { get; init; }

    /// <summary>Optional originating ticket system (e.g. "zendesk").</summary>
    public string? TicketSystem { get; init; }

    /// <summary>Optional ticket ID for the trace stream.</summary>
    public string? TicketId { get; init; }

    /// <summary>Ducky organization ID. Null when the caller doesn't have
    /// one (anonymous WPF session, etc.).</summary>
    public int? OrganizationId { get; init; }

    /// <summary>Target OS family — "Windows" or "Linux".</summary>
    public string? AgentOsFamily { get; init; }
}
