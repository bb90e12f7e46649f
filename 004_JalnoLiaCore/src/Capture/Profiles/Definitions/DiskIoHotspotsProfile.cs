/*
 * Defines the disk-io-hotspots profile, version 1, with Medium sensitivity and a 20-second default
 * window, shorter than SessionProfile's 30-second default. Its kernel mask resolves to
 * Process|FileIO|FileIOInit|DiskIO|DiskFileIO|DiskIOInit|SplitIO. It sets no user-mode flags and
 * lists no AdditionalProviders, so those come only from UserModeProviderConfig's defaults and the
 * empty list.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Capture.Profiles.Definitions;

internal static class DiskIoHotspotsProfile
{
    public const string Name = "disk-io-hotspots";

    public static SessionProfile V1 { get; } = new()
    {
        Name = Name,
        Version = 1,
        Description =
            "Kernel disk and file I/O — surfaces hot files, hot processes, and the size/duration " +
            "of individual I/O operations. High volume; use short capture windows.",
        Sensitivity = ProfileSensitivity.Medium,
        DefaultDuration = TimeSpan.FromSeconds(20),
        KernelProviders = new KernelProviderConfig
        {
            EnableProcess = true,
            EnableFileIO = true,
            EnableFileIOInit = true,
            EnableDiskIO = true,
            EnableDiskFileIO = true,
            EnableDiskIOInit = true,
            EnableSplitIO = true,
        },
        UserModeProviders = new UserModeProviderConfig(),
        EventFiltering = new EventFilteringConfig(),
    };
}
