using System.Collections.Concurrent;
using JalnoLia.Core.Capture.Profiles;

namespace JalnoLia.Core.Capture.Dynamic;

/// <summary>Event data for an <see cref="DynamicCaptureEngine.OnEmergencyScaleBack"/> event.</summary>
public sealed class EmergencyScaleBackEventArgs : EventArgs
{
    /// <summary>The <see cref="Guid"/> of the provider that was disabled.</summary>
    public required Guid DisabledProviderGuid { get; init; }

    /// <summary>The display name of the provider that was disabled.</summary>
    public required string DisabledProviderName { get; init; }

    /// <summary>The reason the scale-back was triggered.</summary>
    public required BudgetExceededReason TriggeringReason { get; init; }

    /// <summary>A snapshot of the budget at the moment of the scale-back.</summary>
    public required BudgetSnapshot SnapshotAtScaleBack { get; init; }
}
