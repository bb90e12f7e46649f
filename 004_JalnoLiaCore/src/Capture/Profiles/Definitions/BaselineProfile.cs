/*
 * Defines the always-on "baseline" profile as one immutable SessionProfile, version 1, with a
 * five-minute default window. ProfileProviderResolver turns its kernel flags into the mask
 * FileIO|FileIOInit|Process|ImageLoad|Registry|NetworkTCPIP. Its user-mode flags become six
 * ProviderSpecs, in the order .NET Runtime, .NET Exceptions, DNS Client, WinHTTP, TCPIP and
 * Application Error, and its Id reads baseline@v1.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Capture.Profiles.Definitions;

internal static class BaselineProfile
{
    public const string Name = "baseline";

    public static SessionProfile V1 { get; } = new()
    {
        Name = Name,
        Version = 1,
        Description =
            "Always-on telemetry. Lightweight process/file/network/registry coverage that lets the agent " +
            "surface significant events without shipping the firehose.",
        Sensitivity = ProfileSensitivity.Low,
        DefaultDuration = TimeSpan.FromMinutes(5),
        KernelProviders = new KernelProviderConfig
        {
            EnableFileIO = true,
            EnableFileIOInit = true,
            EnableProcess = true,
            EnableImageLoad = true,
            EnableRegistry = true,
            EnableNetworkTCPIP = true,
        },
        UserModeProviders = new UserModeProviderConfig
        {
            EnableDotNetRuntime = true,
            EnableDotNetException = true,
            EnableDNSClient = true,
            EnableWinHTTP = true,
            EnableTCPIP = true,
            EnableApplicationError = true,
        },
        EventFiltering = new EventFilteringConfig(),
    };
}
