using Microsoft.Diagnostics.Tracing.Session;

namespace JalnoLia.Core.Dynamic;

/// <summary>
/// Snapshot of every ETW provider the local host has registered, with each one tagged by a
/// tier weight that downstream selectors use to rank candidates for the LLM-decision step.
/// Built by <see cref="ProviderInventoryCollector.Collect"/> via in-process provider
/// enumeration.
/// </summary>
/// <remarks>
/// Tier-1 providers are "the things every Windows box has". Tier-2 is the
/// <em>recently-demonstrated</em> class — providers that have produced actual events in the
/// recent past and are therefore more likely to be relevant now. Tier-3 is everything else —
/// discoverable but unanchored, ranked low so the wager doesn't fire on every random provider
/// each round.
/// </remarks>
public sealed class ProviderInventory
{
    /// <summary>UTC timestamp at which the inventory snapshot was collected.</summary>
    public required DateTime CollectedAtUtc { get; init; }

    /// <summary>Host OS family tag (e.g. <c>"Windows"</c>).</summary>
    public required string OsFamily { get; init; }

    /// <summary>All registered providers the collector could enumerate, in enumeration
    /// order.</summary>
    public required IReadOnlyList<RegisteredProvider> Providers { get; init; }

    /// <summary>Convenience: total provider count (denormalised from
    /// <see cref="Providers"/>.Count() so log lines and serializers don't re-walk).</summary>
    public required int TotalProviders { get; init; }

    /// <summary>Agent identifier; matches the value used elsewhere in
    /// reporting (round summaries, activity logs).</summary>
    public required string AgentId { get; init; }
}

/// <summary>One registered ETW provider with its ranking tier.</summary>
public sealed record RegisteredProvider(Guid Guid, string Name, ProviderTier Tier, bool RecentlyActive);
