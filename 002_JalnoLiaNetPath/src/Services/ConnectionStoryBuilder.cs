/*
 * Turns a drained snapshot of DNS, TCP, TLS, certificate, HTTP, token and auth events into
 * timelines, one per process and destination. Build first maps each address from a successful DNS
 * answer back to its query name. It then files every event through BucketFor into a Bucket keyed
 * by process id and destination, so a TCP connect to a resolved address lands beside its DNS
 * query. Each bucket becomes a ConnectionStory whose steps are sorted by time, rated OK or Fail,
 * and summed up as Success, Partial or Failed. Stories are returned failures first, then partial,
 * then successes, each group ordered by first event time.
 */
using JalnoLia.NetPath.Models;

namespace JalnoLia.NetPath.Services;

public static class ConnectionStoryBuilder
{
    public static IReadOnlyList<ConnectionStory> Build(DrainedSnapshot s, ProcessTracker tracker)
    {
        // Build a reverse map IP → hostname from observed DNS responses.
        var ipToHostname = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only successful answers feed the map, and when two queries resolve to the same address,
        // the first one seen keeps it.
        foreach (var d in s.Dns)
            if (d.ResponseCode == 0)
                foreach (var addr in d.ResolvedAddresses)
                    if (!ipToHostname.ContainsKey(addr)) ipToHostname[addr] = d.QueryName;

        // Bucket every event by destination.
        var buckets = new Dictionary<string, Bucket>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in s.Dns)
            BucketFor(buckets, d.ProcessId, d.QueryName).Dns.Add(d);
        // A TCP destination falls back to the raw address when no DNS answer named it, so such
        // connections form a story apart from the host name.
        foreach (var t in s.Tcp)
            BucketFor(buckets, t.ProcessId, ResolveHostForIp(t.DestAddress, ipToHostname) ?? t.DestAddress).Tcp.Add(t);
        // TLS events without SNI, AAD events without a resource and auth events without a target
        // share one placeholder destination per process.
        foreach (var ts in s.Tls)
            BucketFor(buckets, ts.ProcessId, string.IsNullOrEmpty(ts.ServerName) ? "<no-sni>" : ts.ServerName).Tls.Add(ts);
        foreach (var c in s.Cert)
            BucketFor(buckets, c.ProcessId, c.SubjectCommonName).Cert.Add(c);
        foreach (var h in s.Http)
            BucketFor(buckets, h.ProcessId, ExtractHost(h.Url) ?? h.Url).Http.Add(h);
        foreach (var a in s.Aad)
            BucketFor(buckets, a.ProcessId, string.IsNullOrEmpty(a.Resource) ? "<aad-token>" : a.Resource).Aad.Add(a);
        foreach (var au in s.Auth)
            BucketFor(buckets, au.ProcessId, string.IsNullOrEmpty(au.Target) ? au.Protocol.ToString() : au.Target).Auth.Add(au);

