using System.Collections.Concurrent;
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Security.Detectors;

/// <summary>
/// Detects suspicious parent-child process relationships that indicate a
/// process has been compromised or is being abused as a launchpad.
///
/// This is the backbone of behavioral detection for malware: it doesn't care
/// whether the file hash is known, because the technique itself (Office app
/// spawning cmd.exe, browser spawning PowerShell) is a known malicious
/// pattern that legitimate software practically never uses.
/// </summary>
public class ProcessAncestryDetector
{
    /// <summary>Parent processes that should never legitimately spawn children.</summary>
    private static readonly HashSet<string> SuspiciousParents = new(StringComparer.OrdinalIgnoreCase)
    {
        "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe", "msaccess.exe",
        "mspub.exe", "onenote.exe", "visio.exe", "chrome.exe", "firefox.exe",
        "msedge.exe", "iexplore.exe", "opera.exe", "brave.exe", "acrord32.exe",
        "acrobat.exe", "foxit reader.exe", "sumatrapdf.exe", "wscript.exe",
        "cscript.exe", "mshta.exe"
    };

    /// <summary>Child processes that indicate execution abuse when spawned by a user-facing app.</summary>
    private static readonly HashSet<string> SuspiciousChildren = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe",
        "mshta.exe", "certutil.exe", "bitsadmin.exe", "regsvr32.exe", "rundll32.exe",
        "msiexec.exe", "wmic.exe", "net.exe", "net1.exe", "sc.exe", "schtasks.exe",
        "at.exe", "reg.exe", "regedit.exe"
    };

    /// <summary>Paths from which a sneaky child launch is more likely malicious than benign.</summary>
    private static readonly string[] SuspiciousPaths = new[]
    {
        "\\temp\\", "\\tmp\\", "\\appdata\\local\\temp\\", "\\appdata\\roaming\\",
        "\\programdata\\", "\\users\\public\\", "\\windows\\temp\\", "\\recycle",
        "\\$recycle"
    };

    /// <summary>
    /// PID -&gt; name and parent PID for every process seen starting. A parent is matched only if
    /// its own Start event passed through this detector.
    /// </summary>
    private readonly ConcurrentDictionary<int, ProcessEntry> _processMap = new();

            public ProcessAncestryDetector() { }

    public BehaviorAlert? Analyze(SystemEvent evt)
    {
        if (evt.Type != EventType.Process) return null;

        if (string.Equals(evt.Operation, "Start", StringComparison.OrdinalIgnoreCase))
        {
            var pid = evt.ProcessId;
            // TraceEvent's process names carry no extension; ".exe" is added to match the lists.
            var name = evt.ProcessName ?? string.Empty;
            if (name.Length > 0 && !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";

            // Parent PID is carried in the event metadata.
            var ppid = 0;
            // A missing or unparseable ParentProcessId leaves ppid at 0, so the parent lookup
            // normally misses and no alert is raised.
            if (evt.Metadata?.TryGetValue("ParentProcessId", out var ppidStr) == true && ppidStr is not null)
                int.TryParse(ppidStr, out ppid);

            // Recorded before the child checks so that any process, suspicious or not, can later
            // be found as a parent. A reused PID overwrites the older entry.
            _processMap[pid] = new ProcessEntry(name, ppid);

            if (!SuspiciousChildren.Contains(name))
                return null;

            if (!_processMap.TryGetValue(ppid, out var parentEntry))
                return null;

            // wscript, cscript and mshta appear in both lists, so one script host launching
            // another also matches.
            if (!SuspiciousParents.Contains(parentEntry.Name))
                return null;

            // SuspiciousPaths are lowercase and Contains is ordinal, so the path must be
            // lowercased first.
            var normalizedPath = (evt.Path ?? string.Empty).ToLowerInvariant();
            var spawnedFromSuspiciousPath = SuspiciousPaths
                .Any(p => normalizedPath.Contains(p));

            var confidence = spawnedFromSuspiciousPath
                ? ThreatConfidence.High
                : ThreatConfidence.Medium;

            return new BehaviorAlert
            {
                AlertType = BehaviorAlertType.SuspiciousProcessSpawn,
                Confidence = confidence,
                TriggeringProcess = name,
                TriggeringProcessPath = evt.Path ?? string.Empty,
                TriggeringProcessId = pid,
                EvidenceSummary = new List<string>
                {
                    $"Suspicious spawn: `{parentEntry.Name}` (PID {ppid}) -> `{name}` (PID {pid})",
                    $"`{parentEntry.Name}` should not be launching shell or script-host processes",
                    spawnedFromSuspiciousPath
                        ? $"Child launched from a suspicious staging path: `{evt.Path}`"
                        : "Child launched from a standard path (lower confidence)"
                },
                RawEvidence = new Dictionary<string, object>
                {
                    ["parent_process"] = parentEntry.Name,
                    ["parent_pid"] = ppid,
                    ["child_process"] = name,
                    ["child_pid"] = pid,
                    ["child_path"] = evt.Path ?? "unknown",
                    ["spawned_from_suspicious_path"] = spawnedFromSuspiciousPath,
                    ["detection_time_utc"] = DateTime.UtcNow.ToString("o")
                }
            };
        }

        if (string.Equals(evt.Operation, "Stop", StringComparison.OrdinalIgnoreCase))
        {
            // Dropping stopped processes bounds the map and stops a reused PID from inheriting the
            // old name. A parent that has already stopped before its child's Start arrives is no
            // longer found.
            _processMap.TryRemove(evt.ProcessId, out _);
        }

        return null;
    }

    public void Clear() => _processMap.Clear();

    private readonly record struct ProcessEntry(string Name, int ParentPid);
}
