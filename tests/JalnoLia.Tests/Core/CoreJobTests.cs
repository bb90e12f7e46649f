/*
 * Exercises the core analysis, detection, sanitizing, profile and budget code directly, with no
 * agent process. Most tests build SystemEvent values with the Event helper, and two tests take
 * them from EtwReplay capture. Profile selection and planning use ScriptedAi, which returns a
 * fixed reply or a failure and records the prompt it was sent. Each test creates its own objects,
 * so no state is shared between them.
 */
using JalnoLia.Core.Analysis;
using JalnoLia.Core.Capture.Dynamic;
using JalnoLia.Core.Capture.Profiles;
using JalnoLia.Core.Diagnostics;
using JalnoLia.Core.Dynamic;
using JalnoLia.Core.Models;
using JalnoLia.Core.Security;
using JalnoLia.Core.Services;
using Microsoft.Diagnostics.Tracing.Parsers;
using static JalnoLia.Tests.EtwReplay;

namespace JalnoLia.Tests.Core;

[Collection("EtwReplay")]
public class CoreJobTests
{
    /// <summary>
    /// A fixed base time, so events built with millisecond offsets are ordered the same on every
    /// run.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds an event for process id 42 whose result defaults to SUCCESS; ms offsets the timestamp
    /// from T0.
    /// </summary>
    private static SystemEvent Event(EventType type, string process, string operation, string? path = null, string result = "SUCCESS", int ms = 0, string? provider = null, string? details = null) => new()
    {
        Timestamp = T0.AddMilliseconds(ms), Type = type, ProcessId = 42, ProcessName = process,
        Operation = operation, Path = path, Result = result, ProviderName = provider, Details = details
    };

    [Fact]
    public async Task OrchestratorTurnsQuestionAndEventsIntoServerPayload()
    {
        var events = new List<SystemEvent>
        {
            Event(EventType.Process, "notepad", "Start", @"C:\Windows\notepad.exe"),
            Event(EventType.ImageLoad, "notepad", "ImageLoad", @"C:\Windows\System32\kernel32.dll", ms: 10),
            Event(EventType.FileSystem, "notepad", "Create", @"C:\Users\a\notes.txt", "ACCESS_DENIED", 20),
        };

        // The ACCESS_DENIED create must end up in a Failure cluster and in the detailed events of
        // the payload.
        var payload = await new CorrelationOrchestrator(Serilog.Core.Logger.None)
            .PrepareForServerAsync("Why can't notepad open notes.txt? Access denied", events);

        Assert.True(payload.Success, payload.ErrorMessage);
        Assert.NotNull(payload.LocalCorrelation?.Analysis);
        Assert.Contains(payload.PreprocessedData!.Clusters, c => c.Type == ClusterType.Failure);
        Assert.Contains(payload.PreprocessedData.DetailedEvents, e => e.Result == "ACCESS_DENIED");

        List<SystemEvent> captured;
        // A shortcut read, a registry lookup for .txt and an unrelated service start, with no
        // notepad process start among them.
        using (new EtwReplay(
            Line(Kernel, "FileIORead", 10, 4120, "explorer", "{\"FileName\":\"C:\\\\Users\\\\a\\\\Desktop\\\\notepad.lnk\"}"),
            Line(Kernel, "RegistryQueryValue", 15, 4120, "explorer", "{\"KeyName\":\"\\\\REGISTRY\\\\MACHINE\\\\SOFTWARE\\\\Classes\\\\.txt\"}"),
            Line(Kernel, "ProcessStart", 20, 4200, "svchost", "{\"ParentID\":700,\"ImageFileName\":\"svchost.exe\"}")))
            captured = await CaptureAsync(3);
        var shortcut = await new CorrelationOrchestrator(Serilog.Core.Logger.None).PrepareForServerAsync("Clicking the notepad shortcut does nothing", captured);
        // The analysis must name the one thing absent from the capture: the notepad.exe process
        // creation.
        Assert.Equal(new[] { "notepad.exe process creation" }, shortcut.LocalCorrelation!.Analysis!.Missing);
    }

