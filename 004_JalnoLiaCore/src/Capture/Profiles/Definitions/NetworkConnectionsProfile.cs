/*
 * Defines the network-connections profile, version 1, with a 30-second default window.
 * EnableNetworkTCPIP and EnableUDP both resolve to the same NetworkTCPIP keyword, so the kernel
 * mask is just Process|NetworkTCPIP. The seven user-mode providers come out in the resolver's
 * order (DNS Client, WinHTTP, WinINet, TCPIP, Winsock, NCM, DHCP Client), not the order written
 * here.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Capture.Profiles.Definitions;

internal static class NetworkConnectionsProfile
{
    public const string Name = "network-connections";

    public static SessionProfile V1 { get; } = new()
    {
        Name = Name,
        Version = 1,
        Description =
            "DNS, TCP, HTTP, DHCP, and Winsock activity. Surfaces which process is making which " +
            "connection and where DNS/handshakes fail.",
        Sensitivity = ProfileSensitivity.Low,
        DefaultDuration = TimeSpan.FromSeconds(30),
        KernelProviders = new KernelProviderConfig
        {
            EnableProcess = true,
            EnableNetworkTCPIP = true,
            EnableUDP = true,
        },
        UserModeProviders = new UserModeProviderConfig
        {
            EnableDNSClient = true,
            EnableTCPIP = true,
            EnableWinHTTP = true,
            EnableWinINet = true,
            EnableWinsock = true,
            EnableDHCPClient = true,
            EnableNCM = true,
        },
        EventFiltering = new EventFilteringConfig(),
    };
}
