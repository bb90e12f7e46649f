// Stand-in for the Windows event log (System.Diagnostics.EventLog) off Windows. A log is a folder of JSON
// files, one entry each, under the folder JALNOLIA_EVENTLOG_DIR names (default: the common
// application-data folder's JalnoLia/EventLog), e.g. Application/1.json:
//   {"timeGenerated":"2026-12-14T09:00:00","source":"MyApp","instanceId":1000,"message":"…","entryType":"Error"}
using System.Text.Json;

namespace System.Diagnostics;

public enum EventLogEntryType { Error = 1, Warning = 2, Information = 4 }

public class EventLogEntry
{
    public DateTime TimeGenerated { get; set; }
    public string Source { get; set; } = string.Empty;
    public long InstanceId { get; set; }
    public string Message { get; set; } = string.Empty;
    public EventLogEntryType EntryType { get; set; } = EventLogEntryType.Information;
}

public class EventLog : IDisposable
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly string _log;

    public EventLog(string logName) => _log = logName;

    public EventLogEntry[] Entries
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("JALNOLIA_EVENTLOG_DIR") is { Length: > 0 } dir
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalnoLia", "EventLog");
            var folder = Path.Combine(root, _log);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.json").Order()
                    .Select(f => JsonSerializer.Deserialize<EventLogEntry>(File.ReadAllText(f), Options)!).ToArray()
                : [];
        }
    }

    public void Dispose() { }
}
