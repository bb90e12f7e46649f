// File: src/JalnoLia.Agent/Analysis/CorrelationTypes.cs
// Purpose: Core correlation engine interface and types

using JalnoLia.Core.Analysis;
using JalnoLia.Core.Models;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace JalnoLia.Agent.Analysis;

/// <summary>
/// Marks the interface as supported only on Windows 10 build 19041 and later, so the platform
/// compatibility analyzer warns about calls from code that is not guarded for that platform.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public interface ICorrelationStrategy
{
    /// <summary>
    /// Anchors are the events a strategy treats as the starting point of a problem; the strategies
    /// build them as a new filtered list and leave the input list unchanged.
    /// </summary>
    List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events);
    EventChain GetExpectedChain(CorrelationContext context);
    List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window);
    ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context);
}

public enum QuestionDomain
{
    General,
    ShortcutLaunch,
    ApplicationLaunch,
    ApplicationCrash,
    NetworkFailure,
    FileAccessDenied,
    Performance,
    RegistryError,
    DriverFailure,
    UpdateFailure,
    ResourceExhaustion,
    SecurityBlock
}

public enum TemporalPatternType
{
    None,
    Periodic,
    OnStartup,
    AfterUpdate,
    TimeOfDay,
    OnIdle,
    UnderLoad
}
