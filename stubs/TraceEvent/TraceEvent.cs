// Stand-in for Windows ETW (Microsoft.Diagnostics.Tracing.TraceEvent) off Windows: the event, its source
// and the levels. Replay.cs describes the recording it replays.
using Microsoft.Diagnostics.Tracing.Parsers;

namespace Microsoft.Diagnostics.Tracing;

public enum TraceEventLevel { Always = 0, Critical = 1, Error = 2, Warning = 3, Informational = 4, Verbose = 5 }

/// <summary>One replayed event; the typed kernel classes read their properties from its payload.</summary>
public class TraceEvent
{
    internal ReplayLine Line = new();
    internal DateTime Start;

    internal TraceEvent() { }

    public DateTime TimeStamp => Line.Time ?? Start.AddMilliseconds(Line.Msec);
    public double TimeStampRelativeMSec => Line.Msec;
    public int ProcessID => Line.Pid;
    public int ThreadID => Line.Tid;
    public string ProcessName => Line.ProcessName;
    public string ProviderName => Line.Provider;
    public Guid ProviderGuid => Line.Guid;
    public string EventName => Line.EventName;
    public string TaskName => Line.Task;
    public string OpcodeName => Line.Opcode;
    public int ID => Line.Id;
    public TraceEventLevel Level => (TraceEventLevel)Line.Level;
    /// <summary>
    /// FormattedMessage here is always the payload as Key=Value pairs joined by commas, never a
    /// provider's message template as in the library.
    /// </summary>
    public string FormattedMessage => string.Join(", ", Line.Payload.Select(p => $"{p.Key}={p.Value}"));

    public object? PayloadByName(string propertyName) => Line.Payload.TryGetValue(propertyName, out var value) ? value : null;

    internal string Text(string name) => PayloadByName(name)?.ToString() ?? "";

    internal long Number(string name)
    {
        var value = PayloadByName(name);
        if (value is string s)
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? unchecked((long)ulong.Parse(s.Substring(2), System.Globalization.NumberStyles.HexNumber))
                : long.TryParse(s, out var n) ? n : 0;
        return value == null ? 0 : Convert.ToInt64(value);
    }

    internal System.Net.IPAddress Address(string name) =>
        System.Net.IPAddress.TryParse(Text(name), out var address) ? address : System.Net.IPAddress.None;

    internal T As<T>() where T : TraceEvent
    {
        var typed = (T)Activator.CreateInstance(typeof(T), true)!;
        typed.Line = Line;
        typed.Start = Start;
        return typed;
    }
}

/// <summary>The events of one session: replayed by <see cref="Process"/>.</summary>
public class ETWTraceEventSource
{
    private readonly Session.TraceEventSession _session;
    private readonly ManualResetEventSlim _stopped = new();
    private DateTime _start = DateTime.Now;

    internal ETWTraceEventSource(Session.TraceEventSession session) => _session = session;

    public KernelTraceEventParser Kernel { get; } = new();
    public DynamicTraceEventParser Dynamic { get; } = new();
    public event Action<TraceEvent>? AllEvents;

    public bool Process()
    {
        _start = DateTime.Now;
        foreach (var line in ReplayLine.Load())
        {
            var due = _start.AddMilliseconds(line.Msec) - DateTime.Now;
            if (_stopped.Wait(due > TimeSpan.Zero ? due : TimeSpan.Zero)) break;
            if (!_session.Accepts(line)) continue;
            var data = new TraceEvent { Line = line, Start = _start };
            if (line.IsKernel) Kernel.Dispatch(data);
            else Dynamic.Dispatch(data);
            AllEvents?.Invoke(data);
        }
        _stopped.Wait();
        return true;
    }

    public void StopProcessing() => _stopped.Set();
}
