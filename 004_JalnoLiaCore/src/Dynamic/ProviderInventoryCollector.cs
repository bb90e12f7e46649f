using JalnoLia.Core.Capture.Profiles;
using Microsoft.Diagnostics.Tracing.Session;

namespace JalnoLia.Core.Dynamic;

/// <summary>
/// Builds an in-memory <see cref="ProviderInventory"/> snapshot for the wager loop. Two data
/// sources, merged in priority order:
/// <list type="number">
/// <item><description><b>In-process enumeration</b> via the public
/// <c>Microsoft.Diagnostics.Tracing.Session.TraceEventProviders.GetPublishedProviders()</c> API,
/// partitioned in-memory by the <see cref="ProviderTier"/> classifier.</description></item>
/// <item><description><b>Recently-active GUIDs</b> supplied by the caller — these are tier-2
/// (the providers actually producing events recently), and every other provider is tier-3
/// by elimination.</description></item>
/// </list>
/// The collector is safe to call when the underlying TraceEvent enumeration is
/// unavailable: every probe is wrapped in <c>try/catch</c>, and the inventory then carries
/// an empty Providers list with TotalProviders=0.
/// </summary>
public static class ProviderInventoryCollector
{
    /// <summary>
    /// Run the in-process provider enumeration and return the merged inventory. Synchronous in
    /// shape because the underlying API is process-local.
    /// </summary>
    public static ProviderInventory Collect(string agentId, IReadOnlySet<Guid>? recentlyActiveGuids = null)
    {
        var results = new List<RegisteredProvider>();
        // A null recent set is treated as empty, so no provider can reach tier 2 and
        // RecentlyActive is false for every entry.
        var recent = recentlyActiveGuids ?? new HashSet<Guid>();

        Guid[] guids;
        try
        {
            // Any exception from enumeration yields an empty array instead of propagating. The
            // inventory then has zero providers and TotalProviders=0, and Collect never throws
            // from this probe.
            guids = TraceEventProviders.GetPublishedProviders().ToArray();
        }
        catch
        {
            // Fall back to empty so the wager loop short-circuits cleanly.
            guids = Array.Empty<Guid>();
        }

        // The set of well-known GUIDs (kernel + .NET + edge providers) we treat as tier-1
        // unconditionally.
        var wellKnown = WellKnownGuidSet();

        foreach (var guid in guids)
        {
            string name;
            try
            {
                // A null or throwing name lookup falls back to the braced GUID form, for example
                // "{xxxxxxxx-...}". Name therefore always holds a non-null string for the prefix
                // test and for logging.
                name = TraceEventProviders.GetProviderName(guid) ?? guid.ToString("B");
            }
            catch
            {
                name = guid.ToString("B");
            }

            var tier = TierOf(guid, name, wellKnown, recent);
            // RecentlyActive is recorded on its own, apart from Tier, because a tier-1 provider
            // can still be recently active while its tier does not show it.
            results.Add(new RegisteredProvider(guid, name, tier, RecentlyActive: recent.Contains(guid)));
        }

        return new ProviderInventory
        {
            AgentId = agentId,
            CollectedAtUtc = DateTime.UtcNow,
            OsFamily = "Windows",
            TotalProviders = results.Count,
            Providers = results,
        };
    }

