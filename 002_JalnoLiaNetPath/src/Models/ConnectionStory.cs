/*
 * Immutable record tying a hostname and process to a time span, outcome, ordered steps and
 * verdicts.
 */
namespace JalnoLia.NetPath.Models;

/// <summary>
/// Record equality compares ResolvedAddresses, Steps and Verdicts by reference, not by their
/// contents.
/// </summary>
public sealed record ConnectionStory(
    string DestinationHostname,
    string[] ResolvedAddresses,
    int ProcessId,
    string ProcessName,
    DateTime FirstEventUtc,
    DateTime LastEventUtc,
    string Outcome,
    IReadOnlyList<StoryStep> Steps,
    IReadOnlyList<DiagnosisVerdict> Verdicts
);
