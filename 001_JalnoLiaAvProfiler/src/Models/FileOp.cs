namespace JalnoLia.AvProfiler.Models;

/// <summary>Normalised kind of file operation observed in a trace.</summary>
public enum FileOp
{
    Create,
    Read,
    Write,
    Cleanup,
    Close,
    /// <summary>
    /// Catch-all for operations that map to none of the kinds above.
    /// </summary>
    Other,
}
