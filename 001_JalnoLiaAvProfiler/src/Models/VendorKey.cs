namespace JalnoLia.AvProfiler.Models;

/// <summary>Known / generic AV vendors.</summary>
public enum VendorKey
{
    Defender,
    CrowdStrike,
    SentinelOne,
    Sophos,
    /// <summary>
    /// Fallback when the vendor is none of the known ones.
    /// </summary>
    Generic,
}
