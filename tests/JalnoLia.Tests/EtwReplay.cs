using System.Collections.Concurrent;
using JalnoLia.Core.Capture;
using JalnoLia.Core.Models;

namespace JalnoLia.Tests;

/// <summary>
/// Points the ETW stand-in at a recording for one test. The variable is process-wide, so every test
/// that replays a recording runs in the "EtwReplay" collection, one at a time.
/// </summary>
public sealed class EtwReplay : IDisposable
{
    public const string Kernel = "Windows Kernel";
    public const string DnsClient = "1c95126e-7eea-49a9-a3fe-a378b03ddb4d";

    private readonly string _file = Path.GetTempFileName();

    public EtwReplay(params string[] lines)
    {
        File.WriteAllLines(_file, lines);
        Environment.SetEnvironmentVariable("JALNOLIA_ETW_REPLAY", _file);
    }

    public static string Line(string provider, string evt, double msec, int pid, string process, string payload = "{}") =>
        $"{{\"provider\":\"{provider}\",\"event\":\"{evt}\",\"msec\":{msec},\"pid\":{pid},\"tid\":1,\"process\":\"{process}\",\"payload\":{payload}}}";

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < deadline;)
            await Task.Delay(50);
    }

    /// <summary>The events the comprehensive capture engine turns the recording into, once it has <paramref name="count"/>.</summary>
    public static async Task<List<SystemEvent>> CaptureAsync(int count, KernelProviderConfig? kernel = null)
    {
        var events = new ConcurrentQueue<SystemEvent>();
        var engine = new ComprehensiveEtwCaptureEngine(Serilog.Core.Logger.None, kernel ?? new KernelProviderConfig(), new UserModeProviderConfig(),
            new EventFilteringConfig { MinimumEventLevel = 5 });
        engine.EventCaptured += (_, e) => events.Enqueue(e);

        await engine.StartAsync();
        await Until(() => events.Count >= count);
        await engine.StopAsync();
        return events.ToList();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("JALNOLIA_ETW_REPLAY", null);
        File.Delete(_file);
    }
}
