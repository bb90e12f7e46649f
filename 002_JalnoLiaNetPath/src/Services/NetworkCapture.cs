using System.Collections.Concurrent;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using JalnoLia.NetPath.Models;

namespace JalnoLia.NetPath.Services;

/// <summary>
/// Wires ETW consumer callbacks for the providers we care about, filters by tracked PID,
/// decodes each event into a typed record, and forwards to a <see cref="CaptureSession"/>.
/// </summary>
public sealed class NetworkCapture : IDisposable
{
    private static readonly Guid DnsClient = new("1C95126E-7EEA-49A9-A3FE-A378B03DDB4D");
    private static readonly Guid Schannel  = new("1F678132-5938-4686-9FDC-C8FF68F15C85");
    private static readonly Guid Capi2     = new("5BBCA4A8-B209-48DC-A8C7-B23D3E5216FB");
    private static readonly Guid WinHttp   = new("7D44233D-3055-4B9C-BA64-0D47CA40A232");
    private static readonly Guid WinINet   = new("43D1A9CB-593D-4EDE-B893-B0E18AF08676");
    private static readonly Guid Aad       = new("4DE9BC9C-B27A-43C9-8994-0915F1A5E24F");
    private static readonly Guid WebAuthN  = new("866FB6F0-9B70-4FFC-9DCD-D1E7DD5CCB47");
    private static readonly Guid Kerberos  = new("0CCE9228-69AE-11D9-BED3-505054503030");
    private static readonly Guid Ntlm      = new("AC43300D-5FCC-4800-8E99-1BD3F85F0320");
    private static readonly Guid LdapClient= new("099614A5-5DD7-4788-8BC9-E29F43DB28FC");
    private static readonly Guid Wfp       = new("C22D1B14-C242-49DE-9F17-1D76B8B9C458");

    private readonly ProcessTracker _tracker;
    private readonly CaptureSession _session;
    private TraceEventSession? _kernelSession;
    private TraceEventSession? _userSession;
    private readonly string _kernelSessionName;
    private readonly string _userSessionName;

    public NetworkCapture(ProcessTracker tracker, CaptureSession session)
    {
        _tracker = tracker;
        _session = session;
        // Taking 14 hex characters of a fresh GUID gives both session names the same per-instance
        // suffix, so two running copies do not collide on an ETW session name, and the k/u pair
        // from one instance can be matched up.
        string tag = Guid.NewGuid().ToString("N")[..14];
        _kernelSessionName = "JalnoLiaNetPath_k_" + tag;
        _userSessionName = "JalnoLiaNetPath_u_" + tag;
    }

    /// <summary>Starts both ETW sessions and dispatches events on the calling thread.</summary>
    public void Start()
    {
        StartKernelSession();
        StartUserSession();

        // Run the kernel session on a worker thread; user-mode dispatch on the calling thread so
        // the caller blocks in Start() until the sessions are stopped.
        var kernelThread = new Thread(() => _kernelSession!.Source.Process())
        {
            IsBackground = true,
            Name = "NetPath-KernelETW",
        };
        kernelThread.Start();
        // Process() blocks until the user session is stopped, so Start() returns only after Stop()
        // runs on another thread. The kernel thread is a background thread so it cannot keep the
        // process alive.
        _userSession!.Source.Process();
    }

    public void Stop()
    {
        // Each Stop is wrapped on its own so that a failure stopping one session still lets the
        // other session and the CaptureSession be stopped.
        try { _userSession?.Stop(false); } catch { }
        try { _kernelSession?.Stop(false); } catch { }
        _session.Stop();
    }

    public void Dispose()
    {
        // Stop runs before the sessions are disposed and nulled, so Dispose can be called after
        // Stop, and a second Dispose call finds null sessions.
        Stop();
        _userSession?.Dispose();
        _userSession = null;
        _kernelSession?.Dispose();
        _kernelSession = null;
    }

