using System;

namespace JalnoLia.Core.Models
{
    /// <summary>
    /// Well-known ETW provider GUIDs for Windows Kernel and User-Mode components
    /// </summary>
    public static class EtwProviderGuids
    {
        // ============ WINDOWS KERNEL PROVIDERS ============

        /// <summary>
        /// Microsoft-Windows-Kernel-Process
        /// Provider for process and thread events
        /// </summary>
        public static readonly Guid KernelProcess = new("{22fb2cd6-0e7b-422b-a0c7-2fad1fd0e716}");

        /// <summary>
        /// Microsoft-Windows-Kernel-File
        /// Provider for file system events
        /// </summary>
        public static readonly Guid KernelFile = new("{edd08927-9cc4-4e65-b970-c2560fb5c289}");

        /// <summary>
        /// Microsoft-Windows-Kernel-Network
        /// Provider for network events
        /// </summary>
        public static readonly Guid KernelNetwork = new("{7dd42a49-5329-4832-8dfd-43d979153a88}");

        /// <summary>
        /// Microsoft-Windows-Kernel-Memory
        /// Provider for memory events
        /// </summary>
        public static readonly Guid KernelMemory = new("{d1d93ef7-e1f2-4f45-9943-03d245fe6c00}");

        // ============ WINDOWS USER-MODE PROVIDERS ============

        /// <summary>
        /// Microsoft-Windows-DotNETRuntime
        /// Provider for .NET runtime events
        /// </summary>
        public static readonly Guid DotNetRuntime = new("{e13c0d23-ccbc-4e12-931b-d9cc2eee27e4}");

        /// <summary>
        /// Microsoft-Windows-DotNETRuntimeRundown
        /// Provider for .NET runtime state
        /// </summary>
        public static readonly Guid DotNetRundown = new("{a669021c-c450-4609-a035-5af59af4df18}");

        /// <summary>
        /// ASP.NET Core Middleware
        /// Provider for ASP.NET Core requests
        /// </summary>
        public static readonly Guid AspNetCore = new("{ee799f41-a673-56e8-9ac4-8d7c1b51c556}");

        /// <summary>
        /// Microsoft-Windows-SQLServer
        /// Provider for SQL Server events
        /// </summary>
        public static readonly Guid SqlServer = new("{7e9f5f1c-f77c-42e2-8f97-fa24f7ae58c5}");

        // ============ ADDITIONAL KERNEL PROVIDERS ============

        /// <summary>
        /// Microsoft-Windows-Winlogon (LSASS)
        /// Provider for Local Security Authority
        /// </summary>
        public static readonly Guid LSASS = new("{d0b639e0-e650-4d1d-8f39-1580ade72784}");

        /// <summary>
        /// Microsoft-Antimalware-Scan-Interface (Windows Defender)
        /// Provider for antimalware events
        /// </summary>
        public static readonly Guid WindowsDefender = new("{11cd958a-c507-4ef3-b3f2-5fd9dfbd2c78}");

        /// <summary>
        /// Microsoft-Windows-WinHTTP
        /// Provider for WinHTTP events
        /// </summary>
        public static readonly Guid WinHTTP = new("{7d44233d-3055-4b9c-ba64-0d47ca40a232}");

        /// <summary>
        /// Microsoft-Windows-DNSClient
        /// Provider for DNS client events
        /// </summary>
        public static readonly Guid DNSClient = new("{1c95126e-7eea-49a9-a3fe-a378b03ddb4d}");

        /// <summary>
        /// Microsoft-Windows-GroupPolicy
        /// Provider for Group Policy events
        /// </summary>
        public static readonly Guid GroupPolicy = new("{aea1b4fa-97d1-45f2-a64c-4d69fffd92c9}");

        /// <summary>
        /// Microsoft-Windows-WindowsUpdateClient
        /// Provider for Windows Update client
        /// </summary>
        public static readonly Guid WindowsUpdate = new("{945a8954-c147-4acd-923f-40c45405a658}");

        /// <summary>
        /// Microsoft-Windows-RemoteDesktopServices
        /// Provider for RDP service events
        /// </summary>
        public static readonly Guid TerminalServices = new("{c76baa63-ae81-421c-b425-340b4b24157f}");

        /// <summary>
        /// Microsoft-Windows-WMI-Activity
        /// Provider for WMI activity events
        /// </summary>
        public static readonly Guid WMI = new("{1edeee53-0afe-4609-b846-d8c0b2075b1f}");

        /// <summary>
        /// Microsoft-Windows-DXGI
        /// Provider for DirectX Graphics Infrastructure events
        /// </summary>
        public static readonly Guid DXGI = new("{ca11c036-0102-4a2d-a6ad-f03cfed5d3c9}");

