namespace JalnoLia.Core.Documentation;

public static class KbTimelineBuilder
{
    /// <summary>
    /// Background processes whose events the recorder drops: they are never the admin's own actions.
    /// Names as ETW gives them, without ".exe".
    /// </summary>
    public static readonly HashSet<string> NoisyProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost",
        "dwm", "fontdrvhost", "conhost", "sihost", "ctfmon", "taskhostw", "RuntimeBroker", "backgroundTaskHost",
        "SearchIndexer", "SearchProtocolHost", "SearchFilterHost", "SearchHost", "MsMpEng", "NisSrv", "MpCmdRun",
        "SecurityHealthService", "SgrmBroker", "WmiPrvSE", "audiodg", "spoolsv", "TiWorker", "TrustedInstaller",
        "CompatTelRunner", "MoUsoCoreWorker", "usocoreworker", "wuauclt", "OneDrive", "msedgewebview2",
    };
}