    [Fact]
    public void DiagnosisRulesNameTheFailingLayerFirst()
    {
        // A DNS NXDOMAIN next to a successful HTTP response; the DNS rule must come first, and
        // empty input must give no verdicts.
        var verdicts = DiagnosisEngine.Diagnose(new[]
        {
            Event(EventType.DNSClient, "app", "Query", provider: "Microsoft-Windows-DNS-Client", details: "QueryName=bad.example NXDOMAIN"),
            Event(EventType.WinHTTP, "app", "Response", provider: "Microsoft-Windows-WinHttp", details: "Status=200"),
        });

        Assert.Equal("DnsNxdomain", verdicts[0].RuleName);
        Assert.Empty(DiagnosisEngine.Diagnose(Array.Empty<SystemEvent>()));
    }

    [Fact]
    public void RansomwareDetectorsFireOnWhatTheCaptureEngineProduces()
    {
        // With a threshold of 3, the third matching rename raises the sweep alert.
        var detector = new RansomwareBehaviorDetector(new SecurityMonitoringConfig { FileEncryptionRenameThreshold = 3 });
        // Builds a process start event with the command line and parent id in the same metadata
        // keys the capture engine fills.
        BehaviorAlert? Process(string name, int pid, int parent, string commandLine)
        {
            var e = Event(EventType.Process, name, "Start", name + ".exe");
            e.ProcessId = pid;
            e.Metadata["CommandLine"] = commandLine;
            e.Metadata["ParentProcessId"] = parent.ToString();
            return detector.Analyze(e);
        }

        Assert.Equal(BehaviorAlertType.ShadowCopyDeletion, Process("vssadmin", 10, 1, "vssadmin delete shadows /all /quiet")?.AlertType);
        Assert.Null(Process("winword", 20, 1, "winword report.docx"));
        // The cmd start names pid 20, the benign process started just above, as its parent, which
        // is what makes the spawn suspicious.
        Assert.Equal(BehaviorAlertType.SuspiciousProcessSpawn, Process("cmd", 21, 20, "cmd /c whoami")?.AlertType);
        Assert.Equal(BehaviorAlertType.BackupSabotage, Process("sc", 30, 1, "sc stop vss")?.AlertType);

        BehaviorAlert? alert = null;
        // The ??= operator keeps the first alert raised; renames 0 and 1 raise none, and rename 2
        // reaches the threshold.
        for (var i = 0; i < 3; i++)
            alert ??= detector.Analyze(Event(EventType.FileSystem, "evil", "Rename", $@"C:\Users\a\file{i}.docx.locked", details: $@"C:\Users\a\file{i}.docx -> C:\Users\a\file{i}.docx.locked"));
        Assert.Equal(BehaviorAlertType.FileEncryptionSweep, alert?.AlertType);

        var registry = Event(EventType.Registry, "reg", "SetValue", @"\REGISTRY\MACHINE\SYSTEM\CurrentControlSet\Services\wbengine");
        registry.Metadata["ValueName"] = "Start";
        registry.Metadata["ValueData"] = "4";
        detector.Reset();
        // Setting a backup service's Start value to 4 must raise an alert even on a fresh detector
        // with default settings.
        Assert.NotNull(new RansomwareBehaviorDetector(new SecurityMonitoringConfig()).Analyze(registry));
    }

