using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalnoLia.Core.Capture.Profiles;
using JalnoLia.Core.Diagnostics;
using JalnoLia.Core.Models;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Serilog;

namespace JalnoLia.Core.Capture;

/// <summary>
/// Headless, profile-driven ETW capture for the <c>jalnolia capture</c> /
/// <c>jalnolia analyze</c> sidecar mode (ADR-008). Unlike <see cref="LiveEventSession"/>
/// — which is a long-lived GUI session that streams every event and runs analysis
/// engines over its buffer — this runs a bounded session for a fixed duration and
/// *tallies* events per provider/event/opcode, retaining only a small bounded sample
/// for rule evaluation. Tallying rather than buffering keeps CPU, memory, disk, and
/// network all near flat no matter how busy the machine is (control.md requirement #9):
/// a profile with the WPR "Network" kernel keywords enabled can otherwise generate
/// hundreds of thousands of events in a few seconds, which would fill memory and
/// balloon any retained session trace.
/// </summary>
public static class SidecarProfileSession
{
    /// <summary>Upper bound on events retained for rule evaluation.</summary>
    private const int RuleBufferCap = 1000;

    /// <summary>The composite key identifying one bucket in the event breakdown.</summary>
    private readonly record struct EventKey(string ProviderName, int EventId, string TaskName, string OpcodeName);

