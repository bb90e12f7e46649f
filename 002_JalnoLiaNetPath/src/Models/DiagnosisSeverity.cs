namespace JalnoLia.NetPath.Models;

/// <summary>
/// Ordered least to most severe; reordering changes each member's underlying numeric value.
/// </summary>
public enum DiagnosisSeverity
{
    /// <summary>Informational; no user impact.</summary>
    Info,
    
    /// <summary>Something worth optimising; typically retried automatically.</summary>
    Hint,
    
    /// <summary>A real failure the user will feel.</summary>
    Problem,
    
    /// <summary>Process-level outage; multiple indicators.</summary>
    Critical,
}
