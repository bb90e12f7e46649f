/*
 * Turns a flat list of system events into per-process connection stories. Build makes three
 * passes. First it maps each IPv4 address found in DNS event details to the queried name. Next it
 * gives each event a destination (DNS name, URL host, SNI, token resource, SPN, or TCP destination
 * IP translated through that map) and groups events by process id and destination, dropping events
 * with no destination. Last it time-orders each group, classifies every event as an OK or Fail
 * step by substring matching, and rolls the steps up into a story outcome.
 */
using System.Text.RegularExpressions;

using JalnoLia.Core.Models;

namespace JalnoLia.Core.Diagnostics;

/// <summary>
/// One timestamped step in a connection story.
/// </summary>
public sealed record ConnectionStep(
    DateTime TimestampUtc,
    string Source,
    string Kind,
    string Detail,
    string Outcome);

/// <summary>
/// One process's connection to one destination, with its steps in time order.
/// </summary>
public sealed record ConnectionStory(
    string Destination,
    int ProcessId,
    string ProcessName,
    DateTime FirstEventUtc,
    DateTime LastEventUtc,
    string Outcome,
    IReadOnlyList<ConnectionStep> Steps);

/// <summary>
/// Reconstructs the full connection chain for a destination from raw events.
/// Groups events of the same process touching the same IP / hostname / SNI
/// and emits a Success / Partial / Fail story.
/// </summary>
public static class ConnectionStoryBuilder
{
    private static readonly Regex _ipv4Regex =
        new(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);

