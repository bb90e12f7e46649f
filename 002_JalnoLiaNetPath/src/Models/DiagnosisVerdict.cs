/*
 * Immutable record of one diagnosis finding, with its severity, advice and rule name.
 */
namespace JalnoLia.NetPath.Models;

public sealed record DiagnosisVerdict(
    DiagnosisSeverity Severity,
    string Title,
    string Explanation,
    string Suggestion,
    string RuleName
);
