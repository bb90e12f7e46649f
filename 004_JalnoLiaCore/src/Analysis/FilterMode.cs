/*
 * Three filtering modes, numbered from 0 in declared order, so an unset FilterMode reads as
 * Standard.
 */
namespace JalnoLia.Core.Analysis;

public enum FilterMode
{
    Standard,
    PerformanceScan,
    ErrorFocus
}
