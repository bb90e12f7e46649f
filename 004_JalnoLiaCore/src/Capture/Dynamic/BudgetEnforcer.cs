namespace JalnoLia.Core.Capture.Dynamic;

/// <summary>
/// Caps knobs. Defaults:
/// <list type="bullet">
///   <item><description><b>MaxConcurrentProviders = 16</b>: per-session
///   provider ceiling.</description></item>
///   <item><description><b>MaxAggregateEventsPerSecond = 25 000</b>: per
///   session budget. Misbehaving providers (audit storms,
///   diagnostic-channel flood) get scaled back before the kernel buffers
///   overflow.</description></item>
///   <item><description><b>MaxBufferBytes = 64 MiB</b>: session ceiling
///   for the event-trace buffer pool.</description></item>
///   <item><description><b>GlobalMaxAggregateEventsPerSecond = 50 000</b>:
///   host-wide budget across all JalnoLia sessions to prevent many high-rate
///   sessions from saturating ETW.</description></item>
/// </list>
/// </summary>
public sealed record BudgetCaps
{
    /// <summary>
    /// Counted per session against the enabled list; CheckEnable rejects once the count reaches
    /// this value, so 16 allows exactly 16 providers.
    /// </summary>
    public int MaxConcurrentProviders { get; init; } = 16;
    public double MaxAggregateEventsPerSecond { get; init; } = 25_000;
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 bytes; the long suffix keeps the product from being computed
    /// in int.
    /// </summary>
    public long MaxBufferBytes { get; init; } = 64L * 1024 * 1024;
    /// <summary>
    /// Shared by every enforcer through a static total, yet each enforcer compares against its own
    /// caps value, so sessions with different caps judge the same host total differently.
    /// </summary>
    public double GlobalMaxAggregateEventsPerSecond { get; init; } = 50_000;

    public static BudgetCaps Defaults { get; } = new();
}

/// <summary>
/// Snapshot of the enforcer's accounting at one point in time. Captured
/// alongside a <see cref="BudgetExceededException"/> so operators can see
/// the full state when a session is rejected.
/// </summary>
public sealed record BudgetSnapshot
{
    public int ProvidersEnabled { get; init; }

    /// <summary>How many additional providers can still be enabled.</summary>
    public int ProvidersHeadroom =>
        Math.Max(0, Caps.MaxConcurrentProviders - ProvidersEnabled);

    /// <summary>Estimated events/second across all currently-enabled providers.</summary>
    public double CurrentEventsPerSecond { get; init; }
    /// <summary>
    /// Clamped at zero, so a measured rate above the cap shows as no headroom rather than a
    /// negative value.
    /// </summary>
    public double EventsPerSecondHeadroom =>
        Math.Max(0, Caps.MaxAggregateEventsPerSecond - CurrentEventsPerSecond);

    public long EstimatedBufferBytes { get; init; }
    public long BufferBytesHeadroom =>
        Math.Max(0, Caps.MaxBufferBytes - EstimatedBufferBytes);

    public required BudgetCaps Caps { get; init; }
    public required DateTime SampledAtUtc { get; init; }
}

/// <summary>
/// Thrown by <see cref="BudgetEnforcer.CheckEnable"/> when the requested
/// enable would push a session past one of its caps.
/// </summary>
public sealed class BudgetExceededException : InvalidOperationException
{
    public BudgetExceededReason Reason { get; }
    public BudgetSnapshot Snapshot { get; }

    public BudgetExceededException(
        BudgetExceededReason reason,
        BudgetSnapshot snapshot,
        string message)
        : base(message)
    {
        Reason = reason;
        Snapshot = snapshot;
    }
}

/// <summary>
/// Per-session budget controller. Looks up per-provider event-rate and
/// buffer estimates by provider GUID and rejects enables that would push
/// the session past its caps. Periodic rate reports compare the actual
/// measured rate against the caps and recommend scaling back the most
/// recently enabled provider.
///
/// <para>
/// <see cref="CheckEnable"/> is the gate the capture path consults before
/// enabling a provider; it checks *projected* load: "if I add this
/// provider, do we still stay inside budget?" If no, it throws.
/// </para>
///
/// <para>
/// <see cref="ReportEventRate"/> is the steady-state monitor that runs
/// periodically during a session and feeds the
/// <see cref="AdaptiveCaptureMonitor"/> auto-scale path.
/// </para>
/// </summary>
public sealed class BudgetEnforcer
{
    private readonly BudgetCaps _caps;
    private readonly IProviderCostCatalog _costs;
    /// <summary>
    /// Host-wide state guarded by its own lock. It is always taken while _lock is held or alone,
    /// never the other way round, which keeps the lock order fixed.
    /// </summary>
    private static readonly object s_globalLock = new();
    private static double s_globalEventsPerSecond;

