// Stand-in for Windows ETW (Microsoft.Diagnostics.Tracing.TraceEvent) off Windows.
// A session replays the JSON-lines file named by the environment variable JALNOLIA_ETW_REPLAY: each line
// is one event, delivered in file order at its relative time after Process() starts, to the handlers of a
// session that enabled its provider. Then Process() blocks until Stop, StopProcessing or Dispose.
// Line format (every field but provider and event may be left out):
//   {"provider":"Windows Kernel" | provider name | GUID, "guid":"provider GUID", "event":"FileIOCreate",
//    "msec":12.5, "time":"2026-01-01T10:00:00Z", "pid":1234, "tid":5678, "process":"notepad",
//    "level":4, "id":10, "payload":{"FileName":"C:\\a.txt", "IrpPtr":"0xFFFF8001"}}
// Kernel lines (provider "Windows Kernel", "Kernel" or the kernel GUID) name the KernelTraceEventParser event
// (FileIOCreate, ProcessStart, TcpIpConnect, ...) or "Task/Opcode". A user-mode line reaches a session that
// enabled its GUID: the "guid" field, the provider itself when it is a GUID, or the GUID another line gives
// for the same provider name.
using System.Globalization;
using System.Text.Json;

namespace Microsoft.Diagnostics.Tracing;

internal sealed class ReplayLine
{
    private static readonly string[] KernelTasks = { "FileIO", "Registry", "Process", "Thread", "Image", "TcpIp", "UdpIp", "DiskIO", "VirtualMem" };
    internal static readonly Guid KernelGuid = new("9e814aad-3204-11d2-9a82-006008a86939");

    public bool IsKernel;
    public string Provider = "";
    public Guid Guid;
    public string Key = "";
    public string Task = "";
    public string Opcode = "";
    public double Msec;
    public DateTime? Time;
    public int Pid, Tid, Level = 4, Id;
    public string ProcessName = "";
    public Dictionary<string, object?> Payload = new(StringComparer.OrdinalIgnoreCase);

    public string EventName => Opcode.Length > 0 ? Task + "/" + Opcode : Task;

    private static readonly object CacheLock = new();
    private static (string Path, DateTime Written, List<ReplayLine> Lines)? _cache;

    /// <summary>
    /// The lines of the replay file, or none when the variable names no file. A file is parsed once
    /// until it changes; the lines are never modified after that.
    /// </summary>
    public static List<ReplayLine> Load()
    {
        var path = Environment.GetEnvironmentVariable("JALNOLIA_ETW_REPLAY");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new List<ReplayLine>();
        var written = File.GetLastWriteTimeUtc(path);
        lock (CacheLock)
        {
            if (_cache is { } cached && cached.Path == path && cached.Written == written) return cached.Lines;
            _cache = (path, written, Parse(File.ReadAllLines(path)));
            return _cache.Value.Lines;
        }
    }

    private static List<ReplayLine> Parse(string[] texts)
    {
        var lines = new List<ReplayLine>();
        foreach (var text in texts)
            if (text.Trim().Length > 0) lines.Add(Parse(text));
        var guids = lines.Where(l => l.Guid != Guid.Empty).GroupBy(l => l.Provider, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Guid, StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Where(l => l.Guid == Guid.Empty && !l.IsKernel))
            guids.TryGetValue(line.Provider, out line.Guid);
        return lines;
    }

    private static ReplayLine Parse(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        string Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int Int(string name, int fallback) => root.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : fallback;

        var line = new ReplayLine { Provider = Str("provider"), Pid = Int("pid", 0), Tid = Int("tid", 0), Level = Int("level", 4), Id = Int("id", 0), ProcessName = Str("process") };
        Guid.TryParse(Str("guid"), out line.Guid);
        if (line.Guid == Guid.Empty && Guid.TryParse(line.Provider, out var providerGuid)) line.Guid = providerGuid;
        line.IsKernel = line.Guid == KernelGuid || line.Provider.Equals("Windows Kernel", StringComparison.OrdinalIgnoreCase)
                        || line.Provider.Equals("Kernel", StringComparison.OrdinalIgnoreCase);
        if (line.IsKernel) { line.Guid = KernelGuid; line.Provider = "Windows Kernel"; }
        if (root.TryGetProperty("msec", out var msec) && msec.ValueKind == JsonValueKind.Number) line.Msec = msec.GetDouble();
        if (DateTime.TryParse(Str("time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)) line.Time = time;

        var name = Str("event");
        var slash = name.IndexOf('/');
        line.Key = name.Replace("/", "");
        if (slash >= 0) { line.Task = name.Substring(0, slash); line.Opcode = name.Substring(slash + 1); }
        else if (line.IsKernel && KernelTasks.FirstOrDefault(t => name.StartsWith(t, StringComparison.Ordinal) && name.Length > t.Length) is { } task)
        { line.Task = task; line.Opcode = name.Substring(task.Length); }
        else line.Task = name;

        if (root.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.Object)
            foreach (var field in payload.EnumerateObject())
                line.Payload[field.Name] = field.Value.ValueKind switch
                {
                    JsonValueKind.String => field.Value.GetString(),
                    JsonValueKind.Number when field.Value.TryGetInt32(out var i) => i,
                    JsonValueKind.Number when field.Value.TryGetInt64(out var l) => l,
                    JsonValueKind.Number => field.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null,
                    _ => field.Value.GetRawText(),
                };
        return line;
    }
}
