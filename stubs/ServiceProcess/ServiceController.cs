// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController) off Windows.
// A service is a text file named after it in the folder JALNOLIA_SERVICES_DIR (default: the common
// application-data folder's JalnoLia/Services): line 1 the command line, line 2 the start type
// (Automatic, Manual, Disabled), line 3 an optional display name. Start runs the command detached and keeps
// its process id in NAME.pid; Stop sends it SIGTERM; Status is read from that process.
using System.Diagnostics;

namespace System.ServiceProcess;

public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

// Automatic is what the code reads; Manual and Disabled are the other start types a service file may name.
public enum ServiceStartMode { Automatic = 2, Manual = 3, Disabled = 4 }

public class ServiceController : IDisposable
{
    public ServiceController(string name) => ServiceName = name;

    private static string Folder =>
        Environment.GetEnvironmentVariable("JALNOLIA_SERVICES_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalnoLia", "Services");

    public string ServiceName { get; }
    public string DisplayName => Line(2) is { Length: > 0 } name ? name : ServiceName;
    public ServiceStartMode StartType => Enum.TryParse<ServiceStartMode>(Line(1), true, out var mode) ? mode : ServiceStartMode.Manual;
    public bool CanStop => Status == ServiceControllerStatus.Running;
    public bool CanPauseAndContinue => false;

    public ServiceControllerStatus Status =>
        Running() is null ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;

    public static ServiceController[] GetServices() =>
        Directory.Exists(Folder)
            ? Directory.GetFiles(Folder).Where(f => Path.GetExtension(f) is "" or ".service")
                .Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f))).ToArray()
            : Array.Empty<ServiceController>();

    public void Start()
    {
        if (Status != ServiceControllerStatus.Stopped)
            throw new InvalidOperationException($"Service {ServiceName} is already running.");
        var log = Path.Combine(Folder, ServiceName + ".log");
        var psi = new ProcessStartInfo("setsid") { UseShellExecute = false };
        foreach (var arg in new[] { "sh", "-c", $"exec {Line(0)} >>'{log}' 2>&1 </dev/null" })
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Cannot start service {ServiceName}.");
        File.WriteAllText(PidFile, process.Id.ToString());
    }

    public void Stop()
    {
        var process = Running() ?? throw new InvalidOperationException($"Service {ServiceName} is not running.");
        using var kill = Process.Start("kill", ["-TERM", process.Id.ToString()]);
        kill.WaitForExit();
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus} in time.");
            Thread.Sleep(250);
        }
    }

    public void Dispose() { }

    private string PidFile => Path.Combine(Folder, ServiceName + ".pid");

    private string Line(int index)
    {
        var file = Path.Combine(Folder, ServiceName);
        if (!File.Exists(file)) file += ".service";
        if (!File.Exists(file)) throw new InvalidOperationException($"Service {ServiceName} was not found.");
        var lines = File.ReadAllLines(file);
        return index < lines.Length ? lines[index].Trim() : string.Empty;
    }

    private Process? Running()
    {
        Line(0);
        if (!File.Exists(PidFile) || !int.TryParse(File.ReadAllText(PidFile).Trim(), out var pid)) return null;
        try
        {
            var process = Process.GetProcessById(pid);
            // A zombie or a reused id whose state file says it has ended counts as stopped.
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return stat[(stat.LastIndexOf(')') + 2)..].StartsWith('Z') ? null : process;
        }
        catch (Exception) { return null; }
    }
}
