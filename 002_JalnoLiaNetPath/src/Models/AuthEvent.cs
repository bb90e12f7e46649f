namespace JalnoLia.NetPath.Models;

/// <summary>
/// A single (successful or otherwise) authentication event parsed from
/// one of the authentication-related ETW providers (Schannel, Kerberos,
/// NTLM, WebAuth, LDAP-client).
/// </summary>
/// <param name="TimestampUtc">UTC timestamp of the event.</param>
/// <param name="ProcessId">PID of the process producing the event.</param>
/// <param name="Protocol">Authentication flavour (Schannel/Kerberos/Ntlm/…).</param>
/// <param name="Target">SPN, SNI hostname, or service the caller tried to authenticate against.</param>
/// <param name="ResultCode">NTSTATUS/Win32 code returned, or empty if not captured.</param>
/// <param name="ResultDescription">Human-readable decoding of the result code.</param>
public sealed record AuthEvent(
    DateTime TimestampUtc,
    int ProcessId,
    EventSource Protocol,
    string Target,
    string ResultCode,
    string ResultDescription);
