/*
 * Four severity levels numbered 0 to 3 in declared order, so default(DiagnosisSeverity) is Info.
 */
namespace JalnoLia.Core.Diagnostics;

public enum DiagnosisSeverity
{
    Info,
    Hint,
    Problem,
    Critical
}
