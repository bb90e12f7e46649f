using Newtonsoft.Json;

namespace JalnoLia.AgentConfig.Models;

/// <summary>
/// Represents the agent configuration
/// </summary>
public class AgentConfiguration
{
    /// <summary>
    /// Gets or sets the unique agent identifier
    /// </summary>
    [JsonProperty("AgentId")]
    public string AgentId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the organization encryption key used for data encryption/decryption.
    /// This key is used to encrypt data before sending to the API and decrypt data retrieved from the API.
    /// </summary>
    [JsonProperty("OrganizationKey")]
    public string OrganizationKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the server name (auto-detected)
    /// </summary>
    [JsonProperty("ServerName")]
    public string ServerName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the API endpoint URL
    /// </summary>
    [JsonProperty("ApiEndpoint")]
    public string ApiEndpoint { get; set; } = "https://jalnolia.com";

    /// <summary>
    /// Gets or sets the bearer token for API authentication
    /// </summary>
    [JsonProperty("BearerToken")]
    public string? BearerToken { get; set; }

    /// <summary>
    /// Gets or sets the collection interval in seconds
    /// </summary>
    [JsonProperty("CollectionIntervalSeconds")]
    public int CollectionIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Gets or sets the batch upload interval in seconds
    /// </summary>
    [JsonProperty("BatchIntervalSeconds")]
    public int BatchIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Gets or sets the maximum buffer size for events
    /// </summary>
    [JsonProperty("MaxBufferSize")]
    public int MaxBufferSize { get; set; } = 10000;

    /// <summary>
    /// Gets or sets the local retention hours
    /// </summary>
    [JsonProperty("LocalRetentionHours")]
    public int LocalRetentionHours { get; set; } = 24;

    /// <summary>
    /// Gets or sets the list of enabled ETW providers (deprecated, use provider-specific configurations)
    /// </summary>
    [JsonProperty("EnabledProviders")]
    public List<string> EnabledProviders { get; set; } = new()
    {
        "Microsoft-Windows-Kernel-Process",
        "Microsoft-Windows-Kernel-File",
        "Microsoft-Windows-Kernel-Network",
        "Microsoft-Windows-Security-Auditing",
        "Microsoft-Windows-Application-Error"
    };

    /// <summary>
    /// Gets or sets the minimum event level to collect
    /// </summary>
    [JsonProperty("MinimumEventLevel")]
    public int MinimumEventLevel { get; set; } = 2;

    /// <summary>
    /// Gets or sets the environment name
    /// </summary>
    [JsonProperty("Environment")]
    public string Environment { get; set; } = "production";

    /// <summary>
    /// Gets or sets custom tags
    /// </summary>
    [JsonProperty("Tags")]
    public Dictionary<string, string> Tags { get; set; } = new();

    /// <summary>
    /// Gets or sets the health metric interval in seconds
    /// </summary>
    [JsonProperty("HealthMetricIntervalSeconds")]
    public int HealthMetricIntervalSeconds { get; set; } = 60;

    // ============================================
    // TELEMETRY CONFIGURATION
    // ============================================

    /// <summary>
    /// Kernel ETW provider configuration (deep system monitoring)
    /// </summary>
    [JsonProperty("KernelProviders")]
    public KernelProviderConfig KernelProviders { get; set; } = new();

    /// <summary>
    /// User-mode ETW provider configuration (application monitoring)
    /// </summary>
    [JsonProperty("UserModeProviders")]
    public UserModeProviderConfig UserModeProviders { get; set; } = new();

    /// <summary>
    /// Event filtering configuration
    /// </summary>
    [JsonProperty("EventFiltering")]
    public EventFilterConfig EventFiltering { get; set; } = new();

    /// <summary>
    /// Enable disk space monitoring
    /// </summary>
    [JsonProperty("CollectDiskSpaceMetrics")]
    public bool CollectDiskSpaceMetrics { get; set; } = true;

    /// <summary>
    /// Number of top CPU-consuming processes to track
    /// </summary>
    [JsonProperty("TopProcessCountByCpu")]
    public int TopProcessCountByCpu { get; set; } = 5;

    /// <summary>
    /// Number of top memory-consuming processes to track
    /// </summary>
    [JsonProperty("TopProcessCountByMemory")]
    public int TopProcessCountByMemory { get; set; } = 5;

    /// <summary>
    /// List of critical services to monitor
    /// </summary>
    [JsonProperty("CriticalServices")]
    public List<string> CriticalServices { get; set; } = new()
    {
        "W3SVC",
        "WAS",
        "MSSQLSERVER",
        "SQLSERVERAGENT",
        "JalnoLiaAgent"
    };