    [Fact]
    public void SanitizerScrubsPersonalDataFromPromptsAndEvents()
    {
        var sanitizer = new DataSanitizer();

        var prompt = sanitizer.SanitizePrompt(@"User jane.doe@contoso.com on 10.1.2.3 opened C:\Users\jdoe\secret.txt");
        var evt = sanitizer.SanitizeEvent(Event(EventType.FileSystem, "word", "Create", @"C:\Users\jdoe\Documents\cv.docx"));
        var registry = sanitizer.SanitizeEvent(Event(EventType.Registry, "word", "QueryValue", @"\REGISTRY\USER\S-1-5-21-1004336348-1177238915-682003330-1001\Software"));
        var text = sanitizer.SanitizePrompt(@"At 12:34:56 fe80::1c2:3 dropped C:\Temp\build\out.txt for CORP\alice, MAC 00:1a:2b:3c:4d:5e, see https://files.contoso.com/x");
        var cache = sanitizer.SanitizeEvent(Event(EventType.FileSystem, "edge", "Create", @"C:\Users\jdoe\AppData\Local\Microsoft\Windows\INetCache\a.dat"));
        var start = Event(EventType.Process, "tool", "Start", "tool.exe");
        start.Metadata["CommandLine"] = "tool.exe --password hunter2 --server 203.0.113.5";
        var commandLine = sanitizer.SanitizeEvent(start).Metadata["CommandLine"];

        Assert.DoesNotContain("jane.doe@contoso.com", prompt);
        Assert.DoesNotContain("10.1.2.3", prompt);
        Assert.DoesNotContain("jdoe", prompt);
        Assert.DoesNotContain("jdoe", evt.Path);
        Assert.Equal(@"\REGISTRY\USER\[SID]\Software", registry.Path);
        // The time 12:34:56 and the path without a user folder stay unchanged, while the IPv6
        // address, the domain user, the MAC address and the URL host are each replaced by their
        // own token.
        Assert.Equal(@"At 12:34:56 [IPv6_REDACTED] dropped C:\Temp\build\out.txt for CORP\[USER], MAC [MAC_REDACTED], see https://[HOST]/x", text);
        Assert.DoesNotContain("jdoe", cache.Path);
        // The flag and its value become one token, while the other flag stays and only its address
        // is replaced.
        Assert.Equal("tool.exe [CREDENTIAL_REDACTED] --server [IP_REDACTED]", commandLine);
    }

    [Fact]
    public void CatalogProfilesResolveToKernelKeywordsAndProviders()
    {
        // Profiles are looked up by lowercase name; an unknown name returns null.
        var network = ProfileCatalog.TryGet("network-connections")!;

        var keywords = ProfileProviderResolver.ResolveKernelKeywords(network.KernelProviders);
        var providers = ProfileProviderResolver.ResolveUserModeProviders(network);

        Assert.True(keywords.HasFlag(KernelTraceEventParser.Keywords.NetworkTCPIP));
        Assert.Contains(providers, p => p.Guid == WellKnownProviders.DNSClient);
        Assert.Null(ProfileCatalog.TryGet("no-such-profile"));
    }

    [Fact]
    public void BudgetEnforcerRefusesPastItsCapsAndFreesOnDisable()
    {
        var budget = new BudgetEnforcer(new BudgetCaps { MaxConcurrentProviders = 1 }, new StaticProviderCostCatalog());
        var first = Guid.NewGuid();

        // With a cap of one provider, the first check passes and is recorded, so the check for a
        // second provider must throw TooManyProviders.
        budget.CheckEnable(first, "First", false);
        budget.RecordEnabled(new EnabledProviderInfo(first, "First", ulong.MaxValue, 4, DateTime.UtcNow, false));
        var refused = Assert.Throws<BudgetExceededException>(() => budget.CheckEnable(Guid.NewGuid(), "Second", false));
        // A zero aggregate event-rate cap makes every check refuse, so the message can be read at
        // will.
        var probe = new BudgetEnforcer(new BudgetCaps { GlobalMaxAggregateEventsPerSecond = 0 }, new StaticProviderCostCatalog());
        string HostLoad() => Assert.Throws<BudgetExceededException>(() => probe.CheckEnable(Guid.NewGuid(), "Probe", false)).Message;
        var hostLoad = HostLoad();
        var other = new BudgetEnforcer(BudgetCaps.Defaults, new StaticProviderCostCatalog());
        other.RecordEnabled(new EnabledProviderInfo(first, "Other", ulong.MaxValue, 4, DateTime.UtcNow, false));
        other.ReportEventRate(100);
        other.RecordDisabled(first);
        // The probe's message must be the same before and after another enforcer records a
        // provider, reports a rate of 100 and disables it again.
        Assert.Equal(hostLoad, HostLoad());
        budget.RecordDisabled(first);

        Assert.Equal(BudgetExceededReason.TooManyProviders, refused.Reason);
        // Disabling the only provider frees its slot, so the headroom is back to 1.
        Assert.Equal(1, budget.Snapshot().ProvidersHeadroom);
    }

