/*
 * Defines the boot-diagnostics profile, version 1, with a two-minute default window. It enables
 * the kernel Process, ImageLoad and Registry keywords, three flag-based user-mode providers, and
 * one extra provider given only by GUID and name. Resolved, the user-mode list is Group Policy,
 * LSASS, WER, then Diagnostics-Performance, because AdditionalProviders are appended after the
 * flag-derived providers.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Capture.Profiles.Definitions;

internal static class BootDiagnosticsProfile
{
    public const string Name = "boot-diagnostics";

    /// <summary>Microsoft-Windows-Diagnostics-Performance provider.</summary>
    private static readonly Guid DiagnosticsPerformanceGuid = new("cfc18ec0-96b1-4eba-961b-622caee05b0a");

    /// <summary>
    /// The extra ProviderSpec keeps its defaults, so it requests every keyword (KeywordsAny
    /// ulong.MaxValue) at level 4.
    /// </summary>
    public static SessionProfile V1 { get; } = new()
    {
        Name = Name,
        Version = 1,
        Description =
            "Slow / failed boot investigation. Kernel process and image-load events plus the " +
            "Microsoft Diagnostics-Performance provider's boot-phase timing events.",
        Sensitivity = ProfileSensitivity.Low,
        DefaultDuration = TimeSpan.FromMinutes(2),
        KernelProviders = new KernelProviderConfig
        {
            EnableProcess = true,
            EnableImageLoad = true,
            EnableRegistry = true,
            EnableFileIO = false,
            EnableFileIOInit = false,
        },
        UserModeProviders = new UserModeProviderConfig
        {
            EnableGroupPolicy = true,
            EnableLSASS = true,
            EnableWER = true,
        },
        AdditionalProviders =
        [
            new ProviderSpec(DiagnosticsPerformanceGuid, "Microsoft-Windows-Diagnostics-Performance"),
        ],
        EventFiltering = new EventFilteringConfig(),
    };
}