    /// <summary>
    /// Event log lookback minutes for error aggregation
    /// </summary>
    [JsonProperty("EventLogLookbackMinutes")]
    public int EventLogLookbackMinutes { get; set; } = 60;

    /// <summary>
    /// Maximum number of recent errors to track
    /// </summary>
    [JsonProperty("MaxRecentErrors")]
    public int MaxRecentErrors { get; set; } = 5;

    // ============================================
    // EVENT CORRELATION CONFIGURATION
    // ============================================

    /// <summary>
    /// Enable event correlation
    /// </summary>
    [JsonProperty("EnableCorrelation")]
    public bool EnableCorrelation { get; set; } = false;

    /// <summary>
    /// Minimum events before triggering correlation
    /// </summary>
    [JsonProperty("MinimumEventsForCorrelation")]
    public int MinimumEventsForCorrelation { get; set; } = 50;

    /// <summary>
    /// Correlation interval in seconds
    /// </summary>
    [JsonProperty("CorrelationIntervalSeconds")]
    public int CorrelationIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Time window for correlation in seconds
    /// </summary>
    [JsonProperty("CorrelationWindowSeconds")]
    public int CorrelationWindowSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum key events per summary
    /// </summary>
    [JsonProperty("MaxKeyEventsPerSummary")]
    public int MaxKeyEventsPerSummary { get; set; } = 50;

    /// <summary>
    /// Send raw events as fallback if summary fails
    /// </summary>
    [JsonProperty("SendRawEventsFallback")]
    public bool SendRawEventsFallback { get; set; } = false;

    /// <summary>
    /// Enable diagnostic mode (collect data without API)
    /// </summary>
    [JsonProperty("DiagnosticMode")]
    public bool DiagnosticMode { get; set; } = false;

    /// <summary>
    /// Agent mode: 1 = Config Only, 2 = Config + Monitoring
    /// </summary>
    [JsonProperty("Mode")]
    public int Mode { get; set; }

    // ============================================
    // PROCESS/SERVICE/EVENTLOG CONFIGURATION
    // ============================================

    /// <summary>
    /// Collect process metrics (default: false)
    /// </summary>
    [JsonProperty("CollectProcessMetrics")]
    public bool CollectProcessMetrics { get; set; } = false;

    /// <summary>
    /// Collect service metrics (default: false)
    /// </summary>
    [JsonProperty("CollectServiceMetrics")]
    public bool CollectServiceMetrics { get; set; } = false;

    /// <summary>
    /// Collect event log metrics (default: false)
    /// </summary>
    [JsonProperty("CollectEventLogMetrics")]
    public bool CollectEventLogMetrics { get; set; } = false;

    /// <summary>
    /// Enable patch scanning (default: false)
    /// </summary>
    [JsonProperty("PatchScanEnabled")]
    public bool PatchScanEnabled { get; set; } = false;

    /// <summary>
    /// Enable patch execution (default: false)
    /// </summary>
    [JsonProperty("PatchExecuteEnabled")]
    public bool PatchExecuteEnabled { get; set; } = false;
}

/// <summary>
/// Kernel ETW provider configuration
/// </summary>
public class KernelProviderConfig
{
    /// <summary>
    /// Enable File I/O events
    /// </summary>
    [JsonProperty("EnableFileIO")]
    public bool EnableFileIO { get; set; } = false;

    /// <summary>
    /// Enable File I/O Init events
    /// </summary>
    [JsonProperty("EnableFileIOInit")]
    public bool EnableFileIOInit { get; set; } = false;

    /// <summary>
    /// Enable Process events
    /// </summary>
    [JsonProperty("EnableProcess")]
    public bool EnableProcess { get; set; } = false;

    /// <summary>
    /// Enable Thread events
    /// </summary>
    [JsonProperty("EnableThread")]
    public bool EnableThread { get; set; } = false;

    /// <summary>
    /// Enable Image Load events
    /// </summary>
    [JsonProperty("EnableImageLoad")]
    public bool EnableImageLoad { get; set; } = false;

    /// <summary>
    /// Enable Process Counters events
    /// </summary>
    [JsonProperty("EnableProcessCounters")]
    public bool EnableProcessCounters { get; set; } = false;

    /// <summary>
    /// Enable Registry events
    /// </summary>
    [JsonProperty("EnableRegistry")]
    public bool EnableRegistry { get; set; } = false;