    /// <summary>
    /// The key has no leading word boundary, so any key ending in "Name" (for example
    /// "ServerName=host") also matches through its "Name" suffix. The first match in the text wins.
    /// </summary>
    private static readonly Regex _dnsNameRegex =
        new(@"(?:QueryName|Name|HostName)\s*[=:]\s*['""]?([A-Za-z0-9.\-_]+)['""]?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex _urlRegex =
        new(@"https?://[^\s'""]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex _sniRegex =
        new(@"(?:SNI|ServerName|TargetName)\s*[=:]\s*['""]?([A-Za-z0-9.\-_]+)['""]?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex _aadResourceRegex =
        new(@"(?:Resource|Audience|Scope)\s*[=:]\s*['""]?([A-Za-z0-9.\-_:/]+)['""]?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Shares the TargetName/ServerName keys with the SNI pattern but also accepts '/' and '@', so
    /// "HTTP/host@REALM" is captured in one piece.
    /// </summary>
    private static readonly Regex _spnRegex =
        new(@"(?:TargetName|ServerName|SPN)\s*[=:]\s*['""]?([A-Za-z0-9.\-_/@]+)['""]?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Accepts exactly three digits after the key. Only used when Result itself is not an integer.
    /// </summary>
    private static readonly Regex _httpStatusRegex =
        new(@"(?:Status|StatusCode)\s*[=:]\s*(\d{3})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex _whitespaceRegex = new(@"\s+", RegexOptions.Compiled);

    public static IReadOnlyList<ConnectionStory> Build(
        IReadOnlyList<SystemEvent> events)
    {
        // Null or empty input yields an empty result rather than throwing.
        if (events == null || events.Count == 0) return Array.Empty<ConnectionStory>();

        var ipToHost = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in events)
        {
            if (!LooksLikeDns(e)) continue;
            var name = ExtractDnsName(e);
            // The name may come from Path when the details regex fails, but addresses can only be
            // read from Details, so both are required.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(e.Details)) continue;
            foreach (Match m in _ipv4Regex.Matches(e.Details))
            {
                // The first DNS event in list order that names an address keeps it. Later answers
                // for the same IP never overwrite, even if they are newer in time.
                if (!ipToHost.ContainsKey(m.Value))
                    ipToHost[m.Value] = name;
            }
        }

        var buckets = new Dictionary<string, Bucket>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in events)
        {
            var dest = ExtractDestination(e, ipToHost);
            if (string.IsNullOrEmpty(dest)) continue;
            // The dictionary is case-insensitive, so "Host.com" and "host.com" for the same pid
            // share one bucket, which keeps the spelling of the first event.
            var key = $"{e.ProcessId} {dest}";
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new Bucket(e.ProcessId, e.ProcessName ?? $"pid:{e.ProcessId}", dest);
                buckets[key] = bucket;
            }
            bucket.Events.Add(e);
        }

        var stories = new List<ConnectionStory>(buckets.Count);
        foreach (var bucket in buckets.Values)
        {
            // OrderBy is stable, so events with equal timestamps keep their input order.
            var steps = bucket.Events
                .OrderBy(e => e.Timestamp)
                .Select(BuildStep)
                .ToList();
            if (steps.Count == 0) continue;

            // Every step is either "OK" or "Fail". So a mix gives Partial, only failures give
            // Failed, and only successes give Success.
            bool anyFail = steps.Any(s => s.Outcome == "Fail");
            bool anyOk = steps.Any(s => s.Outcome == "OK");
            string outcome = anyFail && anyOk ? "Partial"
                : anyFail ? "Failed"
                : "Success";

            stories.Add(new ConnectionStory(
                Destination: bucket.Destination,
                ProcessId: bucket.ProcessId,
                ProcessName: bucket.ProcessName,
                FirstEventUtc: steps[0].TimestampUtc,
                LastEventUtc: steps[^1].TimestampUtc,
                Outcome: outcome,
                Steps: steps));
        }

        // Failed stories come first, then Partial, then Success, each group ordered by its
        // earliest event time.
        return stories
            .OrderBy(s => s.Outcome switch
            {
                "Failed" => 0,
                "Partial" => 1,
                _ => 2
            })
            .ThenBy(s => s.FirstEventUtc)
            .ToList();
    }

    private static ConnectionStep BuildStep(SystemEvent e)
    {
        var (kind, outcome) = ClassifyStep(e);
        return new ConnectionStep(
            TimestampUtc: e.Timestamp,
            Source: e.ProviderName ?? "(unknown)",
            Kind: kind,
            Detail: BuildDetail(e),
            Outcome: outcome);
    }

    /// <summary>
    /// Categories are tested in a fixed order and the first match decides, so a provider name
    /// containing both "DNS" and "TCPIP" is classified as DNS. Matching is case-insensitive over
    /// Details and Result, so "FAIL" also hits "failure". Events matching no category count as OK.
    /// </summary>
    private static (string Kind, string Outcome) ClassifyStep(SystemEvent e)
    {
        if (LooksLikeDns(e))
        {
            // Besides the listed codes, any Result containing "error" in any case marks the DNS
            // step as failed.
            bool ok = !ContainsAny(e, "NXDOMAIN", "SERVFAIL", "Refused", "REFUSED")
                      && !(e.Result?.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ?? false);
            return ("DNS query", ok ? "OK" : "Fail");
        }
        if (LooksLikeTcp(e))
        {
            bool ok = !ContainsAny(e, "FAIL", "REFUSED", "TIMEOUT", "RESET");
            return ("TCP connect", ok ? "OK" : "Fail");
        }
        if (LooksLikeTls(e))
        {
            bool ok = !ContainsAny(e, "unknown_ca", "handshake_failure",
                                              "bad_certificate", "certificate_expired",
                                              "protocol_version");
            return ("TLS handshake", ok ? "OK" : "Fail");
        }
        if (LooksLikeCertChain(e))
        {
            bool ok = !ContainsAny(e, "UntrustedRoot", "Expired", "Revoked",
                                              "CnNoMatch", "ChainNoTrust");
            return ("Cert chain", ok ? "OK" : "Fail");
        }
        if (LooksLikeHttp(e))
        {
            int status = ExtractStatusCode(e);
            // Status 0 (nothing parsed) fails. For example 302 is OK and 404 fails.
            bool ok = status >= 200 && status < 400;
            return ("HTTP " + (e.Operation ?? "?"), ok ? "OK" : "Fail");
        }
        if (LooksLikeAad(e))
        {
            // Any occurrence of "AADSTS", "ErrorCode" or "Failed" in Details or Result marks the
            // token step as failed.
            bool ok = !ContainsAny(e, "AADSTS", "ErrorCode", "Failed");
            return ("AAD token", ok ? "OK" : "Fail");
        }
        if (LooksLikeKerberos(e))
        {
            bool ok = !ContainsAny(e, "KDC_ERR", "FAIL");
            return ("Kerberos", ok ? "OK" : "Fail");
        }
        return ("event", "OK");
    }

    private static string BuildDetail(SystemEvent e)
    {
        string d = e.Details ?? string.Empty;
        // Truncation happens before whitespace collapsing. A 300-char detail becomes 237 chars
        // plus "...", then may shrink further.
        if (d.Length > 240) d = d[..237] + "...";
        d = _whitespaceRegex.Replace(d, " ").Trim();
        // When the details are empty after cleanup, an "operation → result" summary is shown
        // instead, with placeholders for missing parts.
        return string.IsNullOrEmpty(d) ? (e.Operation ?? "(no op)") + " → " + (e.Result ?? "(no result)") : d;
    }

    /// <summary>
    /// The test order here (DNS, HTTP, TLS, AAD, Kerberos, TCP) differs from ClassifyStep. A
    /// category that yields an empty value falls through to the next test. TCP events use their
    /// DestinationIP, replaced by the DNS-learned hostname when one was recorded. An empty string
    /// means the event is left out of every story.
    /// </summary>
    private static string ExtractDestination(
        SystemEvent e,
        Dictionary<string, string> ipToHost)
    {
        if (LooksLikeDns(e))
        {
            var n = ExtractDnsName(e);
            if (!string.IsNullOrEmpty(n)) return n;
        }
        if (LooksLikeHttp(e))
        {
            var h = ExtractHostFromUrl(e.Details);
            if (!string.IsNullOrEmpty(h)) return h;
        }
        if (LooksLikeTls(e))
        {
            var sni = ExtractSni(e.Details);
            if (!string.IsNullOrEmpty(sni)) return sni;
        }
        if (LooksLikeAad(e))
        {
            var r = ExtractAadResource(e.Details);
            if (!string.IsNullOrEmpty(r)) return r;
        }
        if (LooksLikeKerberos(e))
        {
            var spn = ExtractKerberosSpn(e.Details);
            if (!string.IsNullOrEmpty(spn)) return spn;
        }
        if (LooksLikeTcp(e) && !string.IsNullOrEmpty(e.DestinationIP))
        {
            if (ipToHost.TryGetValue(e.DestinationIP, out var hostname))
                return hostname;
            return e.DestinationIP;
        }
        return string.Empty;
    }

    private static string ExtractDnsName(SystemEvent e)
    {
        if (!string.IsNullOrEmpty(e.Details))
        {
            var m = _dnsNameRegex.Match(e.Details);
            // Only a regex-matched name has its trailing root dot removed. The Path fallback is
            // returned as is.
            if (m.Success) return m.Groups[1].Value.TrimEnd('.');
        }
        return e.Path ?? string.Empty;
    }

    private static string ExtractHostFromUrl(string? details)
    {
        if (string.IsNullOrEmpty(details)) return string.Empty;
        // The URL match stops at whitespace or a quote. Uri parsing then extracts only the host,
        // without port or path.
        var m = _urlRegex.Match(details);
        if (!m.Success) return string.Empty;
        if (Uri.TryCreate(m.Value, UriKind.Absolute, out var u))
            return u.Host;
        return string.Empty;
    }

    private static string ExtractSni(string? details)
    {
        if (string.IsNullOrEmpty(details)) return string.Empty;
        var m = _sniRegex.Match(details);
        return m.Success ? m.Groups[1].Value : string.Empty;
    }

    private static string ExtractAadResource(string? details)
    {
        if (string.IsNullOrEmpty(details)) return string.Empty;
        var m = _aadResourceRegex.Match(details);
        return m.Success ? m.Groups[1].Value : string.Empty;
    }

    private static string ExtractKerberosSpn(string? details)
    {
        if (string.IsNullOrEmpty(details)) return string.Empty;
        var m = _spnRegex.Match(details);
        return m.Success ? m.Groups[1].Value : string.Empty;
    }

    private static int ExtractStatusCode(SystemEvent e)
    {
        // An integer Result takes precedence over any status text inside Details.
        if (!string.IsNullOrEmpty(e.Result) && int.TryParse(e.Result, out var s))
            return s;
        if (!string.IsNullOrEmpty(e.Details))
        {
            var m = _httpStatusRegex.Match(e.Details);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var s2))
                return s2;
        }
        return 0;
    }

    private static bool LooksLikeDns(SystemEvent e) =>
        (e.Type == EventType.DNSClient)
        || (e.ProviderName?.Contains("DNS", StringComparison.OrdinalIgnoreCase) ?? false);

    private static bool LooksLikeTcp(SystemEvent e) =>
        (e.Type == EventType.Network)
        || (e.Type == EventType.TCPIP)
        || (e.ProviderName?.Contains("TCPIP", StringComparison.OrdinalIgnoreCase) ?? false)
        || (e.ProviderName?.Contains("Kernel-Network", StringComparison.OrdinalIgnoreCase) ?? false);

    private static bool LooksLikeTls(SystemEvent e) =>
        (e.ProviderName?.Contains("Schannel", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// The broad "Crypt" substring catches any provider with that text in its name, not only CAPI2.
    /// </summary>
    private static bool LooksLikeCertChain(SystemEvent e) =>
        (e.ProviderName?.Contains("CAPI2", StringComparison.OrdinalIgnoreCase) ?? false)
        || (e.ProviderName?.Contains("Crypt", StringComparison.OrdinalIgnoreCase) ?? false);

    private static bool LooksLikeAad(SystemEvent e) =>
        (e.ProviderName?.Contains("AAD", StringComparison.OrdinalIgnoreCase) ?? false)
        || (e.ProviderName?.Contains("WebAccount", StringComparison.OrdinalIgnoreCase) ?? false);

    private static bool LooksLikeKerberos(SystemEvent e) =>
        (e.ProviderName?.Contains("Kerberos", StringComparison.OrdinalIgnoreCase) ?? false);

    private static bool LooksLikeHttp(SystemEvent e) =>
        (e.Type == EventType.WinHTTP)
        || (e.Type == EventType.WinInet)
        || (e.ProviderName?.Contains("WinHTTP", StringComparison.OrdinalIgnoreCase) ?? false)
        || (e.ProviderName?.Contains("WinINet", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// For each needle in turn, Details is checked before Result, and the method returns on the
    /// first hit. Null fields simply never match.
    /// </summary>
    private static bool ContainsAny(SystemEvent e, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (e.Details?.Contains(n, StringComparison.OrdinalIgnoreCase) ?? false) return true;
            if (e.Result?.Contains(n, StringComparison.OrdinalIgnoreCase) ?? false) return true;
        }
        return false;
    }

    /// <summary>
    /// Accumulates one group's events during Build. Process id, name and destination are fixed from
    /// the first event that created the bucket.
    /// </summary>
    private sealed class Bucket
    {
        public int ProcessId { get; }
        public string ProcessName { get; }
        public string Destination { get; }
        public List<SystemEvent> Events { get; } = new();

        public Bucket(int processId, string processName, string destination)
        {
            ProcessId = processId;
            ProcessName = processName;
            Destination = destination;
        }
    }
}
