namespace JalnoLia.WinForms.Tests;

/// <summary>
/// Points the ETW and fltmc stand-ins at the shipped samples. The variables are process-wide, so the
/// tests that use them run in the "Replay" collection, one at a time.
/// </summary>
public sealed class Replay : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

    public Replay(string sample)
    {
        Environment.SetEnvironmentVariable("JALNOLIA_ETW_REPLAY", Path.IsPathRooted(sample) ? sample : Path.Combine(Stubs, "TraceEvent", "samples", sample));
        Environment.SetEnvironmentVariable("JALNOLIA_FLTMC_FILTERS", Path.Combine(Stubs, "fltmc-filters.txt"));
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static void Until(Func<bool> condition, int seconds = 15)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < deadline;)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    public void Dispose() => Environment.SetEnvironmentVariable("JALNOLIA_ETW_REPLAY", null);
}
