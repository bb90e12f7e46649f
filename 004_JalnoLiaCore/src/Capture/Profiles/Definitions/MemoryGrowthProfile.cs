/*
 * Defines the memory-growth profile, version 1, with a three-minute default window. It combines
 * the kernel Process, ImageLoad, ProcessCounters, VirtualAlloc and MemoryHardFaults keywords with
 * a narrowed .NET runtime provider. Of the five profile definitions, it is the one that turns on
 * AttributeByProcess and SampleProcessMemory.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Capture.Profiles.Definitions;

internal static class MemoryGrowthProfile
{
    public const string Name = "memory-growth";

    /// <summary>
    /// The GC entry passes KeywordsAny 1 instead of ProviderSpec's default ulong.MaxValue, so only
    /// events carrying keyword bit 1 are requested. KeywordsAll 0 and Level 4 simply restate the
    /// defaults.
    /// </summary>
    public static SessionProfile V1 { get; } = new()
    {
        Name = Name,
        Version = 1,
        Description =
            "Kernel virtual-memory allocation + hard-fault tracking with per-process attribution. " +
            "Surfaces processes whose committed memory climbs without release. Runs long (minutes) " +
            "by design; gated behind an explicit opt-in in chat.",
        Sensitivity = ProfileSensitivity.Low,
        DefaultDuration = TimeSpan.FromMinutes(3),
        KernelProviders = new KernelProviderConfig
        {
            EnableProcess = true,
            EnableImageLoad = true,
            EnableProcessCounters = true,
            EnableVirtualAlloc = true,
            EnableMemoryHardFaults = true,
        },
        UserModeProviders = new UserModeProviderConfig(),
        AdditionalProviders =
        [
            // .NET runtime GC events; keyword 1 = GC.
            new ProviderSpec(
                Guid: WellKnownProviders.DotNetRuntime,
                Name: ".NET Runtime (GC)",
                KeywordsAny: 0x0000_0001,
                KeywordsAll: 0,
                Level: 4),
        ],
        AttributeByProcess = true,
        SampleProcessMemory = true,
        EventFiltering = new EventFilteringConfig(),
    };
}
