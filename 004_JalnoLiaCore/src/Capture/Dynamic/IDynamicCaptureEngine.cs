/*
 * Contract for a capture session whose providers can be enabled and disabled while it runs. State
 * exposes the session's lifecycle stage. Read-only snapshots cover the enabled providers, the
 * collected evidence and the budget. An event is raised on emergency scale-back, and disposal is
 * asynchronous through IAsyncDisposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalnoLia.Core.Capture.Dynamic;
using JalnoLia.Core.Capture.Profiles;

namespace JalnoLia.Core.Capture.Dynamic;

public interface IDynamicCaptureEngine : IAsyncDisposable
{
    DynamicSessionState State { get; }

    Task StartAsync(SessionProfile initialProfile, CancellationToken ct = default);
    Task EnableProviderAsync(ProviderSpec spec, CancellationToken ct = default);
    /// <summary>
    /// A provider is disabled by its GUID alone, while enabling one takes a full ProviderSpec.
    /// </summary>
    Task DisableProviderAsync(Guid providerGuid, CancellationToken ct = default);
    IReadOnlyList<EnabledProviderInfo> GetEnabledProviders();
    DynamicSessionSnapshot GetEvidenceSnapshot();
    BudgetSnapshot GetBudget();
    event EventHandler<EmergencyScaleBackEventArgs> OnEmergencyScaleBack;
    Task StopAsync(CancellationToken ct = default);
}
