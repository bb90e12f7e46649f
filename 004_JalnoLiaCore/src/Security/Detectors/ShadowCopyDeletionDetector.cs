/*
 * Flags process starts whose command line matches a known recovery-destroying command, returning
 * at most one alert per event. Analyze keeps only process Start events, normalizes the process
 * name to lowercase with an .exe suffix, and lowercases the command line. It then walks the static
 * Signatures table in order. A signature matches when the name ends with its suffix and every
 * required fragment occurs somewhere in the command line. The first match builds the alert, and no
 * state is kept between calls.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Security.Detectors;

/// <summary>
/// Detects commands that destroy recovery options before (or during) an
/// attack. No legitimate workstation process runs <c>vssadmin delete
/// shadows</c>, <c>wbadmin delete</c>, or disables the recovery environment
/// outside of an explicit, user-initiated backup/repair task — and even then
/// it's extremely rare enough that any occurrence is worth surfacing.
/// </summary>
public class ShadowCopyDeletionDetector
{
    /// <summary>
    /// Positional record struct, but the table below builds each entry with an object initializer,
    /// setting its init-only properties through the default struct constructor.
    /// </summary>
    private readonly record struct Signature(
        string ProcessSuffix,          // lowercase, matched with EndsWith
        string[] RequiredArgFragments,
        string Description);

    // All token checks are lowercase; the incoming command line is lowercased before matching.
    private static readonly List<Signature> Signatures = new()
    {
        new Signature
        {
            // Fragments are plain substrings, so "shadow" also matches "shadows" or "shadowcopy";
            // for example "vssadmin delete shadows /all /quiet" contains both "delete" and
            // "shadow".
            ProcessSuffix = "vssadmin.exe",
            RequiredArgFragments = new[] { "delete", "shadow" },
            Description = "vssadmin delete shadows -- removes all VSS snapshots"
        },
        new Signature
        {
            ProcessSuffix = "wmic.exe",
            RequiredArgFragments = new[] { "shadowcopy", "delete" },
            Description = "wmic shadowcopy delete -- WMI shadow deletion"
        },
        new Signature
        {
            ProcessSuffix = "wmic.exe",
            RequiredArgFragments = new[] { "shadow", "delete" },
            Description = "wmic shadow delete -- alternate WMI shadow deletion"
        },
        new Signature
        {
            ProcessSuffix = "bcdedit.exe",
            RequiredArgFragments = new[] { "recoveryenabled", "no" },
            Description = "bcdedit /set recoveryenabled No -- disables Windows Recovery"
        },
        new Signature
        {
            ProcessSuffix = "bcdedit.exe",
            RequiredArgFragments = new[] { "bootstatuspolicy", "ignoreallfailures" },
            Description = "bcdedit /set bootstatuspolicy -- suppresses boot error recovery"
        },
        new Signature
        {
            ProcessSuffix = "wbadmin.exe",
            RequiredArgFragments = new[] { "delete", "catalog" },
            Description = "wbadmin delete catalog -- destroys backup catalog"
        },
        new Signature
        {
            ProcessSuffix = "wbadmin.exe",
            RequiredArgFragments = new[] { "delete", "backup" },
            Description = "wbadmin delete backup -- removes backup files"
        },
        new Signature
        {
            ProcessSuffix = "powershell.exe",
            RequiredArgFragments = new[] { "win32_shadowcopy", "delete" },
            Description = "PowerShell WMI shadow deletion"
        },
        new Signature
        {
            ProcessSuffix = "powershell.exe",
            RequiredArgFragments = new[] { "vssadmin", "delete", "shadow" },
            Description = "PowerShell-wrapped vssadmin delete shadows"
        },
    };

    public BehaviorAlert? Analyze(SystemEvent evt)
    {
        if (evt.Type != EventType.Process) return null;
        // Other operations, such as Stop, return null without consulting the signature table.
        if (!string.Equals(evt.Operation, "Start", StringComparison.OrdinalIgnoreCase)) return null;

        // TraceEvent's process names carry no extension; ".exe" is added to match the signatures.
        var name = (evt.ProcessName ?? string.Empty).ToLowerInvariant();
        // An empty name stays empty, so no suffix can match and the method returns null.
        if (name.Length > 0 && !name.EndsWith(".exe")) name += ".exe";
        // The capture engine's CommandLine metadata is used as the command line, then Details, then
        // Path; an empty value is not replaced.
        var cmdLine = (evt.Metadata?.GetValueOrDefault("CommandLine") ?? evt.Details ?? evt.Path ?? string.Empty).ToLowerInvariant();

        // List order decides overlaps: "wmic shadowcopy delete" satisfies both wmic entries, and
        // the first one's description is reported.
        foreach (var sig in Signatures)
        {
            // The name is already lowercase; EndsWith also accepts any longer name ending in the
            // suffix, such as a full path.
            if (!name.EndsWith(sig.ProcessSuffix, StringComparison.OrdinalIgnoreCase))
                continue;

            // Every fragment must be present, in any order; the loop stops at the first missing
            // one.
            var allPresent = true;
            foreach (var frag in sig.RequiredArgFragments)
            {
                if (!cmdLine.Contains(frag))
                {
                    allPresent = false;
                    break;
                }
            }
            // A suffix match with a missing fragment moves on to later signatures rather than
            // ending the search.
            if (!allPresent) continue;

            // Every match is reported as Critical; the evidence carries the trimmed, lowercased
            // command line and the parent PID from metadata, or "unknown" when absent.
            return new BehaviorAlert
            {
                AlertType = BehaviorAlertType.ShadowCopyDeletion,
                Confidence = ThreatConfidence.Critical,
                TriggeringProcess = evt.ProcessName ?? name,
                TriggeringProcessPath = evt.Path ?? string.Empty,
                TriggeringProcessId = evt.ProcessId,
                EvidenceSummary = new List<string>
                {
                    $"Shadow copy / recovery sabotage: {sig.Description}",
                    $"Process `{evt.ProcessName}` (PID {evt.ProcessId})",
                    $"Command line: `{cmdLine.Trim()}`",
                    "This command has no routine administrative purpose and is a standard ransomware pre-encryption step."
                },
                RawEvidence = new Dictionary<string, object>
                {
                    ["signature"] = sig.Description,
                    ["process_name"] = evt.ProcessName ?? "unknown",
                    ["process_id"] = evt.ProcessId,
                    ["command_line"] = cmdLine.Trim(),
                    ["parent_process_id"] = evt.Metadata?.GetValueOrDefault("ParentProcessId") ?? "unknown",
                    ["detection_time_utc"] = DateTime.UtcNow.ToString("o")
                }
            };
        }

        // Reached when no signature matched both the name and the command line.
        return null;
    }
}
