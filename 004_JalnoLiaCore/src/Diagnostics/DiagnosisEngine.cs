using JalnoLia.Core.Models;

namespace JalnoLia.Core.Diagnostics;

/// <summary>
/// Applies a deterministic rule catalogue to an event list and returns
/// the verdicts, highest severity first.
/// </summary>
public static class DiagnosisEngine
{
    public static IReadOnlyList<DiagnosisVerdict> Diagnose(
        IReadOnlyList<SystemEvent> events)
    {
        var verdicts = new List<DiagnosisVerdict>();
        // A new empty list is returned for null or empty input; no rule runs.
        if (events == null || events.Count == 0) return verdicts;

        foreach (var rule in DiagnosisRules.All)
        {
            var v = rule(events);
            // A rule returns null when it does not apply.
            if (v is not null) verdicts.Add(v);
        }

        // Descending by severity; List.Sort is unstable, so equal-severity verdicts may not keep
        // rule order.
        verdicts.Sort((a, b) => b.Severity.CompareTo(a.Severity));
        return verdicts;
    }
}