    /// <summary>
    /// Enable Network TCP/IP events
    /// </summary>
    [JsonProperty("EnableNetworkTCPIP")]
    public bool EnableNetworkTCPIP { get; set; } = false;

    /// <summary>
    /// Enable UDP events
    /// </summary>
    [JsonProperty("EnableUDP")]
    public bool EnableUDP { get; set; } = false;

    /// <summary>
    /// Enable Disk I/O events
    /// </summary>
    [JsonProperty("EnableDiskIO")]
    public bool EnableDiskIO { get; set; } = false;

    /// <summary>
    /// Enable Disk File I/O events
    /// </summary>
    [JsonProperty("EnableDiskFileIO")]
    public bool EnableDiskFileIO { get; set; } = false;

    /// <summary>
    /// Enable Disk I/O Init events
    /// </summary>
    [JsonProperty("EnableDiskIOInit")]
    public bool EnableDiskIOInit { get; set; } = false;

    /// <summary>
    /// Enable Virtual Alloc events
    /// </summary>
    [JsonProperty("EnableVirtualAlloc")]
    public bool EnableVirtualAlloc { get; set; } = false;

    /// <summary>
    /// Enable Memory Page Faults events
    /// </summary>
    [JsonProperty("EnableMemoryPageFaults")]
    public bool EnableMemoryPageFaults { get; set; } = false;

    /// <summary>
    /// Enable Memory Hard Faults events
    /// </summary>
    [JsonProperty("EnableMemoryHardFaults")]
    public bool EnableMemoryHardFaults { get; set; } = false;

    /// <summary>
    /// Enable Heap events
    /// </summary>
    [JsonProperty("EnableHeap")]
    public bool EnableHeap { get; set; } = false;

    /// <summary>
    /// Enable Pool events
    /// </summary>
    [JsonProperty("EnablePool")]
    public bool EnablePool { get; set; } = false;

    /// <summary>
    /// Enable Context Switch events
    /// </summary>
    [JsonProperty("EnableContextSwitch")]
    public bool EnableContextSwitch { get; set; } = false;

    /// <summary>
    /// Enable Dispatcher events
    /// </summary>
    [JsonProperty("EnableDispatcher")]
    public bool EnableDispatcher { get; set; } = false;

    /// <summary>
    /// Enable Profile events
    /// </summary>
    [JsonProperty("EnableProfile")]
    public bool EnableProfile { get; set; } = false;

    /// <summary>
    /// Enable System Call events
    /// </summary>
    [JsonProperty("EnableSystemCall")]
    public bool EnableSystemCall { get; set; } = false;

    /// <summary>
    /// Enable ALPC events (Local Procedure Call)
    /// </summary>
    [JsonProperty("EnableALPC")]
    public bool EnableALPC { get; set; } = false;

    /// <summary>
    /// Enable Driver events
    /// </summary>
    [JsonProperty("EnableDriver")]
    public bool EnableDriver { get; set; } = false;

    /// <summary>
    /// Enable DPC events (Deferred Procedure Call)
    /// </summary>
    [JsonProperty("EnableDPC")]
    public bool EnableDPC { get; set; } = false;

    /// <summary>
    /// Enable Interrupt events
    /// </summary>
    [JsonProperty("EnableInterrupt")]
    public bool EnableInterrupt { get; set; } = false;

    /// <summary>
    /// Enable ISR events (Interrupt Service Routine)
    /// </summary>
    [JsonProperty("EnableISR")]
    public bool EnableISR { get; set; } = false;

    /// <summary>
    /// Enable Split I/O events
    /// </summary>
    [JsonProperty("EnableSplitIO")]
    public bool EnableSplitIO { get; set; } = false;

    /// <summary>
    /// Enable Handle events
    /// </summary>
    [JsonProperty("EnableHandle")]
    public bool EnableHandle { get; set; } = false;

    /// <summary>
    /// Enable Object Manager events
    /// </summary>
    [JsonProperty("EnableObjectManager")]
    public bool EnableObjectManager { get; set; } = false;

    /// <summary>
    /// Enable Power events
    /// </summary>
    [JsonProperty("EnablePower")]
    public bool EnablePower { get; set; } = false;

    /// <summary>
    /// Enable Session events
    /// </summary>
    [JsonProperty("EnableSession")]
    public bool EnableSession { get; set; } = false;

    /// <summary>
    /// Enable Memory Compression events
    /// </summary>
    [JsonProperty("EnableMemoryCompression")]
    public bool EnableMemoryCompression { get; set; } = false;

