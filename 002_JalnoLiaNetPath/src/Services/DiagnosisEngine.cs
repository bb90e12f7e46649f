/*
 * Attaches diagnostic verdicts to connection stories by running a fixed table of pattern rules
 * over each story's steps. Diagnose walks every story and calls every rule in _rules. It keeps the
 * non-null results, orders them by Severity and returns copies of the stories carrying those
 * verdicts. Each rule looks only at the one story it is given. It filters Steps by EventSource,
 * and usually by a substring of Detail, and either returns null or builds one DiagnosisVerdict
 * tagged with its own method name. Rules share no state with each other, so one can be added or
 * removed without touching the rest.
 */
using JalnoLia.NetPath.Models;

namespace JalnoLia.NetPath.Services;

/// <summary>
/// The diagnostics "brain". Runs a list of hand-coded rules against each
/// <see cref="ConnectionStory"/> and attaches the matching
/// <see cref="DiagnosisVerdict"/>s. No ML, no remote service. Every rule
/// targets a specific event-shape pattern with a high-confidence mapping to
/// a real cause. The list is sorted by Severity descending on output so the
/// most important verdict appears first.
/// </summary>
public static class DiagnosisEngine
{
    /// <summary>
    /// Run all rules against <paramref name="stories"/> and return a new
    /// list with <see cref="ConnectionStory.Verdicts"/> populated. Stories
    /// with no matching rule keep an empty verdict list.
    /// </summary>
    public static IReadOnlyList<ConnectionStory> Diagnose(
        IReadOnlyList<ConnectionStory> stories)
    {
        // The result has the same count and order as the input, with one output story per input
        // story. An empty input gives an empty list, and a null list throws when .Count is read.
        var result = new List<ConnectionStory>(stories.Count);
        foreach (var st in stories)
        {
            // A fresh list per story keeps verdicts from one story out of the next.
            var verdicts = new List<DiagnosisVerdict>();
            // Every rule runs against every story with no early exit. A story can therefore
            // collect up to twelve verdicts, at most one per rule.
            foreach (var rule in _rules)
            {
                // A null return means the rule's pattern was not found in this story.
                var v = rule(st);
                // Verdicts arrive in rule-table order. The sort that follows is List.Sort, which
                // is not stable, so verdicts of equal Severity may not keep this order. It orders
                // descending by the enum's underlying value.
                if (v is not null) verdicts.Add(v);
            }
            // Sort: most severe first.
            verdicts.Sort((a, b) => b.Severity.CompareTo(a.Severity));
            // The with-expression builds a new record with Verdicts replaced wholesale. Any
            // verdicts already on the input story are dropped rather than merged, and the input
            // instance itself is left unchanged.
            result.Add(st with { Verdicts = verdicts });
        }
        return result;
    }

    // ------------------------------------------------------------------
    // Rule list. Order here doesn't matter for output (sorted at the end);
    // grouping by source for readability.
    // ------------------------------------------------------------------
    private static readonly List<Func<ConnectionStory, DiagnosisVerdict?>> _rules = new()
    {
        // -- DNS-class --
        DnsResolutionFailed,
        DnsServFail,

        // -- TCP-class --
        TcpConnectFailed,

        // -- TLS-class --
        TlsUntrustedRoot,
        TlsUnknownCa,
        TlsProtocolVersion,

        // -- Auth-class --
        AadConditionalAccess,
        AadInvalidGrant,
        KerberosSpnUnknown,
        KerberosPreauthRequired,

        // -- HTTP-class --
        Http401WwwAuthenticate,
        Http403ServiceForbidden,
    };

    // ------------------------------------------------------------------
    // Rules: each is a tiny function that inspects the story and returns
    // a Verdict or null.
    // ------------------------------------------------------------------