    /// <summary>
    /// Classification order matters: the well-known GUID set and the name prefixes are checked
    /// before the recent set, so a provider that is both well-known and recently active stays
    /// Tier1Common. Only providers outside both tier-1 tests can become Tier2Featured, and
    /// everything else falls to Tier3Discoverable.
    /// </summary>
    private static ProviderTier TierOf(Guid guid, string name, HashSet<Guid> wellKnown, IReadOnlySet<Guid> recent)
    {
        if (wellKnown.Contains(guid)) return ProviderTier.Tier1Common;
        // This is a prefix match, not a substring match, so "Microsoft-Windows-Kernel-" also
        // covers "Microsoft-Windows-Kernel-Power". When a lookup fails and the name is the braced
        // GUID string, no prefix can match, so such a provider is ranked on its GUID alone.
        if (Tier1Patterns.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return ProviderTier.Tier1Common;
        if (recent.Contains(guid)) return ProviderTier.Tier2Featured;
        return ProviderTier.Tier3Discoverable;
    }

    /// <summary>Heuristic name prefixes that flag a provider as "well-known tier 1" for
    /// ranking purposes. Case-insensitive prefix match against
    /// <c>TraceEventProviders.GetProviderName</c> output.</summary>
    private static readonly string[] Tier1Patterns = new[]
    {
        "Windows Kernel Trace",
        "Microsoft-Windows-Kernel-",
        "Microsoft-Windows-DNS-",
        "Microsoft-Windows-TCPIP",
        "Microsoft-Windows-WinHTTP",
        "Microsoft-Windows-WinINet",
        "Microsoft-Windows-Winsock-",
        "Microsoft-Windows-DHCP-",
        "Microsoft-Windows-NCSI",
        "Microsoft-Windows-Wininit",
        "Microsoft-Windows-Winlogon",
        "Microsoft-Windows-Services-",
        "Microsoft-Windows-Diagnostics-Performance",
        "Microsoft-Windows-WER",
        "Microsoft-Windows-Windows Error Reporting",
        "Microsoft-Windows-Security-Auditing",
        "Microsoft-Windows-LSA",
        "Microsoft-Windows-GroupPolicy",
        "Microsoft-Windows-WindowsUpdate",
        "Microsoft-Windows-WindowsDefender",
        "Microsoft-Windows-Application-Experience",
        "Microsoft-Windows-Application Server-",
        "Microsoft-Windows-Application Error",
        "Microsoft-Windows-RPC",
        "Microsoft-Windows-DCOM",
        "Microsoft-Windows-COM",
        "Microsoft-Windows-Storage-",
        "Microsoft-Windows-NTFS",
        "Microsoft-Windows-VolumeManager",
        "Microsoft-Windows-Power-",
        "Microsoft-Windows-Kernel-Power",
        "Microsoft-Windows-Kernel-Boot",
        "Microsoft-Windows-SubSys-SMSS",
        "Microsoft-Windows-PowerShell",
        "Microsoft-Windows-TaskScheduler",
        "Microsoft-Windows-WMI-Activity",
        ".NET Common Language Runtime",
        "Microsoft-Windows-DotNETRuntime",
    };

    /// <summary>Wrapper around <see cref="WellKnownProviders"/> for the classifier.
    /// Kept private to avoid surfacing yet another well-known list; the canonical
    /// source is the existing constants file.</summary>
    private static HashSet<Guid> WellKnownGuidSet()
    {
        // A new set is built on each call; duplicate constants in WellKnownProviders would just
        // collapse into one entry.
        return new HashSet<Guid>
        {
            WellKnownProviders.DotNetRuntime,
            WellKnownProviders.DotNetLoader,
            WellKnownProviders.DotNetException,
            WellKnownProviders.DNSClient,
            WellKnownProviders.WinHTTP,
            WellKnownProviders.WinINet,
            WellKnownProviders.TCPIP,
            WellKnownProviders.Winsock,
            WellKnownProviders.NCM,
            WellKnownProviders.DHCPClient,
            WellKnownProviders.GroupPolicy,
            WellKnownProviders.WindowsUpdate,
            WellKnownProviders.WindowsDefender,
            WellKnownProviders.RDP,
            WellKnownProviders.LSASS,
            WellKnownProviders.WMI,
            WellKnownProviders.WER,
            WellKnownProviders.ApplicationError,
            WellKnownProviders.ShellCore,
            WellKnownProviders.PowerShell,
            WellKnownProviders.TaskScheduler,
        };
    }
}
