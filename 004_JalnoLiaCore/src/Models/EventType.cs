/*
 * Classifies captured events by their source, with one named integer per provider or subsystem,
 * grouped into numeric bands. Kernel sources take 1–20, provider groups start at 100 and mostly
 * step by ten, and the custom and fallback members sit far above at 900 and 999. Every value is
 * explicit, so each number stays fixed when members are added or reordered.
 */
namespace JalnoLia.Core.Models;

/// <summary>
/// No member has the value 0, so default(EventType) and an unset field hold an unnamed value rather
/// than Unknown.
/// </summary>
public enum EventType
{
    // Kernel Provider
    FileSystem = 1,
    Registry = 2,
    Process = 3,
    Network = 4,
    Disk = 5,
    Memory = 6,
    Thread = 7,
    ImageLoad = 8,
    ContextSwitch = 9,
    Power = 10,
    SystemCall = 11,
    Driver = 12,
    DPC = 13,
    Interrupt = 14,
    Handle = 15,
    ALPC = 16,
    ObjectManager = 17,
    Session = 18,
    Job = 19,
    DebugPrint = 20,

    // Microsoft-Windows-* Providers
    WinHTTP = 100,
    WinInet = 101,
    DNSClient = 102,
    GroupPolicy = 103,
    UserProfileService = 104,
    AppLocker = 105,
    WindowsUpdate = 106,
    BITS = 107,
    WMI = 108,
    RDP = 109,

    // .NET Runtime Events
    DotNetRuntime = 110,
    DotNetGC = 111,
    DotNetJIT = 112,
    DotNetExceptions = 113,
    DotNetThreadPool = 114,
    DotNetContention = 115,
    DotNetInterop = 116,
    DotNetLoader = 117,
    ASPNET = 118,
    IIS = 119,
    SQLServer = 120,

    // Security Events
    LSASS = 130,
    AuditPolicy = 131,
    WindowsDefender = 132,
    Firewall = 133,
    Sysmon = 134,
    SecurityAuditing = 135,
    CredentialManager = 136,
    BitLocker = 137,
    CodeIntegrity = 138,

    // Hardware ETW Events
    USB = 140,
    PCI = 141,
    WiFi = 142,
    Bluetooth = 143,
    GPU = 144,
    Storage = 145,

    // Graphics/Display
    WindowManager = 150,
    DWM = 151,
    XAML = 152,
    Win32k = 153,

    // Media & Graphics
    DXGI = 160,
    Direct3D = 161,
    DXGKernel = 162,
    MediaFoundation = 163,
    Audio = 164,

    // Storage
    StorageSpace = 170,
    VolumeManager = 171,
    NTFS = 172,
    PartitionManager = 173,
    StorageClass = 174,

    // Virtualization
    HyperV = 180,
    HyperVWorker = 181,
    VMMS = 182,
    ContainerManager = 183,

    // System Management
    PowerShell = 190,
    TaskScheduler = 191,
    CertificateServices = 192,
    PrintService = 193,

    // Network Layer
    TCPIP = 200,
    Winsock = 201,
    NetworkProfile = 202,
    NCM = 203,
    DHCPClient = 204,

    // Error Tracking
    WER = 210,
    ApplicationError = 211,

    // Shell & User Activity
    ShellCore = 212,
    /// <summary>
    /// These two take 212 and 213 inside the 210 band rather than opening a band of their own.
    /// </summary>
    UserProcess = 213,

    // System Performance
    PerfInfo = 220,
    CPUSampling = 221,
    HeapTracking = 222,
    PerformanceCounters = 223,

    // Miscellaneous
    Diagnostics = 224,
    /// <summary>
    /// 224 to 226 continue directly from the 220 band instead of starting a new one.
    /// </summary>
    Timer = 225,
    WaitAnalysis = 226,

    // Custom & Third-Party
    CustomProvider = 900,
    Unknown = 999
}
