/*
 * Measures per-operation file I/O latency for tracked processes from a kernel ETW session. Create,
 * Read, Write, Cleanup and Close events from tracked PIDs are stashed in _pending, keyed by IRP
 * pointer and holding their start time. The matching FileIOOperationEnd removes that entry,
 * subtracts the start from its own timestamp and records an IrpLatencyEvent on the CaptureSession.
 * Process start and stop events keep the ProcessTracker current. Start blocks inside
 * Source.Process until Stop ends the ETW session, so Stop or Dispose has to come from another
 * thread.
 */
using System.Collections.Concurrent;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers;
using EtwKeywords = Microsoft.Diagnostics.Tracing.Parsers.KernelTraceEventParser.Keywords;
using JalnoLia.AvProfiler.Models;

namespace JalnoLia.AvProfiler.Services;

public sealed class IrpLatencyCapture : IDisposable
{
    private TraceEventSession? _etwSession;
    private readonly string _sessionName;
    private readonly ProcessTracker _tracker;
    private readonly CaptureSession _session;
    /// <summary>
    /// A later init event with the same IRP pointer overwrites the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, PendingIrp> _pending = new();
    private DateTime _lastReap = DateTime.UtcNow;
    /// <summary>
    /// Highest end-event timestamp seen, in session-relative milliseconds; ReapStale uses it as its
    /// clock instead of wall time.
    /// </summary>
    private double _latestEventMsec;

    public IrpLatencyCapture(ProcessTracker tracker, CaptureSession session)
    {
        _tracker = tracker;
        _session = session;
        // A 14-hex-character random suffix gives each instance its own ETW session name.
        _sessionName = "JalnoLiaAvProfiler_" + Guid.NewGuid().ToString("N")[..14];
    }

    public void Start()
    {
        _etwSession = new TraceEventSession(_sessionName, TraceEventSessionOptions.Create);

        // Larger NT-kernel-logger buffers to survive moderate event bursts.
        _etwSession.BufferSizeMB = 256;

        // Process feeds the tracker, and the FileIO keywords supply the initiating events and the
        // end events that close them.
        _etwSession.EnableKernelProvider(
            EtwKeywords.Process | EtwKeywords.FileIO | EtwKeywords.FileIOInit,
            EtwKeywords.None);

        var kernel = _etwSession.Source.Kernel;

        kernel.ProcessStart  += data => _tracker.OnProcessStart(data.ProcessID, data.ParentID, data.ImageFileName);
        kernel.ProcessStop   += data => _tracker.OnProcessExit(data.ProcessID);

        kernel.FileIOCreate += data =>
        {
            // Untracked PIDs never enter _pending, so their end events fail the TryRemove below
            // and are dropped.
            if (!_tracker.IsTracked(data.ProcessID)) return;
            StashInit(data.IrpPtr, data.ProcessID, data.FileName, FileOp.Create,
                      data.TimeStampRelativeMSec);
        };

        kernel.FileIORead += data =>
        {
            if (!_tracker.IsTracked(data.ProcessID)) return;
            StashInit(data.IrpPtr, data.ProcessID, data.FileName, FileOp.Read,
                      data.TimeStampRelativeMSec);
        };

        kernel.FileIOWrite += data =>
        {
            if (!_tracker.IsTracked(data.ProcessID)) return;
            StashInit(data.IrpPtr, data.ProcessID, data.FileName, FileOp.Write,
                      data.TimeStampRelativeMSec);
        };

        kernel.FileIOCleanup += data =>
        {
            if (!_tracker.IsTracked(data.ProcessID)) return;
            StashInit(data.IrpPtr, data.ProcessID, data.FileName, FileOp.Cleanup,
                      data.TimeStampRelativeMSec);
        };

        kernel.FileIOClose += data =>
        {
            if (!_tracker.IsTracked(data.ProcessID)) return;
            StashInit(data.IrpPtr, data.ProcessID, data.FileName, FileOp.Close,
                      data.TimeStampRelativeMSec);
        };

        // ── The single latency-bearing event ──────────────────────────────────
        kernel.FileIOOperationEnd += data =>
        {
            // Updated before the lookup so that unmatched end events still advance the reap clock.
            _latestEventMsec = Math.Max(_latestEventMsec, data.TimeStampRelativeMSec);
            if (!_pending.TryRemove(data.IrpPtr, out var pending)) return;

            // Example: start 1000.250 ms and end 1002.750 ms give 2.5 ms, which the cast below
            // turns into 2500 microseconds, truncating any sub-microsecond part.
            double latencyMsec = data.TimeStampRelativeMSec - pending.StartMsec;
            if (latencyMsec < 0) return;

            // Resolve current basename if the tracker still has it; fall back
            // to PID-based lookup for the rare case the process exited mid-IRP.
            string procName = _tracker.GetProcessName(pending.ProcessId)
                              ?? FallbackProcessName(pending.ProcessId);

            var evt = new IrpLatencyEvent(
                TimestampUtc: DateTime.UtcNow,
                ProcessId: pending.ProcessId,
                ProcessName: procName,
                Operation: pending.Op,
                Path: PathNormalizer.ToDisplayPath(pending.Path),
                DurationMicroseconds: (long)(latencyMsec * 1000.0),
                NtStatus: (uint)data.NtStatus);

            _session.Record(evt);

            // Periodically expire stale stash entries (IRPs whose END we missed).
            if ((DateTime.UtcNow - _lastReap).TotalSeconds > 10)
            {
                ReapStale();
                _lastReap = DateTime.UtcNow;
            }
        };

        // Returns only once the ETW session is stopped.
        _etwSession.Source.Process(); // blocking
    }

    private void StashInit(ulong irpPtr, int pid, string? path, FileOp op, double startMsec)
    {
        // The indexer inserts or replaces, so a reused IRP pointer keeps only the newest start.
        _pending[irpPtr] = new PendingIrp(
            ProcessId: pid,
            Path: path ?? "(unknown)",
            Op: op,
            StartMsec: startMsec);
    }

    private void ReapStale()
    {
        // Entries that started more than 60,000 ms before the latest event time are removed; before
        // any event the cutoff is negative and nothing is removed.
        double cutoff = _latestEventMsec - 60_000; // anything still pending after 60s is stale
        // Removing entries from a ConcurrentDictionary while enumerating it does not throw.
        foreach (var kv in _pending)
        {
            if (kv.Value.StartMsec < cutoff)
                _pending.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>
    /// ProcessName has no extension, so ".exe" is appended to match the tracker's basenames. If the
    /// process is gone, GetProcessById throws and the result is "pid:" followed by the number.
    /// </summary>
    private static string FallbackProcessName(int pid)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            return p.ProcessName + ".exe";
        }
        catch
        {
            return $"pid:{pid}";
        }
    }

    public void Stop()
    {
        // ETW stop errors are swallowed so the capture session is still stopped; stopping the ETW
        // session also releases the blocking call in Start.
        try { _etwSession?.Stop(); } catch { /* best-effort */ }
        _session.Stop();
    }

    public void Dispose()
    {
        Stop();
        _etwSession?.Dispose();
        // Nulling makes a repeated Dispose skip the ETW stop and dispose.
        _etwSession = null;
    }

    private sealed record PendingIrp(int ProcessId, string Path, FileOp Op, double StartMsec);
}
