/*
 * Immutable record pairing a process and its detected stack with a recommended tool and
 * instructions.
 */
namespace JalnoLia.NetPath.Models;

public sealed record EscalationHint(
    string ProcessName,
    string DetectedStack,
    string Reason,
    string RecommendedTool,
    string Instructions
);