    /// <summary>
    /// Returns the scripted text as a success, or a failure when the text is null, and keeps the
    /// last user prompt so tests can inspect it.
    /// </summary>
    private sealed class ScriptedAi(string? text) : IAiCompletionClient
    {
        public string LastPrompt = "";
        public Task<AiCompletionResult> CompleteAsync(AiCompletionRequest request, CancellationToken ct = default)
        {
            LastPrompt = request.UserPrompt;
            return Task.FromResult(text == null ? AiCompletionResult.Failure("offline") : AiCompletionResult.Success(text));
        }
    }

    [Fact]
    public async Task SelectorsPickProfilesByKeywordAndByAiWithFallback()
    {
        var context = new ProfileSelectionContext { ReportedIssue = "DNS lookups time out over the VPN" };
        var keyword = await new StaticKeywordProfileSelector().SelectAsync(context);
        // The reply names a profile in mixed case with a confidence of 1.7; the result must come
        // back lowercased with the confidence capped at 1.0.
        var ai = await new AiProfileSelector(new ScriptedAi("{\"profileName\":\"Disk-IO-Hotspots\",\"confidence\":1.7,\"rationale\":\"disk\"}"), new StaticKeywordProfileSelector()).SelectAsync(context);
        // With the AI failing, the selector must return the same profile the keyword selector
        // picks on its own.
        var offline = await new AiProfileSelector(new ScriptedAi(null), new StaticKeywordProfileSelector()).SelectAsync(context);
        var crash = await new StaticKeywordProfileSelector().SelectAsync(new ProfileSelectionContext { ReportedIssue = "My backup script crashes every night" });

        Assert.Equal("network-connections", keyword.ProfileName);
        Assert.Equal(("disk-io-hotspots", 1.0), (ai.ProfileName, ai.Confidence));
        Assert.Equal(keyword.ProfileName, offline.ProfileName);
        Assert.Equal("service-crashes", crash.ProfileName);
    }

    [Fact]
    public async Task PlannerKeepsOnlyCatalogEnablesAndClampsCapture()
    {
        var dns = new RegisteredProvider(WellKnownProviders.DNSClient, "Microsoft-Windows-DNS-Client", ProviderTier.Tier1Common, false);
        // A fenced JSON reply with two enables: one is the catalog DNS provider under a wrong
        // name, the other is an unknown id, and the requested capture time is 300 seconds.
        var ai = new ScriptedAi($"```json\n{{\"enables\":[{{\"guid\":\"{dns.Guid}\",\"name\":\"x\"}},{{\"guid\":\"{Guid.NewGuid()}\"}}],\"captureSeconds\":300,\"rationale\":\"look at DNS\"}}\n```");

        var plan = await new AiInvestigationPlanner(ai).PlanNextRoundAsync(new InvestigationPlanRequest
        {
            RoundIndex = 0, MaxRounds = 3, ReportedIssue = "name resolution fails", AvailableProviders = new[] { dns }
        });

        // Only the catalog provider survives, under its catalog name rather than "x", and the 300
        // seconds are clamped to 120.
        Assert.Equal("Microsoft-Windows-DNS-Client", Assert.Single(plan.Enables).Name);
        Assert.Equal(120, plan.CaptureSeconds);
        Assert.Contains("name resolution fails", ai.LastPrompt);
    }
}
