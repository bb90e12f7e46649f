// Stand-in for Windows performance counters (System.Diagnostics.PerformanceCounter) off Windows. The
// counters the agent reads are computed from /proc: Processor "% Processor Time" (/proc/stat), PhysicalDisk
// read/write bytes per second and queue length (/proc/diskstats), Network Interface bytes per second per
// interface (/proc/net/dev), TCPv4 "Connections Established" (/proc/net/tcp), Memory "Available MBytes" and
// "Committed Bytes" (/proc/meminfo). Rates are measured between two NextValue calls; the first returns 0.
namespace System.Diagnostics;

public class PerformanceCounter : IDisposable
{
    private readonly Func<double[]> _read;
    private readonly bool _isRate;
    private double[]? _last;
    private DateTime _lastTime;

    public PerformanceCounter(string categoryName, string counterName, bool readOnly) : this(categoryName, counterName, "", readOnly) { }

    public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
    {
        (_read, _isRate) = (categoryName, counterName) switch
        {
            ("Processor", "% Processor Time") => Rate(CpuTimes),
            ("PhysicalDisk", "Disk Read Bytes/sec") => Rate(() => [DiskStats().Sum(d => d[2] * 512)]),
            ("PhysicalDisk", "Disk Write Bytes/sec") => Rate(() => [DiskStats().Sum(d => d[6] * 512)]),
            ("PhysicalDisk", "Current Disk Queue Length") => Level(() => [DiskStats().Sum(d => d[8])]),
            ("Network Interface", "Bytes Received/sec") => Rate(() => [NetDev(instanceName)[0]]),
            ("Network Interface", "Bytes Sent/sec") => Rate(() => [NetDev(instanceName)[8]]),
            ("TCPv4", "Connections Established") => Level(() => [File.ReadLines("/proc/net/tcp").Skip(1).Count(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[3] == "01")]),
            ("Memory", "Available MBytes") => Level(() => [MemInfo("MemAvailable") / 1024]),
            ("Memory", "Committed Bytes") => Level(() => [MemInfo("Committed_AS") * 1024]),
            _ => throw new InvalidOperationException($"Counter '{counterName}' of category '{categoryName}' does not exist."),
        };
    }

    private static (Func<double[]>, bool) Rate(Func<double[]> read) => (read, true);
    private static (Func<double[]>, bool) Level(Func<double[]> read) => (read, false);

    public float NextValue()
    {
        var now = DateTime.UtcNow;
        var current = _read();
        if (!_isRate) return (float)current[0];
        var (last, lastTime) = (_last, _lastTime);
        (_last, _lastTime) = (current, now);
        if (last == null) return 0f;
        if (current.Length == 2) // busy and total processor time
            return current[1] > last[1] ? (float)(100 * (current[0] - last[0]) / (current[1] - last[1])) : 0f;
        var seconds = (now - lastTime).TotalSeconds;
        return seconds > 0 ? (float)((current[0] - last[0]) / seconds) : 0f;
    }

    public void Dispose() { }

    private static double[] CpuTimes()
    {
        var fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(double.Parse).ToArray();
        var idle = fields[3] + fields[4];
        return [fields.Take(8).Sum() - idle, fields.Take(8).Sum()];
    }

    /// <summary>The counters of each whole disk (not partitions, loop or RAM devices), from field 4 of a /proc/diskstats line on.</summary>
    private static IEnumerable<double[]> DiskStats() =>
        File.ReadLines("/proc/diskstats").Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(f => Directory.Exists($"/sys/block/{f[2]}") && !f[2].StartsWith("loop") && !f[2].StartsWith("ram"))
            .Select(f => f.Skip(3).Select(double.Parse).ToArray());

    internal static Dictionary<string, double[]> NetDevices() =>
        File.ReadLines("/proc/net/dev").Skip(2).Select(l => l.Split(':'))
            .ToDictionary(p => p[0].Trim(), p => p[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray());

    private static double[] NetDev(string instance) =>
        NetDevices().TryGetValue(instance, out var counters) ? counters : throw new InvalidOperationException($"Instance '{instance}' does not exist.");

    private static double MemInfo(string key) =>
        double.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith(key + ":")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
}

public class PerformanceCounterCategory
{
    private readonly string _categoryName;

    public PerformanceCounterCategory(string categoryName) => _categoryName = categoryName;

    /// <summary>Network Interface instances are the machine's interfaces but loopback; the other categories have _Total.</summary>
    public string[] GetInstanceNames() =>
        _categoryName == "Network Interface"
            ? PerformanceCounter.NetDevices().Keys.Where(name => name != "lo").ToArray()
            : ["_Total"];
}
