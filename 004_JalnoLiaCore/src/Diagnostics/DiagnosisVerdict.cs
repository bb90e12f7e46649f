using JalnoLia.Core.Models;

namespace JalnoLia.Core.Diagnostics;

/// <summary>
/// One headline diagnosis the rule engine surfaces at the top of every
/// analysis run. Title is what shows in the one-liner;
/// Explanation is the "Why" paragraph; Suggestion is the "What to check
/// next" line.
/// </summary>
public sealed record DiagnosisVerdict(
    DiagnosisSeverity Severity,
    string Title,
    string Explanation,
    string? Suggestion,
    string RuleName);
