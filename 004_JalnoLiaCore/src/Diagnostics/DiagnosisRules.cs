/*
 * Turns a list of events into zero or more fixed-text verdicts and keeps no state between calls.
 * The provider matchers pick events by EventType or by a case-insensitive substring of
 * ProviderName, and ContainsAny then searches each picked event's Details, Result and Operation
 * text. A rule returns its verdict when at least one event passes both tests. Every rule method is
 * private, so All, which holds twelve of them in array order, is the only way callers reach them.
 * Each rule rescans the whole list independently, so several rules can fire over one range.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Diagnostics;

/// <summary>
/// The ordered ruleset. Each rule scans the supplied event range looking for
/// a specific signature and either returns a verdict or null. Rules are
/// order-independent — DiagnosisEngine runs them all and surfaces any that
/// match.
///
/// Adding a new rule:
///   Append it here (static method returning DiagnosisVerdict?) and
///   register it in All.
///
/// Rules treat events as strings rather than parsing typed payloads. ETW
/// payload formats are notoriously inconsistent across providers (even
/// between build numbers for a single provider), so string matching against
/// the rendered Details is more forgiving than schema-driven parsing.
/// </summary>
internal static class DiagnosisRules
{
    // Generic provider / type matchers — keep them tolerant. Some providers
    // don't set Type cleanly and we still want to find the events.
    private static bool IsDns(SystemEvent e) =>
        e.Type == EventType.DNSClient ||
        (e.ProviderName?.Contains("DNS", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Matches on either of two EventType values or on either provider substring. A null
    /// ProviderName makes both substring tests false, so such an event qualifies only by its Type.
    /// </summary>
    private static bool IsTcp(SystemEvent e) =>
        e.Type == EventType.Network ||
        e.Type == EventType.TCPIP ||
        (e.ProviderName?.Contains("TCPIP", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (e.ProviderName?.Contains("Kernel-Network", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Only the provider name decides here, because EventType is not consulted. An event with a
    /// null ProviderName is never treated as TLS.
    /// </summary>
    private static bool IsTls(SystemEvent e) =>
        e.ProviderName?.Contains("Schannel", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// The needle 'Crypt' matches any provider name containing crypt in any casing, which is much
    /// broader than CAPI2.
    /// </summary>
    private static bool IsCertChain(SystemEvent e) =>
        (e.ProviderName?.Contains("CAPI2", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (e.ProviderName?.Contains("Crypt", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Like IsTls, this ignores EventType, so both AAD rules only see events that carry a provider
    /// name.
    /// </summary>
    private static bool IsAad(SystemEvent e) =>
        (e.ProviderName?.Contains("AAD", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (e.ProviderName?.Contains("WebAccount", StringComparison.OrdinalIgnoreCase) ?? false);

    private static bool IsKerberos(SystemEvent e) =>
        e.ProviderName?.Contains("Kerberos", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Accepts either of the two HTTP EventTypes or either provider name, so the 401 and 403 rules
    /// treat events from both sources alike.
    /// </summary>
    private static bool IsHttp(SystemEvent e) =>
        e.Type == EventType.WinHTTP ||
        e.Type == EventType.WinInet ||
        (e.ProviderName?.Contains("WinHTTP", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (e.ProviderName?.Contains("WinINet", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Returns true as soon as any needle appears, ignoring case, in any one of the three fields.
    /// Null fields are skipped by the == true comparison instead of throwing. Example: a Result of
    /// 'Connection reset by peer' matches 'RESET'. Because this is a substring test, 'FAIL' also
    /// matches 'FAILED' or 'ServerFailure'. With no needles it returns false.
    /// </summary>
    private static bool ContainsAny(SystemEvent e, params string[] needles) =>
        needles.Any(n =>
            e.Details?.Contains(n, StringComparison.OrdinalIgnoreCase) == true ||
            e.Result?.Contains(n, StringComparison.OrdinalIgnoreCase) == true ||
            e.Operation?.Contains(n, StringComparison.OrdinalIgnoreCase) == true);

    // ---------------------------------------------------------------- DNS

    private static DiagnosisVerdict? DnsNxdomain(IReadOnlyList<SystemEvent> events)
    {
        // LastOrDefault keeps the final match in list order. Only whether a match exists changes
        // the outcome, because the verdict text is fixed.
        var hit = events.LastOrDefault(e => IsDns(e)
            && ContainsAny(e, "NXDOMAIN", "DNS_ERROR_RCODE_NAME_ERROR"));
        // A null return means the rule did not fire. No verdict is produced for a range with no
        // matching event.
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Critical,
            "DNS NXDOMAIN — hostname does not exist",
            "The resolver returned NXDOMAIN — the hostname doesn't exist from the perspective of the DNS server queried. The app can't proceed; this isn't a connection or auth issue.",
            "Check spelling. If correct, the wrong resolver is being used — for internal hosts on a VPN, verify NRPT (Name Resolution Policy Table) is routing the request to the corporate DNS server.",
            nameof(DnsNxdomain));
    }

    /// <summary>
    /// This rule uses a different response vocabulary from DnsNxdomain, so both rules fire when a
    /// range holds events of each kind.
    /// </summary>
    private static DiagnosisVerdict? DnsServFail(IReadOnlyList<SystemEvent> events)
    {
        // Any one of the three spellings qualifies. For example, Details containing only
        // 'ServerFailure' is enough.
        var hit = events.LastOrDefault(e => IsDns(e)
            && ContainsAny(e, "SERVFAIL", "ServerFailure", "DNS_ERROR_RCODE_SERVER_FAILURE"));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Problem,
            "DNS resolver returned SERVFAIL",
            "The configured DNS resolver acknowledged the query but couldn't answer it — commonly it's overloaded, mid-failover, or its upstream is unreachable.",
            "Try a different resolver. `Resolve-DnsName <host> -Server 8.8.8.8` in PowerShell bypasses the local resolver and confirms whether the name itself resolves anywhere.",
            nameof(DnsServFail));
    }

    // ---------------------------------------------------------------- TCP

    private static DiagnosisVerdict? TcpConnectFailedWithDnsSuccess(IReadOnlyList<SystemEvent> events)
    {
        // DNS counts as successful when no DNS event in the range reports a failure.
        var hasDnsFailure = events.Any(e => IsDns(e) && ContainsAny(e, "NXDOMAIN", "DNS_ERROR_RCODE_NAME_ERROR", "SERVFAIL", "ServerFailure", "DNS_ERROR_RCODE_SERVER_FAILURE", "Refused"));
        // Every needle from both DNS rules is in this list. So whenever DnsNxdomain or DnsServFail
        // fires, this rule returns null. The extra 'Refused' needle also suppresses it without any
        // DNS rule firing. The check spans the whole range, not only the host of the failing
        // connection.
        if (hasDnsFailure) return null;

        // Example: a DNS event reading 'NOERROR' plus a TCPIP-typed event with Result 'Connect
        // TIMEOUT' produces this verdict. Adding a DNS event containing 'SERVFAIL' makes this rule
        // return null, and DnsServFail fires instead.
        var firstConnectFail = events.LastOrDefault(e => IsTcp(e)
            && ContainsAny(e, "FAIL", "REFUSED", "TIMEOUT", "RESET"));
        if (firstConnectFail is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Problem,
            "TCP connect failed despite successful DNS",
            "The hostname resolved but the TCP handshake didn't complete. Likely causes: firewall (host-based or network), the destination service is down, or routing to that IP is broken.",
            "Try `Test-NetConnection -ComputerName <host> -Port <port>` to confirm. If a firewall is suspected, check WFP drop events for the same destination — they'll name the rule that fired.",
            nameof(TcpConnectFailedWithDnsSuccess));
    }

    // ---------------------------------------------------------------- TLS

    private static DiagnosisVerdict? TlsUntrustedRoot(IReadOnlyList<SystemEvent> events)
    {
        // Matching ignores case, so text containing 'untrustedroot' in any casing qualifies,
        // including the CERT_E_ form.
        var hit = events.LastOrDefault(e => IsCertChain(e) && ContainsAny(e, "UntrustedRoot", "UNTRUSTEDROOT", "CERT_E_UNTRUSTEDROOT"));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Critical,
            "TLS cert chain ends in an untrusted root",
            "Cert chain validation failed because the root CA isn't in this machine's trusted store. On a corporate network this almost always means a TLS-inspection proxy (Zscaler, Bluecoat, Palo Alto, or in-house MITM) is intercepting connections and re-signing them with a CA your machine doesn't trust.",
            "Confirm with the network team whether TLS inspection is enabled. If yes, the inspection proxy's root CA needs to be added to the local machine's Trusted Root store (usually via GPO).",
            nameof(TlsUntrustedRoot));
    }

    /// <summary>
    /// This rule uses the Schannel matcher rather than IsCertChain, so it reads different events
    /// from TlsUntrustedRoot. Both rules can fire on one range.
    /// </summary>
    private static DiagnosisVerdict? TlsUnknownCa(IReadOnlyList<SystemEvent> events)
    {
        // The alert is matched only as the underscore token 'unknown_ca'. A rendering such as
        // 'unknown CA' does not match.
        var hit = events.LastOrDefault(e => IsTls(e) && ContainsAny(e, "unknown_ca"));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Critical,
            "TLS handshake aborted with `unknown_ca`",
            "The peer raised the `unknown_ca` TLS alert. Same family of cause as untrusted-root: typically a TLS-inspection proxy presenting a cert your client doesn't trust.",
            "Cross-reference with any cert chain validation events in the capture — they should show which cert in the chain failed validation.",
            nameof(TlsUnknownCa));
    }

    private static DiagnosisVerdict? TlsProtocolVersion(IReadOnlyList<SystemEvent> events)
    {
        // Same Schannel filter with the token 'protocol_version'. Matching is case-insensitive, so
        // 'PROTOCOL_VERSION' qualifies too.
        var hit = events.LastOrDefault(e => IsTls(e) && ContainsAny(e, "protocol_version"));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Problem,
            "TLS protocol version mismatch",
            "The client and server couldn't agree on a TLS version. Usually this is a modern server refusing TLS 1.0/1.1 from a legacy client, or a hardened client refusing to negotiate down to a deprecated version the server still requires.",
            "Check the registry under HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols for any version disabled. If you control the server, verify it offers TLS 1.2+.",
            nameof(TlsProtocolVersion));
    }

    // ---------------------------------------------------------------- Auth

    private static DiagnosisVerdict? AadConditionalAccess(IReadOnlyList<SystemEvent> events)
    {
        // AADSTS53003 = blocked by Conditional Access
        // AADSTS50158 = external challenge required (usually CA-related)
        // AADSTS53000 = device not compliant
        var hit = events.LastOrDefault(e => IsAad(e)
            && ContainsAny(e, "AADSTS53003", "AADSTS50158", "AADSTS53000"));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Critical,
            "Azure AD Conditional Access denied the request",
            "Azure AD evaluated a Conditional Access policy against this sign-in and blocked it. The AADSTS code in the event details identifies which policy category fired (compliant device required, MFA required, location block, etc.).",
            "Azure portal → Sign-in logs → find this sign-in → Conditional Access tab shows which policy fired and why. Either bring the device into compliance or update the policy exclusions.",
            nameof(AadConditionalAccess));
    }

    /// <summary>
    /// This rule's code list shares nothing with AadConditionalAccess. A range holding codes from
    /// both lists yields both verdicts.
    /// </summary>
    private static DiagnosisVerdict? AadInvalidGrant(IReadOnlyList<SystemEvent> events)
    {
        // AADSTS50053 = account locked; AADSTS50057 = account disabled; AADSTS50034 = account doesn't exist; AADSTS70008 = refresh token expired
        var hit = events.LastOrDefault(e => IsAad(e)
            && ContainsAny(e, "AADSTS50053", "AADSTS50057", "AADSTS50034", "AADSTS70008"));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Problem,
            "Azure AD rejected the credentials or grant",
            "Account-state class of failure: locked, disabled, doesn't exist, or a previously-issued refresh token has expired. The specific cause is in the AADSTS code in the event details.",
            "Verify the account state in Azure AD admin centre. If a service principal, check the client-secret / certificate expiry.",
            nameof(AadInvalidGrant));
    }

    /// <summary>
    /// Only the literal KDC_ERR_S_PRINCIPAL_UNKNOWN token counts, in any case. Text that reports
    /// the error any other way does not match.
    /// </summary>
    private static DiagnosisVerdict? KerberosSpnUnknown(IReadOnlyList<SystemEvent> events)
    {
        var hit = events.LastOrDefault(e => IsKerberos(e) && ContainsAny(e, "KDC_ERR_S_PRINCIPAL_UNKNOWN"));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Critical,
            "Kerberos: target SPN unknown to the KDC",
            "The KDC doesn't recognise the Service Principal Name (SPN) the client is requesting a ticket for. The service either has no SPN registered, or it's registered on the wrong account.",
            "Run `setspn -L <service-account>` on a DC to see what SPNs the account has. The target SPN from the event details must appear there.",
            nameof(KerberosSpnUnknown));
    }

    private static DiagnosisVerdict? KerberosPreauthRequired(IReadOnlyList<SystemEvent> events)
    {
        // info-tier: pre-auth requirement isn't a failure on its own, so it is
        // surfaced as context only.
        var hit = events.LastOrDefault(e => IsKerberos(e) && ContainsAny(e, "KDC_ERR_PREAUTH_REQUIRED"));
        // Same found/not-found pattern as the other rules. Only the Info severity and the missing
        // suggestion differ.
        if (hit is null) return null;

        // This is the only rule here that passes a null Suggestion. DiagnosisVerdict declares that
        // field as string?, so consumers must handle it being absent.
        return new DiagnosisVerdict(
            DiagnosisSeverity.Info,
            "Kerberos pre-auth required (usually normal)",
            "The KDC requested pre-authentication. By itself this is a routine step in the AS-REQ exchange. Only treat as a problem if the client didn't follow up with a successful AS-REP shortly after.",
            null,
            nameof(KerberosPreauthRequired));
    }

    // ---------------------------------------------------------------- HTTP

    private static DiagnosisVerdict? Http401WwwAuthenticate(IReadOnlyList<SystemEvent> events)
    {
        // Result is searched with a bare ordinal substring, so any Result containing the digits
        // 401 counts. Details must contain ' 401 ' with a space on each side, or 'Status=401' in
        // any casing. Example: 'HTTP/1.1 401 Unauthorized' matches, but 'status:401' does not.
        var hit = events.LastOrDefault(e => IsHttp(e)
            && (e.Result?.Contains("401", StringComparison.Ordinal) == true
             || e.Details?.Contains(" 401 ", StringComparison.Ordinal) == true
             || e.Details?.Contains("Status=401", StringComparison.OrdinalIgnoreCase) == true));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Hint,
            "HTTP 401 received — authentication required",
            "The server requires authentication and the request either had no credentials or invalid ones. If this is the first request, 401 is expected as the start of a challenge/response cycle.",
            "Check whether a follow-up request with `Authorization:` succeeded. If no follow-up appears, the client gave up — investigate why (missing creds, NTLM/Kerberos failure in the Auth events, etc.).",
            nameof(Http401WwwAuthenticate));
    }

    private static DiagnosisVerdict? Http403ServiceForbidden(IReadOnlyList<SystemEvent> events)
    {
        // This test mirrors the 401 rule with 403. Both rules can fire over one range, for example
        // when a 401 challenge is followed by a 403 on the retry.
        var hit = events.LastOrDefault(e => IsHttp(e)
            && (e.Result?.Contains("403", StringComparison.Ordinal) == true
             || e.Details?.Contains(" 403 ", StringComparison.Ordinal) == true
             || e.Details?.Contains("Status=403", StringComparison.OrdinalIgnoreCase) == true));
        if (hit is null) return null;

        return new DiagnosisVerdict(
            DiagnosisSeverity.Problem,
            "HTTP 403 — authenticated but not authorised",
            "The server accepted the credentials but rejected the request. The user / app doesn't have permission for this resource, or a service-side policy (geo, IP allowlist, app assignment) refused it.",
            "Check the response headers in the event details — many services (Azure AD, Microsoft Graph, Office 365) put a structured error code in `x-ms-diagnostics` that identifies the exact policy.",
            nameof(Http403ServiceForbidden));
    }

    // ------------------------------------------------------------- registry

    public static readonly IReadOnlyList<Func<IReadOnlyList<SystemEvent>, DiagnosisVerdict?>> All = new Func<IReadOnlyList<SystemEvent>, DiagnosisVerdict?>[]
    {
        DnsNxdomain,
        DnsServFail,
        TcpConnectFailedWithDnsSuccess,
        TlsUntrustedRoot,
        TlsUnknownCa,
        TlsProtocolVersion,
        AadConditionalAccess,
        AadInvalidGrant,
        KerberosSpnUnknown,
        KerberosPreauthRequired,
        Http401WwwAuthenticate,
        Http403ServiceForbidden,
    };
}
