namespace JalnoLia.NetPath.Models;

/// <summary>
/// Records packets or connections blocked by the Windows Firewall (Windows
/// Filtering Platform). These are derived from the
/// <c>Microsoft-Windows-WFP</c> ETW provider.
/// </summary>
/// <param name="TimestampUtc">UTC timestamp of the block event.</param>
/// <param name="ProcessId">Host process whose traffic was blocked.</param>
/// <param name="RemoteAddress">Remote IP/hostname that triggered the block.</param>
/// <param name="RemotePort">Remote port that triggered the block.</param>
/// <param name="Protocol">Layer-3/4 protocol (TCP, UDP, ICMP, …).</param>
/// <param name="FilterName">Name of the WFP filter that blocked it, if known.</param>
/// <param name="LayerName">Capturing layer (e.g. ALE_AUTH_CONNECT, INBOUND_TRANSPORT).</param>
public sealed record FirewallEvent(
    DateTime TimestampUtc,
    int ProcessId,
    string RemoteAddress,
    int RemotePort,
    string Protocol,
    string FilterName,
    string LayerName);
