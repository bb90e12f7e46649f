/*
 * Ranks severity from Info (0, the default) to Critical (4), so larger values compare as more
 * severe.
 */
namespace JalnoLia.Core.Models;

public enum Severity
{
    Info = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}