    /// <summary>
    /// Runs the headless capture described by <paramref name="profile"/> for
    /// <paramref name="duration"/> (or until cancelled), returning the per-event /
    /// per-provider / per-process breakdown, deterministic rule verdicts, and any
    /// runtime stream anomalies observed.
    /// </summary>
    public static async Task<SidecarProfileResult> RunAsync(SessionProfile profile, TimeSpan duration, ILogger logger, CancellationToken ct = default)
    {
        // This is taken before stale-session cleanup, so Duration covers cleanup, setup, the hold,
        // stop and the bounded wait.
        var started = DateTime.UtcNow;
        // The kernel and user pumps run on separate pool threads and both write into these
        // collections, hence the concurrent types.
        var counts = new ConcurrentDictionary<EventKey, long>();
        var attributeByProcess = profile.AttributeByProcess;
        var procCounts = new ConcurrentDictionary<int, ProcessAgg>();
        var ruleBuffer = new ConcurrentQueue<SystemEvent>();
        long ruleBufferCount = 0;
        // Unique per run so two concurrent invocations do not collide on session names; the process
        // id lets a later run tell a crashed run's leftovers from a live run's sessions.
        var runSuffix = $"{Environment.ProcessId}_{Guid.NewGuid().ToString("N")[..6]}";
        var kernelSessionName = $"JalnoLia_Sidecar_{runSuffix}_K";
        var userSessionName = $"JalnoLia_Sidecar_{runSuffix}_U";
        TraceEventSession? kernelSession = null;
        TraceEventSession? userSession = null;
        Task? kernelTask = null;
        Task? userTask = null;

        try
        {
            // A prior crashed run can leave same-named shells; clearing them up front
            // avoids "already running" failures. No-op when there is nothing to clear.
            TryDisposeStaleSession(kernelSessionName);
            TryDisposeStaleSession(userSessionName);
            // Sessions of runs whose process is gone are cleared too, so they do not accumulate.
            foreach (var name in TraceEventSession.GetActiveSessionNames())
                if (name.StartsWith("JalnoLia_Sidecar_") && int.TryParse(name.Split('_')[2], out var pid) && !IsRunning(pid))
                    TryDisposeStaleSession(name);

            var kernelKeywords = ProfileProviderResolver.ResolveKernelKeywords(profile.KernelProviders);
            var userProviders = ProfileProviderResolver.ResolveUserModeProviders(profile);

            if (kernelKeywords != 0)
            {
                // Create with StopOnDispose ties the OS session's lifetime to this object.
                kernelSession = new TraceEventSession(kernelSessionName, TraceEventSessionOptions.Create)
                {
                    StopOnDispose = true,
                };
                kernelSession.EnableKernelProvider(kernelKeywords);
                kernelSession.Source.AllEvents += evt =>
                {
                    // Every kernel event is tallied and sampled under the single label "Kernel".
                    // That label matches none of the ClassifyType substrings, so kernel samples
                    // reach the rule engine as EventType.Unknown.
                    CountInto(counts, "Kernel", evt);
                    if (attributeByProcess)
                    {
                        CountProcess(procCounts, evt);
                    }
                    BufferForRules(ruleBuffer, ref ruleBufferCount, RuleBufferCap, "Kernel", evt);
                };
                // Process() blocks until StopProcessing is called, so it runs on a pool thread.
                // Its exceptions are logged here, so the task never faults and the bounded wait
                // below never throws.
                kernelTask = Task.Run(() =>
                {
                    try
                    {
                        kernelSession.Source.Process();
                    }
                    catch (Exception ex)
                    {
                        logger.Warning(ex, "Kernel session source processing ended during sidecar teardown");
                    }
                });
            }

            if (userProviders.Count > 0)
            {
                userSession = new TraceEventSession(userSessionName, TraceEventSessionOptions.Create)
                {
                    StopOnDispose = true,
                };
                // A provider that fails to enable is skipped, not fatal. If every one fails, the
                // session still exists, so the empty-profile check passes and the run returns zero
                // events.
                foreach (var spec in userProviders)
                {
                    try
                    {
                        userSession.EnableProvider(spec.Guid, (TraceEventLevel)spec.Level, spec.KeywordsAny);
                    }
                    catch (Exception ex)
                    {
                        logger.Warning(ex, "Sidecar profile {Profile}: failed to enable user-mode provider {Name} ({Guid}); skipping", profile.Id, spec.Name, spec.Guid);
                    }
                }
                // The lookup is built once, so per-event name resolution is one dictionary hit.
                var nameByGuid = BuildNameLookup(userProviders);
                userSession.Source.AllEvents += evt =>
                {
                    // GUIDs missing from the lookup fall back to their braced, hyphenated form, so
                    // they still get a stable bucket.
                    var key = LookupName(nameByGuid, evt.ProviderGuid);
                    CountInto(counts, key, evt);
                    if (attributeByProcess)
                    {
                        CountProcess(procCounts, evt);
                    }
                    BufferForRules(ruleBuffer, ref ruleBufferCount, RuleBufferCap, key, evt);
                };
                userTask = Task.Run(() =>
                {
                    try
                    {
                        userSession.Source.Process();
                    }
                    catch (Exception ex)
                    {
                        logger.Warning(ex, "User session source processing ended during sidecar teardown");
                    }
                });
            }

            // This is reached only when both resolvers returned nothing. The finally block then
            // has nothing to dispose.
            if (kernelSession is null && userSession is null)
            {
                return ErrorResult(profile, started,
                    "Profile is empty — no kernel keywords and no user-mode providers enabled.",
                    null);
            }

            // Hold the session open for the requested duration (or cancellation).
            var wasIncomplete = false;
            try
            {
                // Cancellation is not an error: it marks the result incomplete and keeps whatever
                // was counted. A duration of -1 ms waits until cancelled. Any other negative value
                // throws ArgumentOutOfRangeException and ends in the general error result.
                await Task.Delay(duration, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                wasIncomplete = true;
            }

            // Stop the consumers and wait for source callbacks to finish before disposing.
            try { kernelSession?.Source.StopProcessing(); } catch (Exception ex) { logger.Warning(ex, "Kernel session StopProcessing failed during sidecar teardown"); }
            // Each stop has its own try, so one failing source still lets the other stop. Stopping
            // precedes the wait, and disposal follows it in finally.
            try { userSession?.Source.StopProcessing(); } catch (Exception ex) { logger.Warning(ex, "User session StopProcessing failed during sidecar teardown"); }

            var waiters = new List<Task>(2);
            if (kernelTask is not null)
            {
                waiters.Add(kernelTask);
            }
            if (userTask is not null)
            {
                waiters.Add(userTask);
            }
            // If the two-second limit wins, the result is built while a pump may still be adding.
            // The concurrent collections tolerate that, but late events may or may not appear in
            // the totals.
            if (waiters.Count > 0)
            {
                // Bound the wait: a stuck source pump must not hang the sidecar process.
                await Task.WhenAny(Task.WhenAll(waiters), Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
            }

            // This is built before the finally disposes the sessions, so Duration excludes
            // disposal time.
            return BuildResult(profile, started, counts, procCounts, ruleBuffer, wasIncomplete);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Specific catches precede the general one, and access denial maps to the
            // administrator hint.
            return ErrorResult(profile, started,
                "Access denied. Sidecar profile capture requires Administrator privileges.", ex);
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == unchecked((int)0x800705AA))
        {
            // 0x800705AA ERROR_NO_SYSTEM_RESOURCES — Windows refused the kernel trace
            // session because the finite kernel-logger session budget is exhausted
            // (WMI Autologger entries also count against it).
            return ErrorResult(profile, started,
                "ETW kernel-session limit reached (0x800705AA, insufficient system resources): Windows would not grant another kernel trace session. Stop live monitoring and any other ETW tools (WPR, xperf, PerfMon data collector sets), then retry. A reboot clears leftover sessions.",
                ex);
        }
        catch (Exception ex)
        {
            // This also receives failures such as an invalid duration or a provider-resolution
            // error, reporting the exception type and message.
            return ErrorResult(profile, started,
                $"Sidecar capture failed: {ex.GetType().Name}: {ex.Message}", ex);
        }
        finally
        {
            // Disposal runs on every path, including the empty-profile return and the error
            // catches. With StopOnDispose it also stops the OS trace session. Separate try blocks
            // mean a kernel failure cannot leave the user session undisposed.
            try { kernelSession?.Dispose(); } catch (Exception ex) { logger.Warning(ex, "Kernel session dispose failed during sidecar teardown"); }
            try { userSession?.Dispose(); } catch (Exception ex) { logger.Warning(ex, "User session dispose failed during sidecar teardown"); }
        }
    }

    /// <summary>
    /// Disposes any leftover ETW session that shares <paramref name="name"/>.
    /// </summary>
    /// <remarks>
    /// A prior sidecar run that crashed before teardown, or one killed from
    /// outside the CLI process (operator ctrl+c on an un-forwarded sidecar,
    /// <c>taskkill</c>, solution-launch-harness quit), can leave a same-named
    /// kernel-logger or user-mode session active. Creating a new session with that
    /// name then fails with <c>STATUS_OBJECT_NAME_COLLISION</c>, overlapping
    /// captures are additionally refused with <c>STATUS_LOCK_VIOLATION</c>.
    /// Clearing the collision up front makes back-to-back sidecar invocations
    /// reliable regardless of how each run ended. This is a no-op (plus one failed
    /// <c>OpenSession</c> attempt, which handles itself) when there is nothing to
    /// clear — never a second concurrent session with the same name, which is the
    /// harmless-overlap case the names exist to allow.
    /// </remarks>
    private static void TryDisposeStaleSession(string name)
    {
        try
        {
            // GetActiveSession opens the session as a handle on success, so it must be
            // disposed too — otherwise the VM accumulates one leaked handle per call.
            // An attached session does not stop on dispose, so the stale one is stopped first;
            // the probe handle is disposed either way and does not leak.
            using var stale = TraceEventSession.GetActiveSession(name);
            stale?.Stop(true);
        }
        catch
        {
            // Absent, inaccessible, or the TraceEvent version lacks the API — either
            // way the normal start path reports the real failure with full context.
        }
    }

    private static bool IsRunning(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch { return false; }
    }

    /// <summary>Tallies one event into the shared count dictionary. Counting only — no buffering.</summary>
    private static void CountInto(ConcurrentDictionary<EventKey, long> counts, string providerName, TraceEvent data)
    {
        // Null task or opcode names become empty strings, so such events share one bucket and the
        // breakdown never carries null.
        var key = new EventKey(providerName, (int)data.ID, data.TaskName ?? string.Empty, data.OpcodeName ?? string.Empty);
        // AddOrUpdate may rerun the update delegate when both pumps hit the same key, but only one
        // swap succeeds per call, so each event adds exactly one to its bucket.
        counts.AddOrUpdate(key, 1, (_, prev) => prev + 1);
    }

    /// <summary>
    /// Counters are fields so Interlocked can take them by ref. Name is written without locking,
    /// and whichever pump sets a non-empty value keeps it.
    /// </summary>
    private sealed class ProcessAgg
    {
        public long Total;
        public long Alloc;
        public long Free;
        public string Name = string.Empty;
    }

    private static void CountProcess(ConcurrentDictionary<int, ProcessAgg> procs, TraceEvent data)
    {
        // A throwing ProcessID skips only the per-process tally; the event was already counted by
        // key.
        int pid;
        try { pid = data.ProcessID; }
        catch { return; }

        // Skip kernel/unknown pseudo-PIDs (-1 = "no process context") and our own PID.
        if (pid < 0)
        {
            return;
        }
        if (pid == Environment.ProcessId)
        {
            return;
        }

        // GetOrAdd can run the factory twice under a race, but only one instance is stored and
        // returned, so no increment lands on a discarded object.
        var agg = procs.GetOrAdd(pid, _ => new ProcessAgg());
        if (agg.Name.Length == 0)
        {
            // TraceEvent.ProcessName is re-evaluated per access (PID lookup); capture once.
            try
            {
                var procName = data.ProcessName;
                if (!string.IsNullOrEmpty(procName))
                {
                    agg.Name = procName;
                }
            }
            catch
            {
                // PID already exited — name stays empty and the GUI falls back to "PID {pid}".
            }
        }
        Interlocked.Increment(ref agg.Total);

        var opcode = string.Empty;
        var task = string.Empty;
        try { opcode = data.OpcodeName ?? string.Empty; } catch { }
        try { task = data.TaskName ?? string.Empty; } catch { }

        // Free is tested first, so a name containing both words counts as Free. Each event bumps
        // at most one of Alloc or Free, and events matching neither count only in Total.
        if (opcode.Contains("free", StringComparison.OrdinalIgnoreCase)
            || task.Contains("free", StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref agg.Free);
        }
        else if (opcode.Contains("alloc", StringComparison.OrdinalIgnoreCase)
                 || task.Contains("alloc", StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref agg.Alloc);
        }
    }

    /// <summary>
    /// Maps an ETW provider name to the canonical <see cref="EventType"/> the rule
    /// engine expects. Mirrors the heuristic the GUI uses when populating
    /// <see cref="SystemEvent.Type"/> so rule verdicts match across sidecar and
    /// in-process capture paths.
    /// </summary>
    private static EventType ClassifyType(string? providerName)
    {
        // The first match wins, so order matters. "Network" only catches names not already claimed
        // by DNS, TCPIP, WinHTTP or WinINet, and "Kernel-FileIO" is tested before the broader
        // "Process".
        if (string.IsNullOrEmpty(providerName))
        {
            return EventType.Unknown;
        }
        if (providerName.Contains("DNS", StringComparison.OrdinalIgnoreCase))
        {
            return EventType.DNSClient;
        }
        if (providerName.Contains("TCPIP", StringComparison.OrdinalIgnoreCase))
        {
            return EventType.TCPIP;
        }
        if (providerName.Contains("WinHTTP", StringComparison.OrdinalIgnoreCase))
        {
            return EventType.WinHTTP;
        }
        if (providerName.Contains("WinINet", StringComparison.OrdinalIgnoreCase))
        {
            return EventType.WinInet;
        }
        if (providerName.Contains("Network", StringComparison.OrdinalIgnoreCase))
        {
            return EventType.Network;
        }
        if (providerName.Contains("Kernel-FileIO", StringComparison.OrdinalIgnoreCase))
        {
            return EventType.FileSystem;
        }
        if (providerName.Contains("Process", StringComparison.OrdinalIgnoreCase))
        {
            return EventType.Process;
        }
        return EventType.Unknown;
    }

    /// <summary>Buffers an event for rule evaluation up to <paramref name="cap"/>, FIFO-evicting on overflow.</summary>
    /// <remarks>
    /// Allocation-only — no copying. Reads the same five fields the rule engine
    /// inspects (<see cref="TraceEvent.ProcessID"/>, <see cref="TraceEvent.ID"/>,
    /// <see cref="TraceEvent.OpcodeName"/>, <see cref="TraceEvent.TimeStamp"/>,
    /// <see cref="TraceEvent.FormattedMessage"/>) and packs them into a small
    /// <see cref="SystemEvent"/>. The cap bounds memory under any rate so
    /// extreme-network profiles cannot blow up the engine's input buffer; FIFO
    /// eviction is correct because rules tolerate truncated history (ADR-007).
    /// </remarks>
    private static void BufferForRules(
        ConcurrentQueue<SystemEvent> buffer,
        ref long count,
        int cap,
        string providerName,
        TraceEvent data)
    {
        // A throwing accessor drops the event from the sample only; CountInto has already tallied
        // it.
        try
        {
            var converted = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                ProviderName = providerName,
                ProcessId = data.ProcessID,
                EventId = (int)data.ID,
                Operation = data.OpcodeName,
                Details = data.FormattedMessage ?? data.ToString(),
                Type = ClassifyType(providerName),
            };
            buffer.Enqueue(converted);
            count++;

            // Trimming after the enqueue keeps the newest events: the 1001st sampled event evicts
            // the first one queued.
            while (buffer.Count > cap)
            {
                buffer.TryDequeue(out _);
            }
        }
        catch
        {
            // FormattedMessage / accessors can throw on malformed manifests; drop the
            // event from the rule buffer silently rather than crashing the ETW pump.
        }
    }

    /// <summary>Builds a GUID → provider-name lookup for resolving user-mode providers at print time.</summary>
    private static Dictionary<Guid, string> BuildNameLookup(IReadOnlyList<ProviderSpec> specs)
    {
        // The indexer lets a duplicate GUID overwrite instead of throwing as Add would, so the
        // last spec's name wins.
        var map = new Dictionary<Guid, string>(specs.Count);
        foreach (var spec in specs)
        {
            map[spec.Guid] = spec.Name;
        }
        return map;
    }

    /// <summary>Resolves a provider GUID to its registered name, falling back to the GUID itself.</summary>
    private static string LookupName(Dictionary<Guid, string> table, Guid guid)
        => table.TryGetValue(guid, out var name) ? name : guid.ToString("B");

    private static SidecarProfileResult BuildResult(
        SessionProfile profile,
        DateTime startedAt,
        ConcurrentDictionary<EventKey, long> counts,
        ConcurrentDictionary<int, ProcessAgg> procCounts,
        ConcurrentQueue<SystemEvent> ruleBuffer,
        bool wasIncomplete)
    {
        var breakdown = counts
            .Select(kv => new SidecarEventBucket(kv.Key.ProviderName, kv.Key.EventId, kv.Key.TaskName, kv.Key.OpcodeName, kv.Value))
            .OrderByDescending(b => b.Count)
            .ToList();

        // Top-30 by alloc event count (the most informative column), tie-broken by total
        // event count so equal-leak-signal PIDs are ordered by absolute rate. The GUI's
        // Show details table is event-driven, not time-driven, so capping the payload
        // here keeps Apply latency proportional to the diagnostic signal rather than to
        // the number of unrelated PIDs the curated profile happens to observe.
        var processBreakdown = procCounts
            .Select(kv => new SidecarProcessBucket(
                kv.Key,
                string.IsNullOrEmpty(kv.Value.Name) ? $"PID {kv.Key}" : kv.Value.Name,
                kv.Value.Total,
                kv.Value.Alloc,
                kv.Value.Free))
            .OrderByDescending(p => p.AllocEvents)
            .ThenByDescending(p => p.TotalEvents)
            .Take(30)
            .ToList();

        // A throwing rule engine yields no verdicts instead of discarding the counts.
        IReadOnlyList<DiagnosisVerdict> verdicts;
        try
        {
            // The rule engine reads only Timestamp / ProviderName / ProcessId / EventId /
            // Operation / Details, which the capture path already populated in BufferForRules
            // (ADR-007 requires only those fields). The engine does not introspect event
            // count beyond what surfaces in toString / formatted messages, so we feed the
            // bounded buffer (FIFO-evicted up to 1000 entries) directly rather than
            // retaining the full session.
            verdicts = DiagnosisEngine.Diagnose(ruleBuffer.ToArray());
        }
        catch
        {
            verdicts = Array.Empty<DiagnosisVerdict>();
        }

        // TotalEvents sums every bucket, so it is unaffected by the top-30 cut on processes.
        return new SidecarProfileResult
        {
            ProfileId = profile.Id,
            ProfileName = profile.Name,
            StartedAtUtc = startedAt,
            Duration = DateTime.UtcNow - startedAt,
            TotalEvents = counts.Values.Sum(),
            Breakdown = breakdown,
            ProcessBreakdown = processBreakdown,
            WasIncomplete = wasIncomplete,
            Verdicts = verdicts,
        };
    }

    /// <summary>
    /// Counts gathered before the failure are not carried over: totals are zero, the breakdown is
    /// empty, and the run is always flagged incomplete.
    /// </summary>
    private static SidecarProfileResult ErrorResult(SessionProfile profile, DateTime startedAt, string message, Exception? ex = null)
        => new()
        {
            ProfileId = profile.Id,
            ProfileName = profile.Name,
            StartedAtUtc = startedAt,
            Duration = DateTime.UtcNow - startedAt,
            TotalEvents = 0,
            Breakdown = Array.Empty<SidecarEventBucket>(),
            WasIncomplete = true,
            Error = message,
        };
}
