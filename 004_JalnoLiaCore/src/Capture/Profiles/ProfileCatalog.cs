using System;
using System.Collections.Generic;
using System.Linq;
using JalnoLia.Core.Capture.Profiles.Definitions;

namespace JalnoLia.Core.Capture.Profiles;

/// <summary>
/// Central registry of the v1 curated session profiles (ADR-008). Invocable names
/// are stable across releases once introduced — bump <see cref="SessionProfile.Version"/>
/// to revise the definition while keeping the name; introduce a fresh name for a
/// wholly different scenario rather than mutating an existing id.
/// </summary>
public static class ProfileCatalog
{
    /// <summary>Lightweight always-on baseline used by <c>--baseline</c> and <c>jalnolia status --baseline-warning</c>.</summary>
    public static SessionProfile Baseline => BaselineProfile.V1;

    /// <summary>Boot diagnostics (CPU profiling + loader + shutdown).</summary>
    public static SessionProfile BootDiagnostics => BootDiagnosticsProfile.V1;

    /// <summary>TCP/network connection tracing (no packet capture).</summary>
    public static SessionProfile NetworkConnections => NetworkConnectionsProfile.V1;

    /// <summary>High-latency disk I/O triage.</summary>
    public static SessionProfile DiskIoHotspots => DiskIoHotspotsProfile.V1;

    /// <summary>Chronic silent service/background-process crashes since boot.</summary>
    public static SessionProfile ServiceCrashes => ServiceCrashesProfile.V1;

    /// <summary>Process memory growth triage.</summary>
    public static SessionProfile MemoryGrowth => MemoryGrowthProfile.V1;

    /// <summary>All known profiles, in stable display order.</summary>
    public static IReadOnlyList<SessionProfile> All { get; } = new[]
    {
        Baseline,
        BootDiagnostics,
        NetworkConnections,
        DiskIoHotspots,
        ServiceCrashes,
        MemoryGrowth,
    };

    /// <summary>
    /// Resolves a profile by raw <see cref="SessionProfile.Name"/> or pinned
    /// <see cref="SessionProfile.Id"/> (<c>name@version</c>, case-insensitive).
    /// </summary>
    public static SessionProfile? TryGet(string nameOrId)
    {
        // Null, empty or whitespace input returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(nameOrId))
        {
            return null;
        }
        // Any '@' makes this a pinned-id lookup with exact, case-insensitive matching and no
        // fallback to name lookup. An unknown version therefore returns null even when the name
        // exists.
        if (nameOrId.Contains('@'))
        {
            return All.FirstOrDefault(p => string.Equals(p.Id, nameOrId, StringComparison.OrdinalIgnoreCase));
        }
        // A bare name resolves to the highest Version among profiles sharing that name, or null
        // when none match.
        return All.Where(p => string.Equals(p.Name, nameOrId, StringComparison.OrdinalIgnoreCase))
                  .OrderByDescending(p => p.Version)
                  .FirstOrDefault();
    }

    /// <summary>Profiles that are valid explicit triggers for <c>jalnolia capture</c> / <c>jalnolia analyze</c>.</summary>
    public static IReadOnlyList<SessionProfile> SidecarInvocable { get; } = All
        .Where(p => p.Name != BaselineProfile.Name)
        .ToList();
}