    private readonly object _lock = new();
    private readonly List<EnabledProviderInfo> _enabled = [];
    private double _currentRate;
    private long _estimatedBufferBytes;

    public BudgetEnforcer(BudgetCaps caps, IProviderCostCatalog costs)
    {
        _caps = caps ?? throw new ArgumentNullException(nameof(caps));
        _costs = costs ?? throw new ArgumentNullException(nameof(costs));
    }

    public BudgetCaps Caps => _caps;

    /// <summary>
    /// Check whether enabling another provider would push the session past
    /// any of its budget dimensions. Throws
    /// <see cref="BudgetExceededException"/> rather than returning a flag so
    /// callers can treat the gate as a precondition.
    /// </summary>
    public void CheckEnable(Guid providerGuid, string providerName, bool isKernel)
    {
        lock (_lock)
        {
            if (_enabled.Count >= _caps.MaxConcurrentProviders)
                Throw(BudgetExceededReason.TooManyProviders,
                    $"Session already has {_enabled.Count} providers (cap {_caps.MaxConcurrentProviders}).");

            var providerEventRate = _costs.GetEstimatedEventsPerSecond(providerGuid);
            var projectedRate = _currentRate + providerEventRate;
            if (projectedRate > _caps.MaxAggregateEventsPerSecond)
                Throw(BudgetExceededReason.EventRateProjectionTooHigh,
                    $"Enabling {providerName} would project session to {projectedRate:N0}/s " +
                    $"(cap {_caps.MaxAggregateEventsPerSecond:N0}/s).");

            lock (s_globalLock)
            {
                // Subtracts this session's own share before adding its projection. Example: global
                // 40,000, session 10,000, projected 12,000 gives 42,000, not 52,000.
                var projectedGlobal = s_globalEventsPerSecond - _currentRate + projectedRate;
                if (projectedGlobal > _caps.GlobalMaxAggregateEventsPerSecond)
                    Throw(BudgetExceededReason.GlobalEventRateProjectionTooHigh,
                        $"Enabling {providerName} would project host-wide diagnostic load to " +
                        $"{projectedGlobal:N0}/s (cap {_caps.GlobalMaxAggregateEventsPerSecond:N0}/s).");
            }

            var bufferBytes = _costs.GetEstimatedBufferBytes(providerGuid);
            // Only the buffer estimate is checked here; nothing is recorded until RecordEnabled,
            // so two callers can both pass the check before either records.
            if (_estimatedBufferBytes + bufferBytes > _caps.MaxBufferBytes)
                Throw(BudgetExceededReason.BufferEstimateTooHigh,
                    $"Enabling {providerName} would project buffer use past {_caps.MaxBufferBytes / 1_048_576} MiB.");
        }
    }

    /// <summary>
    /// Update bookkeeping after a provider was successfully enabled.
    /// </summary>
    public void RecordEnabled(EnabledProviderInfo info)
    {
        // Cost lookups happen outside the lock; the catalog is assumed to return the same value
        // for a GUID on each call, because RecordDisabled subtracts a fresh lookup.
        var derivedEventRate = _costs.GetEstimatedEventsPerSecond(info.ProviderGuid);
        var derivedBytes = _costs.GetEstimatedBufferBytes(info.ProviderGuid);

        lock (_lock)
        {
            _enabled.Add(info);
            _currentRate += derivedEventRate;
            _estimatedBufferBytes += derivedBytes;
        }

        // The global total is updated after the session lock is released, so another thread can
        // briefly see the session total updated but the global total not yet updated.
        lock (s_globalLock)
        {
            s_globalEventsPerSecond += derivedEventRate;
        }
    }

    public void RecordDisabled(Guid providerGuid)
    {
        EnabledProviderInfo? removed = null;
        double removedRate = 0;
        lock (_lock)
        {
            // Removes only the first match; enabling the same GUID twice needs two disables to
            // clear both entries.
            var idx = _enabled.FindIndex(p => p.ProviderGuid == providerGuid);
            if (idx < 0) return;
            removed = _enabled[idx];
            _enabled.RemoveAt(idx);
            var eventRate = _costs.GetEstimatedEventsPerSecond(providerGuid);
            var bytes = _costs.GetEstimatedBufferBytes(providerGuid);
            // The clamp at zero matters after ReportEventRate has replaced the estimate with a
            // lower measured rate, which can make the subtraction go negative.
            var rateBefore = _currentRate;
            _currentRate = Math.Max(0, _currentRate - eventRate);
            removedRate = rateBefore - _currentRate;
            _estimatedBufferBytes = Math.Max(0, _estimatedBufferBytes - bytes);
        }

        // Reached only when an entry was removed, because the early return above exits first; the
        // global total is then lowered outside the session lock by what the session total lost.
        if (removed is not null)
        {
            lock (s_globalLock)
            {
                s_globalEventsPerSecond = Math.Max(0, s_globalEventsPerSecond - removedRate);
            }
        }
    }

