/*
 * Maps a SessionProfile's boolean switches onto what an ETW session needs. ResolveKernelKeywords
 * ORs one KernelTraceEventParser.Keywords bit per enabled kernel flag. ResolveUserModeProviders
 * builds an ordered ProviderSpec list from the user-mode flags and then appends the profile's
 * AdditionalProviders. Both methods only read their input, so they can be called in either order.
 * The provider list is neither validated nor deduplicated.
 */
using JalnoLia.Core.Models;
using Microsoft.Diagnostics.Tracing.Parsers;

namespace JalnoLia.Core.Capture.Profiles;

/// <summary>
/// Translates a <see cref="SessionProfile"/> into the concrete kernel keywords and user-mode
/// providers to enable. User-mode provider GUIDs come from <see cref="WellKnownProviders"/>.
/// </summary>
public static class ProfileProviderResolver
{
    /// <summary>
    /// Builds the kernel <see cref="KernelTraceEventParser.Keywords"/> bitmask for
    /// <paramref name="c"/>.
    /// </summary>
    public static KernelTraceEventParser.Keywords ResolveKernelKeywords(KernelProviderConfig c)
    {
        // Starting from 0 means an all-false config yields an empty mask. Each check only sets
        // bits, so the order of the checks does not change the result.
        KernelTraceEventParser.Keywords keywords = 0;
        if (c.EnableFileIO) keywords |= KernelTraceEventParser.Keywords.FileIO;
        if (c.EnableFileIOInit) keywords |= KernelTraceEventParser.Keywords.FileIOInit;
        if (c.EnableProcess) keywords |= KernelTraceEventParser.Keywords.Process;
        if (c.EnableThread) keywords |= KernelTraceEventParser.Keywords.Thread;
        if (c.EnableImageLoad) keywords |= KernelTraceEventParser.Keywords.ImageLoad;
        if (c.EnableProcessCounters) keywords |= KernelTraceEventParser.Keywords.ProcessCounters;
        if (c.EnableRegistry) keywords |= KernelTraceEventParser.Keywords.Registry;
        if (c.EnableNetworkTCPIP) keywords |= KernelTraceEventParser.Keywords.NetworkTCPIP;
        // EnableUDP maps to the same NetworkTCPIP bit as EnableNetworkTCPIP, and OR is idempotent,
        // so either flag alone or both together give an identical mask.
        if (c.EnableUDP) keywords |= KernelTraceEventParser.Keywords.NetworkTCPIP;
        if (c.EnableDiskIO) keywords |= KernelTraceEventParser.Keywords.DiskIO;
        if (c.EnableDiskFileIO) keywords |= KernelTraceEventParser.Keywords.DiskFileIO;
        if (c.EnableDiskIOInit) keywords |= KernelTraceEventParser.Keywords.DiskIOInit;
        if (c.EnableVirtualAlloc) keywords |= KernelTraceEventParser.Keywords.VirtualAlloc;
        // Page faults use the broader Memory keyword, while hard faults have their own
        // MemoryHardFaults bit on the next line.
        if (c.EnableMemoryPageFaults) keywords |= KernelTraceEventParser.Keywords.Memory;
        if (c.EnableMemoryHardFaults) keywords |= KernelTraceEventParser.Keywords.MemoryHardFaults;
        if (c.EnableContextSwitch) keywords |= KernelTraceEventParser.Keywords.ContextSwitch;
        if (c.EnableDispatcher) keywords |= KernelTraceEventParser.Keywords.Dispatcher;
        if (c.EnableSystemCall) keywords |= KernelTraceEventParser.Keywords.SystemCall;
        if (c.EnableALPC) keywords |= KernelTraceEventParser.Keywords.AdvancedLocalProcedureCalls;
        if (c.EnableDriver) keywords |= KernelTraceEventParser.Keywords.Driver;
        if (c.EnableDPC) keywords |= KernelTraceEventParser.Keywords.DeferedProcedureCalls;
        if (c.EnableInterrupt) keywords |= KernelTraceEventParser.Keywords.Interrupt;
        // EnableISR shares the Interrupt bit with EnableInterrupt, so the two flags cannot be told
        // apart in the resulting mask.
        if (c.EnableISR) keywords |= KernelTraceEventParser.Keywords.Interrupt;
        if (c.EnableSplitIO) keywords |= KernelTraceEventParser.Keywords.SplitIO;
        return keywords;
    }

