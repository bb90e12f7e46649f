using JalnoLia.Core.Models;

namespace JalnoLia.Core.Capture.Profiles;

/// <summary>
/// The unit of session configuration. A profile is a flat, tool-friendly description of which
/// kernel + user-mode providers to enable together with how the resulting trace should be
/// interpreted (per-process attribution, sensitivity, default duration).
/// </summary>
public sealed record SessionProfile
{
    /// <summary>
    /// Name and Version together form Id, so two profiles sharing both collide.
    /// </summary>
    public required string Name { get; init; }
    public required int Version { get; init; }
    public required string Description { get; init; }

    /// <summary>
    /// Left unset, this takes the enum's default member.
    /// </summary>
    public ProfileSensitivity Sensitivity { get; init; }
    /// <summary>
    /// Thirty seconds applies only when a definition does not set its own duration.
    /// </summary>
    public TimeSpan DefaultDuration { get; init; } = TimeSpan.FromSeconds(30);

    public required KernelProviderConfig KernelProviders { get; init; }
    public required UserModeProviderConfig UserModeProviders { get; init; }
    /// <summary>
    /// A fresh instance per profile, so profiles never share a filtering object.
    /// </summary>
    public EventFilteringConfig EventFiltering { get; init; } = new();

    /// <summary>
    /// Providers that are not modelled as on/off flags on <see cref="UserModeProviderConfig"/>
    /// (e.g. <c>Microsoft-Windows-Diagnostics-Performance</c>). Merged into the user-mode
    /// provider list after the flag-derived providers.
    /// </summary>
    public IReadOnlyList<ProviderSpec> AdditionalProviders { get; init; } = [];

    /// <summary>When true, captured data is attributed per process.</summary>
    public bool AttributeByProcess { get; init; }

    /// <summary>When true, process memory is sampled alongside the captured events.</summary>
    public bool SampleProcessMemory { get; init; }

    /// <summary>Stable identifier combining name and version, e.g. <c>baseline@v1</c>.</summary>
    public string Id => $"{Name}@v{Version}";
}
