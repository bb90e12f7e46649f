// Stand-in for Windows ETW (Microsoft.Diagnostics.Tracing.TraceEvent) off Windows: sessions and the
// provider list. Replay.cs describes the recording a session replays.
using Microsoft.Diagnostics.Tracing.Parsers;

namespace Microsoft.Diagnostics.Tracing.Session;

public enum TraceEventSessionOptions { Create = 1 }

public class TraceEventProviderOptions { }

public class TraceEventSession : IDisposable
{
    private static readonly Dictionary<string, TraceEventSession> Open = new();
    private readonly HashSet<Guid> _providers = new();
    private bool _kernel;
    private readonly string _sessionName;

    public TraceEventSession(string sessionName, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
    {
        _sessionName = sessionName;
        Source = new ETWTraceEventSource(this);
        TraceEventSession? existing;
        lock (Open) Open.TryGetValue(sessionName, out existing);
        existing?.Stop(true);
        lock (Open) Open[sessionName] = this;
    }

    public ETWTraceEventSource Source { get; }
    public int BufferSizeMB { get; set; }
    public bool StopOnDispose { get; set; } = true;

    public static TraceEventSession? GetActiveSession(string sessionName)
    {
        lock (Open) return Open.TryGetValue(sessionName, out var session) ? session : null;
    }

    public static List<string> GetActiveSessionNames()
    {
        lock (Open) return Open.Keys.ToList();
    }

    /// <summary>
    /// Both arguments are ignored here: once this is called, every kernel line reaches the session.
    /// The library enables only the keyword groups given in flags.
    /// </summary>
    public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags, KernelTraceEventParser.Keywords stackCapture = KernelTraceEventParser.Keywords.None)
    {
        _kernel = true;
        return true;
    }

    /// <summary>
    /// Level, keywords and options are ignored, so every line with this GUID is accepted, whereas
    /// the library filters by them.
    /// </summary>
    public bool EnableProvider(Guid providerGuid, TraceEventLevel providerLevel = TraceEventLevel.Verbose, ulong matchAnyKeywords = ulong.MaxValue, TraceEventProviderOptions? options = null)
    {
        lock (_providers) _providers.Add(providerGuid);
        return true;
    }

    public void DisableProvider(Guid providerGuid)
    {
        lock (_providers) _providers.Remove(providerGuid);
    }

    public bool Stop(bool noThrow = false)
    {
        Source.StopProcessing();
        lock (Open)
            if (Open.TryGetValue(_sessionName, out var current) && current == this) Open.Remove(_sessionName);
        return true;
    }

    public void Dispose() => Stop(true);

    internal bool Accepts(ReplayLine line)
    {
        if (line.IsKernel) return _kernel;
        lock (_providers) return _providers.Contains(line.Guid);
    }
}

/// <summary>The providers the replay file names.</summary>
public static class TraceEventProviders
{
    public static IEnumerable<Guid> GetPublishedProviders() =>
        ReplayLine.Load().Where(l => !l.IsKernel && l.Guid != Guid.Empty).Select(l => l.Guid).Distinct().ToList();

    public static string? GetProviderName(Guid providerGuid) =>
        ReplayLine.Load().FirstOrDefault(l => l.Guid == providerGuid && !Guid.TryParse(l.Provider, out _))?.Provider;
}