    // -----------------------------------------------------------------
    // Kernel-mode session — provides PROCESS_START/STOP (tracking) and
    // TCP/IP connect/disconnect ETW plus the WFP block provider.
    // -----------------------------------------------------------------
    private void StartKernelSession()
    {
        // Create replaces any existing session with the same name. The buffer is larger here than
        // in the user session because process and TCP kernel events arrive at a high rate.
        _kernelSession = new TraceEventSession(_kernelSessionName, TraceEventSessionOptions.Create)
        {
            BufferSizeMB = 256,
        };

        // Kernel providers we need: Process (so we can watch children), NetworkTCPIP (TCP/IP).
        _kernelSession.EnableKernelProvider(KernelTraceEventParser.Keywords.Process
                                          | KernelTraceEventParser.Keywords.NetworkTCPIP);

        // WFP block events live in a separate ETW provider; enable alongside.
        try { _kernelSession.EnableProvider(Wfp, TraceEventLevel.Verbose); } catch { }

        var k = _kernelSession.Source.Kernel;

        // Process tracking — process start carries ParentID, so we can follow child processes.
        k.ProcessStart += d => _tracker.OnProcessStart(
            d.ProcessID, d.ParentID, d.ImageFileName);
        // Removing exited PIDs keeps a reused PID from inheriting tracked status, although TCP
        // events already queued for that PID are then dropped.
        k.ProcessStop += d => _tracker.OnProcessExit(d.ProcessID);

        // Remember the TCP connect start time keyed by (pid, local port, remote) so the disconnect
        // event can compute the connection duration, even for concurrent connections to one remote.
        k.TcpIpConnect += d =>
        {
            if (!_tracker.IsTracked(d.ProcessID)) return;
            string key = $"{d.ProcessID}|{d.sport}|{d.daddr}:{d.dport}";
            _pendingTcp[key] = new PendingTcp(d.ProcessID, d.daddr.ToString(),
                d.dport, d.TimeStampRelativeMSec);
        };
        k.TcpIpAccept += d => { /* inbound — we only track outbound */ };

        k.TcpIpConnectIPV6 += d =>
        {
            if (!_tracker.IsTracked(d.ProcessID)) return;
            // IPv6 addresses are bracketed, as in "42|50001|[::1]:443", so the colons in the address
            // cannot be confused with the port separator. The disconnect handler has to pass the
            // bracketed form to get the same key.
            string key = $"{d.ProcessID}|{d.sport}|[{d.daddr}]:{d.dport}";
            _pendingTcp[key] = new PendingTcp(d.ProcessID, "[" + d.daddr + "]",
                d.dport, d.TimeStampRelativeMSec);
        };

        k.TcpIpDisconnect += d =>
        {
            if (!_tracker.IsTracked(d.ProcessID)) return;
            CompleteTcp(d.ProcessID, d.sport, d.daddr.ToString(), d.dport, d.TimeStampRelativeMSec, "Disconnected");
        };

        k.TcpIpDisconnectIPV6 += d =>
        {
            if (!_tracker.IsTracked(d.ProcessID)) return;
            CompleteTcp(d.ProcessID, d.sport, "[" + d.daddr + "]", d.dport, d.TimeStampRelativeMSec, "Disconnected");
        };

        // TCPIP failure event — connection refused / timeout / unreachable.
        k.TcpIpFail += d =>
        {
            // Fail has no PID; best effort: record with unknown attribution.
            _session.Record(new TcpEvent(DateTime.UtcNow, 0, "<unknown>", 0, "Failed", 0, 0));
        };

        // The WFP provider is enabled on the kernel session, so its events arrive on this source
        // rather than on the user session's dynamic handler, and are filtered by tracked PID here.
        // Exceptions are swallowed so one bad event does not stop kernel dispatch.
        _kernelSession.Source.Dynamic.All += ev =>
        {
            try
            {
                if (ev.ProviderGuid == Wfp && _tracker.IsTracked(ev.ProcessID)) DispatchWfp(ev);
            }
            catch { }
        };
    }

