/*
 * Holds one on/off switch per named provider, plus a list of extra provider entries, so a caller
 * can pick which providers are turned on. Switches with an initializer start true, and every other
 * switch starts false because that is the default for bool. A new instance therefore already
 * carries a mixed default set, and callers only need to change the switches they care about.
 */
using System.Collections.Generic;

namespace JalnoLia.Core.Configuration;

/// <summary>
/// A plain mutable class with public getters and setters and no validation, so any mix of switches
/// is accepted, including all of them off.
/// </summary>
public class ProviderSettings
{
    /// <summary>
    /// Only the first two switches in this group start true; the remaining ones below stay off
    /// until set.
    /// </summary>
    public bool EnableDotNetRuntime { get; set; } = true;
    public bool EnableDotNetException { get; set; } = true;
    public bool EnableDotNetGC { get; set; }
    public bool EnableDotNetLoader { get; set; }
    public bool EnableDotNetJIT { get; set; }
    public bool EnableDotNetThreadPool { get; set; }
    public bool EnableDotNetContention { get; set; }
    public bool EnableDotNetInterop { get; set; }

    /// <summary>
    /// This switch has no initializer, so it starts false.
    /// </summary>
    public bool EnableASPNET { get; set; }

    /// <summary>
    /// In this group, the DNSClient, WinHTTP, WinInet and TCPIP switches start true; the rest start
    /// false.
    /// </summary>
    public bool EnableDNSClient { get; set; } = true;
    public bool EnableWinsock { get; set; }
    public bool EnableWinHTTP { get; set; } = true;
    public bool EnableWinInet { get; set; } = true;
    public bool EnableTCPIP { get; set; } = true;
    public bool EnableNetworkProfile { get; set; }
    public bool EnableNCM { get; set; }
    public bool EnableDHCPClient { get; set; }

    /// <summary>
    /// Most switches in this group start true; WER, ShellCore and UserProcess are the exceptions
    /// and start false.
    /// </summary>
    public bool EnableGroupPolicy { get; set; } = true;
    public bool EnableWindowsUpdate { get; set; } = true;
    public bool EnableWER { get; set; }
    public bool EnableShellCore { get; set; }
    public bool EnableWindowsDefender { get; set; } = true;
    public bool EnableRDP { get; set; } = true;
    public bool EnableLSASS { get; set; } = true;
    public bool EnableWMI { get; set; } = true;
    public bool EnableBITS { get; set; } = true;
    public bool EnableApplicationError { get; set; } = true;
    public bool EnableUserProcess { get; set; }
    public bool EnableUserProfileService { get; set; } = true;

    /// <summary>
    /// None of the switches in this group has an initializer, so all of them start off.
    /// </summary>
    public bool EnableDXGI { get; set; }
    public bool EnableDirect3D { get; set; }
    public bool EnableDXGKernel { get; set; }
    public bool EnableDWM { get; set; }
    public bool EnableWin32k { get; set; }
    public bool EnableMediaFoundation { get; set; }
    public bool EnableAudio { get; set; }
    public bool EnableXAML { get; set; }
    public bool EnableGPU { get; set; }
    public bool EnableWindowManager { get; set; }

    /// <summary>
    /// Only EnableStorage starts true in this group.
    /// </summary>
    public bool EnableStorageSpace { get; set; }
    public bool EnableVolumeManager { get; set; }
    public bool EnableNTFS { get; set; }
    public bool EnablePartitionManager { get; set; }
    public bool EnableStorageClass { get; set; }
    public bool EnableStorage { get; set; } = true;

    /// <summary>
    /// All four switches here start false.
    /// </summary>
    public bool EnableHyperV { get; set; }
    public bool EnableHyperVWorker { get; set; }
    public bool EnableVMMS { get; set; }
    public bool EnableContainerManager { get; set; }

    /// <summary>
    /// AppLocker, AuditPolicy, Firewall and Sysmon start true; the other four switches in this
    /// group start false.
    /// </summary>
    public bool EnableSecurityAuditing { get; set; }
    public bool EnableCredentialManager { get; set; }
    public bool EnableBitLocker { get; set; }
    public bool EnableAppLocker { get; set; } = true;
    public bool EnableCodeIntegrity { get; set; }
    public bool EnableAuditPolicy { get; set; } = true;
    public bool EnableFirewall { get; set; } = true;
    public bool EnableSysmon { get; set; } = true;

    /// <summary>
    /// All six switches here start false.
    /// </summary>
    public bool EnableIIS { get; set; }
    public bool EnableSQLServer { get; set; }
    public bool EnablePowerShell { get; set; }
    public bool EnableTaskScheduler { get; set; }
    public bool EnableCertificateServices { get; set; }
    public bool EnablePrintService { get; set; }

    /// <summary>
    /// In this last group, only the USB, WiFi and Bluetooth switches start true.
    /// </summary>
    public bool EnablePCI { get; set; }
    public bool EnablePerformanceCounters { get; set; }
    public bool EnableDiagnostics { get; set; }
    public bool EnableTimer { get; set; }
    public bool EnableWaitAnalysis { get; set; }
    public bool EnablePerfInfo { get; set; }
    public bool EnableCPUSampling { get; set; }
    public bool EnableHeapTracking { get; set; }
    public bool EnableUSB { get; set; } = true;
    public bool EnableWiFi { get; set; } = true;
    public bool EnableBluetooth { get; set; } = true;

    /// <summary>
    /// Starts as an empty list rather than null, so callers can add to it or loop over it without a
    /// null check. The setter still accepts null if one is assigned.
    /// </summary>
    public List<CustomProviderConfig> CustomProviders { get; set; } = new();
}