        /// <summary>
        /// Microsoft-Windows-Direct3D11
        /// Provider for Direct3D 11 events
        /// </summary>
        public static readonly Guid D3D = new("{783acd1e-790d-4464-9347-2a8b4e8ffb50}");

        /// <summary>
        /// Microsoft-Windows-Kernel-Power
        /// Provider for power management events
        /// </summary>
        public static readonly Guid PowerManagement = new("{331c3b3a-2005-44c2-ac5e-77220c37d6b4}");

        /// <summary>
        /// Microsoft-Windows-Hyper-V-VidBus
        /// Provider for Hyper-V video bus events
        /// </summary>
        public static readonly Guid HyperV = new("{52fc89f8-995e-434c-a91e-199986449890}");
    }

    /// <summary>
    /// Configuration for ETW kernel-mode providers
    /// </summary>
    public class KernelProviderConfig
    {
        // ============ PROCESS & THREAD ============
        public bool EnableProcess { get; set; } = true;
        /// <summary>
        /// Every property below without an initialiser starts false. Only the ones explicitly set
        /// to true are on in a fresh instance, so adding "= true" changes the default capture for
        /// every new config.
        /// </summary>
        public bool EnableThread { get; set; }
        /// <summary>
        /// Image load is on by default next to process tracing, so a fresh config records which
        /// images load into each process.
        /// </summary>
        public bool EnableImageLoad { get; set; } = true;
        /// <summary>
        /// Off by default, like every other kernel property here that has no "= true".
        /// </summary>
        public bool EnableProcessCounters { get; set; }

        // ============ FILE I/O ============
        public bool EnableFileIO { get; set; } = true;
        /// <summary>
        /// File I/O init is on by default along with file I/O, while the disk-level file and disk
        /// properties below stay off.
        /// </summary>
        public bool EnableFileIOInit { get; set; } = true;
        /// <summary>
        /// The disk-level properties default to false. Only the file-level properties above start
        /// enabled.
        /// </summary>
        public bool EnableDiskFileIO { get; set; }
        public bool EnableDiskIO { get; set; }
        public bool EnableDiskIOInit { get; set; }

        // ============ REGISTRY ============
        public bool EnableRegistry { get; set; } = true;

        // ============ NETWORK ============
        public bool EnableNetworkTCPIP { get; set; } = true;
        /// <summary>
        /// Only TCP/IP networking starts enabled here; UDP stays off unless it is set.
        /// </summary>
        public bool EnableUDP { get; set; }

        // ============ MEMORY ============
        public bool EnableVirtualAlloc { get; set; }
        /// <summary>
        /// No memory property has an initialiser, so the whole memory group is off in a fresh
        /// config.
        /// </summary>
        public bool EnableMemoryPageFaults { get; set; }
        public bool EnableMemoryHardFaults { get; set; }
        public bool EnableHeap { get; set; }
        public bool EnablePool { get; set; }

        // ============ CPU & SCHEDULING ============
        public bool EnableContextSwitch { get; set; }
        /// <summary>
        /// The CPU and scheduling group is entirely off by default; none of these properties sets a
        /// value.
        /// </summary>
        public bool EnableDispatcher { get; set; }
        public bool EnableProfile { get; set; }
        public bool EnableSystemCall { get; set; }
        public bool EnableALPC { get; set; }

        // ============ DEVICES ============
        public bool EnableDriver { get; set; }
        /// <summary>
        /// The device group has no defaults set, so all of these start false.
        /// </summary>
        public bool EnableDPC { get; set; }
        public bool EnableInterrupt { get; set; }
        public bool EnableISR { get; set; }
        public bool EnableSplitIO { get; set; }

        // ============ OBJECT MANAGER ============
        public bool EnableHandle { get; set; }
        /// <summary>
        /// Both object-manager properties start false.
        /// </summary>
        public bool EnableObjectManager { get; set; }

        // ============ POWER ============
        public bool EnablePower { get; set; }
        /// <summary>
        /// Both power properties start false.
        /// </summary>
        public bool EnableSession { get; set; }

        // ============ SYSTEM ============
        public bool EnableMemoryCompression { get; set; }
        /// <summary>
        /// The system group has no initialisers, so every property in it starts false.
        /// </summary>
        public bool EnableReferenceSet { get; set; }
        public bool EnablePerfHash { get; set; }
        public bool EnableKernelQueue { get; set; }
        public bool EnableWDF { get; set; }
        public bool EnableJob { get; set; }
        public bool EnableDebugPrint { get; set; }
    }

