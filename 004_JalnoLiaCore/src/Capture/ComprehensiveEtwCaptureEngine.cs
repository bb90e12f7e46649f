/*
 * Runs two Windows ETW trace sessions, one driven by kernel keywords and one by user-mode provider
 * GUIDs, and turns each trace record into a SystemEvent that is filtered and then raised through
 * EventCaptured. StartAsync builds the kernel keyword mask and the user-mode provider list from
 * the two config objects and attaches parser handlers. It then starts one background task per
 * session, whose blocking Source.Process call runs the handlers on that task's thread. Every
 * handler takes the same path: build the event, stamp its ETW level, run ShouldFilterEvent, count
 * it under _statsLock and raise it. StopAsync disposes the sessions to end those blocking loops,
 * waits a bounded time, logs the totals, then resets the counters and the cancellation source so
 * StartAsync can run again. GetStats, GetProviderStatus and GenerateMetaEvents report counters and
 * configured flags without touching the live sessions.
 */
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using Serilog;
using JalnoLia.Core.Configuration;
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Capture;

/// <summary>
/// Comprehensive ETW capture engine that captures ALL available kernel and user-mode events.
/// Designed to capture even the most obscure behaviors while using configurable filtering
/// to reduce volume based on system resources.
/// </summary>
public class ComprehensiveEtwCaptureEngine : ICaptureEngine, IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Kernel flags read at start by BuildKernelKeywords and SetupKernelEventHandlers, and read
    /// again whenever the count and status methods run, so a flag changed after StartAsync shows in
    /// reports but not in the running session.
    /// </summary>
    private readonly KernelProviderConfig _kernelConfig;
    /// <summary>
    /// User-mode flags; each selects one ProviderGuids entry that StartUserModeSessionAsync enables
    /// on the user-mode session.
    /// </summary>
    private readonly UserModeProviderConfig _userModeConfig;
    /// <summary>
    /// Filter settings read by ShouldFilterEvent for every record, from both processing threads.
    /// </summary>
    private readonly EventFilteringConfig _filterConfig;
    /// <summary>
    /// Its token is handed to both processing tasks; StopAsync cancels it and installs a new one,
    /// which is why the field is not readonly.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();

    /// <summary>
    /// Set by the start methods and set to null by StopAsync after disposal; disposing a session is
    /// what makes its blocking Process call return.
    /// </summary>
    private TraceEventSession? _kernelSession;
    private TraceEventSession? _userModeSession;
    /// <summary>
    /// Tasks running the blocking Source.Process calls. Each stays null when its session had
    /// nothing to enable, and StopAsync waits on each non-null task for at most five seconds.
    /// </summary>
    private Task? _kernelProcessingTask;
    private Task? _userModeProcessingTask;

    /// <summary>
    /// Number of events raised through EventCaptured, counted after filtering; written only in
    /// IncrementCounter under _statsLock and zeroed by StopAsync.
    /// </summary>
    private long _eventsProcessed;
    /// <summary>
    /// Number of records dropped by ShouldFilterEvent; it is bumped with Interlocked because
    /// filtering runs outside the lock on two threads at once.
    /// </summary>
    private long _eventsFiltered;
    /// <summary>
    /// Stamped by each StartAsync and returned by GetStats; it is MinValue until the first start
    /// and StopAsync leaves it unchanged.
    /// </summary>
    private DateTime _startedUtc = DateTime.MinValue;
    /// <summary>
    /// Guards the processed total, the per-category dictionary and the reset in StopAsync, since
    /// kernel and user-mode handlers run on separate threads.
    /// </summary>
    private readonly object _statsLock = new();
    /// <summary>
    /// Per-category tally keyed by the string a handler passes to IncrementCounter, such as
    /// FileSystem, ALPC or UserMode: plus a provider name; GenerateMetaEvents checks these keys
    /// against MapProviderToCounterCategory.
    /// </summary>
    private readonly Dictionary<string, long> _eventTypeCounters = new();

    /// <summary>
    /// Raised once per event that passes filtering, on whichever processing thread received the
    /// record, so a subscriber can be called from two threads at the same time.
    /// </summary>
    public event EventHandler<SystemEvent>? EventCaptured;
    /// <summary>
    /// Raised with a short text when start fails or a processing loop throws.
    /// </summary>
    public event EventHandler<string>? ErrorOccurred;

    public ComprehensiveEtwCaptureEngine(
        ILogger logger,
        KernelProviderConfig kernelConfig,
        UserModeProviderConfig userModeConfig,
        EventFilteringConfig filterConfig)
    {
        // Only stores its arguments; no session exists until StartAsync, and the configs are first
        // read there.
        _logger = logger;
        _kernelConfig = kernelConfig;
        _userModeConfig = userModeConfig;
        _filterConfig = filterConfig;
    }

    /// <summary>
    /// Takes a monitor configuration: each kernel and user-mode setting is copied to the engine's
    /// config property of the same name; the kernel FileIO, NetworkTCPIP and DiskIO switches take the
    /// Etw section's FileSystem, Network and Disk. Filtering keeps its defaults.
    /// </summary>
    public ComprehensiveEtwCaptureEngine(ILogger logger, MonitorConfiguration configuration)
        : this(logger, CopyByName(new KernelProviderConfig(), configuration.Etw),
              CopyByName(new UserModeProviderConfig(), configuration.Providers), new EventFilteringConfig())
    {
        // These run after the constructor chain, so they override whatever CopyByName put in these
        // three properties. For example, an Etw section with EnableFileSystem false leaves
        // EnableFileIO false even if that section also had an EnableFileIO property set to true.
        _kernelConfig.EnableFileIO = configuration.Etw.EnableFileSystem;
        _kernelConfig.EnableNetworkTCPIP = configuration.Etw.EnableNetwork;
        _kernelConfig.EnableDiskIO = configuration.Etw.EnableDisk;
    }

    /// <summary>
    /// Copies bool values by property name from any source object into target, matching names
    /// without regard to case. Only public writable bool properties of T are visited, and a source
    /// property is used only if it is also bool: target EnableRegistry takes source enableRegistry,
    /// while a source string of that name is ignored. Target properties with no match keep the
    /// values target already had. Target is returned so the call can sit inside the constructor
    /// chain.
    /// </summary>
    private static T CopyByName<T>(T target, object source)
    {
        foreach (var property in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(bool) && p.CanWrite))
        {
            var match = source.GetType().GetProperty(property.Name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            // A missing source property makes match null, and the null-conditional then compares
            // unequal to bool, so nothing is written for that name.
            if (match?.PropertyType == typeof(bool)) property.SetValue(target, match.GetValue(source));
        }
        return target;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        _logger.Information("=================================================================");
        _logger.Information("Starting Comprehensive ETW Capture Engine");
        _logger.Information("=================================================================");

        // Stamped before either session starts, so it holds the attempt time even when the start
        // then fails.
        _startedUtc = DateTime.UtcNow;

        // Kernel session first, then user-mode. If the user-mode step throws, the kernel session
        // is already running, and the general catch below disposes it.
        try
        {
            // Start kernel session
            await StartKernelSessionAsync(cancellationToken);

            // Start user-mode session
            await StartUserModeSessionAsync(cancellationToken);

            _logger.Information("=================================================================");
            _logger.Information("ETW Capture Engine started successfully");
            // Both counts come from the config flags, not from what the sessions enabled, so flags
            // with no keyword or no provider GUID still add to them.
            _logger.Information("Kernel providers: {KernelCount}", GetEnabledKernelProviderCount());
            _logger.Information("User-mode providers: {UserModeCount}", GetEnabledUserModeProviderCount());
            _logger.Information("=================================================================");

            await Task.CompletedTask;
        }
        catch (UnauthorizedAccessException)
        {
            // The message is logged, raised through ErrorOccurred and the exception rethrown, so a
            // caller sees both the event and the exception.
            _logger.Error("ETW capture requires Administrator privileges");
            ErrorOccurred?.Invoke(this, "Administrator privileges required");
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to start ETW capture");
            // Any other start failure is reported the same way and rethrown. A session already
            // created when the failure came is disposed, so it does not keep running.
            ErrorOccurred?.Invoke(this, $"Failed to start: {ex.Message}");
            // Either session may be null here when the failure came before it was created; both
            // fields are cleared so a later StopAsync does not dispose them a second time.
            _userModeSession?.Dispose();
            _userModeSession = null;
            _kernelSession?.Dispose();
            _kernelSession = null;
            throw;
        }
    }

    /// <summary>
    /// Starts the kernel ETW session with all enabled kernel providers.
    /// </summary>
    private async Task StartKernelSessionAsync(CancellationToken cancellationToken)
    {
        _logger.Information("-----------------------------------------------------------------");
        _logger.Information("KERNEL SESSION CONFIGURATION");
        _logger.Information("-----------------------------------------------------------------");

        // The session object is created before the keyword check, so it exists even when the
        // method returns early below; StopAsync and the start catch dispose it.
        _kernelSession = new TraceEventSession("JalnoLia_Kernel", TraceEventSessionOptions.Create);

        // Build kernel keyword combination
        var kernelKeywords = BuildKernelKeywords();

        // With no keyword bit there is nothing to trace: no handlers are attached and no
        // processing task starts, so _kernelProcessingTask stays null and StopAsync skips waiting
        // on it. This happens when the only flags on are ones without a keyword, such as Pool,
        // Profile or Handle.
        if (kernelKeywords == KernelTraceEventParser.Keywords.None)
        {
            _logger.Warning("No kernel providers enabled!");
            return;
        }

        // The keywords are logged as the flags enum text, for example FileIO, Process, Registry.
        _logger.Information("Enabling kernel providers with keywords: {Keywords}",
            kernelKeywords);

        // Enable kernel provider
        _kernelSession.EnableKernelProvider(kernelKeywords);

        // Set up event handlers
        SetupKernelEventHandlers();

        // Start processing in background
        _kernelProcessingTask = Task.Run(() => ProcessKernelEvents(_cancellationTokenSource.Token), cancellationToken);

        // Handlers were attached before the Task.Run above, so no record reaches the parser before
        // its subscribers exist. The token given to Task.Run only stops the task from being
        // scheduled if it is already cancelled; once running, the loop ends when the session is
        // disposed.
        _logger.Information("Kernel session started");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Starts the user-mode ETW session with all enabled user-mode providers.
    /// </summary>
    private async Task StartUserModeSessionAsync(CancellationToken cancellationToken)
    {
        _logger.Information("-----------------------------------------------------------------");
        _logger.Information("USER-MODE SESSION CONFIGURATION");
        _logger.Information("-----------------------------------------------------------------");

        // Counts only the providers this method enables. It decides whether handlers and a
        // processing task are set up, and it can differ from GetEnabledUserModeProviderCount,
        // which counts more flags.
        int enabledCount = 0;

        // Created before any provider is enabled; if every flag is off, the session stays assigned
        // without a processing task until StopAsync disposes it.
        _userModeSession = new TraceEventSession("JalnoLia_User", TraceEventSessionOptions.Create);

        // Enable .NET Runtime providers
        if (_userModeConfig.EnableDotNetRuntime)
        {
            // Every provider in this method is enabled at Verbose with all keyword bits set
            // (ulong.MaxValue), so it sends everything it emits. The blocks below repeat the same
            // pattern per flag, and only ShouldFilterEvent narrows the flow afterwards.
            _userModeSession.EnableProvider(ProviderGuids.DotNetRuntime,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: .NET Runtime");
            enabledCount++;
        }

        if (_userModeConfig.EnableDotNetException)
        {
            _userModeSession.EnableProvider(ProviderGuids.DotNetException,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: .NET Exceptions");
            enabledCount++;
        }

        if (_userModeConfig.EnableDotNetLoader)
        {
            _userModeSession.EnableProvider(ProviderGuids.DotNetLoader,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: .NET Loader");
            enabledCount++;
        }


        // Enable DNS Client
        if (_userModeConfig.EnableDNSClient)
        {
            _userModeSession.EnableProvider(ProviderGuids.DNSClient,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: DNS Client");
            enabledCount++;
        }

        // Enable WinHTTP Client
        if (_userModeConfig.EnableWinHTTP)
        {
            _userModeSession.EnableProvider(ProviderGuids.WinHTTP,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: WinHTTP");
            enabledCount++;
        }

        // Enable WinINet Client
        if (_userModeConfig.EnableWinINet)
        {
            _userModeSession.EnableProvider(ProviderGuids.WinINet,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: WinINet");
            enabledCount++;
        }

        // Enable TCP/IP Client
        if (_userModeConfig.EnableTCPIP)
        {
            _userModeSession.EnableProvider(ProviderGuids.TCPIP,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: TCP/IP");
            enabledCount++;
        }

        // Enable Winsock
        if (_userModeConfig.EnableWinsock)
        {
            _userModeSession.EnableProvider(ProviderGuids.Winsock,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Winsock");
            enabledCount++;
        }

        // Enable Group Policy
        if (_userModeConfig.EnableGroupPolicy)
        {
            _userModeSession.EnableProvider(ProviderGuids.GroupPolicy,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Group Policy");
            enabledCount++;
        }

        // Enable Windows Update
        if (_userModeConfig.EnableWindowsUpdate)
        {
            _userModeSession.EnableProvider(ProviderGuids.WindowsUpdate,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Windows Update");
            enabledCount++;
        }

        // Enable Windows Defender
        if (_userModeConfig.EnableWindowsDefender)
        {
            _userModeSession.EnableProvider(ProviderGuids.WindowsDefender,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Windows Defender");
            enabledCount++;
        }

        // Enable Remote Desktop
        if (_userModeConfig.EnableRDP)
        {
            _userModeSession.EnableProvider(ProviderGuids.RDP,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Remote Desktop");
            enabledCount++;
        }

        // Enable LSASS
        if (_userModeConfig.EnableLSASS)
        {
            _userModeSession.EnableProvider(ProviderGuids.LSASS,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: LSASS");
            enabledCount++;
        }

        // Enable WMI
        if (_userModeConfig.EnableWMI)
        {
            _userModeSession.EnableProvider(ProviderGuids.WMI,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: WMI");
            enabledCount++;
        }

        // Enable Windows Error Reporting
        if (_userModeConfig.EnableWER)
        {
            _userModeSession.EnableProvider(ProviderGuids.WER,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Windows Error Reporting");
            enabledCount++;
        }

        if (_userModeConfig.EnableApplicationError)
        {
            _userModeSession.EnableProvider(ProviderGuids.ApplicationError,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Application Errors");
            enabledCount++;
        }

        // Enable Shell Core
        if (_userModeConfig.EnableShellCore)
        {
            _userModeSession.EnableProvider(ProviderGuids.ShellCore,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Shell Core");
            enabledCount++;
        }

        // Enable DXGI
        if (_userModeConfig.EnableDXGI)
        {
            _userModeSession.EnableProvider(ProviderGuids.DXGI,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: DXGI");
            enabledCount++;
        }

        // Enable Direct3D
        if (_userModeConfig.EnableDirect3D)
        {
            _userModeSession.EnableProvider(ProviderGuids.Direct3D,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Direct3D");
            enabledCount++;
        }

        // Enable DXGKernel
        if (_userModeConfig.EnableDXGKernel)
        {
            _userModeSession.EnableProvider(ProviderGuids.DXGKernel,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: DirectX Kernel");
            enabledCount++;
        }

        // Enable DWM
        if (_userModeConfig.EnableDWM)
        {
            _userModeSession.EnableProvider(ProviderGuids.DWM,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Desktop Window Manager");
            enabledCount++;
        }

        // Enable Win32k
        if (_userModeConfig.EnableWin32k)
        {
            _userModeSession.EnableProvider(ProviderGuids.Win32k,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Win32k");
            enabledCount++;
        }

        // Enable Storage Spaces
        if (_userModeConfig.EnableStorageSpace)
        {
            _userModeSession.EnableProvider(ProviderGuids.StorageSpace,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Storage Spaces");
            enabledCount++;
        }

        // Enable Volume Manager
        if (_userModeConfig.EnableVolumeManager)
        {
            _userModeSession.EnableProvider(ProviderGuids.VolumeManager,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Volume Manager");
            enabledCount++;
        }

        // Enable NTFS
        if (_userModeConfig.EnableNTFS)
        {
            _userModeSession.EnableProvider(ProviderGuids.NTFS,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: NTFS");
            enabledCount++;
        }

        // Enable Hyper-V
        if (_userModeConfig.EnableHyperV)
        {
            _userModeSession.EnableProvider(ProviderGuids.HyperV,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Hyper-V");
            enabledCount++;
        }

        // Enable Hyper-V Worker
        if (_userModeConfig.EnableHyperVWorker)
        {
            _userModeSession.EnableProvider(ProviderGuids.HyperVWorker,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Hyper-V Worker");
            enabledCount++;
        }

        // Enable VMMS
        if (_userModeConfig.EnableVMMS)
        {
            _userModeSession.EnableProvider(ProviderGuids.VMMS,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Virtual Machine Management");
            enabledCount++;
        }

        // Enable Security Auditing
        if (_userModeConfig.EnableSecurityAuditing)
        {
            _userModeSession.EnableProvider(ProviderGuids.SecurityAuditing,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Security Auditing");
            enabledCount++;
        }

        // Enable Code Integrity
        if (_userModeConfig.EnableCodeIntegrity)
        {
            _userModeSession.EnableProvider(ProviderGuids.CodeIntegrity,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Code Integrity");
            enabledCount++;
        }

        // Enable AppLocker
        if (_userModeConfig.EnableAppLocker)
        {
            _userModeSession.EnableProvider(ProviderGuids.AppLocker,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: AppLocker");
            enabledCount++;
        }

        // Enable Firewall
        if (_userModeConfig.EnableFirewall)
        {
            _userModeSession.EnableProvider(ProviderGuids.Firewall,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Firewall");
            enabledCount++;
        }

        // Enable USB Device Stack
        if (_userModeConfig.EnableUSB)
        {
            _userModeSession.EnableProvider(ProviderGuids.USB,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: USB");
            enabledCount++;
        }

        // Enable WiFi/WLAN
        if (_userModeConfig.EnableWiFi)
        {
            _userModeSession.EnableProvider(ProviderGuids.WiFi,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: WiFi");
            enabledCount++;
        }

        // Enable Bluetooth
        if (_userModeConfig.EnableBluetooth)
        {
            _userModeSession.EnableProvider(ProviderGuids.Bluetooth,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Bluetooth");
            enabledCount++;
        }

        // Storage and StorageSpace are separate flags with separate GUIDs, so both can be enabled
        // at once.
        if (_userModeConfig.EnableStorage)
        {
            _userModeSession.EnableProvider(ProviderGuids.Storage,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Storage");
            enabledCount++;
        }

        // Enable IIS
        if (_userModeConfig.EnableIIS)
        {
            _userModeSession.EnableProvider(ProviderGuids.IIS,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: IIS");
            enabledCount++;
        }

        // Enable PowerShell
        if (_userModeConfig.EnablePowerShell)
        {
            _userModeSession.EnableProvider(ProviderGuids.PowerShell,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: PowerShell");
            enabledCount++;
        }

        // Enable Task Scheduler
        if (_userModeConfig.EnableTaskScheduler)
        {
            _userModeSession.EnableProvider(ProviderGuids.TaskScheduler,
                TraceEventLevel.Verbose, ulong.MaxValue);
            _logger.Information("✓ Enabled: Task Scheduler");
            enabledCount++;
        }

        // Zero means every flag above was off. Returning leaves _userModeProcessingTask null, and
        // the engine then captures kernel records only.
        if (enabledCount == 0)
        {
            _logger.Warning("No user-mode providers enabled");
            return;
        }

        // Set up event handlers
        SetupUserModeEventHandlers();

        // Start processing in background
        _userModeProcessingTask = Task.Run(() => ProcessUserModeEvents(_cancellationTokenSource.Token), cancellationToken);

        // The logged figure is the count of providers enabled in this method, not the config flag
        // count that StartAsync logs.
        _logger.Information("User-mode session started with {Count} providers", enabledCount);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds the kernel keyword combination based on enabled providers.
    /// </summary>
    private KernelTraceEventParser.Keywords BuildKernelKeywords()
    {
        // Keywords combine with bitwise OR, so two flags that map to one bit do no harm:
        // EnableNetworkTCPIP plus EnableUDP yields NetworkTCPIP once. As a further example,
        // FileIO, Process and Registry on gives FileIO | Process | Registry.
        KernelTraceEventParser.Keywords keywords = KernelTraceEventParser.Keywords.None;
        // Collected only for the log line at the end. Flags with no keyword add an entry here even
        // though they add no bit.
        var enabledProviders = new List<string>();

        // File I/O Keywords
        if (_kernelConfig.EnableFileIO)
        {
            keywords |= KernelTraceEventParser.Keywords.FileIO;
            enabledProviders.Add("FileIO");
        }

        if (_kernelConfig.EnableFileIOInit)
        {
            keywords |= KernelTraceEventParser.Keywords.FileIOInit;
            enabledProviders.Add("FileIOInit");
        }

        // Process Keywords
        if (_kernelConfig.EnableProcess)
        {
            keywords |= KernelTraceEventParser.Keywords.Process;
            enabledProviders.Add("Process");
        }

        if (_kernelConfig.EnableThread)
        {
            keywords |= KernelTraceEventParser.Keywords.Thread;
            enabledProviders.Add("Thread");
        }

        if (_kernelConfig.EnableImageLoad)
        {
            keywords |= KernelTraceEventParser.Keywords.ImageLoad;
            enabledProviders.Add("ImageLoad");
        }

        if (_kernelConfig.EnableProcessCounters)
        {
            keywords |= KernelTraceEventParser.Keywords.ProcessCounters;
            enabledProviders.Add("ProcessCounters");
        }

        // Registry Keywords
        if (_kernelConfig.EnableRegistry)
        {
            keywords |= KernelTraceEventParser.Keywords.Registry;
            enabledProviders.Add("Registry");
        }

        // Network Keywords
        if (_kernelConfig.EnableNetworkTCPIP)
        {
            keywords |= KernelTraceEventParser.Keywords.NetworkTCPIP;
            enabledProviders.Add("NetworkTCPIP");
        }

        if (_kernelConfig.EnableUDP)
        {
            keywords |= KernelTraceEventParser.Keywords.NetworkTCPIP; // UDP included in NetworkTCPIP
            enabledProviders.Add("UDP");
        }

        // Disk Keywords
        if (_kernelConfig.EnableDiskIO)
        {
            keywords |= KernelTraceEventParser.Keywords.DiskIO;
            // The warning marker is only part of the logged name; it has no effect on the keyword.
            enabledProviders.Add("DiskIO ⚠️HIGH_VOLUME");
        }

        if (_kernelConfig.EnableDiskFileIO)
        {
            keywords |= KernelTraceEventParser.Keywords.DiskFileIO;
            enabledProviders.Add("DiskFileIO");
        }

        if (_kernelConfig.EnableDiskIOInit)
        {
            keywords |= KernelTraceEventParser.Keywords.DiskIOInit;
            enabledProviders.Add("DiskIOInit");
        }

        // Memory Keywords
        if (_kernelConfig.EnableVirtualAlloc)
        {
            keywords |= KernelTraceEventParser.Keywords.VirtualAlloc;
            enabledProviders.Add("VirtualAlloc");
        }

        if (_kernelConfig.EnableMemoryPageFaults)
        {
            // Page faults use the broad Memory keyword, while hard faults below have a keyword of
            // their own.
            keywords |= KernelTraceEventParser.Keywords.Memory;
            enabledProviders.Add("MemoryPageFaults ⚠️HIGH_VOLUME");
        }

        if (_kernelConfig.EnableMemoryHardFaults)
        {
            keywords |= KernelTraceEventParser.Keywords.MemoryHardFaults;
            enabledProviders.Add("MemoryHardFaults");
        }

        // Pool and Heap are GUID-based providers, not configurable via kernel keywords
        if (_kernelConfig.EnablePool)
        {
            // Flags handled in this style add a log entry but no bit. If they are the only ones
            // on, the result stays None and the kernel session does no tracing.
            enabledProviders.Add("Pool (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnableHeap)
        {
            enabledProviders.Add("Heap ⚠️⚠️EXTREME_VOLUME (no kernel keyword — requires GUID provider)");
        }

        // Scheduling Keywords
        if (_kernelConfig.EnableContextSwitch)
        {
            keywords |= KernelTraceEventParser.Keywords.ContextSwitch;
            enabledProviders.Add("ContextSwitch ⚠️⚠️VERY_HIGH_VOLUME");
        }

        if (_kernelConfig.EnableDispatcher)
        {
            keywords |= KernelTraceEventParser.Keywords.Dispatcher;
            enabledProviders.Add("Dispatcher ⚠️HIGH_VOLUME");
        }

        if (_kernelConfig.EnableProfile)
        {
            // Profile events require the NT Kernel Logger session, so they are skipped here.
            _logger.Warning("Profile keyword skipped - requires NT Kernel Logger session");
        }

        // Other Keywords
        if (_kernelConfig.EnableSystemCall)
        {
            keywords |= KernelTraceEventParser.Keywords.SystemCall;
            enabledProviders.Add("SystemCall ⚠️⚠️⚠️EXTREME_VOLUME");
        }

        if (_kernelConfig.EnableALPC)
        {
            keywords |= KernelTraceEventParser.Keywords.AdvancedLocalProcedureCalls;
            enabledProviders.Add("ALPC");
        }

        if (_kernelConfig.EnableDriver)
        {
            keywords |= KernelTraceEventParser.Keywords.Driver;
            enabledProviders.Add("Driver");
        }

        if (_kernelConfig.EnableDPC)
        {
            keywords |= KernelTraceEventParser.Keywords.DeferedProcedureCalls;
            enabledProviders.Add("DPC");
        }

        if (_kernelConfig.EnableInterrupt)
        {
            keywords |= KernelTraceEventParser.Keywords.Interrupt;
            enabledProviders.Add("Interrupt");
        }

        if (_kernelConfig.EnableISR)
        {
            // ISR and Interrupt share one bit, in the same way that UDP shares the TCP/IP bit
            // above.
            keywords |= KernelTraceEventParser.Keywords.Interrupt; // ISR included in Interrupt keyword
            enabledProviders.Add("ISR");
        }

        if (_kernelConfig.EnableSplitIO)
        {
            keywords |= KernelTraceEventParser.Keywords.SplitIO;
            enabledProviders.Add("SplitIO");
        }

        if (_kernelConfig.EnableHandle)
        {
            // Handle events require the NT Kernel Logger session, so they are skipped here.
            _logger.Warning("Handle keyword skipped - requires NT Kernel Logger session (via OS dependency)");
        }

        // Additional GUID-based providers (not configurable via kernel keywords)
        if (_kernelConfig.EnableObjectManager)
        {
            enabledProviders.Add("ObjectManager (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnablePower)
        {
            enabledProviders.Add("Power (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnableSession)
        {
            enabledProviders.Add("Session (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnableReferenceSet)
        {
            // ReferenceSet events require the NT Kernel Logger session.
            _logger.Warning("ReferenceSet keyword skipped - requires NT Kernel Logger session");
        }

        if (_kernelConfig.EnableJob)
        {
            enabledProviders.Add("Job (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnableDebugPrint)
        {
            enabledProviders.Add("DebugPrint (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnableMemoryCompression)
        {
            enabledProviders.Add("MemoryCompression (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnablePerfHash)
        {
            enabledProviders.Add("PerfHash (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnableKernelQueue)
        {
            enabledProviders.Add("KernelQueue (no kernel keyword — requires GUID provider)");
        }

        if (_kernelConfig.EnableWDF)
        {
            enabledProviders.Add("WDF (no kernel keyword — requires GUID provider)");
        }

        _logger.Information("Enabled kernel providers: {Providers}", string.Join(", ", enabledProviders));

        // Returns None when no flag contributed a bit; StartKernelSessionAsync checks for exactly
        // that value.
        return keywords;
    }

    /// <summary>
    /// Sets up event handlers for kernel events.
    /// </summary>
    private void SetupKernelEventHandlers()
    {
        // StartKernelSessionAsync always sets the session before calling, so this guard only
        // matters if the method is reached some other way.
        if (_kernelSession == null) return;

        // The Kernel parser raises typed callbacks. Each lambda below fixes an operation label, so
        // one handler method serves several kinds of record.
        var kernelParser = _kernelSession.Source.Kernel;

        // File I/O Events
        if (_kernelConfig.EnableFileIO || _kernelConfig.EnableFileIOInit)
        {
            // The same twelve file callbacks are attached whether FileIO, FileIOInit or both are
            // on, and all of them are counted under FileSystem.
            kernelParser.FileIOCreate += (FileIOCreateTraceData data) => HandleFileEvent("Create", data);
            kernelParser.FileIOWrite += (FileIOReadWriteTraceData data) => HandleFileEvent("Write", data);
            kernelParser.FileIORead += (FileIOReadWriteTraceData data) => HandleFileEvent("Read", data);
            kernelParser.FileIODelete += (FileIOInfoTraceData data) => HandleFileEvent("Delete", data);
            kernelParser.FileIORename += (FileIOInfoTraceData data) => HandleFileEvent("Rename", data);
            kernelParser.FileIOFileCreate += (FileIONameTraceData data) => HandleFileEvent("FileCreate", data);
            kernelParser.FileIOFileDelete += (FileIONameTraceData data) => HandleFileEvent("FileDelete", data);
            kernelParser.FileIOFileRundown += (FileIONameTraceData data) => HandleFileEvent("FileRundown", data);
            kernelParser.FileIODirEnum += (FileIODirEnumTraceData data) => HandleFileEvent("DirEnum", data);
            kernelParser.FileIOQueryInfo += (FileIOInfoTraceData data) => HandleFileEvent("QueryInfo", data);
            kernelParser.FileIOSetInfo += (FileIOInfoTraceData data) => HandleFileEvent("SetInfo", data);
            kernelParser.FileIOName += (FileIONameTraceData data) => HandleFileEvent("Name", data);
            _logger.Debug("File I/O event handlers registered");
        }

        // Registry Events
        if (_kernelConfig.EnableRegistry)
        {
            kernelParser.RegistryCreate += (RegistryTraceData data) => HandleRegistryEvent("Create", data);
            kernelParser.RegistryOpen += (RegistryTraceData data) => HandleRegistryEvent("Open", data);
            kernelParser.RegistryDelete += (RegistryTraceData data) => HandleRegistryEvent("Delete", data);
            kernelParser.RegistrySetValue += (RegistryTraceData data) => HandleRegistryEvent("SetValue", data);
            kernelParser.RegistryQueryValue += (RegistryTraceData data) => HandleRegistryEvent("QueryValue", data);
            kernelParser.RegistryEnumerateKey += (RegistryTraceData data) => HandleRegistryEvent("EnumerateKey", data);
            kernelParser.RegistryEnumerateValueKey += (RegistryTraceData data) => HandleRegistryEvent("EnumerateValueKey", data);
            kernelParser.RegistryFlush += (RegistryTraceData data) => HandleRegistryEvent("Flush", data);
            kernelParser.RegistryKCBCreate += (RegistryTraceData data) => HandleRegistryEvent("KCBCreate", data);
            kernelParser.RegistryKCBDelete += (RegistryTraceData data) => HandleRegistryEvent("KCBDelete", data);
            _logger.Debug("Registry event handlers registered");
        }

        // Process Events
        if (_kernelConfig.EnableProcess)
        {
            // DCStart and DCStop are the rundown records for processes that already exist when the
            // trace starts or ends, so live processes appear without having been started during
            // capture.
            kernelParser.ProcessStart += (ProcessTraceData data) => HandleProcessEvent("Start", data);
            kernelParser.ProcessStop += (ProcessTraceData data) => HandleProcessEvent("Stop", data);
            kernelParser.ProcessDCStart += (ProcessTraceData data) => HandleProcessEvent("DCStart", data);
            kernelParser.ProcessDCStop += (ProcessTraceData data) => HandleProcessEvent("DCStop", data);
            _logger.Debug("Process event handlers registered");
        }

        // Thread Events
        if (_kernelConfig.EnableThread)
        {
            kernelParser.ThreadStart += (ThreadTraceData data) => HandleThreadEvent("Start", data);
            kernelParser.ThreadStop += (ThreadTraceData data) => HandleThreadEvent("Stop", data);
            kernelParser.ThreadDCStart += (ThreadTraceData data) => HandleThreadEvent("DCStart", data);
            kernelParser.ThreadDCStop += (ThreadTraceData data) => HandleThreadEvent("DCStop", data);
            _logger.Debug("Thread event handlers registered");
        }

        // Image Load Events
        if (_kernelConfig.EnableImageLoad)
        {
            kernelParser.ImageLoad += (ImageLoadTraceData data) => HandleImageLoadEvent("Load", data);
            kernelParser.ImageUnload += (ImageLoadTraceData data) => HandleImageLoadEvent("Unload", data);
            kernelParser.ImageDCStart += (ImageLoadTraceData data) => HandleImageLoadEvent("DCStart", data);
            kernelParser.ImageDCStop += (ImageLoadTraceData data) => HandleImageLoadEvent("DCStop", data);
            _logger.Debug("Image Load event handlers registered");
        }

        // Network Events
        if (_kernelConfig.EnableNetworkTCPIP)
        {
            // TCP records carry addresses and ports that HandleNetworkEvent reads by payload name;
            // connect and accept use the connect data type, and the others use the plain or send
            // types.
            kernelParser.TcpIpConnect += (TcpIpConnectTraceData data) => HandleNetworkEvent("TcpConnect", data);
            kernelParser.TcpIpDisconnect += (TcpIpTraceData data) => HandleNetworkEvent("TcpDisconnect", data);
            kernelParser.TcpIpSend += (TcpIpSendTraceData data) => HandleNetworkEvent("TcpSend", data);
            kernelParser.TcpIpRecv += (TcpIpTraceData data) => HandleNetworkEvent("TcpRecv", data);
            kernelParser.TcpIpAccept += (TcpIpConnectTraceData data) => HandleNetworkEvent("TcpAccept", data);
            kernelParser.TcpIpReconnect += (TcpIpTraceData data) => HandleNetworkEvent("TcpReconnect", data);
            kernelParser.TcpIpRetransmit += (TcpIpTraceData data) => HandleNetworkEvent("TcpRetransmit", data);
            _logger.Debug("Network event handlers registered");
        }

        // UDP rides on the TCP/IP keyword, so its handlers are attached whether or not
        // EnableNetworkTCPIP is on.
        if (_kernelConfig.EnableUDP)
        {
            kernelParser.UdpIpSend += (UdpIpTraceData data) => HandleNetworkEvent("UdpSend", data);
            kernelParser.UdpIpRecv += (UdpIpTraceData data) => HandleNetworkEvent("UdpRecv", data);
        }

        if (_kernelConfig.EnableDiskIO)
        {
            kernelParser.DiskIORead += (DiskIOTraceData data) => HandleDiskEvent("Read", data);
            kernelParser.DiskIOWrite += (DiskIOTraceData data) => HandleDiskEvent("Write", data);
            kernelParser.DiskIOFlushBuffers += (DiskIOFlushBuffersTraceData data) => HandleDiskEvent("FlushBuffers", data);
            _logger.Debug("Disk I/O event handlers registered");
        }

        // Hard faults and virtual allocations both go to HandleMemoryEvent, told apart only by the
        // label.
        if (_kernelConfig.EnableMemoryHardFaults)
        {
            kernelParser.MemoryHardFault += (MemoryHardFaultTraceData data) => HandleMemoryEvent("HardFault", data);
        }

        if (_kernelConfig.EnableVirtualAlloc)
        {
            kernelParser.VirtualMemAlloc += (VirtualAllocTraceData data) => HandleMemoryEvent("VirtualAlloc", data);
            kernelParser.VirtualMemFree += (VirtualAllocTraceData data) => HandleMemoryEvent("VirtualFree", data);
        }

        // Context Switch Events
        if (_kernelConfig.EnableContextSwitch)
        {
            // Each switch becomes one event, so volume follows the machine's scheduling rate.
            kernelParser.ThreadCSwitch += (CSwitchTraceData data) => HandleContextSwitchEvent(data);
            _logger.Warning("Context Switch events enabled - expect VERY HIGH volume");
        }

        // Fallback: ALPC, DPC, ISR, Driver, SplitIO, Pool, SystemCall and Dispatcher events have no dedicated
        // TraceEvent handler — subscribe once to the generic All event and dispatch
        // TaskName prefixes appropriately. Only wired when at least one of those
        // keywords is enabled so we don't materialize TraceEvent for every kernel
        // event when none of those features were requested.
        if (_kernelConfig.EnableALPC || _kernelConfig.EnableDPC || _kernelConfig.EnableInterrupt ||
            _kernelConfig.EnableISR || _kernelConfig.EnableDriver || _kernelConfig.EnableSplitIO ||
            _kernelConfig.EnablePool || _kernelConfig.EnableSystemCall || _kernelConfig.EnableDispatcher)
        {
            // All fires for every kernel record, including those already sent to the typed
            // handlers above; HandleUnclassifiedKernelEvent drops those by TaskName.
            kernelParser.All += (TraceEvent data) => HandleUnclassifiedKernelEvent(data);
            _logger.Debug("Fallback kernel event handler registered for ALPC/DPC/Interrupt/Driver/SplitIO/Pool/SystemCall/Dispatcher");
        }
    }

    /// <summary>
    /// Kernel event task names that already have a dedicated typed handler above.
    /// The fallback catch-all subscribes to parser.All and dispatches any TaskName
    /// not in this set, so the user actually sees the events they enabled in
    /// KernelProviderConfig (ALPC, DPC, Interrupt, ISR, Driver, SplitIO, Pool, etc.).
    /// </summary>
    private static readonly HashSet<string> HandledKernelTasks = new(StringComparer.OrdinalIgnoreCase)
    {
        "FileIO", "Registry", "Process", "Thread", "Image",
        "TcpIp", "UdpIp", "DiskIO", "VirtualMem", "PageFault",
        "MemoryHardFault", "CSwitch", "ThreadCSwitch"
    };

    /// <summary>
    /// Sets up event handlers for user-mode events.
    /// </summary>
    private void SetupUserModeEventHandlers()
    {
        // One Dynamic.All callback serves every provider enabled on this session, so a record's
        // source is known only from its ProviderName.
        if (_userModeSession == null) return;

        // Subscribe to all dynamic events for user-mode providers
        _userModeSession.Source.Dynamic.All += (TraceEvent data) => HandleUserModeEvent(data);
        _logger.Debug("User-mode generic event handler registered");
    }

    // Event Handlers
    private void HandleFileEvent(string operation, TraceEvent data)
    {
        // Same path as every typed handler: build, stamp level, filter, count, raise. The try
        // covers the whole path, so a payload error or a throwing EventCaptured subscriber is
        // logged and the Process loop goes on to the next record.
        try
        {
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.FileSystem,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = "Kernel:FileIO",
                Operation = operation,
                Path = GetFilePathFromEvent(data),
                Result = GetResultFromEvent(data),
                Details = $"{operation} operation"
            };
            // Must run before ShouldFilterEvent, which reads the stored level; without it the
            // level check would fall back to the Result text.
            AttachEventLevel(evt, data);

            // Filtered records return before IncrementCounter, so the counters cover only events
            // that were raised.
            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("FileSystem");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling file event");
        }
    }

    private void HandleRegistryEvent(string operation, TraceEvent data)
    {
        try
        {
            // The key path comes from the KeyName payload and may be null when that field is
            // absent; a null Path skips the path-pattern filter.
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Registry,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = "Kernel:Registry",
                Operation = operation,
                Path = GetRegistryPathFromEvent(data),
                Result = GetResultFromEvent(data)
            };
            AttachEventLevel(evt, data);
            // The value written travels in the metadata, where the security detectors read it.
            if (SafePayloadString(data, "ValueName") is { } valueName) evt.Metadata["ValueName"] = valueName;
            // Each value is added only when the payload field exists, so a missing field leaves
            // the key absent rather than holding an empty string.
            if (SafePayloadString(data, "ValueData") is { } valueData) evt.Metadata["ValueData"] = valueData;

            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("Registry");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling registry event");
        }
    }

    private void HandleProcessEvent(string operation, TraceEvent data)
    {
        // GetProcessImagePathFromEvent falls back to the command line when ImageFileName is
        // absent, so Path can hold a full command line while CommandLine is stored separately
        // below.
        try
        {
            // Extract process details
            string? imagePath = GetProcessImagePathFromEvent(data);
            string? commandLine = GetCommandLineFromEvent(data);

            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Process,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = "Kernel:Process",
                Operation = operation,
                Path = imagePath,
                Result = "SUCCESS",
                Metadata = new Dictionary<string, string>()
            };
            AttachEventLevel(evt, data);

            // Store command line in metadata if available
            if (!string.IsNullOrEmpty(commandLine))
                evt.Metadata["CommandLine"] = commandLine;

            // Store image path in metadata
            if (!string.IsNullOrEmpty(imagePath))
                evt.Metadata["ImagePath"] = imagePath;

            // ParentID exists only on the typed ProcessTraceData; a record of any other type gets
            // no ParentProcessId key.
            if (data is ProcessTraceData process)
                evt.Metadata["ParentProcessId"] = process.ParentID.ToString();

            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("Process");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling process event");
        }
    }

    private void HandleThreadEvent(string operation, TraceEvent data)
    {
        try
        {
            // Thread records use Type Process with an Operation such as ThreadStart or
            // ThreadDCStop, so consumers tell them apart by Operation or ProviderName, and they
            // count under Thread.
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Process,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = "Kernel:Thread",
                Operation = $"Thread{operation}",
                Result = "SUCCESS"
            };
            AttachEventLevel(evt, data);

            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("Thread");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling thread event");
        }
    }

    private void HandleImageLoadEvent(string operation, TraceEvent data)
    {
        try
        {
            // Operation becomes ImageLoad, ImageUnload, ImageDCStart or ImageDCStop; Path is the
            // FileName payload, or ImageName when FileName is missing.
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Process,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = "Kernel:ImageLoad",
                Operation = $"Image{operation}",
                Path = GetImagePathFromEvent(data),
                Result = "SUCCESS"
            };
            AttachEventLevel(evt, data);

            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("ImageLoad");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling image load event");
        }
    }

    private void HandleNetworkEvent(string operation, TraceEvent data)
    {
        try
        {
            // The provider comes from the label: UdpSend and UdpRecv become Kernel:UDP, and every
            // Tcp label becomes Kernel:TCP. Addresses are the payload values' ToString text, and
            // ports pass through Convert.ToInt32, becoming null when absent or not convertible.
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Network,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = operation.StartsWith("Udp") ? "Kernel:UDP" : "Kernel:TCP",
                Operation = operation,
                SourceIP = SafePayloadString(data, "saddr"),
                SourcePort = SafePayloadInt(data, "sport"),
                DestinationIP = SafePayloadString(data, "daddr"),
                DestinationPort = SafePayloadInt(data, "dport"),
                Result = "SUCCESS",
                Metadata = new Dictionary<string, string>()
            };
            AttachEventLevel(evt, data);

            // The size payload moves to metadata as text; a 1460-byte send gives TransferSize
            // 1460, and a record with no size field gets no key.
            var size = SafePayloadInt(data, "size");
            if (size != null)
                evt.Metadata["TransferSize"] = size.Value.ToString();

            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("Network");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling network event");
        }
    }

    private void HandleDiskEvent(string operation, TraceEvent data)
    {
        try
        {
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Disk,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = "Kernel:DiskIO",
                Operation = operation,
                Result = "SUCCESS",
                Metadata = new Dictionary<string, string>()
            };
            AttachEventLevel(evt, data);

            // DiskNumber and TransferSize are stored only when their payload converts to int; a
            // missing or oversized value leaves the key out.
            var diskNumber = SafePayloadInt(data, "DiskNumber");
            if (diskNumber != null)
                evt.Metadata["DiskNumber"] = diskNumber.Value.ToString();

            var transferSize = SafePayloadInt(data, "TransferSize");
            if (transferSize != null)
                evt.Metadata["TransferSize"] = transferSize.Value.ToString();

            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("Disk");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling disk event");
        }
    }

    private void HandleMemoryEvent(string operation, TraceEvent data)
    {
        try
        {
            // No payload field is read; only the label distinguishes HardFault, VirtualAlloc and
            // VirtualFree, and all three count under Memory.
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Memory,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = "Kernel:Memory",
                Operation = operation,
                Result = "SUCCESS"
            };
            AttachEventLevel(evt, data);

            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("Memory");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling memory event");
        }
    }

    private void HandleContextSwitchEvent(TraceEvent data)
    {
        try
        {
            // Every switch has the same Operation and counts under ContextSwitch, the category
            // MapProviderToCounterCategory also gives for Dispatcher.
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.ContextSwitch,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = "Kernel:ContextSwitch",
                Operation = "ContextSwitch",
                Result = "SUCCESS"
            };
            AttachEventLevel(evt, data);

            if (ShouldFilterEvent(evt)) return;

            IncrementCounter("ContextSwitch");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling context switch event");
        }
    }

    /// <summary>
    /// Fallback handler for kernel events whose TaskName doesn't have a typed
    /// handler (ALPC, DPC, Interrupt, ISR, Driver, SplitIO, Pool, etc.). Extracts
    /// a coarse category from the TaskName prefix and emits a generic event so
    /// the user at least sees these events when they enabled the matching keyword.
    /// </summary>
    private void HandleUnclassifiedKernelEvent(TraceEvent data)
    {
        try
        {
            // Records without a TaskName are dropped here without being counted or filtered.
            var taskName = data.TaskName;
            if (string.IsNullOrEmpty(taskName)) return;

            // Skip tasks already handled by a dedicated method above.
            if (HandledKernelTasks.Contains(taskName)) return;

            // Map the TaskName to a friendly category & provider name.
            string category;
            string provider;
            // Tests run in this order, case-insensitively, and the first substring match wins; for
            // example, a TaskName containing Interrupt maps to Interrupt, and one containing DPC
            // maps to DPC before the ISR test is reached.
            if (taskName.Contains("ALPC", StringComparison.OrdinalIgnoreCase))
            {
                category = "ALPC";
                provider = "Kernel:ALPC";
            }
            else if (taskName.Contains("DPC", StringComparison.OrdinalIgnoreCase)
                  || taskName.Contains("DeferredProcedure", StringComparison.OrdinalIgnoreCase))
            {
                category = "DPC";
                provider = "Kernel:DPC";
            }
            else if (taskName.Contains("ISR", StringComparison.OrdinalIgnoreCase)
                  || taskName.Contains("Interrupt", StringComparison.OrdinalIgnoreCase))
            {
                category = "Interrupt";  // ISR events flow through Interrupt keyword
                provider = "Kernel:Interrupt";
            }
            else if (taskName.Contains("Driver", StringComparison.OrdinalIgnoreCase))
            {
                category = "Driver";
                provider = "Kernel:Driver";
            }
            else if (taskName.Contains("SplitIo", StringComparison.OrdinalIgnoreCase))
            {
                category = "SplitIO";
                provider = "Kernel:SplitIO";
            }
            else if (taskName.Contains("Pool", StringComparison.OrdinalIgnoreCase))
            {
                category = "Pool";
                provider = "Kernel:Pool";
            }
            else
            {
                // Generic catch-all so the user at least sees the events they
                // asked for, even if we don't recognise the category yet.
                category = $"Kernel:{taskName}";
                // Category and provider both become Kernel: plus the task name, so a TaskName such
                // as PerfInfo counts under Kernel:PerfInfo, a key MapProviderToCounterCategory
                // never returns.
                provider = $"Kernel:{taskName}";
            }

            // Operation uses EventName and falls back to the TaskName; OpcodeName is stored as an
            // empty string when null, so this metadata holds no null values.
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Unknown,
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = provider,
                Operation = data.EventName ?? taskName,
                Details = $"{category}: {data.EventName}",
                Result = "SUCCESS",
                Metadata = new Dictionary<string, string>
                {
                    ["KernelCategory"] = category,
                    ["TaskName"] = taskName,
                    ["OpcodeName"] = data.OpcodeName ?? ""
                }
            };
            AttachEventLevel(evt, data);

            if (ShouldFilterEvent(evt)) return;

            // For the named cases the category equals the string MapProviderToCounterCategory
            // returns, which lets GenerateMetaEvents see ALPC, DPC, Interrupt, Driver, SplitIO and
            // Pool as having fired.
            IncrementCounter(category);
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            // TaskName is read again here for the log, so the message names the task even when the
            // failure came later in the method.
            _logger.Warning(ex, "Error handling unclassified kernel event: {Task}", data.TaskName);
        }
    }

    private void HandleUserModeEvent(TraceEvent data)
    {
        try
        {
            // Every user-mode record gets Type Unknown; its source is kept only in ProviderName as
            // UserMode: followed by the ETW provider name, or Unknown when none is supplied.
            var evt = new SystemEvent
            {
                Timestamp = data.TimeStamp,
                Type = EventType.Unknown, // User-mode events are more generic
                ProcessId = data.ProcessID,
                ThreadId = data.ThreadID,
                ProcessName = data.ProcessName,
                ProviderName = $"UserMode:{data.ProviderName ?? "Unknown"}",
                Operation = data.EventName,
                Result = "SUCCESS",
                Details = $"Provider: {data.ProviderName}"
            };
            AttachEventLevel(evt, data);

            if (ShouldFilterEvent(evt)) return;

            // One counter per provider. MapProviderToCounterCategory returns none of these keys,
            // so user-mode providers take no part in the coverage check.
            IncrementCounter($"UserMode:{data.ProviderName}");
            EventCaptured?.Invoke(this, evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error handling user-mode event");
        }
    }

    /// <summary>
    /// Determines if an event should be filtered out based on filtering configuration.
    /// </summary>
    private bool ShouldFilterEvent(SystemEvent evt)
    {
        // Always let our own meta-observability events through — filtering them
        // defeats the entire purpose of emitting them in the first place.
        if (string.Equals(evt.ProviderName, "JalnoLia.Meta", StringComparison.OrdinalIgnoreCase))
            return false;

        // With filtering off nothing is dropped and the filtered total stays unchanged. The checks
        // below run in order, and the first hit counts one filtered record and returns, so a
        // record matching several rules adds one.
        if (!_filterConfig.EnableFiltering)
            return false;

        // Level-based filter — drop events more verbose than MinimumEventLevel.
        // EventLevel: 1=Critical, 2=Error, 3=Warning, 4=Information, 5=Verbose
        // A MinimumEventLevel of 5 = nothing filtered on level.
        int minLevel = _filterConfig.MinimumEventLevel;
        // Any value outside 1 to 5, such as 0, turns the level check off. Worked case: with
        // MinimumEventLevel 3, a Verbose record (5) and an Informational record (4) are dropped,
        // Warning (3) is kept, and a LogAlways record (0) always passes.
        if (minLevel >= 1 && minLevel <= 5)
        {
            int eventLevel = GetEventLevel(evt);
            if (eventLevel > minLevel)
            {
                Interlocked.Increment(ref _eventsFiltered);
                return true;
            }
        }

        // Check excluded processes
        if (_filterConfig.ExcludedProcesses.Any(p =>
            evt.ProcessName?.Contains(p, StringComparison.OrdinalIgnoreCase) == true))
        {
            // Exclusion is a case-insensitive substring match on the name: an entry svc drops
            // svchost.exe. A null ProcessName never matches this list.
            Interlocked.Increment(ref _eventsFiltered);
            return true;
        }

        // Check excluded path patterns
        if (evt.Path != null && _filterConfig.ExcludedPathPatterns.Any(pattern =>
            evt.Path.Contains(pattern, StringComparison.OrdinalIgnoreCase)))
        {
            // Path patterns are substrings as well, and records with no Path skip this check.
            Interlocked.Increment(ref _eventsFiltered);
            return true;
        }

        // Check system processes filter
        if (_filterConfig.ExcludeSystemProcesses && IsSystemProcess(evt.ProcessName))
        {
            // IsSystemProcess also treats a missing name as a system process, so with this flag
            // on, every record without a ProcessName is dropped.
            Interlocked.Increment(ref _eventsFiltered);
            return true;
        }

        // Check included processes (if specified, only include these)
        if (_filterConfig.IncludedProcesses.Any() && !_filterConfig.IncludedProcesses.Any(p =>
            evt.ProcessName?.Contains(p, StringComparison.OrdinalIgnoreCase) == true))
        {
            // A non-empty include list acts as an allow list checked last: a record whose name
            // matches no entry, or that has no name, is dropped.
            Interlocked.Increment(ref _eventsFiltered);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the stored event level (0-5, see EventLevel enum).
    /// Events created without an explicit level default to 4 (Information)
    /// so they're never blocked by the default MinimumEventLevel of 5.
    /// </summary>
    private static int GetEventLevel(SystemEvent evt)
    {
        // AttachEventLevel normally stores this key, so the parse succeeds for captured records
        // and the fallbacks apply only when it did not. Examples: a stored 5 returns 5; no key
        // with Result ERROR_5 returns 2; no key with Result SUCCESS returns 4.
        if (evt.Metadata.TryGetValue("EventLevel", out var raw) && int.TryParse(raw, out int level))
            return level;

        // Fall back to heuristic based on Result string for backward compat
        if (!string.IsNullOrWhiteSpace(evt.Result) && !string.Equals(evt.Result, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            return 2; // Error

        return 4; // Information — safe default that passes the default MinimumEventLevel=5
    }

    /// <summary>
    /// Checks if a process name is a system process.
    /// </summary>
    private bool IsSystemProcess(string? processName)
    {
        // A null or empty name counts as a system process, which matters when
        // ExcludeSystemProcesses is on.
        if (string.IsNullOrEmpty(processName)) return true;

        // Whole-name matches ignoring case, so csrss.exe matches but csrss or csrss.exe.old does
        // not.
        var systemProcesses = new[] { "System", "Idle", "Registry", "MemCompression", "smss.exe", "csrss.exe" };
        return systemProcesses.Any(p => processName.Equals(p, StringComparison.OrdinalIgnoreCase));
    }

    // Helper methods to extract event data
    private string? GetFilePathFromEvent(TraceEvent data)
    {
        try
        {
            // as string yields null when the field is present but not a string, and the catch
            // turns any lookup failure into null, so callers get either text or null.
            return data.PayloadByName("FileName") as string;
        }
        catch { return null; }
    }

    private string? GetRegistryPathFromEvent(TraceEvent data)
    {
        try
        {
            return data.PayloadByName("KeyName") as string;
        }
        catch { return null; }
    }

    private string? GetProcessImagePathFromEvent(TraceEvent data)
    {
        try
        {
            // ImageFileName is tried first and the command line second.
            return data.PayloadByName("ImageFileName") as string ??
                   data.PayloadByName("CommandLine") as string;
        }
        catch { return null; }
    }

    private string? GetImagePathFromEvent(TraceEvent data)
    {
        try
        {
            // FileName is tried first and ImageName second.
            return data.PayloadByName("FileName") as string ??
                   data.PayloadByName("ImageName") as string;
        }
        catch { return null; }
    }

    private string GetResultFromEvent(TraceEvent data)
    {
        try
        {
            // A record without a Status field counts as SUCCESS.
            var status = data.PayloadByName("Status");
            if (status == null) return "SUCCESS";

            // Convert.ToInt32 throws OverflowException for unsigned values above int.MaxValue, and
            // those fall to "UNKNOWN". Values that fit are shown in hex: 5 gives "ERROR_5" and 255
            // gives "ERROR_FF". STATUS_ACCESS_DENIED (0xC0000022) is named as the analysis reads it.
            int statusCode = Convert.ToInt32(status);
            return statusCode == 0 ? "SUCCESS" : statusCode == unchecked((int)0xC0000022) ? "ACCESS_DENIED" : $"ERROR_{statusCode:X}";
        }
        catch
        {
            return "UNKNOWN";
        }
    }

    private string? GetCommandLineFromEvent(TraceEvent data)
    {
        try
        {
            // Returns the raw command line text, or null when the field is missing or not a
            // string.
            return data.PayloadByName("CommandLine") as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Stores the ETW level of the source event in the event's metadata.
    /// </summary>
    private static void AttachEventLevel(SystemEvent evt, TraceEvent data)
    {
        try
        {
            // Stores the level enum as its number, for example Verbose as 5 and Informational as
            // 4; GetEventLevel parses it back.
            evt.Metadata["EventLevel"] = ((int)data.Level).ToString();
        }
        catch { }
    }

    private string? SafePayloadString(TraceEvent data, string name)
    {
        // Any payload type is turned into text by ToString, so numbers and addresses arrive in
        // their default text form; missing or failing fields give null.
        try { return data.PayloadByName(name)?.ToString(); } catch { return null; }
    }

    private int? SafePayloadInt(TraceEvent data, string name)
    {
        try
        {
            var val = data.PayloadByName(name);
            // Convert.ToInt32 throws on values that cannot convert or do not fit in an int, and
            // the catch maps that to null; a port of 443 stored as a ushort comes back as 443.
            return val == null ? null : Convert.ToInt32(val);
        }
        catch { return null; }
    }

    private void ProcessKernelEvents(CancellationToken cancellationToken)
    {
        try
        {
            _logger.Information("Processing kernel ETW events...");
            // Process blocks this thread and calls the attached handlers for each record. It
            // returns once the session is disposed, and a null session makes the call do nothing.
            _kernelSession?.Source.Process();
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Kernel ETW processing cancelled");
        }
        catch (Exception ex)
        {
            // Any other failure ends this session's loop for good; it is logged and reported, and
            // capture for this session does not restart by itself.
            _logger.Error(ex, "Error processing kernel ETW events");
            ErrorOccurred?.Invoke(this, $"Kernel processing error: {ex.Message}");
        }
    }

    private void ProcessUserModeEvents(CancellationToken cancellationToken)
    {
        try
        {
            _logger.Information("Processing user-mode ETW events...");
            // Same pattern as the kernel loop: it blocks until the user-mode session is disposed.
            _userModeSession?.Source.Process();
        }
        catch (OperationCanceledException)
        {
            _logger.Information("User-mode ETW processing cancelled");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error processing user-mode ETW events");
            ErrorOccurred?.Invoke(this, $"User-mode processing error: {ex.Message}");
        }
    }

    private void IncrementCounter(string eventType)
    {
        // Called only for records that passed filtering and are about to be raised, from both
        // processing threads, so the increment and the dictionary update share one lock.
        lock (_statsLock)
        {
            _eventsProcessed++;
            if (!_eventTypeCounters.ContainsKey(eventType))
                _eventTypeCounters[eventType] = 0;
            _eventTypeCounters[eventType]++;

            // Logs once at each multiple of ten thousand raised events, for example the 10,000th
            // and the 20,000th.
            if (_eventsProcessed % 10000 == 0)
            {
                _logger.Debug("Processed {Count} events (filtered: {Filtered})",
                    _eventsProcessed, _eventsFiltered);
            }
        }
    }

    public long GetEventsProcessed()
    {
        lock (_statsLock)
        {
            return _eventsProcessed;
        }
    }

    public long GetEventsFiltered()
    {
        lock (_statsLock)
        {
            return _eventsFiltered;
        }
    }

    public Dictionary<string, long> GetEventTypeCounters()
    {
        lock (_statsLock)
        {
            // Returns a copy, so callers can enumerate it while the handlers keep counting.
            return new Dictionary<string, long>(_eventTypeCounters);
        }
    }

    private int GetEnabledKernelProviderCount()
    {
        // Counts every true kernel flag, including Profile, Handle, ReferenceSet and the GUID-only
        // ones, so the result can exceed the number of flags that set a keyword bit; StartAsync
        // only logs it.
        int count = 0;
        if (_kernelConfig.EnableFileIO) count++;
        if (_kernelConfig.EnableFileIOInit) count++;
        if (_kernelConfig.EnableDiskFileIO) count++;
        if (_kernelConfig.EnableDiskIOInit) count++;
        if (_kernelConfig.EnableProcess) count++;
        if (_kernelConfig.EnableThread) count++;
        if (_kernelConfig.EnableImageLoad) count++;
        if (_kernelConfig.EnableProcessCounters) count++;
        if (_kernelConfig.EnableRegistry) count++;
        if (_kernelConfig.EnableNetworkTCPIP) count++;
        if (_kernelConfig.EnableUDP) count++;
        if (_kernelConfig.EnableDiskIO) count++;
        if (_kernelConfig.EnableVirtualAlloc) count++;
        if (_kernelConfig.EnableMemoryPageFaults) count++;
        if (_kernelConfig.EnableMemoryHardFaults) count++;
        if (_kernelConfig.EnablePool) count++;
        if (_kernelConfig.EnableHeap) count++;
        if (_kernelConfig.EnableContextSwitch) count++;
        if (_kernelConfig.EnableDispatcher) count++;
        if (_kernelConfig.EnableProfile) count++;
        if (_kernelConfig.EnableSystemCall) count++;
        if (_kernelConfig.EnableALPC) count++;
        if (_kernelConfig.EnableDriver) count++;
        if (_kernelConfig.EnableDPC) count++;
        if (_kernelConfig.EnableInterrupt) count++;
        if (_kernelConfig.EnableISR) count++;
        if (_kernelConfig.EnableSplitIO) count++;
        if (_kernelConfig.EnableHandle) count++;
        if (_kernelConfig.EnableObjectManager) count++;
        if (_kernelConfig.EnablePower) count++;
        if (_kernelConfig.EnableSession) count++;
        if (_kernelConfig.EnableReferenceSet) count++;
        if (_kernelConfig.EnableMemoryCompression) count++;
        if (_kernelConfig.EnablePerfHash) count++;
        if (_kernelConfig.EnableKernelQueue) count++;
        if (_kernelConfig.EnableWDF) count++;
        if (_kernelConfig.EnableJob) count++;
        if (_kernelConfig.EnableDebugPrint) count++;
        return count;
    }

    /// <summary>
    /// Counts user-mode flags, including some that StartUserModeSessionAsync enables no GUID for,
    /// such as EnableDotNetGC, so this figure can be larger than the count that method logs.
    /// </summary>
    private int GetEnabledUserModeProviderCount()
    {
        int count = 0;
        if (_userModeConfig.EnableDotNetRuntime) count++;
        if (_userModeConfig.EnableDotNetException) count++;
        if (_userModeConfig.EnableDotNetLoader) count++;
        if (_userModeConfig.EnableDotNetGC) count++;
        if (_userModeConfig.EnableDotNetJIT) count++;
        if (_userModeConfig.EnableDotNetThreadPool) count++;
        if (_userModeConfig.EnableDotNetContention) count++;
        if (_userModeConfig.EnableDotNetInterop) count++;
        if (_userModeConfig.EnableDNSClient) count++;
        if (_userModeConfig.EnableWinHTTP) count++;
        if (_userModeConfig.EnableWinINet) count++;
        if (_userModeConfig.EnableTCPIP) count++;
        if (_userModeConfig.EnableWinsock) count++;
        if (_userModeConfig.EnableNetworkProfile) count++;
        if (_userModeConfig.EnableNCM) count++;
        if (_userModeConfig.EnableDHCPClient) count++;
        if (_userModeConfig.EnableGroupPolicy) count++;
        if (_userModeConfig.EnableWindowsUpdate) count++;
        if (_userModeConfig.EnableWindowsDefender) count++;
        if (_userModeConfig.EnableRDP) count++;
        if (_userModeConfig.EnableLSASS) count++;
        if (_userModeConfig.EnableWMI) count++;
        if (_userModeConfig.EnableWER) count++;
        if (_userModeConfig.EnableApplicationError) count++;
        if (_userModeConfig.EnableShellCore) count++;
        if (_userModeConfig.EnableDXGI) count++;
        if (_userModeConfig.EnableDirect3D) count++;
        if (_userModeConfig.EnableDXGKernel) count++;
        if (_userModeConfig.EnableDWM) count++;
        if (_userModeConfig.EnableWin32k) count++;
        if (_userModeConfig.EnableStorageSpace) count++;
        if (_userModeConfig.EnableVolumeManager) count++;
        if (_userModeConfig.EnableNTFS) count++;
        if (_userModeConfig.EnablePartitionManager) count++;
        if (_userModeConfig.EnableStorageClass) count++;
        if (_userModeConfig.EnableHyperV) count++;
        if (_userModeConfig.EnableHyperVWorker) count++;
        if (_userModeConfig.EnableVMMS) count++;
        if (_userModeConfig.EnableContainerManager) count++;
        if (_userModeConfig.EnableSecurityAuditing) count++;
        if (_userModeConfig.EnableCodeIntegrity) count++;
        if (_userModeConfig.EnableAppLocker) count++;
        if (_userModeConfig.EnableCredentialManager) count++;
        if (_userModeConfig.EnableBitLocker) count++;
        if (_userModeConfig.EnableIIS) count++;
        if (_userModeConfig.EnableSQLServer) count++;
        if (_userModeConfig.EnablePowerShell) count++;
        if (_userModeConfig.EnableTaskScheduler) count++;
        if (_userModeConfig.EnableCertificateServices) count++;
        if (_userModeConfig.EnablePrintService) count++;
        if (_userModeConfig.EnableMediaFoundation) count++;
        if (_userModeConfig.EnableAudio) count++;
        if (_userModeConfig.EnableUserProcess) count++;
        return count;
    }

    /// <summary>
    /// Generates synthetic meta-events summarising provider configuration and
    /// runtime counters, so downstream consumers can tell at a glance which
    /// providers were active in this capture and which event types were
    /// actually audible.
    /// </summary>
    /// <returns>
    /// A list of synthetic events with <c>ProviderName</c> set to
    /// <c>"JalnoLia.Meta"</c> and metadata under the <c>MetaEventType</c> key.
    /// Clients can filter on <c>MetaEventType</c> to get observability without
    /// touching real ETW events.
    /// </returns>
    public List<SystemEvent> GenerateMetaEvents()
    {
        var metaEvents = new List<SystemEvent>();
        // All meta-events share one UTC timestamp so they sort together; they carry no process or
        // thread identity.
        var now = DateTime.UtcNow;

        // ---- Configuration summary event ----
        var status = GetProviderStatus();
        // Counts come from GetProviderStatus, which reflects the current flags rather than what
        // the sessions enabled at start.
        var summaryEvent = new SystemEvent
        {
            Timestamp = now,
            Type = EventType.Unknown,
            ProviderName = "JalnoLia.Meta",
            Operation = "ProviderConfiguration",
            Details = $"Kernel providers configured: {status.KernelConfigured} " +
                $"(keyword-active: {status.KernelWithKeywords}, " +
                $"need-GUID: {status.KernelNeedGuid}, " +
                $"need-NTKernelLogger: {status.KernelNeedNtLogger}). " +
                $"User-mode providers configured: {status.UserModeConfigured} " +
                $"(active: {status.UserModeActive}).",
            Metadata = new Dictionary<string, string>
            {
                ["MetaEventType"] = "ProviderConfiguration",
                ["KernelConfiguredCount"] = status.KernelConfigured.ToString(),
                ["KernelWithKeywordsCount"] = status.KernelWithKeywords.ToString(),
                ["KernelNeedGuidCount"] = status.KernelNeedGuid.ToString(),
                ["KernelNeedNtLoggerCount"] = status.KernelNeedNtLogger.ToString(),
                ["UserModeConfiguredCount"] = status.UserModeConfigured.ToString(),
                ["UserModeActiveCount"] = status.UserModeActive.ToString()
            }
        };
        metaEvents.Add(summaryEvent);

        // ---- Per-provider status events ----
        foreach (var (name, providerStatus) in status.KernelProviders)
        {
            // One event per configured kernel provider, in report order; flags that are off
            // produce no event.
            metaEvents.Add(new SystemEvent
            {
                Timestamp = now,
                Type = EventType.Unknown,
                ProviderName = "JalnoLia.Meta",
                Operation = "KernelProviderStatus",
                Details = $"Kernel provider '{name}': {providerStatus}",
                Metadata = new Dictionary<string, string>
                {
                    ["MetaEventType"] = "KernelProviderStatus",
                    ["ProviderName"] = name,
                    ["Status"] = providerStatus
                }
            });
        }

        // One event per configured user-mode provider, with the Active or Inactive text chosen in
        // GetProviderStatus.
        foreach (var (name, providerStatus) in status.UserModeProviders)
        {
            metaEvents.Add(new SystemEvent
            {
                Timestamp = now,
                Type = EventType.Unknown,
                ProviderName = "JalnoLia.Meta",
                Operation = "UserModeProviderStatus",
                Details = $"User-mode provider '{name}': {providerStatus}",
                Metadata = new Dictionary<string, string>
                {
                    ["MetaEventType"] = "UserModeProviderStatus",
                    ["ProviderName"] = name,
                    ["Status"] = providerStatus
                }
            });
        }

        // ---- Runtime statistics event ----
        Dictionary<string, long> counters;
        long totalProcessed;
        long totalFiltered;
        // Copied under the lock so the totals and the breakdown come from one moment while the
        // handlers keep counting.
        lock (_statsLock)
        {
            counters = new Dictionary<string, long>(_eventTypeCounters);
            totalProcessed = _eventsProcessed;
            totalFiltered = _eventsFiltered;
        }

        // Largest counts first; N0 groups digits by the current culture, so 12345 prints as 12,345
        // in English cultures.
        var counterSummary = counters
            .OrderByDescending(c => c.Value)
            .Select(c => $"{c.Key}: {c.Value:N0}")
            .ToList();

        var statsEvent = new SystemEvent
        {
            Timestamp = now,
            Type = EventType.Unknown,
            ProviderName = "JalnoLia.Meta",
            Operation = "RuntimeStatistics",
            Details = $"Total events processed: {totalProcessed:N0}, " +
                $"filtered: {totalFiltered:N0}. " +
                $"Breakdown: {string.Join(", ", counterSummary)}",
            Metadata = new Dictionary<string, string>
            {
                ["MetaEventType"] = "RuntimeStatistics",
                ["TotalProcessed"] = totalProcessed.ToString(),
                ["TotalFiltered"] = totalFiltered.ToString(),
                ["CategoryCount"] = counters.Count.ToString()
            }
        };
        metaEvents.Add(statsEvent);

        // ---- Health check: flag provider/event mismatches ----
        // Any provider that was enabled but never emitted an event is a strong
        // signal that something's wrong (GUID wrong, session failed to attach,
        // keyword filter too strict, missing event handler, etc.).
        var enabledProviderNames = status.KernelProviders
            .Where(p => p.Status == "Active (keyword enabled)")
            .Select(p => p.Name)
            .ToList();

        // Map provider display names to counter keys where they overlap.
        // Not every provider maps 1:1 to a counter category — keep this loose.
        var neverFired = enabledProviderNames
            .Where(name =>
            {
                // Only providers with the exact status text Active (keyword enabled) take part, so
                // ISR, whose status adds via Interrupt, is left out, and names that map to null
                // are skipped. Example: Registry on with no Registry counter is listed; FileIO on
                // with a FileSystem count of 3 is not.
                var mapped = MapProviderToCounterCategory(name);
                return mapped != null && !counters.ContainsKey(mapped);
            })
            .ToList();

        // No gap event is added when every mapped provider fired. After StopAsync clears the
        // counters, every mapped active provider would be listed.
        if (neverFired.Any())
        {
            metaEvents.Add(new SystemEvent
            {
                Timestamp = now,
                Type = EventType.Unknown,
                ProviderName = "JalnoLia.Meta",
                Operation = "ProviderCoverageGap",
                Details = $"Providers with keywords enabled but ZERO events captured: " +
                    $"{string.Join(", ", neverFired)}. " +
                    $"This may indicate missing event handlers or that no " +
                    $"activity of that type has occurred.",
                Metadata = new Dictionary<string, string>
                {
                    ["MetaEventType"] = "ProviderCoverageGap",
                    ["ZeroEventProviders"] = string.Join(",", neverFired)
                }
            });
        }

        return metaEvents;
    }

    /// <summary>
    /// Builds a snapshot of every provider in the current configuration (kernel +
    /// user-mode) with its activation state.
    /// </summary>
    public ProviderStatusReport GetProviderStatus()
    {
        var report = new ProviderStatusReport();

        // Adds only configured flags. Each one raises KernelConfigured, then the first of three
        // tallies whose word appears in its status text, tested in the order keyword, GUID, NT
        // Kernel.
        void AddKernel(string name, bool configured, string status)
        {
            if (!configured) return;
            report.KernelProviders.Add((name, status));
            report.KernelConfigured++;
            if (status.Contains("keyword")) report.KernelWithKeywords++;
            else if (status.Contains("GUID")) report.KernelNeedGuid++;
            else if (status.Contains("NT Kernel")) report.KernelNeedNtLogger++;
        }

        // A non-null inactiveStatus lists the provider but keeps it out of UserModeActive:
        // EnableDotNetGC on adds .NET GC to the list and to UserModeConfigured only.
        void AddUserMode(string name, bool configured, string? inactiveStatus = null)
        {
            if (!configured) return;
            // User-mode providers are enabled by GUID, so they're "active"
            // if the config flag is on, unless the start path enables no provider for the flag.
            report.UserModeProviders.Add((name, inactiveStatus ?? "Active (GUID enabled)"));
            report.UserModeConfigured++;
            if (inactiveStatus == null) report.UserModeActive++;
        }

        // ---- Kernel file I/O
        AddKernel("FileIO", _kernelConfig.EnableFileIO, "Active (keyword enabled)");
        AddKernel("FileIOInit", _kernelConfig.EnableFileIOInit, "Active (keyword enabled)");
        AddKernel("DiskFileIO", _kernelConfig.EnableDiskFileIO, "Active (keyword enabled)");
        AddKernel("DiskIOInit", _kernelConfig.EnableDiskIOInit, "Active (keyword enabled)");

        // ---- Process & thread
        AddKernel("Process", _kernelConfig.EnableProcess, "Active (keyword enabled)");
        AddKernel("Thread", _kernelConfig.EnableThread, "Active (keyword enabled)");
        AddKernel("ImageLoad", _kernelConfig.EnableImageLoad, "Active (keyword enabled)");
        AddKernel("ProcessCounters", _kernelConfig.EnableProcessCounters, "Active (keyword enabled)");

        // ---- Registry
        AddKernel("Registry", _kernelConfig.EnableRegistry, "Active (keyword enabled)");

        // ---- Network
        AddKernel("NetworkTCPIP", _kernelConfig.EnableNetworkTCPIP, "Active (keyword enabled)");
        AddKernel("UDP", _kernelConfig.EnableUDP, "Active (keyword enabled)");

        // ---- Disk
        AddKernel("DiskIO", _kernelConfig.EnableDiskIO, "Active (keyword enabled)");

        // ---- Memory
        AddKernel("VirtualAlloc", _kernelConfig.EnableVirtualAlloc, "Active (keyword enabled)");
        AddKernel("MemoryPageFaults", _kernelConfig.EnableMemoryPageFaults, "Active (keyword enabled)");
        AddKernel("MemoryHardFaults", _kernelConfig.EnableMemoryHardFaults, "Active (keyword enabled)");
        // The status texts follow what BuildKernelKeywords logs or warns about. Changing their
        // wording changes how AddKernel tallies them and whether the coverage check in
        // GenerateMetaEvents includes them.
        AddKernel("Pool", _kernelConfig.EnablePool, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("Heap", _kernelConfig.EnableHeap, "Inactive (no kernel keyword — requires GUID provider)");

        // ---- Scheduling
        AddKernel("ContextSwitch", _kernelConfig.EnableContextSwitch, "Active (keyword enabled)");
        AddKernel("Dispatcher", _kernelConfig.EnableDispatcher, "Active (keyword enabled)");
        AddKernel("Profile", _kernelConfig.EnableProfile, "Inactive (requires NT Kernel Logger session)");

        // ---- System calls & drivers
        AddKernel("SystemCall", _kernelConfig.EnableSystemCall, "Active (keyword enabled)");
        AddKernel("ALPC", _kernelConfig.EnableALPC, "Active (keyword enabled)");
        AddKernel("Driver", _kernelConfig.EnableDriver, "Active (keyword enabled)");
        AddKernel("DPC", _kernelConfig.EnableDPC, "Active (keyword enabled)");
        AddKernel("Interrupt", _kernelConfig.EnableInterrupt, "Active (keyword enabled)");
        // ISR's text differs from the plain Active status, which keeps it out of the coverage
        // check's exact match.
        AddKernel("ISR", _kernelConfig.EnableISR, "Active (keyword enabled, via Interrupt)");
        AddKernel("SplitIO", _kernelConfig.EnableSplitIO, "Active (keyword enabled)");

        // ---- Providers that require NT Kernel Logger session (not kernel keywords)
        AddKernel("Handle", _kernelConfig.EnableHandle, "Inactive (requires NT Kernel Logger session)");

        // ---- Providers that require GUID-based TraceEventProvider (not kernel keywords)
        AddKernel("ObjectManager", _kernelConfig.EnableObjectManager, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("Power", _kernelConfig.EnablePower, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("Session", _kernelConfig.EnableSession, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("ReferenceSet", _kernelConfig.EnableReferenceSet, "Inactive (requires NT Kernel Logger session)");
        AddKernel("MemoryCompression", _kernelConfig.EnableMemoryCompression, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("PerfHash", _kernelConfig.EnablePerfHash, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("KernelQueue", _kernelConfig.EnableKernelQueue, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("WDF", _kernelConfig.EnableWDF, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("Job", _kernelConfig.EnableJob, "Inactive (no kernel keyword — requires GUID provider)");
        AddKernel("DebugPrint", _kernelConfig.EnableDebugPrint, "Inactive (no kernel keyword — requires GUID provider)");

        // ---- User-mode providers
        AddUserMode(".NET Runtime", _userModeConfig.EnableDotNetRuntime);
        AddUserMode(".NET Exceptions", _userModeConfig.EnableDotNetException);
        AddUserMode(".NET Loader", _userModeConfig.EnableDotNetLoader);
        // Listed as inactive because StartUserModeSessionAsync enables no GUID for these three
        // flags.
        AddUserMode(".NET GC", _userModeConfig.EnableDotNetGC, "Inactive (no provider enabled for this flag)");
        AddUserMode(".NET JIT", _userModeConfig.EnableDotNetJIT, "Inactive (no provider enabled for this flag)");
        AddUserMode(".NET ThreadPool", _userModeConfig.EnableDotNetThreadPool, "Inactive (no provider enabled for this flag)");
        AddUserMode("DNS Client", _userModeConfig.EnableDNSClient);
        AddUserMode("WinHTTP", _userModeConfig.EnableWinHTTP);
        AddUserMode("WinINet", _userModeConfig.EnableWinINet);
        AddUserMode("TCP/IP", _userModeConfig.EnableTCPIP);
        AddUserMode("Winsock", _userModeConfig.EnableWinsock);
        AddUserMode("Group Policy", _userModeConfig.EnableGroupPolicy);
        AddUserMode("Windows Update", _userModeConfig.EnableWindowsUpdate);
        AddUserMode("Windows Defender", _userModeConfig.EnableWindowsDefender);
        AddUserMode("RDP", _userModeConfig.EnableRDP);
        AddUserMode("LSASS", _userModeConfig.EnableLSASS);
        AddUserMode("WMI", _userModeConfig.EnableWMI);
        AddUserMode("WER", _userModeConfig.EnableWER);
        AddUserMode("Application Errors", _userModeConfig.EnableApplicationError);
        AddUserMode("Shell Core", _userModeConfig.EnableShellCore);
        AddUserMode("DXGI", _userModeConfig.EnableDXGI);
        AddUserMode("Direct3D", _userModeConfig.EnableDirect3D);
        AddUserMode("DirectX Kernel", _userModeConfig.EnableDXGKernel);
        AddUserMode("DWM", _userModeConfig.EnableDWM);
        AddUserMode("Win32k", _userModeConfig.EnableWin32k);
        AddUserMode("Storage Spaces", _userModeConfig.EnableStorageSpace);
        AddUserMode("Volume Manager", _userModeConfig.EnableVolumeManager);
        AddUserMode("NTFS", _userModeConfig.EnableNTFS);
        AddUserMode("Hyper-V", _userModeConfig.EnableHyperV);
        AddUserMode("Hyper-V Worker", _userModeConfig.EnableHyperVWorker);
        AddUserMode("VMMS", _userModeConfig.EnableVMMS);
        AddUserMode("Security Auditing", _userModeConfig.EnableSecurityAuditing);
        AddUserMode("Code Integrity", _userModeConfig.EnableCodeIntegrity);
        AddUserMode("AppLocker", _userModeConfig.EnableAppLocker);
        AddUserMode("IIS", _userModeConfig.EnableIIS);
        AddUserMode("PowerShell", _userModeConfig.EnablePowerShell);
        AddUserMode("Task Scheduler", _userModeConfig.EnableTaskScheduler);
        AddUserMode("Firewall", _userModeConfig.EnableFirewall);
        AddUserMode("USB", _userModeConfig.EnableUSB);
        AddUserMode("WiFi", _userModeConfig.EnableWiFi);
        AddUserMode("Bluetooth", _userModeConfig.EnableBluetooth);
        AddUserMode("Storage", _userModeConfig.EnableStorage);

        return report;
    }

    /// <summary>
    /// Maps a provider display name to its matching counter category.
    /// Returns null when a provider doesn't have a 1:1 counter category
    /// (e.g. composite providers or custom ones).
    /// </summary>
    private static string? MapProviderToCounterCategory(string providerName)
    {
        // The right-hand values must equal the keys handlers pass to IncrementCounter; otherwise
        // GenerateMetaEvents would report a provider as never firing. ISR maps to Interrupt, the
        // category HandleUnclassifiedKernelEvent uses for both ISR and Interrupt task names.
        // Unlisted names, such as Heap or SystemCall, return null and are skipped.
        return providerName switch
        {
            "FileIO" or "FileIOInit" or "DiskFileIO" or "DiskIOInit" => "FileSystem",
            "Process" or "ProcessCounters" => "Process",
            "Thread" => "Thread",
            "ImageLoad" => "ImageLoad",
            "Registry" => "Registry",
            "NetworkTCPIP" or "UDP" => "Network",
            "DiskIO" => "Disk",
            "VirtualAlloc" or "MemoryPageFaults" or "MemoryHardFaults" => "Memory",
            "Pool" => "Pool",
            "Dispatcher" or "ContextSwitch" => "ContextSwitch",
            "ALPC" => "ALPC",
            "Driver" => "Driver",
            "DPC" => "DPC",
            "Interrupt" or "ISR" => "Interrupt",
            "SplitIO" => "SplitIO",
            _ => null
        };
    }

    public Task StopAsync()
    {
        // Forwards to the token overload with CancellationToken.None.
        return StopAsync(CancellationToken.None);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.Information("Stopping Comprehensive ETW Capture Engine...");

        // Cancel both the kernel and user-mode CTS-driven tasks.
        _cancellationTokenSource.Cancel();

        // Dispose sessions first so their internal Source.Process() loops
        // unblock and the processing tasks can exit.
        _logger.Information("Disposing kernel session to unblock processing...");
        // The fields are set to null after disposal, so a second StopAsync or the one inside
        // Dispose skips them.
        _kernelSession?.Dispose();
        _kernelSession = null;

        _logger.Information("Disposing user-mode session to unblock processing...");
        _userModeSession?.Dispose();
        _userModeSession = null;

        try
        {
            if (_kernelProcessingTask != null)
            {
                // Each wait races the task against a five-second delay, and the two waits run one
                // after the other, so a stop can take about ten seconds. A task that misses its
                // window is only logged and keeps running.
                var completed = await Task.WhenAny(_kernelProcessingTask, Task.Delay(5000));
                if (completed != _kernelProcessingTask)
                    _logger.Warning("Kernel processing task did not complete within 5 seconds");
            }

            if (_userModeProcessingTask != null)
            {
                var completed = await Task.WhenAny(_userModeProcessingTask, Task.Delay(5000));
                if (completed != _userModeProcessingTask)
                    _logger.Warning("User-mode processing task did not complete within 5 seconds");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error waiting for processing tasks to complete");
        }

        _logger.Information("=================================================================");
        _logger.Information("ETW Capture Engine Statistics");
        // Totals are read before the reset below, so this log shows the segment that just ended.
        _logger.Information("Total events processed: {Count}", _eventsProcessed);
        _logger.Information("Events filtered: {Filtered}", _eventsFiltered);
        _logger.Information("Event type breakdown:");
        // A processing task still running past the wait may add to the counters, so they are
        // copied under the stats lock before logging.
        List<KeyValuePair<string, long>> typeCounts;
        lock (_statsLock) typeCounts = _eventTypeCounters.OrderByDescending(x => x.Value).ToList();
        foreach (var kvp in typeCounts)
        {
            _logger.Information("  {Type}: {Count:N0}", kvp.Key, kvp.Value);
        }
        _logger.Information("=================================================================");

        // Reset per-segment counters so the next StartAsync() begins clean
        // instead of carrying over stats from the previous segment.
        lock (_statsLock)
        {
            // Counters start from zero for the next StartAsync, so GetStats after a stop reports
            // zero processed and zero filtered.
            _eventsProcessed = 0;
            _eventsFiltered = 0;
            _eventTypeCounters.Clear();
        }

        // Dispose the old CTS and replace it with a fresh one so a subsequent
        // StartAsync() doesn't inherit an already-cancelled token state.
        var oldCts = _cancellationTokenSource;
        // The new source is installed before the old one is disposed, so the field never points at
        // a disposed source.
        _cancellationTokenSource = new CancellationTokenSource();
        try { oldCts.Dispose(); } catch (Exception ex) { _logger.Warning(ex, "CTS dispose failed during engine reset — already disposed is fine"); }

        _logger.Information("ETW engine reset — ready for next StartAsync()");
    }

    public CaptureEngineStats GetStats()
    {
        // Both totals are read under the lock. EventsDropped is the filtered count, and StartedUtc
        // keeps the last start time even after a stop.
        long processed, filtered;
        lock (_statsLock)
        {
            processed = _eventsProcessed;
            filtered = _eventsFiltered;
        }
        return new CaptureEngineStats
        {
            EventsProcessed = processed,
            EventsDropped = filtered,
            StartedUtc = _startedUtc,
            Backend = "etw"
        };
    }

    public void Dispose()
    {
        // Blocks the calling thread on StopAsync, which can take several seconds while it waits
        // for the processing tasks, then disposes the fresh source that stop installed.
        StopAsync().Wait();
        try { _cancellationTokenSource.Dispose(); } catch (Exception ex) { _logger.Warning(ex, "CTS dispose failed during ComprehensiveEtwCaptureEngine Dispose"); }
    }

    // Define well-known user-mode provider GUIDs
    private static class ProviderGuids
    {
        // .NET CLR providers
        public static readonly Guid DotNetRuntime = new("e13c0d23-ccbc-4e12-931b-d9cc2eee27e4");
        /// <summary>
        /// Each field is a fixed provider ID; StartUserModeSessionAsync passes the one named after
        /// each enabled flag to EnableProvider.
        /// </summary>
        public static readonly Guid DotNetLoader = new("d00792da-07b2-40f5-97e5-0a631c0e6d6e");
        public static readonly Guid DotNetException = new("300de1f1-0f1a-45b1-913b-e4c3b2ca1c19");
        // Network Providers
        public static readonly Guid DNSClient = new("1c95126e-7eea-49a9-a3fe-a378b03ddb4d");
        public static readonly Guid WinHTTP = new("7d44233d-3055-4b9c-ba64-0d47ca40a232");
        public static readonly Guid WinINet = new("43d1a55c-76d6-4f7e-995c-64c711e5cafe");
        public static readonly Guid TCPIP = new("2f07e2ee-15db-40f1-90ef-9d7ba282188a");
        public static readonly Guid Winsock = new("d5c25f9a-4d47-493e-9184-40dd397a004d");
        public static readonly Guid NCM = new("e6835967-e0d2-41fb-bcec-58387404e25a");
        public static readonly Guid DHCPClient = new("15a7a4f8-0072-4eab-abad-f98a4d666aed");

        // Policy Providers
        public static readonly Guid GroupPolicy = new("aea1b4fa-97d1-45f2-a64c-4d69fffd92c9");
        public static readonly Guid WindowsUpdate = new("945a8954-c147-4acd-923f-40c45405a658");
        public static readonly Guid WindowsDefender = new("11cd958a-c507-4ef3-b3f2-5fd9dfbd2c78");
        public static readonly Guid RDP = new("1139c61b-b549-4251-8ed3-27250a1edec8");
        public static readonly Guid LSASS = new("d0b639e0-e650-4d1d-8f39-1580ade72784");

        // Application Providers
        public static readonly Guid WMI = new("1edeaf4d-d8dc-4d0f-a0a9-3f6e6b84c7e5");
        public static readonly Guid WER = new("cc79cf77-70d9-4082-9b52-23f3a3e92fe4");
        public static readonly Guid ApplicationError = new("1377561d-9312-452c-ad13-c4a1c9c906e0");
        public static readonly Guid ShellCore = new("30336ed4-e327-447c-9de0-51b652c86108");

        // Graphics Providers
        public static readonly Guid DXGI = new("ca11c036-0102-4a2d-a6ad-f03cfed5d3c9");
        public static readonly Guid Direct3D = new("db6f6ddb-ac77-4e88-8253-819df9bbf140");
        public static readonly Guid DXGKernel = new("802ec45a-1e99-4b83-9920-87c98277ba9d");
        public static readonly Guid DWM = new("9e9bba3c-2e38-40cb-99f4-9e8281425164");
        public static readonly Guid Win32k = new("8c416c79-d49b-4f01-a467-e56d3aa8234c");

        // Storage Providers
        public static readonly Guid StorageSpace = new("595f33ea-d4af-4f4d-b4f5-9f8d7b6e5b3e");
        public static readonly Guid VolumeManager = new("66a5c15c-4f8e-4044-bf6e-71d896fb6e2e");
        public static readonly Guid NTFS = new("dd70bc80-ef44-421b-8ac3-cd31da613a4e");
        public static readonly Guid PartitionManager = new("67fe7b0d-2e0c-4e5b-9e3f-7c3f1b5f1e2d");

        // Virtualization Providers
        public static readonly Guid HyperV = new("52fc89f8-995e-434c-a91e-199986449890");
        public static readonly Guid HyperVWorker = new("51ddfa29-d5c8-4803-be4b-2ecb715570fe");
        public static readonly Guid VMMS = new("6066f867-7ca1-4418-85fd-36e3f9c0600c");

        // Security Providers
        public static readonly Guid SecurityAuditing = new("54849625-5478-4994-a5ba-3e3b0328c30d");
        public static readonly Guid CodeIntegrity = new("4ee76bd8-3cf4-44a0-a0ac-3937643e37a3");
        public static readonly Guid AppLocker = new("cbda4dbf-8d5d-4f69-9578-be14aa540d22");
        public static readonly Guid Firewall = new("5444519f-2484-45a2-991e-953e4b54c8e0");

        // Hardware Providers
        public static readonly Guid USB = new("7426a56b-e2d5-4b30-bdef-b31815c1a74a");
        public static readonly Guid WiFi = new("9580d7dd-0379-4658-9870-d5be7d52d6de");
        public static readonly Guid Bluetooth = new("1d6540ce-a81b-4e74-aab1-4cef0a4ce53f");
        public static readonly Guid Storage = new("88c09888-118d-48fc-8863-e1c6d39ca4df");

        // Other Providers
        public static readonly Guid IIS = new("3a2a4e84-4c21-4981-ae10-3fda0d9b0f83");
        public static readonly Guid PowerShell = new("a0c1853b-5c40-4b15-8766-3cf1c58f985a");
        public static readonly Guid TaskScheduler = new("de7b24ea-73c8-4a09-985d-5bdadcfa9017");
    }
}
