/*
 * Immutable records hold one destination's story: hostname, resolved addresses, process, outcome,
 * and read-only lists of steps and verdicts, all as strings.
 */
using System.Collections.Generic;

namespace JalnoLia.Core.Documentation
{
    /// <summary>
    /// A chronological, human-readable account of one destination's journey.
    /// </summary>
    public sealed record NetworkStory(
        string DestinationHostname,
        IReadOnlyList<string> ResolvedAddresses,
        string ProcessName,
        string Outcome,
        IReadOnlyList<NetworkStoryStep> Steps,
        IReadOnlyList<NetworkVerdict> Verdicts);

    /// <summary>
    /// One entry of a story's Steps; all three fields are unchecked strings.
    /// </summary>
    public sealed record NetworkStoryStep(string StepKind, string Detail, string Outcome);

    /// <summary>
    /// Severity is a plain string; no allowed set of values is enforced.
    /// </summary>
    public sealed record NetworkVerdict(
        string Severity, string Title, string Explanation, string Suggestion);
}