    /// <summary>
    /// Configuration for ETW user-mode providers
    /// </summary>
    public class UserModeProviderConfig
    {
        // ============ .NET RUNTIME (VERY HIGH VALUE) ============
        public bool EnableDotNetRuntime { get; set; } = true;
        /// <summary>
        /// Only the runtime and exception properties in the .NET group default to true; the finer
        /// .NET categories start off.
        /// </summary>
        public bool EnableDotNetGC { get; set; }
        public bool EnableDotNetException { get; set; } = true;
        public bool EnableDotNetLoader { get; set; }
        public bool EnableDotNetJIT { get; set; }
        public bool EnableDotNetThreadPool { get; set; }
        public bool EnableDotNetContention { get; set; }
        public bool EnableDotNetInterop { get; set; }

        // ============ WINDOWS NETWORKING ============
        public bool EnableDNSClient { get; set; } = true;
        /// <summary>
        /// The DNS client, WinHTTP and TCP/IP properties default to true; the rest of the
        /// networking group starts false.
        /// </summary>
        public bool EnableWinINet { get; set; }
        public bool EnableWinHTTP { get; set; } = true;
        public bool EnableTCPIP { get; set; } = true;
        public bool EnableWinsock { get; set; }
        public bool EnableNetworkProfile { get; set; }
        public bool EnableNCM { get; set; }
        public bool EnableDHCPClient { get; set; }

        // ============ WINDOWS COMPONENTS ============
        public bool EnableGroupPolicy { get; set; }
        /// <summary>
        /// In the Windows components group only application error defaults to true; everything else
        /// starts off.
        /// </summary>
        public bool EnableWindowsUpdate { get; set; }
        public bool EnableWindowsDefender { get; set; }
        public bool EnableRDP { get; set; }
        public bool EnableLSASS { get; set; }
        public bool EnableWMI { get; set; }
        public bool EnableWER { get; set; }
        public bool EnableShellCore { get; set; }
        public bool EnableUserProcess { get; set; }
        /// <summary>
        /// This is the only Windows components property initialised to true.
        /// </summary>
        public bool EnableApplicationError { get; set; } = true;

        // ============ GRAPHICS/DISPLAY ============
        public bool EnableDXGI { get; set; }
        /// <summary>
        /// No graphics or display property has an initialiser, so the whole group is off by
        /// default.
        /// </summary>
        public bool EnableDirect3D { get; set; }
        public bool EnableDXGKernel { get; set; }
        public bool EnableDWM { get; set; }
        public bool EnableWin32k { get; set; }
        public bool EnableMediaFoundation { get; set; }
        public bool EnableAudio { get; set; }

        // ============ STORAGE ============
        public bool EnableStorageSpace { get; set; }
        /// <summary>
        /// The storage group has no initialisers and starts entirely false.
        /// </summary>
        public bool EnableVolumeManager { get; set; }
        public bool EnableNTFS { get; set; }
        public bool EnablePartitionManager { get; set; }
        public bool EnableStorageClass { get; set; }

        // ============ HYPER-V ============
        public bool EnableHyperV { get; set; }
        /// <summary>
        /// The Hyper-V group has no initialisers and starts entirely false.
        /// </summary>
        public bool EnableHyperVWorker { get; set; }
        public bool EnableVMMS { get; set; }
        public bool EnableContainerManager { get; set; }

        // ============ SECURITY ============
        public bool EnableSecurityAuditing { get; set; }
        /// <summary>
        /// The security group has no initialisers and starts entirely false.
        /// </summary>
        public bool EnableCredentialManager { get; set; }
        public bool EnableBitLocker { get; set; }
        public bool EnableAppLocker { get; set; }
        public bool EnableCodeIntegrity { get; set; }
        public bool EnableFirewall { get; set; }

        // ============ PLUG AND PLAY ============
        public bool EnableUSB { get; set; }
        /// <summary>
        /// The plug-and-play group has no initialisers and starts entirely false.
        /// </summary>
        public bool EnableWiFi { get; set; }
        public bool EnableBluetooth { get; set; }
        public bool EnableStorage { get; set; }

        // ============ SERVICES ============
        public bool EnableIIS { get; set; }
        /// <summary>
        /// No service property is initialised, so every entry in this group starts false.
        /// </summary>
        public bool EnableSQLServer { get; set; }
        public bool EnablePowerShell { get; set; }
        public bool EnableTaskScheduler { get; set; }
        public bool EnableCertificateServices { get; set; }
        public bool EnablePrintService { get; set; }

        // ============ PERFORMANCE ============
        public bool EnablePerformanceCounters { get; set; }
        /// <summary>
        /// The performance group has no initialisers and starts entirely false.
        /// </summary>
        public bool EnableDiagnostics { get; set; }
        public bool EnableTimer { get; set; }
        public bool EnableWaitAnalysis { get; set; }
    }
}