    /// <summary>
    /// Expands the on/off flags of <see cref="SessionProfile.UserModeProviders"/> (plus any
    /// <see cref="SessionProfile.AdditionalProviders"/>) into a flat list of
    /// <see cref="ProviderSpec"/>s. The well-known provider set is a fixed list, so the mapping
    /// from flag to provider lives here rather than on the model class.
    /// </summary>
    public static IReadOnlyList<ProviderSpec> ResolveUserModeProviders(SessionProfile profile)
    {
        // Flag-derived specs keep ProviderSpec's filter defaults: every keyword (KeywordsAny
        // ulong.MaxValue), KeywordsAll 0 and level 4. Only AdditionalProviders can carry narrower
        // filters.
        ProviderSpec Named(Guid guid, string name) => new(guid, name);

        UserModeProviderConfig u = profile.UserModeProviders;
        // List order follows the sequence of checks below, not the order in which flags are set in
        // a profile initializer. For example, network-connections gets WinINet before TCPIP.
        List<ProviderSpec> specs = new();

        if (u.EnableDotNetRuntime) specs.Add(Named(WellKnownProviders.DotNetRuntime, ".NET Runtime"));
        if (u.EnableDotNetException) specs.Add(Named(WellKnownProviders.DotNetException, ".NET Exceptions"));
        if (u.EnableDotNetLoader) specs.Add(Named(WellKnownProviders.DotNetLoader, ".NET Loader"));

        if (u.EnableDNSClient) specs.Add(Named(WellKnownProviders.DNSClient, "DNS Client"));
        if (u.EnableWinHTTP) specs.Add(Named(WellKnownProviders.WinHTTP, "WinHTTP"));
        if (u.EnableWinINet) specs.Add(Named(WellKnownProviders.WinINet, "WinINet"));
        if (u.EnableTCPIP) specs.Add(Named(WellKnownProviders.TCPIP, "TCPIP"));
        if (u.EnableWinsock) specs.Add(Named(WellKnownProviders.Winsock, "Winsock"));
        if (u.EnableNCM) specs.Add(Named(WellKnownProviders.NCM, "NCM"));
        if (u.EnableDHCPClient) specs.Add(Named(WellKnownProviders.DHCPClient, "DHCP Client"));

        if (u.EnableGroupPolicy) specs.Add(Named(WellKnownProviders.GroupPolicy, "Group Policy"));
        if (u.EnableWindowsUpdate) specs.Add(Named(WellKnownProviders.WindowsUpdate, "Windows Update"));
        if (u.EnableWindowsDefender) specs.Add(Named(WellKnownProviders.WindowsDefender, "Windows Defender"));
        if (u.EnableRDP) specs.Add(Named(WellKnownProviders.RDP, "RDP"));
        if (u.EnableLSASS) specs.Add(Named(WellKnownProviders.LSASS, "LSASS"));
        if (u.EnableWMI) specs.Add(Named(WellKnownProviders.WMI, "WMI"));

        if (u.EnableWER) specs.Add(Named(WellKnownProviders.WER, "WER"));
        if (u.EnableApplicationError) specs.Add(Named(WellKnownProviders.ApplicationError, "Application Error"));
        if (u.EnableShellCore) specs.Add(Named(WellKnownProviders.ShellCore, "Shell Core"));
        if (u.EnablePowerShell) specs.Add(Named(WellKnownProviders.PowerShell, "PowerShell"));
        if (u.EnableTaskScheduler) specs.Add(Named(WellKnownProviders.TaskScheduler, "Task Scheduler"));

        // Additional specs go in last and keep their own filters. A GUID that is both flag-enabled
        // and listed here appears twice, once with each filter.
        foreach (ProviderSpec extra in profile.AdditionalProviders)
        {
            specs.Add(extra);
        }

        // With no flags set and no additional providers, the result is an empty list.
        return specs;
    }
}