    /// <summary>
    /// Finalizes a pending TCP connection as a successful-connect (<see cref="TcpEvent.Outcome"/> =
    /// "Connected") and emits a lifecycle event. Events without a pending entry use the fallback outcome.
    /// </summary>
    private void CompleteTcp(int pid, int localPort, string addr, int port, double endMsec, string outcomeFallback)
    {
        string key = $"{pid}|{localPort}|{addr}:{port}";
        if (_pendingTcp.TryRemove(key, out var pending))
        {
            // Timestamps are relative milliseconds. If a connect arrives at 100.0 ms and the
            // disconnect at 350.5 ms, the duration is 250500 μs. Negative differences from
            // out-of-order timestamps are clamped to 0.
            long dur = (long)((endMsec - pending.StartMsec) * 1000.0); // MSec → μs
            if (dur < 0) dur = 0;
            // A matched pair is recorded as "Connected" with its duration. Only an unmatched
            // disconnect uses the fallback outcome, with a duration of 0.
            _session.Record(new TcpEvent(DateTime.UtcNow, pid, addr, port, "Connected", dur, 0));
        }
        else
        {
            _session.Record(new TcpEvent(DateTime.UtcNow, pid, addr, port, outcomeFallback, 0, 0));
        }
    }

    // -----------------------------------------------------------------
    // User-mode session — everything else: DNS, SChannel, CAPI2, HTTP, AAD, Kerberos, etc.
    // Dynamic parser dispatch lets us decode by field name without enumerating providers.
    // -----------------------------------------------------------------
    private void StartUserSession()
    {
        _userSession = new TraceEventSession(_userSessionName, TraceEventSessionOptions.Create)
        {
            BufferSizeMB = 128,
        };

        // Every user-mode provider is enabled at Verbose with all keywords set, so the filtering
        // is done by PID and field presence in the dispatchers.
        var level = TraceEventLevel.Verbose;
        EnableSafely(DnsClient, level, ulong.MaxValue);
        EnableSafely(Schannel, level, ulong.MaxValue);
        EnableSafely(Capi2, level, ulong.MaxValue);
        EnableSafely(WinHttp, level, ulong.MaxValue);
        EnableSafely(WinINet, level, ulong.MaxValue);
        EnableSafely(Aad, level, ulong.MaxValue);
        EnableSafely(WebAuthN, level, ulong.MaxValue);
        EnableSafely(Kerberos, level, ulong.MaxValue);
        EnableSafely(Ntlm, level, ulong.MaxValue);
        EnableSafely(LdapClient, level, ulong.MaxValue);

        _userSession.Source.Dynamic.All += OnDynamicEvent;
    }

    private void EnableSafely(Guid providerGuid, TraceEventLevel level, ulong keywords)
    {
        // A provider that fails to enable is skipped, so the session still runs with whatever
        // subset is available.
        try { _userSession!.EnableProvider(providerGuid, level, keywords); }
        catch { /* provider missing on this OS */ }
    }

    private void OnDynamicEvent(TraceEvent ev)
    {
        // The PID filter runs before any payload decoding, so events from untracked processes cost
        // only a lookup.
        if (!_tracker.IsTracked(ev.ProcessID))
            return;

        try
        {
            var g = ev.ProviderGuid;
            if (g == DnsClient) DispatchDns(ev);
            else if (g == Schannel) DispatchTls(ev);
            else if (g == Capi2) DispatchCert(ev);
            else if (g == WinHttp) DispatchHttp(ev, EventSource.WinHttp);
            else if (g == WinINet) DispatchHttp(ev, EventSource.WinINet);
            else if (g == Aad) DispatchAad(ev);
            else if (g == Kerberos) DispatchAuth(ev, EventSource.Kerberos);
            else if (g == Ntlm) DispatchAuth(ev, EventSource.Ntlm);
            else if (g == LdapClient) DispatchAuth(ev, EventSource.LdapClient);
            else if (g == Wfp) DispatchWfp(ev);
        }
        catch { /* parser unable to resolve field — skip */ }
    }