    /// <summary>
    /// Periodic check: take in the measured event rate, check whether the
    /// session has blown past a cap, and recommend scale-back. The enforcer
    /// doesn't call the capture session directly; it returns a recommendation
    /// the caller (typically <see cref="AdaptiveCaptureMonitor"/>) acts on.
    /// </summary>
    public ScaleBackRecommendation? ReportEventRate(double observedEventsPerSecond)
    {
        EnabledProviderInfo? target = null;
        BudgetExceededReason? reason = null;

        lock (_lock)
        {
            // Replaces the estimate with the measurement and shifts the global total by the
            // difference. Example: estimate 8,000, observed 11,000 adds 3,000 host-wide.
            var deltaRate = observedEventsPerSecond - _currentRate;
            _currentRate = observedEventsPerSecond;
            lock (s_globalLock)
            {
                // Clamped at zero, so a drop in measured rate cannot push the shared total
                // negative.
                s_globalEventsPerSecond = Math.Max(0, s_globalEventsPerSecond + deltaRate);
            }

            // Per-session rate too high → the most recently enabled provider
            // is the first thing to disable.
            if (_currentRate > _caps.MaxAggregateEventsPerSecond && _enabled.Count > 0)
            {
                // The newest entry is picked because providers are appended in enable order. No
                // recommendation is made when the list is empty, even if over the cap.
                target = _enabled[^1];
                reason = BudgetExceededReason.EventRateProjectionTooHigh;
            }
            else
            {
                double globalRate;
                // The global lock is taken again to read a fresh value, which may already include
                // other sessions' updates made since the adjustment above.
                lock (s_globalLock)
                {
                    globalRate = s_globalEventsPerSecond;
                }
                if (globalRate > _caps.GlobalMaxAggregateEventsPerSecond && _enabled.Count > 0)
                {
                    target = _enabled[^1];
                    reason = BudgetExceededReason.GlobalEventRateProjectionTooHigh;
                }
            }
        }

        // Snapshot is taken after the lock is released, so it may reflect later changes than those
        // that triggered the recommendation.
        if (target is null || reason is null) return null;

        return new ScaleBackRecommendation
        {
            ProviderGuid = target.ProviderGuid,
            ProviderName = target.Name,
            Reason = reason.Value,
            SnapshotAtRecommendation = Snapshot(),
        };
    }

    public BudgetSnapshot Snapshot()
    {
        lock (_lock)
        {
            return new BudgetSnapshot
            {
                ProvidersEnabled = _enabled.Count,
                CurrentEventsPerSecond = _currentRate,
                EstimatedBufferBytes = _estimatedBufferBytes,
                Caps = _caps,
                SampledAtUtc = DateTime.UtcNow,
            };
        }
    }

    public IReadOnlyList<EnabledProviderInfo> GetEnabled()
    {
        // Returns a copy so callers can enumerate it without holding the lock and without seeing
        // later changes.
        lock (_lock) return _enabled.ToList();
    }

    private void Throw(BudgetExceededReason reason, string msg)
    {
        // Snapshot takes _lock again; C# monitors are re-entrant, so calling this from inside
        // CheckEnable's lock does not deadlock.
        throw new BudgetExceededException(reason, Snapshot(), msg);
    }
}

/// <summary>
/// Record of a single provider that's currently enabled on the session.
/// Kept on the <see cref="BudgetEnforcer"/> so scale-back can target the
/// most-recently-enabled provider when bulk autoscale fires.
/// </summary>
public sealed record EnabledProviderInfo(
    Guid ProviderGuid,
    string Name,
    ulong KeywordsAny,
    int Level,
    DateTime EnabledAtUtc,
    bool IsKernel);

/// <summary>
/// What the enforcer wants to scale back: a provider GUID and the budget
/// dimension that was overloaded.
/// </summary>
public sealed record ScaleBackRecommendation
{
    public required Guid ProviderGuid { get; init; }
    public required string ProviderName { get; init; }
    public required BudgetExceededReason Reason { get; init; }
    public required BudgetSnapshot SnapshotAtRecommendation { get; init; }
}
