/*
 * Samples host health for the agent: Windows performance counters give CPU, memory, disk and
 * network rates. When enabled in AgentConfig, drive space, top processes, service states and
 * recent Application log entries are added. The constructor opens the counters once, and each
 * CollectMetricsAsync call reads them and then runs the optional collectors one after another.
 * Every collector catches its own failures, logs a warning and returns an empty, zeroed or partial
 * result, so one failing source does not abort the whole snapshot. Network byte totals carry
 * across calls in instance fields, and Dispose releases the counters.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using JalnoLia.Agent.Models;

namespace JalnoLia.Agent.Services;

public class HealthMetricsCollector : IDisposable
{
    private readonly ILogger<HealthMetricsCollector> _logger;
    private readonly AgentConfig _config;
    private PerformanceCounter? _cpuCounter;
    private PerformanceCounter? _diskReadCounter;
    private PerformanceCounter? _diskWriteCounter;
    private PerformanceCounter? _diskQueueCounter;
    private PerformanceCounter? _networkReceiveCounter;
    private PerformanceCounter? _networkSendCounter;
    private PerformanceCounter? _tcpConnectionsCounter;
    private PerformanceCounter? _memoryAvailableCounter;
    private PerformanceCounter? _memoryCommittedCounter;

    /// <summary>
    /// Running byte totals estimated from sampled rates, plus the time of the previous sample,
    /// carried from one CollectNetworkMetrics call to the next.
    /// </summary>
    private long _lastNetworkBytesReceived;
    private long _lastNetworkBytesSent;
    private DateTime _lastNetworkSampleTime;

    public HealthMetricsCollector(ILogger<HealthMetricsCollector> logger, IOptions<AgentConfig> config)
    {
        _logger = logger;
        _config = config.Value;
        InitializePerformanceCounters();
    }

    /// <summary>
    /// All counters are created in one try block in the order shown. If one constructor throws,
    /// that counter and every later one stay null, and the collectors then read 0 through their
    /// null checks instead of failing.
    /// </summary>
    private void InitializePerformanceCounters()
    {
        try
        {
            _logger.LogInformation("Initializing performance counters...");

            // CPU
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
            // The first NextValue of a rate counter has no earlier sample to compare against and
            // returns 0. Reading it here lets the first collection report a real CPU value.
            _cpuCounter.NextValue();

            // Disk I/O
            _diskReadCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total", true);
            _diskWriteCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total", true);
            _diskQueueCounter = new PerformanceCounter("PhysicalDisk", "Current Disk Queue Length", "_Total", true);

            // Network
            var instances = new PerformanceCounterCategory("Network Interface").GetInstanceNames();
            // Uses the first interface instance whose name contains neither Loopback nor isatap.
            // If there is none, the network rate counters stay null and their rates read 0.
            var activeInstance = instances.FirstOrDefault(i => !i.Contains("Loopback") && !i.Contains("isatap"));
            if (activeInstance != null)
            {
                _networkReceiveCounter = new PerformanceCounter("Network Interface", "Bytes Received/sec", activeInstance, true);
                _networkSendCounter = new PerformanceCounter("Network Interface", "Bytes Sent/sec", activeInstance, true);
                _lastNetworkBytesReceived = 0;
                _lastNetworkBytesSent = 0;
                // Starts the interval for the first byte-total estimate at construction time.
                _lastNetworkSampleTime = DateTime.UtcNow;
            }

            // TCP connections
            _tcpConnectionsCounter = new PerformanceCounter("TCPv4", "Connections Established", true);

            // Memory
            _memoryAvailableCounter = new PerformanceCounter("Memory", "Available MBytes", true);
            _memoryCommittedCounter = new PerformanceCounter("Memory", "Committed Bytes", true);

            _logger.LogInformation("Performance counters initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize some performance counters - will use fallback values");
        }
    }

    /// <summary>
    /// The four counter-based sections are always filled, and each optional section stays at its
    /// default unless its config flag is set. The process section sleeps the calling thread for 100
    /// ms, so enabling it lengthens every call.
    /// </summary>
    public async Task<AgentHealthMetrics> CollectMetricsAsync()
    {
        var metrics = new AgentHealthMetrics
        {
            Timestamp = DateTime.UtcNow,
            Cpu = CollectCpuMetrics(),
            Memory = CollectMemoryMetrics(),
            Disk = CollectDiskMetrics(),
            Network = CollectNetworkMetrics()
        };

        if (_config.CollectDiskSpaceMetrics)
            metrics.DiskSpace = await CollectDiskSpaceMetricsAsync();

        if (_config.CollectProcessMetrics)
            metrics.Processes = await CollectProcessMetricsAsync();

        if (_config.CollectServiceMetrics)
            metrics.Services = await CollectServiceMetricsAsync();

        if (_config.CollectEventLogMetrics)
            metrics.EventLogs = await CollectEventLogMetricsAsync();

        return metrics;
    }

    private CpuMetrics CollectCpuMetrics()
    {
        try
        {
            // With no counter the usage is 0, while ProcessorCount still comes from the runtime.
            var usage = _cpuCounter?.NextValue() ?? 0f;
            return new CpuMetrics
            {
                UsagePercent = usage,
                ProcessorCount = Environment.ProcessorCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect CPU metrics");
            return new CpuMetrics { ProcessorCount = Environment.ProcessorCount };
        }
    }

    private MemoryMetrics CollectMemoryMetrics()
    {
        try
        {
            var availableMB = (long)(_memoryAvailableCounter?.NextValue() ?? 0f);
            var committedBytes = (long)(_memoryCommittedCounter?.NextValue() ?? 0);
            var committedMB = committedBytes / (1024 * 1024);

            // Total is the GC's view of available memory, and used is that total minus the
            // counter's free MB. For example, 16384 total and 6144 available give 10240 used and
            // 62.5 percent. A zero total yields 0 percent instead of dividing by zero.
            var gcInfo = GC.GetGCMemoryInfo();
            var totalMB = gcInfo.TotalAvailableMemoryBytes / (1024 * 1024);
            var usedMB = totalMB - availableMB;
            var usagePercent = totalMB > 0 ? (float)usedMB / totalMB * 100 : 0f;

            // PageFileMB is taken from the current process's paged memory size, converted to MB by
            // integer division.
            return new MemoryMetrics
            {
                TotalMB = totalMB,
                AvailableMB = availableMB,
                UsedMB = usedMB,
                UsagePercent = usagePercent,
                CommittedMB = committedMB,
                PageFileMB = Process.GetCurrentProcess().PagedMemorySize64 / (1024 * 1024)
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect memory metrics");
            return new MemoryMetrics();
        }
    }

    private DiskMetrics CollectDiskMetrics()
    {
        try
        {
            // Byte rates are truncated to whole longs, while the queue length stays a float.
            return new DiskMetrics
            {
                ReadBytesPerSec = (long)(_diskReadCounter?.NextValue() ?? 0f),
                WriteBytesPerSec = (long)(_diskWriteCounter?.NextValue() ?? 0f),
                QueueLength = _diskQueueCounter?.NextValue() ?? 0f
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect disk metrics");
            return new DiskMetrics();
        }
    }

    private NetworkMetrics CollectNetworkMetrics()
    {
        try
        {
            var receiveBytesPerSec = (long)(_networkReceiveCounter?.NextValue() ?? 0f);
            var sendBytesPerSec = (long)(_networkSendCounter?.NextValue() ?? 0f);

            var currentTime = DateTime.UtcNow;
            // The first call measures from construction, or from DateTime.MinValue if no interface
            // was found. In that second case both rates are 0, so nothing is added.
            var elapsedSeconds = (currentTime - _lastNetworkSampleTime).TotalSeconds;

            if (elapsedSeconds > 0)
            {
                // Totals are rate times elapsed time, so they are estimates rather than counter
                // readings. For example, 2000 bytes/s over 30 s adds 60000 bytes.
                _lastNetworkBytesReceived += (long)(receiveBytesPerSec * elapsedSeconds);
                _lastNetworkBytesSent += (long)(sendBytesPerSec * elapsedSeconds);
            }

            // The timestamp moves forward even when elapsed is zero or negative, so the next
            // interval starts from this call.
            _lastNetworkSampleTime = currentTime;

            return new NetworkMetrics
            {
                ReceiveBytesPerSec = receiveBytesPerSec,
                SendBytesPerSec = sendBytesPerSec,
                TotalBytesReceived = _lastNetworkBytesReceived,
                TotalBytesSent = _lastNetworkBytesSent,
                ActiveConnections = (int)(_tcpConnectionsCounter?.NextValue() ?? 0f)
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect network metrics");
            return new NetworkMetrics();
        }
    }

    private async Task<List<DriveMetric>> CollectDiskSpaceMetricsAsync()
    {
        var metrics = new List<DriveMetric>();
        try
        {
            // Only fixed drives that report ready are measured.
            var drives = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed);

            foreach (var drive in drives)
            {
                // Sizes use integer division, so fractions of a GB are dropped before used space
                // and percent are computed. For example, 500,107,862,016 bytes gives 465 GB.
                var totalGB = drive.TotalSize / (1024 * 1024 * 1024);
                var freeGB = drive.AvailableFreeSpace / (1024 * 1024 * 1024);
                var usedGB = totalGB - freeGB;
                var usagePercent = totalGB > 0 ? (float)usedGB / totalGB * 100 : 0f;

                metrics.Add(new DriveMetric
                {
                    DriveLetter = drive.Name,
                    VolumeLabel = drive.VolumeLabel ?? "",
                    FileSystem = drive.DriveFormat,
                    TotalGB = totalGB,
                    UsedGB = usedGB,
                    FreeGB = freeGB,
                    UsagePercent = usagePercent
                });
            }
        }
        catch (Exception ex)
        {
            // Drives added before a failure are still returned.
            _logger.LogWarning(ex, "Failed to collect disk space metrics");
        }
        return await Task.FromResult(metrics);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task, and the 100 ms sleep below blocks the
    /// calling thread.
    /// </summary>
    private Task<ProcessMetrics> CollectProcessMetricsAsync()
    {
        try
        {
            var processes = Process.GetProcesses();
            // An exception while counting threads is not caught per process, so it reaches the
            // outer catch and the whole section comes back empty.
            var totalThreads = processes.Sum(p => p.Threads.Count);

            // Get top processes by CPU (sample over 100ms)
            // A process that denies access to its state or times is left out of the sample.
            var cpuSamples = processes
                .Select(p => { try { return p.HasExited ? null : new { Process = p, CpuTime = p.TotalProcessorTime }; } catch { return null; } })
                .Where(x => x != null)
                .Select(x => x!)
                .ToList();

            // Sets the gap between the two CPU-time readings, which the percent formula below
            // divides by as 100 ms.
            Thread.Sleep(100);

            // Processes that exit during the sleep, or whose second reading fails, are dropped
            // before ranking by CPU percent.
            var topByCpu = cpuSamples
                .Where(x => !x.Process.HasExited)
                .Select(x =>
                {
                    try
                    {
                        var cpuTimeSpan = x.Process.TotalProcessorTime;
                        // CPU time over the 100 ms gap as a share of all cores: 50 ms on 4 cores
                        // gives 50 / 100 * 100 / 4 = 12.5 percent.
                        var cpuPercent = (cpuTimeSpan - x.CpuTime).TotalMilliseconds / 100 * 100 / Environment.ProcessorCount;
                        return new TopProcess
                        {
                            Name = x.Process.ProcessName,
                            ProcessId = x.Process.Id,
                            CpuPercent = (float)cpuPercent,
                            MemoryMB = x.Process.WorkingSet64 / (1024 * 1024),
                            ThreadCount = x.Process.Threads.Count
                        };
                    }
                    catch { return null; }
                })
                .Where(p => p != null)
                .Cast<TopProcess>()
                .OrderByDescending(p => p.CpuPercent)
                .Take(_config.TopProcessCountByCpu)
                .ToList();

            // Ranks processes from the original list by working set in whole MB, with CPU percent
            // left at 0. A process that throws while its fields are read is skipped.
            var topByMemory = processes
                .Where(p => !p.HasExited)
                .Select(p =>
                {
                    try
                    {
                        return new TopProcess
                        {
                            Name = p.ProcessName,
                            ProcessId = p.Id,
                            CpuPercent = 0,
                            MemoryMB = p.WorkingSet64 / (1024 * 1024),
                            ThreadCount = p.Threads.Count
                        };
                    }
                    catch { return null; }
                })
                .Where(p => p != null)
                .Cast<TopProcess>()
                .OrderByDescending(p => p.MemoryMB)
                .Take(_config.TopProcessCountByMemory)
                .ToList();

            // Process handles are released only after both lists are built with ToList, since the
            // ranking reads them. TotalProcesses uses the array length, which stays valid after
            // disposal.
            foreach (var process in processes)
                process.Dispose();

            return Task.FromResult(new ProcessMetrics
            {
                TotalProcesses = processes.Length,
                TotalThreads = totalThreads,
                TopProcessesByCpu = topByCpu,
                TopProcessesByMemory = topByMemory
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect process metrics");
            return Task.FromResult(new ProcessMetrics());
        }
    }

    private async Task<ServiceMetrics> CollectServiceMetricsAsync()
    {
        try
        {
            // The running and stopped counts cover only those two states. Services that are
            // starting, stopping or paused are in TotalServices but in neither count.
            var services = ServiceController.GetServices();
            var runningCount = services.Count(s => s.Status == ServiceControllerStatus.Running);
            var stoppedCount = services.Count(s => s.Status == ServiceControllerStatus.Stopped);

            var criticalStatuses = new List<ServiceStatus>();
            // Each configured name is matched case-insensitively. A name with no installed service
            // adds nothing, and a failed query is logged at debug level and skipped.
            foreach (var serviceName in _config.CriticalServices)
            {
                try
                {
                    var service = services.FirstOrDefault(s => 
                        s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
                    if (service != null)
                    {
                        criticalStatuses.Add(new ServiceStatus
                        {
                            Name = service.ServiceName,
                            DisplayName = service.DisplayName,
                            Status = service.Status.ToString(),
                            StartType = service.StartType.ToString()
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to query service: {ServiceName}", serviceName);
                }
            }

            // Takes the first five services, in the order GetServices returns them, that are
            // stopped while set to start automatically.
            var recentFailures = services
                .Where(s => s.Status == ServiceControllerStatus.Stopped && s.StartType == ServiceStartMode.Automatic)
                .Take(5)
                .Select(s => new ServiceStatus
                {
                    Name = s.ServiceName,
                    DisplayName = s.DisplayName,
                    Status = s.Status.ToString(),
                    StartType = s.StartType.ToString()
                })
                .ToList();

            // Disposal comes after ToList has copied the needed fields into ServiceStatus objects,
            // and TotalServices still uses the array length.
            foreach (var service in services)
                service.Dispose();

            return await Task.FromResult(new ServiceMetrics
            {
                TotalServices = services.Length,
                RunningServices = runningCount,
                StoppedServices = stoppedCount,
                CriticalServices = criticalStatuses,
                RecentlyFailed = recentFailures
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect service metrics");
            return new ServiceMetrics();
        }
    }

    private async Task<EventLogMetrics> CollectEventLogMetricsAsync()
    {
        try
        {
            // Uses local time, since EventLogEntry.TimeGenerated is local. The window length comes
            // from EventLogLookbackMinutes, and the error and warning counts cover that window.
            var cutoffTime = DateTime.Now.AddMinutes(-_config.EventLogLookbackMinutes);
            var errorsLast1Hour = 0;
            var warningsLast1Hour = 0;
            var recentErrors = new List<Models.EventLogEntry>();
            DateTime? lastCriticalError = null;
            string? criticalErrorSource = null;

            using var eventLog = new EventLog("Application");
            // Reads every entry in the Application log, keeps those inside the window and sorts
            // them newest first. recentErrors therefore gets the newest errors, up to
            // MaxRecentErrors.
            var entries = eventLog.Entries.Cast<System.Diagnostics.EventLogEntry>()
                .Where(e => e.TimeGenerated >= cutoffTime)
                .OrderByDescending(e => e.TimeGenerated)
                .ToList();

            foreach (var entry in entries)
            {
                if (entry.EntryType == EventLogEntryType.Error)
                {
                    errorsLast1Hour++;
                    if (recentErrors.Count < _config.MaxRecentErrors)
                    {
                        // Messages longer than 200 characters are cut to 200 plus an ellipsis, so
                        // a 250-character message becomes 203.
                        recentErrors.Add(new Models.EventLogEntry
                        {
                            Timestamp = entry.TimeGenerated,
                            Source = entry.Source,
                            // The event ID is the low 16 bits; the rest are qualifier and severity.
                            EventId = (int)(entry.InstanceId & 0xFFFF),
                            Message = entry.Message.Length > 200 ? entry.Message.Substring(0, 200) + "..." : entry.Message,
                            EntryType = entry.EntryType.ToString()
                        });
                    }

                    // Because entries are sorted newest first, the first error seen sets this and
                    // later ones never replace it. It therefore holds the newest error in the
                    // window.
                    if (lastCriticalError == null || entry.TimeGenerated > lastCriticalError)
                    {
                        lastCriticalError = entry.TimeGenerated;
                        criticalErrorSource = entry.Source;
                    }
                }
                else if (entry.EntryType == EventLogEntryType.Warning)
                {
                    warningsLast1Hour++;
                }
            }

            return await Task.FromResult(new EventLogMetrics
            {
                ErrorsLast1Hour = errorsLast1Hour,
                WarningsLast1Hour = warningsLast1Hour,
                LastCriticalError = lastCriticalError,
                LastCriticalErrorSource = criticalErrorSource,
                RecentErrors = recentErrors
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect event log metrics");
            return new EventLogMetrics();
        }
    }

    /// <summary>
    /// Releases each counter that was created, and skips any left null by a failed initialization.
    /// </summary>
    public void Dispose()
    {
        _cpuCounter?.Dispose();
        _diskReadCounter?.Dispose();
        _diskWriteCounter?.Dispose();
        _diskQueueCounter?.Dispose();
        _networkReceiveCounter?.Dispose();
        _networkSendCounter?.Dispose();
        _tcpConnectionsCounter?.Dispose();
        _memoryAvailableCounter?.Dispose();
        _memoryCommittedCounter?.Dispose();
    }
}
