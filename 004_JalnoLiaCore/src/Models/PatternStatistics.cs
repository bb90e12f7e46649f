/*
 * Aggregate figures for one pattern type: total occurrences, counts per severity, first and last
 * occurrence times, and average confidence.
 */
namespace JalnoLia.Core.Models;

public class PatternStatistics
{
    public string PatternType { get; set; } = string.Empty;
    public int TotalOccurrences { get; set; }
    public Dictionary<Severity, int> BySeverity { get; set; } = new();
    public DateTime FirstOccurrence { get; set; }
    public DateTime LastOccurrence { get; set; }
    public double AverageConfidence { get; set; }
}
