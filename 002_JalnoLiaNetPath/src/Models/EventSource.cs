namespace JalnoLia.NetPath.Models;

/// <summary>Which ETW provider/stream raised a diagnosis.</summary>
public enum EventSource
{
    DnsClient,
    KernelNetwork,
    /// <summary>
    /// AuthEvent.Protocol reuses this enum, so these members also name protocols.
    /// </summary>
    Schannel,
    Capi2,
    WinHttp,
    WinINet,
    AzureAd,
    WebAuth,
    Kerberos,
    Ntlm,
    LdapClient,
    Wfp,
}