    /// <summary>
    /// Enable Reference Set events
    /// </summary>
    [JsonProperty("EnableReferenceSet")]
    public bool EnableReferenceSet { get; set; } = false;

    /// <summary>
    /// Enable Perf Hash events
    /// </summary>
    [JsonProperty("EnablePerfHash")]
    public bool EnablePerfHash { get; set; } = false;

    /// <summary>
    /// Enable Kernel Queue events
    /// </summary>
    [JsonProperty("EnableKernelQueue")]
    public bool EnableKernelQueue { get; set; } = false;

    /// <summary>
    /// Enable WDF events (Windows Driver Foundation)
    /// </summary>
    [JsonProperty("EnableWDF")]
    public bool EnableWDF { get; set; } = false;

    /// <summary>
    /// Enable Job events
    /// </summary>
    [JsonProperty("EnableJob")]
    public bool EnableJob { get; set; } = false;

    /// <summary>
    /// Enable Debug Print events
    /// </summary>
    [JsonProperty("EnableDebugPrint")]
    public bool EnableDebugPrint { get; set; } = false;
}

/// <summary>
/// User-mode ETW provider configuration
/// </summary>
public class UserModeProviderConfig
{
    /// <summary>
    /// Enable .NET Runtime events
    /// </summary>
    [JsonProperty("EnableDotNetRuntime")]
    public bool EnableDotNetRuntime { get; set; } = false;

    /// <summary>
    /// Enable .NET Exception events
    /// </summary>
    [JsonProperty("EnableDotNetException")]
    public bool EnableDotNetException { get; set; } = false;

    /// <summary>
    /// Enable .NET GC events
    /// </summary>
    [JsonProperty("EnableDotNetGC")]
    public bool EnableDotNetGC { get; set; } = false;

    /// <summary>
    /// Enable .NET Loader events
    /// </summary>
    [JsonProperty("EnableDotNetLoader")]
    public bool EnableDotNetLoader { get; set; } = false;

    /// <summary>
    /// Enable .NET JIT events
    /// </summary>
    [JsonProperty("EnableDotNetJIT")]
    public bool EnableDotNetJIT { get; set; } = false;

    /// <summary>
    /// Enable .NET ThreadPool events
    /// </summary>
    [JsonProperty("EnableDotNetThreadPool")]
    public bool EnableDotNetThreadPool { get; set; } = false;

    /// <summary>
    /// Enable .NET Contention events
    /// </summary>
    [JsonProperty("EnableDotNetContention")]
    public bool EnableDotNetContention { get; set; } = false;

    /// <summary>
    /// Enable .NET Interop events
    /// </summary>
    [JsonProperty("EnableDotNetInterop")]
    public bool EnableDotNetInterop { get; set; } = false;

    /// <summary>
    /// Enable DNS Client events
    /// </summary>
    [JsonProperty("EnableDNSClient")]
    public bool EnableDNSClient { get; set; } = false;

    /// <summary>
    /// Enable WinHTTP events
    /// </summary>
    [JsonProperty("EnableWinHTTP")]
    public bool EnableWinHTTP { get; set; } = false;

    /// <summary>
    /// Enable WinINET events
    /// </summary>
    [JsonProperty("EnableWinINet")]
    public bool EnableWinINet { get; set; } = false;

    /// <summary>
    /// Enable TCPIP events
    /// </summary>
    [JsonProperty("EnableTCPIP")]
    public bool EnableTCPIP { get; set; } = false;

    /// <summary>
    /// Enable Winsock events
    /// </summary>
    [JsonProperty("EnableWinsock")]
    public bool EnableWinsock { get; set; } = false;

    /// <summary>
    /// Enable Network Profile events
    /// </summary>
    [JsonProperty("EnableNetworkProfile")]
    public bool EnableNetworkProfile { get; set; } = false;

    /// <summary>
    /// Enable NCM (Network Connectivity Manager) events
    /// </summary>
    [JsonProperty("EnableNCM")]
    public bool EnableNCM { get; set; } = false;

    /// <summary>
    /// Enable DHCP Client events
    /// </summary>
    [JsonProperty("EnableDHCPClient")]
    public bool EnableDHCPClient { get; set; } = false;

    /// <summary>
    /// Enable Group Policy events
    /// </summary>
    [JsonProperty("EnableGroupPolicy")]
    public bool EnableGroupPolicy { get; set; } = false;