    private static DiagnosisVerdict? DnsResolutionFailed(ConnectionStory st)
    {
        // Detail for the failed step is like:
        //   'api.example.com' → FAIL (NXDOMAIN)
        var failedLookups = st.Steps
            .Where(s => s.Source == EventSource.DnsClient && s.Outcome == "Fail")
            .ToList();
        // With no failed DnsClient step at all, this rule has nothing to explain.
        if (failedLookups.Count == 0) return null;
        // Only the last failed lookup in Steps order is examined. If an earlier lookup failed with
        // NXDOMAIN but the last failure's Detail says something else, such as a timeout, the rule
        // returns null.
        var last = failedLookups[^1];
        // The match is case-insensitive, so "nxdomain" in the detail counts too.
        if (!last.Detail.Contains("NXDOMAIN", StringComparison.OrdinalIgnoreCase)) return null;

        // The title uses the story's DestinationHostname, not text taken from the failing step's
        // Detail.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Critical,
            Title: $"DNS NXDOMAIN for {st.DestinationHostname}",
            Explanation: "The resolver returned NXDOMAIN — the hostname doesn't " +
                         "exist from the perspective of the DNS server queried. The " +
                         "app can't proceed; this isn't a connection or auth issue.",
            Suggestion: "Check spelling. If correct, the wrong resolver is being used — " +
                        "for internal hosts on a VPN, verify NRPT (Name Resolution " +
                        "Policy Table) is routing the request to the corporate DNS server.",
            RuleName: nameof(DnsResolutionFailed));
    }

    /// <summary>
    /// Unlike the NXDOMAIN rule, this one does not require Outcome == "Fail". Any DnsClient step
    /// whose Detail mentions ServerFailure matches, so both DNS rules can fire for the same story.
    /// </summary>
    private static DiagnosisVerdict? DnsServFail(ConnectionStory st)
    {
        // The step found here, as in every rule below, serves only as a presence test; none of its
        // fields go into the verdict.
        var step = st.Steps.LastOrDefault(s => s.Source == EventSource.DnsClient &&
                                               s.Detail.Contains("ServerFailure", StringComparison.OrdinalIgnoreCase));
        if (step is null) return null;
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Problem,
            Title: "DNS resolver returned SERVFAIL",
            Explanation: "The configured DNS resolver acknowledged the query but " +
                         "couldn't answer it (commonly: it's overloaded, mid-failover, " +
                         "or its upstream is unreachable).",
            Suggestion: "Try a different resolver. `Resolve-DnsName <host> -Server 8.8.8.8` " +
                        "in PowerShell will bypass the local resolver and confirm whether " +
                        "the name itself resolves anywhere.",
            RuleName: nameof(DnsServFail));
    }

    /// <summary>
    /// Fires on the story's last KernelNetwork step with Outcome "Fail", unless DNS has already
    /// failed somewhere in the story.
    /// </summary>
    private static DiagnosisVerdict? TcpConnectFailed(ConnectionStory st)
    {
        // Look for a Kernel-Network event with Outcome=Fail.
        var failStep = st.Steps.LastOrDefault(s =>
            s.Source == EventSource.KernelNetwork && s.Outcome == "Fail");
        // Without a failed KernelNetwork step there is no connect failure to report.
        if (failStep is null) return null;

        // A failed DNS lookup already explains the story; leave it to the
        // DNS rules.
        var anyDnsFailure = st.Steps.Any(s => s.Source == EventSource.DnsClient &&
                                         s.Outcome == "Fail");
        // Any DNS failure anywhere in the story suppresses this verdict, even one later followed
        // by a successful lookup. Because the NXDOMAIN rule only reports NXDOMAIN on the last
        // failure, a story whose DNS failures are of another kind gets neither this verdict nor
        // the NXDOMAIN one.
        if (anyDnsFailure) return null;

        // The suggestion keeps <host> and <port> as literal placeholders for the user to fill in.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Problem,
            Title: $"TCP connect to {st.DestinationHostname} failed",
            Explanation: "The hostname resolved but the TCP handshake didn't " +
                         "complete. Likely causes: firewall (host-based or " +
                         "network), the destination service is down, or routing " +
                         "to that IP is broken.",
            Suggestion: "Try `Test-NetConnection -ComputerName <host> -Port <port>` to " +
                        "confirm. Check Firewall tab for any WFP drops on the same " +
                        "destination — they'll name the rule that fired.",
            RuleName: nameof(TcpConnectFailed));
    }

    /// <summary>
    /// Matches Capi2 steps whose Detail names an untrusted root, whatever their Outcome.
    /// </summary>
    private static DiagnosisVerdict? TlsUntrustedRoot(ConnectionStory st)
    {
        // Either comparison matching is enough. The OrdinalIgnoreCase test on its own already
        // accepts any casing of UntrustedRoot.
        var step = st.Steps.LastOrDefault(s => s.Source == EventSource.Capi2 &&
            (s.Detail.Contains("UntrustedRoot", StringComparison.OrdinalIgnoreCase)
             || s.Detail.Contains("UNTRUSTEDROOT", StringComparison.Ordinal)));
        if (step is null) return null;
        // Critical severity. This rule and TlsUnknownCa can both fire, one from a Capi2 step and
        // one from a Schannel step. The TlsUnknownCa suggestion points the user back at this chain
        // step.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Critical,
            Title: "TLS cert chain ends in an untrusted root",
            Explanation: "Cert chain validation failed because the root CA isn't in " +
                         "this machine's trusted store. On a corporate network this " +
                         "almost always means a TLS-inspection proxy (Zscaler, Bluecoat, " +
                         "Palo Alto, BigCorp's own MITM appliance) is intercepting and " +
                         "re-signing connections with a CA your machine doesn't trust.",
            Suggestion: "Confirm with your network team whether TLS inspection is enabled. " +
                        "If yes, the inspection-proxy's root CA needs to be added to the " +
                        "local machine's Trusted Root store (usually via GPO).",
            RuleName: nameof(TlsUntrustedRoot));
    }

    private static DiagnosisVerdict? TlsUnknownCa(ConnectionStory st)
    {
        // Schannel step Detail containing unknown_ca, in any casing and with any Outcome.
        var step = st.Steps.LastOrDefault(s => s.Source == EventSource.Schannel &&
            s.Detail.Contains("unknown_ca", StringComparison.OrdinalIgnoreCase));
        if (step is null) return null;
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Critical,
            Title: "TLS handshake aborted with `unknown_ca`",
            Explanation: "The server (or an intermediary) raised the `unknown_ca` TLS " +
                         "alert. Same family of cause as untrusted-root: typically a " +
                         "TLS-inspection proxy presenting a cert your client doesn't " +
                         "trust.",
            Suggestion: "Cross-reference with the Cert chain step — it should show which " +
                        "cert in the chain failed validation.",
            RuleName: nameof(TlsUnknownCa));
    }

    /// <summary>
    /// Same shape as TlsUnknownCa but keyed on protocol_version. It reports at Problem rather than
    /// Critical severity.
    /// </summary>
    private static DiagnosisVerdict? TlsProtocolVersion(ConnectionStory st)
    {
        var step = st.Steps.LastOrDefault(s => s.Source == EventSource.Schannel &&
            s.Detail.Contains("protocol_version", StringComparison.OrdinalIgnoreCase));
        if (step is null) return null;
        // The registry path uses escaped backslashes, so the user sees single backslashes in the
        // suggestion.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Problem,
            Title: "TLS protocol version mismatch",
            Explanation: "The client and server couldn't agree on a TLS version. " +
                         "Usually this is a modern server refusing TLS 1.0/1.1 from a " +
                         "legacy client, or a hardened client refusing to negotiate down " +
                         "to a deprecated version the server still requires.",
            Suggestion: "Check the registry under " +
                        "HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols " +
                        "for any version that's been disabled. If you control the server, " +
                        "verify it offers TLS 1.2+.",
            RuleName: nameof(TlsProtocolVersion));
    }

    private static DiagnosisVerdict? AadConditionalAccess(ConnectionStory st)
    {
        // The three codes are matched as ordinal, case-sensitive substrings, so they must appear
        // in Detail exactly as written. Any one of them is enough.
        var step = st.Steps.LastOrDefault(s => s.Source == EventSource.AzureAd &&
            (s.Detail.Contains("AADSTS53003", StringComparison.Ordinal)
             || s.Detail.Contains("AADSTS50158", StringComparison.Ordinal)
             || s.Detail.Contains("AADSTS53000", StringComparison.Ordinal)));
        if (step is null) return null;
        // Critical severity. AadInvalidGrant checks a different set of codes, so both AAD verdicts
        // appear when steps carry codes from each set.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Critical,
            Title: "Azure AD Conditional Access denied the request",
            Explanation: "Azure AD evaluated a Conditional Access policy against this " +
                         "sign-in and blocked it. The specific AADSTS code indicates " +
                         "which policy category fired (compliant device required, " +
                         "MFA required, location block, etc.).",
            Suggestion: "In the Azure portal: Sign-in logs → find this sign-in → " +
                        "Conditional Access tab shows which policy fired and why. " +
                        "Either bring the device into compliance or update the policy " +
                        "exclusions.",
            RuleName: nameof(AadConditionalAccess));
    }

    private static DiagnosisVerdict? AadInvalidGrant(ConnectionStory st)
    {
        // Any one of four codes, matched ordinally and case-sensitively. How many steps match
        // makes no difference; only whether at least one does.
        var step = st.Steps.LastOrDefault(s => s.Source == EventSource.AzureAd &&
            (s.Detail.Contains("AADSTS50053", StringComparison.Ordinal)
             || s.Detail.Contains("AADSTS50057", StringComparison.Ordinal)
             || s.Detail.Contains("AADSTS50034", StringComparison.Ordinal)
             || s.Detail.Contains("AADSTS70008", StringComparison.Ordinal)));
        if (step is null) return null;
        // Problem severity, below the Critical used for Conditional Access.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Problem,
            Title: "Azure AD rejected the credentials or grant",
            Explanation: "Account-state class of failure: locked, disabled, doesn't " +
                         "exist, or a previously-issued refresh token has expired. " +
                         "Specific cause is in the AADSTS code in the step detail.",
            Suggestion: "Verify the account state in Azure AD admin centre. If a service " +
                        "principal, check the client-secret / certificate expiry.",
            RuleName: nameof(AadInvalidGrant));
    }

    private static DiagnosisVerdict? KerberosSpnUnknown(ConnectionStory st)
    {
        // Kerberos step Detail containing KDC_ERR_S_PRINCIPAL_UNKNOWN, case-sensitive, with any
        // Outcome.
        var step = st.Steps.LastOrDefault(s => s.Source == EventSource.Kerberos &&
            s.Detail.Contains("KDC_ERR_S_PRINCIPAL_UNKNOWN", StringComparison.Ordinal));
        if (step is null) return null;
        // Critical severity. The suggestion relies on the SPN being visible in the step detail;
        // the verdict itself does not copy it.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Critical,
            Title: "Kerberos: target SPN unknown to the KDC",
            Explanation: "The KDC doesn't recognise the Service Principal Name (SPN) " +
                         "the client is requesting a ticket for. The service either " +
                         "has no SPN registered, or it's registered on the wrong account.",
            Suggestion: "Run `setspn -L <service-account>` on a DC to see what SPNs " +
                        "the account has. The target SPN from the step detail must " +
                        "appear there.",
            RuleName: nameof(KerberosSpnUnknown));
    }

    private static DiagnosisVerdict? KerberosPreauthRequired(ConnectionStory st)
    {
        // Not necessarily a bug — pre-auth required is normal, so surface
        // as Info rather than a problem.
        var step = st.Steps.LastOrDefault(s => s.Source == EventSource.Kerberos &&
            s.Detail.Contains("KDC_ERR_PREAUTH_REQUIRED", StringComparison.Ordinal));
        // Presence of the error text anywhere in the story's Kerberos steps is enough. Whether a
        // later successful exchange followed is not checked.
        if (step is null) return null;
        // Suggestion is null here, the only rule that leaves it empty. Code that displays verdicts
        // must therefore accept a null Suggestion.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Info,
            Title: "Kerberos pre-auth required (usually normal)",
            Explanation: "The KDC requested pre-authentication. By itself this is " +
                         "a routine step in the AS-REQ exchange. Only treat as a " +
                         "problem if the client didn't follow up with a successful " +
                         "AS-REP shortly after.",
            Suggestion: null,
            RuleName: nameof(KerberosPreauthRequired));
    }

    private static DiagnosisVerdict? Http401WwwAuthenticate(ConnectionStory st)
    {
        // Looks at WinHttp or WinINet steps only. Detail must contain a space, the arrow character
        // and 401 in exactly that sequence. A detail like "GET /api → 401" matches, while "status
        // 401" does not.
        var step = st.Steps.LastOrDefault(s =>
            (s.Source == EventSource.WinHttp || s.Source == EventSource.WinINet)
            && s.Detail.Contains(" → 401", StringComparison.Ordinal));
        if (step is null) return null;
        // Hint severity, since a 401 on its own is often just the first leg of an authentication
        // challenge.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Hint,
            Title: "HTTP 401 received — authentication required",
            Explanation: "The server requires authentication and the request either " +
                         "had no credentials or invalid ones. If this is the first " +
                         "request, 401 is expected as the start of a challenge/response " +
                         "cycle.",
            Suggestion: "Check whether a follow-up request with `Authorization:` " +
                        "succeeded. If no follow-up appears, the client gave up — " +
                        "investigate why (missing creds, NTLM/Kerberos failure in the " +
                        "Auth tab, etc.).",
            RuleName: nameof(Http401WwwAuthenticate));
    }

    private static DiagnosisVerdict? Http403ServiceForbidden(ConnectionStory st)
    {
        // Same Detail pattern as the 401 rule but with 403. A story can get both HTTP verdicts
        // when separate steps record each status.
        var step = st.Steps.LastOrDefault(s =>
            (s.Source == EventSource.WinHttp || s.Source == EventSource.WinINet)
            && s.Detail.Contains(" → 403", StringComparison.Ordinal));
        if (step is null) return null;
        // Problem severity, ranked above the Hint given for a 401.
        return new DiagnosisVerdict(
            Severity: DiagnosisSeverity.Problem,
            Title: "HTTP 403 — authenticated but not authorised",
            Explanation: "The server accepted the credentials but rejected the " +
                         "request. The user / app doesn't have permission for this " +
                         "resource, or a service-side policy (geo, IP allowlist, " +
                         "app assignment) refused it.",
            Suggestion: "Check the response headers in the step detail — many " +
                        "services (Azure AD, Microsoft Graph, Office 365) put a " +
                        "structured error code in `x-ms-diagnostics` that identifies " +
                        "the exact policy.",
            RuleName: nameof(Http403ServiceForbidden));
    }
}
