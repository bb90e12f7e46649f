/*
 * Replays scripted trace lines through EtwReplay and checks what the capture code makes of them.
 * One test checks how kernel and user-mode lines map to SystemEvent fields. One checks how the
 * dynamic engine counts events and providers as it enables and disables them. One runs a sidecar
 * profile session that counts events and raises verdicts. One checks how the provider inventory
 * tiers the providers a recording names. The shared collection keeps replays from overlapping.
 */
using JalnoLia.Core.Capture;
using JalnoLia.Core.Capture.Dynamic;
using JalnoLia.Core.Capture.Profiles;
using JalnoLia.Core.Dynamic;
using JalnoLia.Core.Models;
using Microsoft.Diagnostics.Tracing.Session;
using static JalnoLia.Tests.EtwReplay;

namespace JalnoLia.Tests.Core;

[Collection("EtwReplay")]
public class CaptureReplayTests
{
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    [Fact]
    public async Task ComprehensiveEngineTurnsKernelAndUserLinesIntoSystemEvents()
    {
        using var replay = new EtwReplay(
            Line(Kernel, "ProcessStart", 10, 4321, "powershell", "{\"ParentID\":100,\"ImageFileName\":\"powershell.exe\",\"CommandLine\":\"powershell -enc AAA\"}"),
            Line(Kernel, "FileIOCreate", 20, 4321, "powershell", "{\"FileName\":\"C:\\\\Users\\\\a\\\\doc.txt\",\"Status\":5}"),
            Line(Kernel, "FileIOCreate", 25, 4321, "powershell", "{\"FileName\":\"C:\\\\Users\\\\b\\\\doc.txt\",\"Status\":-1073741790}"),
            Line(DnsClient, "QueryComplete", 30, 4321, "powershell", "{\"QueryName\":\"example.org\"}"));
        // Captures with a count of 4, matching the four replayed lines.
        var events = await CaptureAsync(4);

        var process = Assert.Single(events, e => e.Type == EventType.Process);
        Assert.Equal("powershell -enc AAA", process.Metadata["CommandLine"]);
        // The kernel ParentID field ends up in metadata as a string under ParentProcessId, next to
        // the command line.
        Assert.Equal("100", process.Metadata["ParentProcessId"]);
        var file = events.First(e => e.Type == EventType.FileSystem);
        // A raw status of 5 is kept in numeric form as ERROR_5, while the other create's status
        // must come out as ACCESS_DENIED.
        Assert.Equal(("Create", "ERROR_5"), (file.Operation, file.Result));
        Assert.Equal("ACCESS_DENIED", events.Last(e => e.Type == EventType.FileSystem).Result);
        // User-mode events carry their provider id behind a "UserMode:" prefix.
        Assert.Contains(events, e => e.ProviderName == "UserMode:" + DnsClient && e.Operation == "QueryComplete");

        // A second replay with UDP on and TCP/IP off, checking that UdpIpSend lines come through
        // as UdpSend.
        using (new EtwReplay(Line(Kernel, "UdpIpSend", 10, 900, "svchost", "{\"daddr\":\"192.0.2.53\",\"dport\":53}")))
            events = await CaptureAsync(1, new KernelProviderConfig { EnableNetworkTCPIP = false, EnableUDP = true });
        Assert.Contains(events, e => e.Operation == "UdpSend");
    }

    [Fact]
    public async Task DynamicEngineCountsEnabledProvidersWithinBudget()
    {
        var winInet = Guid.Parse("43d1a55c-76d6-4f7e-995c-64c711e5cafe");
        using var replay = new EtwReplay(
            Line(DnsClient, "Query/Start", 300, 1, "svc"),
            Line(winInet.ToString(), "Request/Send", 320, 1, "svc"));
        await using var engine = new WindowsDynamicCaptureEngine(Log);
        // The baseline profile is used with an empty user-mode provider set, so the enabled count
        // taken at start is the baseline for the final check.
        var profile = ProfileCatalog.Baseline with { UserModeProviders = new UserModeProviderConfig() };

        await engine.StartAsync(profile);
        var enabledAtStart = engine.GetEnabledProviders().Count;
        await engine.EnableProviderAsync(new ProviderSpec(winInet, "WinINet"));
        // Waits until both replayed lines have been counted before the provider is disabled again.
        await Until(() => engine.GetEvidenceSnapshot().TotalEvents >= 2);
        await engine.DisableProviderAsync(winInet);

        var snapshot = engine.GetEvidenceSnapshot();
        Assert.Equal(2, snapshot.TotalEvents);
        // The "Request/Send" event name is split into task Request and opcode Send in the
        // breakdown.
        Assert.Contains(snapshot.Breakdown, b => b.ProviderName == "WinINet" && b.TaskName == "Request" && b.Opcode == "Send");
        // Disabling the provider that was added must bring the enabled count back to its starting
        // value.
        Assert.Equal(enabledAtStart, engine.GetEnabledProviders().Count);
        Assert.True(engine.GetBudget().ProvidersHeadroom > 0);
    }

    [Fact]
    public async Task SidecarSessionBreaksDownEventsAndRaisesVerdicts()
    {
        using var replay = new EtwReplay(
            Line(DnsClient, "QueryComplete", 50, 77, "app", "{\"QueryName\":\"host.example\",\"QueryStatus\":0}"),
            Line(Kernel, "TcpIpConnect", 60, 77, "app", "{\"daddr\":\"10.0.0.1\",\"dport\":443}"),
            Line("2f07e2ee-15db-40f1-90ef-9d7ba282188a", "TcpConnection/Failed", 70, 77, "app", "{\"RemoteAddress\":\"10.0.0.1:443\"}"));

        // A session with the sidecar naming pattern is opened before the run; the final assertion
        // requires it to be gone after RunAsync.
        var crashedRun = new TraceEventSession("JalnoLia_Sidecar_2147483647_0a1b2c_K");
        var result = await SidecarProfileSession.RunAsync(ProfileCatalog.NetworkConnections, TimeSpan.FromSeconds(3), Log);

        Assert.Equal(3, result.Breakdown.Sum(b => b.Count));
        // A DNS success followed by a failed TCP connection to the same endpoint must raise this
        // named verdict.
        Assert.Contains(result.Verdicts, v => v.RuleName == "TcpConnectFailedWithDnsSuccess");
        Assert.Null(TraceEventSession.GetActiveSession("JalnoLia_Sidecar_2147483647_0a1b2c_K"));
    }

    [Fact]
    public void InventoryTiersTheProvidersTheRecordingNames()
    {
        var custom = Guid.NewGuid();
        using var replay = new EtwReplay(
            $"{{\"provider\":\"Contoso-Agent\",\"guid\":\"{custom}\",\"event\":\"Tick\"}}",
            Line(DnsClient, "Query", 1, 1, "a"));

        // The random id is passed as the featured set, so the provider carrying it is expected in
        // Tier2Featured, while the DNS client lands in Tier1Common; two distinct providers give a
        // total of 2.
        var inventory = ProviderInventoryCollector.Collect("agent-1", new HashSet<Guid> { custom });

        Assert.Equal(2, inventory.TotalProviders);
        Assert.Contains(inventory.Providers, p => p.Name == "Contoso-Agent" && p.Tier == ProviderTier.Tier2Featured);
        Assert.Contains(inventory.Providers, p => p.Guid == Guid.Parse(DnsClient) && p.Tier == ProviderTier.Tier1Common);
    }
}