    /// <summary>
    /// Enable Windows Update events
    /// </summary>
    [JsonProperty("EnableWindowsUpdate")]
    public bool EnableWindowsUpdate { get; set; } = false;

    /// <summary>
    /// Enable Windows Defender events
    /// </summary>
    [JsonProperty("EnableWindowsDefender")]
    public bool EnableWindowsDefender { get; set; } = false;

    /// <summary>
    /// Enable RDP events
    /// </summary>
    [JsonProperty("EnableRDP")]
    public bool EnableRDP { get; set; } = false;

    /// <summary>
    /// Enable LSASS events
    /// </summary>
    [JsonProperty("EnableLSASS")]
    public bool EnableLSASS { get; set; } = false;

    /// <summary>
    /// Enable WMI events
    /// </summary>
    [JsonProperty("EnableWMI")]
    public bool EnableWMI { get; set; } = false;

    /// <summary>
    /// Enable WER events
    /// </summary>
    [JsonProperty("EnableWER")]
    public bool EnableWER { get; set; } = false;

    /// <summary>
    /// Enable Application Error events
    /// </summary>
    [JsonProperty("EnableApplicationError")]
    public bool EnableApplicationError { get; set; } = false;

    /// <summary>
    /// Enable Shell Core events
    /// </summary>
    [JsonProperty("EnableShellCore")]
    public bool EnableShellCore { get; set; } = false;

    /// <summary>
    /// Enable User Process events
    /// </summary>
    [JsonProperty("EnableUserProcess")]
    public bool EnableUserProcess { get; set; } = false;

    /// <summary>
    /// Enable DXGI events
    /// </summary>
    [JsonProperty("EnableDXGI")]
    public bool EnableDXGI { get; set; } = false;

    /// <summary>
    /// Enable Direct3D events
    /// </summary>
    [JsonProperty("EnableDirect3D")]
    public bool EnableDirect3D { get; set; } = false;

    /// <summary>
    /// Enable DXGK Kernel events
    /// </summary>
    [JsonProperty("EnableDXGKernel")]
    public bool EnableDXGKernel { get; set; } = false;

    /// <summary>
    /// Enable DWM (Desktop Window Manager) events
    /// </summary>
    [JsonProperty("EnableDWM")]
    public bool EnableDWM { get; set; } = false;

    /// <summary>
    /// Enable Win32k events
    /// </summary>
    [JsonProperty("EnableWin32k")]
    public bool EnableWin32k { get; set; } = false;

    /// <summary>
    /// Enable MediaFoundation events
    /// </summary>
    [JsonProperty("EnableMediaFoundation")]
    public bool EnableMediaFoundation { get; set; } = false;

    /// <summary>
    /// Enable Audio events
    /// </summary>
    [JsonProperty("EnableAudio")]
    public bool EnableAudio { get; set; } = false;

    /// <summary>
    /// Enable Storage Spaces events
    /// </summary>
    [JsonProperty("EnableStorageSpace")]
    public bool EnableStorageSpace { get; set; } = false;

    /// <summary>
    /// Enable Volume Manager events
    /// </summary>
    [JsonProperty("EnableVolumeManager")]
    public bool EnableVolumeManager { get; set; } = false;

    /// <summary>
    /// Enable NTFS events
    /// </summary>
    [JsonProperty("EnableNTFS")]
    public bool EnableNTFS { get; set; } = false;

    /// <summary>
    /// Enable Partition Manager events
    /// </summary>
    [JsonProperty("EnablePartitionManager")]
    public bool EnablePartitionManager { get; set; } = false;

    /// <summary>
    /// Enable Storage Class events
    /// </summary>
    [JsonProperty("EnableStorageClass")]
    public bool EnableStorageClass { get; set; } = false;

    /// <summary>
    /// Enable Hyper-V events
    /// </summary>
    [JsonProperty("EnableHyperV")]
    public bool EnableHyperV { get; set; } = false;

    /// <summary>
    /// Enable Hyper-V Worker events
    /// </summary>
    [JsonProperty("EnableHyperVWorker")]
    public bool EnableHyperVWorker { get; set; } = false;

    /// <summary>
    /// Enable VMMS events
    /// </summary>
    [JsonProperty("EnableVMMS")]
    public bool EnableVMMS { get; set; } = false;

    /// <summary>
    /// Enable Container Manager events
    /// </summary>
    [JsonProperty("EnableContainerManager")]
    public bool EnableContainerManager { get; set; } = false;

