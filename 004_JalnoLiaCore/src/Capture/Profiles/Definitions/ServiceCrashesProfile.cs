using JalnoLia.Core.Models;
using Microsoft.Diagnostics.Tracing;

namespace JalnoLia.Core.Capture.Profiles.Definitions;

/// <summary>
/// Service and application crashes. Builds on the existing
/// <see cref="AppCrashesProfile"/> (kernel process + image-load + Application
/// Error + WER) and adds the Wininit/Services-svchost pair so service-side
/// failures (failed start, hung-on-stop, abrupt termination, watchdog kills)
/// also surface in the capture.
///
/// <para>
/// The user-mode <c>WER</c>, <c>ApplicationError</c>, and <c>TaskScheduler</c>
/// toggles continue to drive the same providers the App Crashes profile uses;
/// this profile flips them on by default and layers Wininit and
/// Services-svchost on top.
/// </para>
///
/// <para>
/// What this profile does NOT capture:
/// </para>
/// <list type="bullet">
///   <item>SCM <c>Analytic</c> / <c>Analytic.LifeCycle</c>. Those channels
///   are extremely high-volume and would break the Low sensitivity tier.
///   Operators who need them can fall back to:</item>
///   <item><description><c>wevtutil set-log
///   Microsoft-Windows-Services/Analytic /e:true</c> + <c>wevtutil
///   epl</c></description></item>
///   <item><description><c>Get-WinEvent -LogName
///   Microsoft-Windows-Services/Analytic</c></description></item>
/// </list>
/// </summary>
internal static class ServiceCrashesProfile
{
    /// <summary>
    /// Stable profile identifier; callers look the profile up by this string, so renaming it
    /// orphans saved references.
    /// </summary>
    public const string Name = "service-crashes";

    /// <summary>
    /// Well-known GUIDs for the user-mode manifest providers.
    /// </summary>
    private static readonly Guid SvchostGuid =
        new("06184c97-5201-480e-92af-3a3626c5b140"); // Microsoft-Windows-Services-Svchost
    /// <summary>
    /// Both GUIDs must match the providers' manifests; a wrong GUID enables nothing and raises no
    /// error.
    /// </summary>
    private static readonly Guid WininitGuid =
        new("206f6dea-d3c5-4d10-bc72-989f03c8b84b"); // Microsoft-Windows-Wininit

    /// <summary>
    /// Sensitivity Low together with the Informational floor and no thread events keeps volume
    /// down; raising any of these changes what the tier admits.
    /// </summary>
    public static SessionProfile V1 { get; } = new()
    {
        Name = Name,
        Version = 1,
        Description = "Service and application crashes. Process exit + image-load + Application Error, "
            + "WER, SCM, and Wininit providers — enough to reconstruct what crashed and what was "
            + "loaded at the time.",
        Sensitivity = ProfileSensitivity.Low,
        DefaultDuration = TimeSpan.FromMinutes(1),

        KernelProviders = new KernelProviderConfig
        {
            // Same surface as App Crashes: process exit + rundown, image-load,
            // no thread events.
            EnableProcess = true,
            EnableImageLoad = true,
            EnableThread = false,
        },
        UserModeProviders = new UserModeProviderConfig
        {
            EnableApplicationError = true,
            EnableWER = true,
            EnableTaskScheduler = true,
        },

        AdditionalProviders =
        [
            // Service execution -> svchost lifecycle narrative. All keywords,
            // Informational level floor.
            new ProviderSpec(
                Guid: SvchostGuid,
                Name: "Microsoft-Windows-Services-Svchost",
                KeywordsAny: unchecked((ulong)-1),
                KeywordsAll: 0,
                Level: (int)TraceEventLevel.Informational),

            // Wininit: all keywords, Informational level floor.
            new ProviderSpec(
                Guid: WininitGuid,
                Name: "Microsoft-Windows-Wininit",
                KeywordsAny: unchecked((ulong)-1),
                KeywordsAll: 0,
                Level: (int)TraceEventLevel.Informational),
        ],
        EventFiltering = new EventFilteringConfig(),
    };
}
