namespace JalnoLia.NetPath.Models;

/// <summary>
/// A single (successful or otherwise) event parsed from the
/// <c>Microsoft-Windows-AAD</c> ETW provider.
/// </summary>
/// <param name="TimestampUtc">UTC timestamp of the event.</param>
/// <param name="ProcessId">PID of the process producing the event.</param>
/// <param name="ClientId">The MSAL/ADAL client application identifier.</param>
/// <param name="Resource">The resource (audience) the caller is trying to access.</param>
/// <param name="ErrorCode">AADSTS error code; 0 if not yet classified.</param>
/// <param name="ErrorDescription">Short human-readable description of the outcome.</param>
public sealed record AadEvent(
    DateTime TimestampUtc,
    int ProcessId,
    string ClientId,
    string Resource,
    int ErrorCode,
    string ErrorDescription);