    // -----------------------------------------------------------------
    // Per-provider decoders. Each extracts fields defensively with PayloadByName().
    // -----------------------------------------------------------------
    private void DispatchDns(TraceEvent ev)
    {
        string name = SafeStr(ev, "QueryName");
        int qType = SafeInt(ev, "QueryType");
        int status = SafeInt(ev, "QueryStatus");
        string results = SafeStr(ev, "QueryResults");
        // Events that carry no query name are dropped. Results are split on ';' with empties
        // removed, so a trailing separator adds no blank answer.
        if (string.IsNullOrEmpty(name)) return;

        var answers = string.IsNullOrEmpty(results)
            ? Array.Empty<string>()
            : results.Split(';', StringSplitOptions.RemoveEmptyEntries);

        _session.Record(new DnsEvent(DateTime.UtcNow, ev.ProcessID, name,
            qType, status, answers, DurationMicroseconds: 0));
    }

    private void DispatchTls(TraceEvent ev)
    {
        string target      = SafeStr(ev, "TargetName");
        string version     = SafeStr(ev, "ProtocolVersion");
        string cipher      = SafeStr(ev, "CipherSuite");
        string alertDesc   = SafeStr(ev, "AlertDescription");
        // An empty alert is treated as a completed handshake. Otherwise the alert text becomes
        // both the outcome and the error field.
        string outcome     = string.IsNullOrEmpty(alertDesc) ? "Completed" : alertDesc;
        // An event is kept only if it names a target or carries an alert, which drops unrelated
        // Schannel events.
        if (string.IsNullOrEmpty(target) && string.IsNullOrEmpty(alertDesc)) return;

        _session.Record(new TlsEvent(DateTime.UtcNow, ev.ProcessID, target, version, cipher, outcome,
            string.IsNullOrEmpty(alertDesc) ? null : alertDesc));
    }

    private void DispatchCert(TraceEvent ev)
    {
        string subject = SafeStr(ev, "SubjectName");
        string issuer  = SafeStr(ev, "IssuerName");
        string status  = SafeStr(ev, "ChainElementStatus");
        string outcome = string.IsNullOrEmpty(status) ? "Trusted" : status;
        if (string.IsNullOrEmpty(subject)) return;

        // Only an empty chain status counts as trusted. Any status text records the subject as the
        // failing element.
        bool trusted = outcome == "Trusted";
        _session.Record(new CertValidationEvent(DateTime.UtcNow, ev.ProcessID, subject, issuer, outcome,
            trusted ? null : subject));
    }

    private void DispatchHttp(TraceEvent ev, EventSource stack)
    {
        // Both spellings of the field name are tried because the casing differs across event
        // schemas. Events with no URL are dropped.
        string url = SafeStr(ev, "URL"); if (string.IsNullOrEmpty(url)) url = SafeStr(ev, "Url");
        if (string.IsNullOrEmpty(url)) return;
        string verb = SafeStr(ev, "Verb");
        int status = SafeInt(ev, "Status");

        var extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each of these header names is looked up as a payload field, and only non-empty values
        // are kept.
        foreach (var hdr in new[] { "x-ms-diagnostics", "www-authenticate", "x-ms-request-id", "retry-after" })
        {
            string v = SafeStr(ev, hdr);
            if (!string.IsNullOrEmpty(v)) extra[hdr] = v;
        }

        _session.Record(new HttpEvent(DateTime.UtcNow, ev.ProcessID, stack,
            string.IsNullOrEmpty(verb) ? "?" : verb, url, status,
            Outcome: status > 0 ? "Completed" : "Aborted", extra));
    }