        var stories = new List<ConnectionStory>();
        foreach (var b in buckets.Values)
        {
            // Build a step list and sort.
            var steps = new List<StoryStep>();
            // A successful query with no addresses shows "(no answer)", and a failing one shows
            // its response code name from DnsRcodeName.
            foreach (var d in b.Dns)
                steps.Add(new StoryStep(d.TimestampUtc, EventSource.DnsClient, "DNS query",
                    $"{d.QueryName} → {(d.ResponseCode == 0 ? string.Join(", ", d.ResolvedAddresses.DefaultIfEmpty("(no answer)")) : DnsRcodeName(d.ResponseCode))}",
                    d.ResponseCode == 0 ? "OK" : "Fail", d.DurationMicroseconds));
            foreach (var t in b.Tcp)
                steps.Add(new StoryStep(t.TimestampUtc, EventSource.KernelNetwork, "TCP connect",
                    $"{t.DestAddress}:{t.DestPort}",
                    t.Outcome == "Connected" ? "OK" : "Fail", t.DurationMicroseconds));
            // Trim removes the trailing spaces left when version, cipher or alert fields are
            // empty.
            foreach (var ts in b.Tls)
                steps.Add(new StoryStep(ts.TimestampUtc, EventSource.Schannel, "TLS handshake",
                    $"{(string.IsNullOrEmpty(ts.ServerName) ? "(no SNI)" : ts.ServerName)} {ts.ProtocolVersion} {ts.CipherSuite} {ts.AlertDescription}".Trim(),
                    ts.Outcome == "Completed" ? "OK" : "Fail", 0));
            foreach (var c in b.Cert)
                steps.Add(new StoryStep(c.TimestampUtc, EventSource.Capi2, "Cert chain",
                    $"{c.SubjectCommonName} ← {c.IssuerCommonName} ({c.Verdict})",
                    c.Verdict == "Trusted" ? "OK" : "Fail", 0));
            // The detail shows the status code when it is positive and the outcome text otherwise;
            // only statuses 200–399 count as OK, so a zero status is a failure.
            foreach (var h in b.Http)
                steps.Add(new StoryStep(h.TimestampUtc, h.Stack, "HTTP " + h.Method, h.Url + "  → " + (h.StatusCode is >0 and var sc ? sc.ToString() : h.Outcome),
                    h.StatusCode is >= 200 and < 400 ? "OK" : "Fail", 0));
            foreach (var a in b.Aad)
                steps.Add(new StoryStep(a.TimestampUtc, EventSource.AzureAd, "AAD token",
                    "client=" + a.ClientId + " resource=" + a.Resource + (a.ErrorCode == 0 ? "" : $" → AADSTS{a.ErrorCode}: {a.ErrorDescription}"),
                    a.ErrorCode == 0 ? "OK" : "Fail", 0));
            foreach (var au in b.Auth)
                steps.Add(new StoryStep(au.TimestampUtc, au.Protocol,
                    au.Protocol + " auth",
                    $"target={au.Target} result={au.ResultCode}" + (string.IsNullOrEmpty(au.ResultDescription) ? "" : " — " + au.ResultDescription),
                    au.ResultCode == "0" ? "OK" : "Fail", 0));

            steps.Sort((x, y) => x.TimestampUtc.CompareTo(y.TimestampUtc));
            // This guard keeps steps[0] and steps[^1] below from indexing an empty list.
            if (steps.Count == 0) continue;

            var (pid, dest) = SplitKey(b.Key);
            // Remote IPs are the addresses whose DNS name equals the destination, so a story keyed
            // by a raw address or a placeholder gets none unless a query name matches it exactly.
            var remoteIps = ipToHostname
                .Where(kv => string.Equals(kv.Value, dest, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .ToArray();

            // Any Fail alongside at least one OK gives Partial, only Fails give Failed, and no
            // Fail gives Success; for example, DNS OK then TCP Fail yields Partial.
            string outcome = steps.Any(st => st.Outcome == "Fail") ? (steps.Any(st => st.Outcome == "OK") ? "Partial" : "Failed") : "Success";
            // Verdicts start empty, and a null process name from the tracker becomes "pid:N".
            stories.Add(new ConnectionStory(
                dest,
                remoteIps,
                pid,
                tracker.GetProcessName(pid) ?? $"pid:{pid}",
                steps[0].TimestampUtc,
                steps[^1].TimestampUtc,
                outcome,
                steps,
                Array.Empty<DiagnosisVerdict>()
            ));
        }
        // Failed ranks 2, Partial 1 and Success 0, so descending order puts failures on top.
        return stories.OrderByDescending(st => st.Outcome == "Failed" ? 2 : st.Outcome == "Partial" ? 1 : 0)
                      .ThenBy(st => st.FirstEventUtc)
                      .ToList();
    }

    /// <summary>
    /// Holds one destination's events by kind, under the combined key built by BucketFor.
    /// </summary>
    private sealed class Bucket
    {
        public string Key { get; }
        public List<DnsEvent> Dns { get; } = new();
        public List<TcpEvent> Tcp { get; } = new();
        public List<TlsEvent> Tls { get; } = new();
        public List<CertValidationEvent> Cert { get; } = new();
        public List<HttpEvent> Http { get; } = new();
        public List<AadEvent> Aad { get; } = new();
        public List<AuthEvent> Auth { get; } = new();
        public Bucket(string key) { Key = key; }
    }

    private static Bucket BucketFor(Dictionary<string, Bucket> buckets, int pid, string dest)
    {
        // For pid 42 and example.com the key is "42\0example.com", which SplitKey reverses; the
        // case-insensitive dictionary merges destinations that differ only in case.
        var key = pid + "\0" + dest;
        if (!buckets.TryGetValue(key, out var b)) { b = new Bucket(key); buckets[key] = b; }
        return b;
    }

    private static (int pid, string dest) SplitKey(string key)
    {
        int sep = key.IndexOf('\0');
        // The split happens at the first NUL, which follows the numeric pid; a key with no
        // separator, or with one at position 0, yields pid 0 and the whole key.
        return sep <= 0 ? (0, key) : (int.Parse(key.Substring(0, sep)), key.Substring(sep + 1));
    }

    private static string? ResolveHostForIp(string ip, Dictionary<string, string> map)
    {
        if (string.IsNullOrEmpty(ip)) return null;
        // Strip IPv6 brackets.
        var clean = ip.Trim('[', ']');
        // With the case-insensitive map built in Build, upper- and lower-case IPv6 hex digits
        // match the same entry.
        return map.TryGetValue(clean, out var host) ? host : null;
    }

    private static string? ExtractHost(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        // Relative or unparsable URLs yield null, and Build then uses the whole URL as the
        // destination.
        try { if (Uri.TryCreate(url, UriKind.Absolute, out var u)) return u.Host; } catch { }
        return null;
    }

    /// <summary>
    /// Names DNS response codes 0 to 5, and any other code is shown by its number.
    /// </summary>
    private static string DnsRcodeName(int code) => code switch
    {
        0 => "NoError", 1 => "FormatError", 2 => "ServerFailure", 3 => "NXDOMAIN", 4 => "NotImplemented", 5 => "Refused",
        _ => $"rcode={code}",
    };
}
