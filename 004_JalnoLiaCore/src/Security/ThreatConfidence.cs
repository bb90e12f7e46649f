/*
 * Confidence levels are numbered implicitly 0–3, so Low is the default and reordering renumbers
 * them.
 */
namespace JalnoLia.Core.Security;

public enum ThreatConfidence
{
    Low,
    Medium,
    High,
    Critical
}
