/*
 * Buffers captured network and authentication events in eight concurrent queues, one per event
 * type, and hands them back in batches. Each Record overload enqueues into its type's queue and
 * bumps one shared atomic counter, so producer threads need no lock. Drain empties every queue
 * into lists, so each event appears in at most one snapshot, and repeated drains while running
 * return only what arrived since the last one. Stop only fixes the end time: Record does not check
 * it, so events can still be queued after stopping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace JalnoLia.NetPath.Models;

/// <summary>
/// A running capture session. Collects events from all sensors until stopped.
/// ETW receivers feed into per-type concurrent queues via Record.
/// </summary>
public sealed class CaptureSession
{
    private readonly ConcurrentQueue<DnsEvent>            _dns  = new();
    private readonly ConcurrentQueue<TcpEvent>            _tcp  = new();
    private readonly ConcurrentQueue<TlsEvent>            _tls  = new();
    private readonly ConcurrentQueue<CertValidationEvent> _cert = new();
    private readonly ConcurrentQueue<HttpEvent>           _http = new();
    private readonly ConcurrentQueue<AadEvent>            _aad  = new();
    private readonly ConcurrentQueue<AuthEvent>           _auth = new();
    private readonly ConcurrentQueue<FirewallEvent>       _wfp  = new();

    /// <summary>
    /// Running total of all Record calls across every type; draining never lowers it, so
    /// EventsCaptured can exceed the count in any one snapshot.
    /// </summary>
    private long _totalCaptured;

    public CaptureSession(string processFilterPattern, string? description = null)
    {
        ProcessFilterPattern = processFilterPattern;
        Description          = description;
        StartedUtc           = DateTime.UtcNow;
    }

    public DateTime  StartedUtc            { get; }
    public DateTime? StoppedUtc            { get; private set; }
    public string    ProcessFilterPattern  { get; }
    public string?   Description           { get; set; }
    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even where long reads are not atomic.
    /// </summary>
    public long      EventsCaptured        => Interlocked.Read(ref _totalCaptured);
    public bool      IsRunning             => StoppedUtc is null;

    public void Record(DnsEvent e)                { _dns.Enqueue(e);  Bump(); }
    public void Record(TcpEvent e)                { _tcp.Enqueue(e);  Bump(); }
    public void Record(TlsEvent e)                { _tls.Enqueue(e);  Bump(); }
    public void Record(CertValidationEvent e)     { _cert.Enqueue(e); Bump(); }
    public void Record(HttpEvent e)               { _http.Enqueue(e); Bump(); }
    public void Record(AadEvent e)                { _aad.Enqueue(e);  Bump(); }
    public void Record(AuthEvent e)               { _auth.Enqueue(e); Bump(); }
    public void Record(FirewallEvent e)           { _wfp.Enqueue(e);  Bump(); }

    /// <summary>
    /// The ??= keeps the first stop time, so repeat calls do nothing and DurationSeconds stops
    /// growing after the first Stop.
    /// </summary>
    public void Stop() => StoppedUtc ??= DateTime.UtcNow;

    /// <summary>Duration in seconds (live-updates while running).</summary>
    public double DurationSeconds =>
        ((StoppedUtc ?? DateTime.UtcNow) - StartedUtc).TotalSeconds;

    /// <summary>
    /// Drains all queues into lists and returns a snapshot.
    /// Safe to call while the session is still running.
    /// </summary>
    public DrainedSnapshot Drain() => new(
        Dns: DrainQueue(_dns),
        Tcp: DrainQueue(_tcp),
        Tls: DrainQueue(_tls),
        Cert: DrainQueue(_cert),
        Http: DrainQueue(_http),
        Aad: DrainQueue(_aad),
        Auth: DrainQueue(_auth),
        Wfp: DrainQueue(_wfp)
    );

    // ------------------------------------------------------------------
    private void Bump() => Interlocked.Increment(ref _totalCaptured);

    /// <summary>
    /// Loops until TryDequeue fails; an item enqueued concurrently may be caught here or left for
    /// the next drain. An empty queue yields an empty list.
    /// </summary>
    private static List<T> DrainQueue<T>(ConcurrentQueue<T> q)
    {
        var list = new List<T>();
        while (q.TryDequeue(out var item)) list.Add(item);
        return list;
    }
}