    private void DispatchAad(TraceEvent ev)
    {
        string clientId = SafeStr(ev, "ClientId");
        string resource = SafeStr(ev, "Resource");
        int err = SafeInt(ev, "ErrorCode");
        string errDesc = SafeStr(ev, "ErrorDescription");
        // An event is recorded only when it carries a client id or any error information.
        if (string.IsNullOrEmpty(clientId) && err == 0 && string.IsNullOrEmpty(errDesc)) return;

        _session.Record(new AadEvent(DateTime.UtcNow, ev.ProcessID, clientId, resource, err, string.IsNullOrEmpty(errDesc) ? null : errDesc));
    }

    private void DispatchAuth(TraceEvent ev, EventSource protocol)
    {
        string target = SafeStr(ev, "TargetName"); if (string.IsNullOrEmpty(target)) target = SafeStr(ev, "ServerName");
        // When there is no text result code, a numeric Status is used instead. A missing Status
        // becomes "0", which counts as success in the filter below.
        string result = SafeStr(ev, "ResultCode"); if (string.IsNullOrEmpty(result)) result = SafeInt(ev, "Status").ToString();
        string reason = SafeStr(ev, "Reason");
        // An event is skipped only when there is no target and the result is success, so failures
        // are kept even without a target.
        if (string.IsNullOrEmpty(target) && result == "0") return;

        _session.Record(new AuthEvent(DateTime.UtcNow, ev.ProcessID, protocol, target, result,
            string.IsNullOrEmpty(reason) ? null : reason));
    }

    private void DispatchWfp(TraceEvent ev)
    {
        // WFP-BlockedEvents — (FilterId, LayerId, RemoteAddress, RemotePort, Protocol, LineId, Operation)
        string op = SafeStr(ev, "Operation");
        // An empty Operation is let through. Only an operation that is present and lacks "Drop" is
        // rejected.
        if (!string.IsNullOrEmpty(op) && !op.Contains("Drop", StringComparison.OrdinalIgnoreCase)) return;
        string remote = SafeStr(ev, "RemoteAddress");
        int port = SafeInt(ev, "RemotePort");
        string proto = SafeStr(ev, "Protocol");
        // The filter name is preferred, with the numeric id as a fallback. When neither is
        // present, the filter is recorded as "<unknown>".
        string filter = SafeStr(ev, "FilterName"); if (string.IsNullOrEmpty(filter)) filter = SafeStr(ev, "FilterId");
        string layer = SafeStr(ev, "LayerName");

        if (string.IsNullOrEmpty(remote) && string.IsNullOrEmpty(filter)) return;
        _session.Record(new FirewallEvent(DateTime.UtcNow, ev.ProcessID, remote, port, proto,
            string.IsNullOrEmpty(filter) ? "<unknown>" : filter, string.IsNullOrEmpty(layer) ? null : layer));
    }

    // -----------------------------------------------------------------
    // Helpers for defensive field extraction across ETW schema variations.
    // -----------------------------------------------------------------
    private static string SafeStr(TraceEvent ev, string field)
    {
        // A missing field or a decode error yields an empty string, so callers only ever test for
        // emptiness and never for null.
        try { return ev.PayloadByName(field)?.ToString() ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static int SafeInt(TraceEvent ev, string field)
    {
        try
        {
            object? v = ev.PayloadByName(field);
            // Boxed integer payloads are narrowed directly, so long and uint values outside int
            // range wrap. Other types are parsed from their text, and anything unparseable gives
            // 0.
            return v switch
            {
                int i => i,
                long l => (int)l,
                uint u => (int)u,
                short s => s,
                ushort us => us,
                byte b => b,
                _ => int.TryParse(v?.ToString(), out int r) ? r : 0,
            };
        }
        catch { return 0; }
    }

    /// <summary>
    /// Pending outbound TCP connect that has not yet seen a disconnect event.
    /// Lets us derive connection duration from the kernel TCP/IP ETW stream.
    /// </summary>
    private sealed record PendingTcp(int Pid, string Addr, int Port, double StartMsec);

    /// <summary>
    /// This map is concurrent because callbacks from both the kernel thread and the user session
    /// thread can touch it.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingTcp> _pendingTcp = new();
}
