/*
 * Runs ETW tracing through TraceEvent sessions. StartAsync creates an optional kernel session and
 * a user-mode session, pumps each with Source.Process on its own pool task, and enables the
 * profile's providers after a BudgetEnforcer check, recording each one it enables. Events from
 * both sessions pass through OnAnyEvent, which bumps a per (provider, id, task, opcode) counter
 * and a since-last-sample counter. A one-second timer turns the second counter into events per
 * second and passes it to the budget, which may return a recommendation that leads to a background
 * disable and OnEmergencyScaleBack. State is lock-guarded: Idle, Starting, Running, then Stopping
 * and Stopped, or Faulted if start throws.
 */
using System.Collections.Concurrent;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Serilog;
using JalnoLia.Core.Capture.Profiles;

namespace JalnoLia.Core.Capture.Dynamic;

/// <summary>
/// Production <see cref="IDynamicCaptureEngine"/> backed by
/// <see cref="TraceEventSession"/>. Owns up to two ETW sessions on
/// the calling host:
/// <list type="bullet">
///   <item>User-mode session — hosts every enabled user-mode provider.</item>
///   <item>Kernel session — hosts the composite
///         <c>NT Kernel Logger</c> for processes / threads / image-load /
///         disk-io / network.</item>
/// </list>
///
/// <para><b>Provider name resolution</b>: per-event provider name comes from
/// a GUID →name dictionary populated at <see cref="EnableProviderAsync"/> time.
/// Kernel events fall through to the literal "Kernel" name.</para>
/// </summary>
public sealed class WindowsDynamicCaptureEngine : IDynamicCaptureEngine, IAsyncDisposable
{
    /// <summary>
    /// (provider name, event id, task, opcode) key used by the per-session
    /// breakdown counter.
    /// </summary>
    private readonly record struct EventKey(
        string ProviderName, int EventId, string TaskName, string OpcodeName);

    private readonly ILogger _logger;
    private readonly BudgetEnforcer _budget;
    private readonly string _sessionStub;

    /// <summary>
    /// Guards only _state; the counters, sessions and timer fields are not read or written under
    /// this lock.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Concurrent because both pump threads add to it while snapshot callers enumerate it;
    /// StopAsync clears it.
    /// </summary>
    private readonly ConcurrentDictionary<EventKey, long> _counts = new();
    /// <summary>
    /// Written on enable and removed on disable; user-session events whose GUID is missing here are
    /// labelled with the braced GUID string.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _providerNamesByGuid = new();

    private TraceEventSession? _kernelSession;
    private TraceEventSession? _userSession;
    private Task? _kernelTask;
    private Task? _userTask;
    private CancellationTokenSource? _cts;
    private DateTime _startedAtUtc;
    private DynamicSessionState _state = DynamicSessionState.Idle;

    /// <summary>
    /// Pump threads increment it with Interlocked and SampleRate swaps it to zero, so each event
    /// lands in exactly one sample window.
    /// </summary>
    private long _eventsSinceLastSample;
    private DateTime _lastRateSampleUtc;
    /// <summary>
    /// A double written on the timer thread and read by snapshot callers, hence the Volatile read
    /// and write.
    /// </summary>
    private double _currentEventsPerSecond;
    private System.Threading.Timer? _rateTimer;

    public event EventHandler<EmergencyScaleBackEventArgs>? OnEmergencyScaleBack;

    public DynamicSessionState State
    {
        get
        {
            // Taken so callers on other threads see the value last set by TransitionTo.
            lock (_stateLock)
            {
                return _state;
            }
        }
    }

    public WindowsDynamicCaptureEngine(
        ILogger logger,
        BudgetCaps? caps = null,
        IProviderCostCatalog? costs = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        // A null caps or cost catalog falls back to BudgetCaps.Defaults and a new
        // StaticProviderCostCatalog.
        _budget = new BudgetEnforcer(
            caps ?? BudgetCaps.Defaults,
            costs ?? new StaticProviderCostCatalog());
        // Six hex characters from a fresh GUID ("N" format has no hyphens), so each engine
        // instance gets its own session names, e.g. stub "3fa91c" gives "JalnoLia_Diag_3fa91c_K".
        _sessionStub = Guid.NewGuid().ToString("N")[..6];
    }

