using System.Collections.Generic;
using JalnoLia.Core.Diagnostics;

namespace JalnoLia.Core.Capture;

/// <summary>
/// Read-only summary of how the user's configured providers landed
/// after kernel rewrite + collector arming.
/// </summary>
public class ProviderStatusReport
{
    /// <summary>
    /// These counts are plain settable values, and nothing here keeps them consistent with the
    /// provider lists.
    /// </summary>
    public int KernelConfigured { get; set; }
    public int KernelWithKeywords { get; set; }
    public int KernelNeedGuid { get; set; }
    public int KernelNeedNtLogger { get; set; }

    public int UserModeConfigured { get; set; }
    public int UserModeActive { get; set; }

    /// <summary>
    /// (ProviderName, status) pairs.
    /// </summary>
    public List<(string Name, string Status)> KernelProviders { get; set; } = new();
    /// <summary>
    /// Both lists start empty, but the public setters let callers replace them, including with
    /// null.
    /// </summary>
    public List<(string Name, string Status)> UserModeProviders { get; set; } = new();
}