    /// <summary>
    /// Enable Security Auditing events
    /// </summary>
    [JsonProperty("EnableSecurityAuditing")]
    public bool EnableSecurityAuditing { get; set; } = false;

    /// <summary>
    /// Enable Credential Manager events
    /// </summary>
    [JsonProperty("EnableCredentialManager")]
    public bool EnableCredentialManager { get; set; } = false;

    /// <summary>
    /// Enable BitLocker events
    /// </summary>
    [JsonProperty("EnableBitLocker")]
    public bool EnableBitLocker { get; set; } = false;

    /// <summary>
    /// Enable AppLocker events
    /// </summary>
    [JsonProperty("EnableAppLocker")]
    public bool EnableAppLocker { get; set; } = false;

    /// <summary>
    /// Enable Code Integrity events
    /// </summary>
    [JsonProperty("EnableCodeIntegrity")]
    public bool EnableCodeIntegrity { get; set; } = false;

    /// <summary>
    /// Enable IIS events
    /// </summary>
    [JsonProperty("EnableIIS")]
    public bool EnableIIS { get; set; } = false;

    /// <summary>
    /// Enable SQL Server events
    /// </summary>
    [JsonProperty("EnableSQLServer")]
    public bool EnableSQLServer { get; set; } = false;

    /// <summary>
    /// Enable PowerShell events
    /// </summary>
    [JsonProperty("EnablePowerShell")]
    public bool EnablePowerShell { get; set; } = false;

    /// <summary>
    /// Enable Task Scheduler events
    /// </summary>
    [JsonProperty("EnableTaskScheduler")]
    public bool EnableTaskScheduler { get; set; } = false;

    /// <summary>
    /// Enable Certificate Services events
    /// </summary>
    [JsonProperty("EnableCertificateServices")]
    public bool EnableCertificateServices { get; set; } = false;

    /// <summary>
    /// Enable Print Service events
    /// </summary>
    [JsonProperty("EnablePrintService")]
    public bool EnablePrintService { get; set; } = false;

    /// <summary>
    /// Enable Performance Counters events
    /// </summary>
    [JsonProperty("EnablePerformanceCounters")]
    public bool EnablePerformanceCounters { get; set; } = false;

    /// <summary>
    /// Enable Diagnostics events
    /// </summary>
    [JsonProperty("EnableDiagnostics")]
    public bool EnableDiagnostics { get; set; } = false;

    /// <summary>
    /// Enable Timer events
    /// </summary>
    [JsonProperty("EnableTimer")]
    public bool EnableTimer { get; set; } = false;

    /// <summary>
    /// Enable Wait Analysis events
    /// </summary>
    [JsonProperty("EnableWaitAnalysis")]
    public bool EnableWaitAnalysis { get; set; } = false;
}

/// <summary>
/// Event filtering configuration
/// </summary>
public class EventFilterConfig
{
    /// <summary>
    /// Enable event filtering
    /// </summary>
    [JsonProperty("EnableFiltering")]
    public bool EnableFiltering { get; set; } = true;

    /// <summary>
    /// List of processes to exclude
    /// </summary>
    [JsonProperty("ExcludedProcesses")]
    public List<string> ExcludedProcesses { get; set; } = new()
    {
        "JalnoLia.Agent.exe",
        "JalnoLia.Agent",
        "JalnoLia.Desktop.exe",
        "JalnoLia.Desktop"
    };

    /// <summary>
    /// List of path patterns to exclude
    /// </summary>
    [JsonProperty("ExcludedPathPatterns")]
    public List<string> ExcludedPathPatterns { get; set; } = new()
    {
        "\\JalnoLia\\",
        "\\Windows\\Prefetch\\",
        "\\Windows\\Temp\\"
    };

    /// <summary>
    /// List of processes to include (overrides exclusion if specified)
    /// </summary>
    [JsonProperty("IncludedProcesses")]
    public List<string> IncludedProcesses { get; set; } = new();

    /// <summary>
    /// Minimum event level to collect
    /// </summary>
    [JsonProperty("MinimumEventLevel")]
    public int MinimumEventLevel { get; set; } = 2;

    /// <summary>
    /// Enable noise event filtering
    /// </summary>
    [JsonProperty("ExcludeNoiseEvents")]
    public bool ExcludeNoiseEvents { get; set; } = true;

    /// <summary>
    /// Enable system process filtering
    /// </summary>
    [JsonProperty("ExcludeSystemProcesses")]
    public bool ExcludeSystemProcesses { get; set; } = true;
}