    /// <summary>
    /// Bring up the user-mode session and enable every provider in
    /// <paramref name="initialProfile"/> that fits the budget. The kernel
    /// session is brought up only when at least one kernel provider is in
    /// the profile (the NT Kernel Logger is system-global — DURT does not
    /// want an always-on tax).
    /// </summary>
    public async Task StartAsync(SessionProfile initialProfile, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(initialProfile);
        // Throws unless the state is Idle, so a second start, or a start after StopAsync has set
        // Stopped, fails before any session is touched.
        TransitionTo(DynamicSessionState.Starting, from: DynamicSessionState.Idle);
        _startedAtUtc = DateTime.UtcNow;
        // Seeds the rate window so the first sample divides by the time since start.
        _lastRateSampleUtc = _startedAtUtc;
        _cts = new CancellationTokenSource();

        try
        {
            // Stale-session cleanup before we spin up.
            var kernelSessionName = $"JalnoLia_Diag_{_sessionStub}_K";
            var userSessionName = $"JalnoLia_Diag_{_sessionStub}_U";
            // A lookup or dispose failure here is only logged and start continues.
            TryDisposeStale(kernelSessionName);
            TryDisposeStale(userSessionName);

            // ---------------------------------------------------------------
            // Kernel session (choke point — bring it up first so we don't
            // start userland providers against engines that don't yet have
            // start-event provenance).
            // ---------------------------------------------------------------
            var kernelKeywords = ProfileProviderResolver.ResolveKernelKeywords(initialProfile.KernelProviders);
            // A zero mask means the profile names no kernel providers, so no kernel session is
            // made and _kernelTask stays null.
            if (kernelKeywords != (KernelTraceEventParser.Keywords)0)
            {
                // StopOnDispose means the Dispose call in StopAsync also stops the ETW session.
                _kernelSession = new TraceEventSession(kernelSessionName, TraceEventSessionOptions.Create)
                {
                    StopOnDispose = true,
                };
                _kernelSession.EnableKernelProvider(kernelKeywords);
                // Every kernel event carries the fixed name "Kernel" instead of going through the
                // GUID lookup.
                _kernelSession.Source.AllEvents += evt => OnAnyEvent("Kernel", evt);
                // Process blocks until StopProcessing, so it runs on a pool thread; its exceptions
                // are logged so the task completes normally and the wait in StopAsync does not
                // throw.
                _kernelTask = Task.Run(
                    () =>
                    {
                        try
                        {
                            _kernelSession.Source.Process();
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning(ex, "Kernel session source processing ended during dynamic engine teardown");
                        }
                    },
                    CancellationToken.None);

                // Record the kernel composite in the budget.
                _budget.RecordEnabled(new EnabledProviderInfo(
                    ProviderGuid: KernelTraceEventParser.ProviderGuid,
                    Name: "Kernel (composite)",
                    KeywordsAny: (ulong)kernelKeywords,
                    Level: 5,
                    EnabledAtUtc: _startedAtUtc,
                    IsKernel: true));
            }

            // ---------------------------------------------------------------
            // User-mode session.
            // ---------------------------------------------------------------
            _userSession = new TraceEventSession(userSessionName, TraceEventSessionOptions.Create)
            {
                StopOnDispose = true,
            };
            // The name is looked up per event, so an event arriving before the map entry is
            // written, or after a disable, shows as a braced GUID.
            _userSession.Source.AllEvents += evt => OnAnyEvent(LookupProviderName(evt.ProviderGuid), evt);
            // Same pump pattern as the kernel session, with the same logged-and-swallowed exit.
            _userTask = Task.Run(
                () =>
                {
                    try
                    {
                        _userSession.Source.Process();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "User session source processing ended during dynamic engine teardown");
                    }
                },
                CancellationToken.None);

            // ---------------------------------------------------------------
            // Seed the profile's user-mode providers.
            // ---------------------------------------------------------------
            var userModeSpecs = ProfileProviderResolver.ResolveUserModeProviders(initialProfile);
            // Specs are enabled in resolver order, so earlier ones take budget first and a later
            // one may be refused; any exception other than a budget refusal escapes to the catch
            // below and faults the engine.
            foreach (var spec in userModeSpecs)
            {
                try
                {
                    // Calls the internal path because the state is still Starting, which the
                    // public EnableProviderAsync would reject.
                    await EnableProviderInternalAsync(spec, ct).ConfigureAwait(false);
                }
                catch (BudgetExceededException ex)
                {
                    // Profile baked more providers than the live budget allows;
                    // log + skip rather than failing the whole session.
                    _logger.Warning(
                        "Initial profile {Profile} provider {Name} refused at start: {Msg}",
                        initialProfile.Id, spec.Name, ex.Message);
                }
            }

            // ---------------------------------------------------------------
            // Rate sampler.
            // ---------------------------------------------------------------
            _rateTimer = new System.Threading.Timer(_ => SampleRate(), state: null,
                dueTime: TimeSpan.FromSeconds(1), period: TimeSpan.FromSeconds(1));

            // Fails if something else changed the state during start, for example a concurrent
            // StopAsync that moved it to Stopping.
            TransitionTo(DynamicSessionState.Running, from: DynamicSessionState.Starting);
            _logger.Information(
                "Dynamic capture engine started: {Stub} with {Providers} providers",
                _sessionStub, _budget.GetEnabled().Count);
        }
        catch
        {
            // Called without a from-state, so it sets Faulted whatever the current state is;
            // StopAsync still proceeds from Faulted.
            TransitionTo(DynamicSessionState.Faulted);
            throw;
        }
    }

    /// <summary>
    /// Enable a single provider mid-session. Idempotent on
    /// <see cref="ProviderSpec.Guid"/>. Throws <see cref="BudgetExceededException"/>
    /// when the caps would be blown.
    /// </summary>
    public async Task EnableProviderAsync(ProviderSpec spec, CancellationToken ct = default)
    {
        // Only Running is accepted; the start path bypasses this through
        // EnableProviderInternalAsync.
        if (State != DynamicSessionState.Running)
        {
            throw new InvalidOperationException($"Cannot EnableProviderAsync in state {State}.");
        }

        // Matches on GUID only, so a second spec for an enabled GUID returns here even when its
        // level or keywords differ.
        var existing = _budget.GetEnabled().Any(e => e.ProviderGuid == spec.Guid);
        if (existing)
        {
            _logger.Debug(
                "EnableProvider {Name} ({Guid}) — already enabled, no-op",
                spec.Name, spec.Guid);
            return;
        }

        await EnableProviderInternalAsync(spec, ct).ConfigureAwait(false);
    }

    private Task EnableProviderInternalAsync(ProviderSpec spec, CancellationToken ct)
    {
        // Strict pre-check before we touch the engine. Callers can then
        // catch BudgetExceededException cleanly without a half-armed provider.
        _budget.CheckEnable(spec.Guid, spec.Name, isKernel: false);

        // Reached after the budget check, so this throw can follow a passed CheckEnable; nothing
        // has been recorded by then.
        if (_userSession == null)
        {
            throw new InvalidOperationException("User-mode session not started.");
        }

        // The integer level is cast straight to TraceEventLevel, e.g. 5 becomes Verbose and 4
        // Informational.
        _userSession.EnableProvider(
            providerGuid: spec.Guid,
            providerLevel: (TraceEventLevel)spec.Level,
            matchAnyKeywords: spec.KeywordsAny,
            options: new TraceEventProviderOptions());

        // Written only after the session accepts the provider, so events arriving between the two
        // steps carry the braced GUID.
        _providerNamesByGuid[spec.Guid] = spec.Name;
        // Recorded after EnableProvider returns, so an exception from the session leaves the
        // budget unchanged.
        _budget.RecordEnabled(new EnabledProviderInfo(
            ProviderGuid: spec.Guid,
            Name: spec.Name,
            KeywordsAny: spec.KeywordsAny,
            Level: spec.Level,
            EnabledAtUtc: DateTime.UtcNow,
            IsKernel: false));

        _logger.Information(
            "Enabled provider {Name} ({Guid}) keywords=0x{Kw:x} level={Lvl}",
            spec.Name, spec.Guid, spec.KeywordsAny, spec.Level);
        return Task.CompletedTask;
    }

    public Task DisableProviderAsync(Guid providerGuid, CancellationToken ct = default)
    {
        // Outside Running this quietly succeeds, so an emergency disable that races with StopAsync
        // does nothing.
        if (State != DynamicSessionState.Running)
        {
            _logger.Debug(
                "DisableProvider {Guid} ignored in state {State}",
                providerGuid, State);
            return Task.CompletedTask;
        }

        if (_userSession == null)
        {
            return Task.CompletedTask;
        }

        try
        {
            // A failure here is logged and the budget and name map still drop the provider below.
            _userSession.DisableProvider(providerGuid);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "DisableProvider {Guid} threw — continuing teardown", providerGuid);
        }

        _budget.RecordDisabled(providerGuid);
        // Later events from this GUID that still arrive are counted under the braced GUID string.
        _providerNamesByGuid.TryRemove(providerGuid, out _);
        _logger.Information("Disabled provider {Guid}", providerGuid);
        return Task.CompletedTask;
    }

    public IReadOnlyList<EnabledProviderInfo> GetEnabledProviders() => _budget.GetEnabled();

    public BudgetSnapshot GetBudget() => _budget.Snapshot();

    public DynamicSessionSnapshot GetEvidenceSnapshot()
    {
        var now = DateTime.UtcNow;
        // Enumerating a ConcurrentDictionary while pumps write is allowed, but counts can move
        // between this pass and the TotalEvents sum, so the two may differ slightly.
        var breakdown = _counts
            .Select(kv => new DynamicEventBucket(kv.Key.ProviderName, kv.Key.EventId, kv.Key.TaskName, kv.Key.OpcodeName, kv.Value))
            .OrderByDescending(b => b.Count)
            .ToList();

        return new DynamicSessionSnapshot
        {
            SampledAtUtc = now,
            SessionAge = now - _startedAtUtc,
            TotalEvents = _counts.Values.Sum(),
            CurrentEventsPerSecond = Volatile.Read(ref _currentEventsPerSecond),
            EnabledProviders = _budget.GetEnabled(),
            Breakdown = breakdown,
        };
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        DynamicSessionState previous;
        // Check and set happen under one lock, so when StopAsync is called concurrently only one
        // call continues past this block.
        lock (_stateLock)
        {
            previous = _state;
            // Starting, Running and Faulted fall through to the teardown below.
            if (_state is DynamicSessionState.Stopped
                       or DynamicSessionState.Idle
                       or DynamicSessionState.Stopping)
            {
                return;
            }
            _state = DynamicSessionState.Stopping;
        }

        _logger.Information("Stopping dynamic capture engine {Stub} (was {Prev})", _sessionStub, previous);

        // Disposed first so no new tick can start a scale-back during teardown; a callback already
        // running can still finish.
        _rateTimer?.Dispose();
        _rateTimer = null;

        try
        {
            _cts?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "CTS cancel failed during dynamic engine stop");
        }

        // StopProcessing makes the blocking Process calls return, letting the pump tasks end.
        try { _kernelSession?.Source.StopProcessing(); } catch (Exception ex) { _logger.Warning(ex, "Kernel session StopProcessing failed during dynamic engine stop"); }
        try { _userSession?.Source.StopProcessing(); } catch (Exception ex) { _logger.Warning(ex, "User session StopProcessing failed during dynamic engine stop"); }

        var pending = new List<Task>(2);
        if (_kernelTask != null)
        {
            pending.Add(_kernelTask);
        }
        if (_userTask != null)
        {
            pending.Add(_userTask);
        }
        if (pending.Count > 0)
        {
            // Waits at most two seconds; WhenAny never throws, so a cancelled ct only ends the
            // wait early and teardown continues either way.
            await Task.WhenAny(
                Task.WhenAll(pending),
                Task.Delay(TimeSpan.FromSeconds(2), ct)).ConfigureAwait(false);
        }

        // Disposing the sessions, each created with StopOnDispose, also stops the ETW sessions.
        try { _kernelSession?.Dispose(); } catch (Exception ex) { _logger.Warning(ex, "Kernel session dispose failed during dynamic engine stop"); }
        try { _userSession?.Dispose(); } catch (Exception ex) { _logger.Warning(ex, "User session dispose failed during dynamic engine stop"); }

        // After this a snapshot reports zero events; the budget's enabled list is not cleared
        // here.
        _counts.Clear();
        _providerNamesByGuid.Clear();

        // allowedFromAny skips the from-state check, so teardown always ends in Stopped.
        TransitionTo(DynamicSessionState.Stopped, from: null, allowedFromAny: true);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // StopAsync returns at once when already Stopped or Idle, so disposing after an
            // explicit stop is harmless.
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "DisposeAsync: StopAsync threw");
        }

        try
        {
            _cts?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "CTS dispose failed during dynamic engine DisposeAsync");
        }
    }

    // =========================================================================
    // Internals
    // =========================================================================

    private void OnAnyEvent(string providerName, TraceEvent evt)
    {
        // Null task or opcode names become empty strings so such events share one key, e.g. id 10
        // with no task name always maps to (name, 10, "", opcode).
        var key = new EventKey(providerName, (int)evt.ID, evt.TaskName ?? string.Empty, evt.OpcodeName ?? string.Empty);
        // The first occurrence of a key stores 1 and later ones add 1, atomically per key.
        _counts.AddOrUpdate(key, 1, (_, prev) => prev + 1);
        Interlocked.Increment(ref _eventsSinceLastSample);
    }

    /// <summary>
    /// The "B" format yields the GUID in braces, with hyphens.
    /// </summary>
    private string LookupProviderName(Guid guid)
        => _providerNamesByGuid.TryGetValue(guid, out var name) ? name : guid.ToString("B");

    private void SampleRate()
    {
        var now = DateTime.UtcNow;
        // Skips a tick where the clock did not advance, avoiding a divide by zero and leaving the
        // count for the next tick.
        var elapsed = (now - _lastRateSampleUtc).TotalSeconds;
        if (elapsed <= 0)
        {
            return;
        }

        // Reading and resetting in one step means events arriving during the computation fall into
        // the next window; e.g. 5,000 events over 1.25 s gives 4,000/s.
        var raw = Interlocked.Exchange(ref _eventsSinceLastSample, 0L);
        var rate = raw / elapsed;
        Volatile.Write(ref _currentEventsPerSecond, rate);
        _lastRateSampleUtc = now;

        // A null result means the budget asks for no action.
        var recommendation = _budget.ReportEventRate(rate);
        if (recommendation != null)
        {
            // Emergency scale-back: disable the noisy provider locally.
            // Fire-and-forget — the event handler decides what to do
            // with the recommendation (kill session, journal note, etc.).
            _logger.Warning(
                "Emergency scale-back: {Provider} ({Reason}) — current rate {Rate:N0}/s",
                recommendation.ProviderName, recommendation.Reason, rate);

            // Run on the pool so the timer callback is not blocked; the discarded task catches its
            // own exceptions.
            _ = Task.Run(async () =>
            {
                try
                {
                    await DisableProviderAsync(recommendation.ProviderGuid).ConfigureAwait(false);
                    // Raised after DisableProviderAsync returns without throwing, which includes
                    // the case where it did nothing because the state was no longer Running.
                    OnEmergencyScaleBack?.Invoke(this, new EmergencyScaleBackEventArgs
                    {
                        DisabledProviderGuid = recommendation.ProviderGuid,
                        DisabledProviderName = recommendation.ProviderName,
                        TriggeringReason = recommendation.Reason,
                        SnapshotAtScaleBack = recommendation.SnapshotAtRecommendation,
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Emergency scale-back disable failed for {Guid}", recommendation.ProviderGuid);
                }
            });
        }
    }

    private void TryDisposeStale(string name)
    {
        try
        {
            // Only an existing session with exactly this name is affected, and the names embed
            // this instance's random stub.
            var active = TraceEventSession.GetActiveSession(name);
            active?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to dispose stale ETW session {Name}", name);
        }
    }

    private void TransitionTo(
        DynamicSessionState target,
        DynamicSessionState? from = null,
        bool allowedFromAny = false)
    {
        lock (_stateLock)
        {
            // A null from-state skips the check as well, so only calls that name a from-state can
            // throw; e.g. starting while Running fails with "Cannot transition Running → Starting;
            // expected from Idle".
            if (!allowedFromAny && from != null && _state != from)
            {
                throw new InvalidOperationException(
                    $"Cannot transition {_state} → {target}; expected from {from}.");
            }
            _state = target;
        }
    }
}
