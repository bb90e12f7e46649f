using System.Collections.Frozen;
using JalnoLia.Core.Capture.Profiles;

namespace JalnoLia.Core.Capture.Dynamic;

/// <summary>
/// Built-in static cost catalog. Contains reasonable ceiling estimates for
/// well-known providers.
/// </summary>
public sealed class StaticProviderCostCatalog : IProviderCostCatalog
{
    /// <summary>
    /// Conservative default assumed for unknown providers.
    /// Deliberately higher than typical observed rates so that budget
    /// enforcement errs on the side of caution.
    /// </summary>
    private const double DefaultEventsPerSecond = 500.0;

    /// <summary>2 MB assumed buffer size per provider.</summary>
    private const long DefaultBufferBytes = 2L * 1024 * 1024;

    /// <summary>
    /// Measured or plausible events-per-second for well-known providers.
    /// </summary>
    private static readonly Dictionary<Guid, double> Measured = new()
    {
        // Network — generically high volume during active use
        { WellKnownProviders.DNSClient, 50.0 },
        { WellKnownProviders.WinHTTP, 80.0 },
        { WellKnownProviders.WinINet, 120.0 },
        { WellKnownProviders.TCPIP, 400.0 },
        { WellKnownProviders.Winsock, 300.0 },
        { WellKnownProviders.DHCPClient, 5.0 },
        { WellKnownProviders.NCM, 10.0 },

        // Endpoint — low volume
        { WellKnownProviders.WER, 2.0 },
        { WellKnownProviders.ApplicationError, 5.0 },
        { WellKnownProviders.GroupPolicy, 10.0 },

        // Security — moderate to high
        { WellKnownProviders.LSASS, 200.0 },
        { WellKnownProviders.WindowsUpdate, 5.0 },
        { WellKnownProviders.WindowsDefender, 100.0 },
        { WellKnownProviders.RDP, 10.0 },

        // System
        { WellKnownProviders.WMI, 200.0 },
        { WellKnownProviders.PowerShell, 50.0 },
        { WellKnownProviders.TaskScheduler, 20.0 },

        // Developer
        { WellKnownProviders.DotNetRuntime, 300.0 },
        { WellKnownProviders.DotNetException, 10.0 },
        { WellKnownProviders.DotNetLoader, 50.0 },
    };

    /// <inheritdoc />
    public double GetEstimatedEventsPerSecond(Guid providerGuid) =>
        Measured.TryGetValue(providerGuid, out var eps) ? eps : DefaultEventsPerSecond;

    /// <inheritdoc />
    public long GetEstimatedBufferBytes(Guid providerGuid) => DefaultBufferBytes;
}
