/*
 * Flags attempts to stop, delete or disable backup and shadow-copy services, and returns a
 * Critical BackupSabotage alert or null. Analyze sends process-start events to command-line
 * matching against CommandSignatures. It sends registry events to a check for a service's Start
 * value being set to 4, with the key matched against ServiceSignatures. Both tables are static and
 * the detector has no instance fields, so each event is judged on its own. The first matching
 * signature in list order produces the alert, and later matches for the same event are not
 * reported.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Security.Detectors;

public class BackupSabotageDetector
{
    /// <summary>
    /// Describes a watched backup-related service. ServiceName is searched for as a substring of
    /// the lower-cased registry key path, so it must be written in lower case.
    /// </summary>
    private readonly record struct ServiceSignature(
        string ServiceName,
        string[] TriggerOperations,
        string Description);

    /// <summary>
    /// Searched in list order, and the first name found in the key path wins. A key path containing
    /// two listed names is therefore reported under the earlier entry.
    /// </summary>
    private static readonly List<ServiceSignature> ServiceSignatures =
    [
        new ServiceSignature
        {
            ServiceName = "vss",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Volume Shadow Copy Service stopped/disabled"
        },
        new ServiceSignature
        {
            ServiceName = "swprv",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Microsoft Software Shadow Copy Provider stopped"
        },
        new ServiceSignature
        {
            ServiceName = "wbengine",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Windows Backup Engine stopped/disabled"
        },
        new ServiceSignature
        {
            ServiceName = "sdrsvc",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Windows Backup (sdrsvc) stopped/disabled"
        },
        new ServiceSignature
        {
            ServiceName = "vds",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Virtual Disk Service stopped"
        },
        new ServiceSignature
        {
            ServiceName = "msmdsrv",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Analysis Services / SSAS stopped"
        },
        new ServiceSignature
        {
            ServiceName = "veeambackupsvc",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Veeam Backup Service sabotaged"
        },
        new ServiceSignature
        {
            ServiceName = "veeamcatalogsvc",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Veeam Catalog Service sabotaged"
        },
        new ServiceSignature
        {
            ServiceName = "veeamtransportsvc",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Veeam Transport Service sabotaged"
        },
        new ServiceSignature
        {
            ServiceName = "acronisagent",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Acronis Agent sabotaged"
        },
        new ServiceSignature
        {
            ServiceName = "afcdpsrv",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Acronis File/Disk Service sabotaged"
        },
        new ServiceSignature
        {
            ServiceName = "backupexecagent",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Veritas Backup Exec Agent sabotaged"
        },
        new ServiceSignature
        {
            ServiceName = "backupexecdevicemedias",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Veritas Backup Exec Media Service sabotaged"
        },
        new ServiceSignature
        {
            ServiceName = "bedbg",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Backup Exec Job Engine sabotaged"
        },
        new ServiceSignature
        {
            ServiceName = "sophosagent",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Sophos Agent stopped (AV disablement)"
        },
        new ServiceSignature
        {
            ServiceName = "samsss",
            TriggerOperations = ["Stop", "Delete", "Disable"],
            Description = "Samsung/Sophos service sabotaged"
        }
    ];

    /// <summary>
    /// Describes a command that stops or disables a backup service. It gives the executable name
    /// the process name must end with and the words that must all appear, in any order, in the
    /// lower-cased command line.
    /// </summary>
    private readonly record struct CommandSignature(
        string ProcessSuffix,
        string[] RequiredArgs,
        string Description);

    /// <summary>
    /// Tried in list order, and the first signature whose suffix and words all match supplies the
    /// description. Required words must be lower case, because the command line is lower-cased
    /// before the Contains checks. Entries that pair stop with a partial name match any service
    /// whose name contains that text; the trailing asterisk in those descriptions stands for this.
    /// </summary>
    private static readonly List<CommandSignature> CommandSignatures =
    [
        new CommandSignature
        {
            ProcessSuffix = "sc.exe",
            RequiredArgs = ["stop", "vss"],
            Description = "sc stop vss"
        },
        new CommandSignature
        {
            ProcessSuffix = "sc.exe",
            RequiredArgs = ["delete", "vss"],
            Description = "sc delete vss"
        },
        new CommandSignature
        {
            ProcessSuffix = "sc.exe",
            RequiredArgs = ["config", "vss", "disabled"],
            Description = "sc config vss start= disabled"
        },
        new CommandSignature
        {
            ProcessSuffix = "sc.exe",
            RequiredArgs = ["stop", "wbengine"],
            Description = "sc stop wbengine"
        },
        new CommandSignature
        {
            ProcessSuffix = "sc.exe",
            RequiredArgs = ["stop", "sdrsvc"],
            Description = "sc stop sdrsvc"
        },
        new CommandSignature
        {
            ProcessSuffix = "sc.exe",
            RequiredArgs = ["stop", "veeam"],
            Description = "sc stop veeam*"
        },
        new CommandSignature
        {
            ProcessSuffix = "sc.exe",
            RequiredArgs = ["stop", "acronis"],
            Description = "sc stop acronis*"
        },
        new CommandSignature
        {
            ProcessSuffix = "sc.exe",
            RequiredArgs = ["stop", "backup"],
            Description = "sc stop backup*"
        },
        new CommandSignature
        {
            ProcessSuffix = "net.exe",
            RequiredArgs = ["stop", "vss"],
            Description = "net stop vss"
        },
        new CommandSignature
        {
            ProcessSuffix = "net.exe",
            RequiredArgs = ["stop", "wbengine"],
            Description = "net stop wbengine"
        },
        new CommandSignature
        {
            ProcessSuffix = "net.exe",
            RequiredArgs = ["stop", "sdrsvc"],
            Description = "net stop sdrsvc"
        },
        new CommandSignature
        {
            ProcessSuffix = "net.exe",
            RequiredArgs = ["stop", "veeam"],
            Description = "net stop veeam*"
        },
        new CommandSignature
        {
            ProcessSuffix = "net.exe",
            RequiredArgs = ["stop", "acronis"],
            Description = "net stop acronis*"
        },
        new CommandSignature
        {
            ProcessSuffix = "net1.exe",
            RequiredArgs = ["stop", "vss"],
            Description = "net1 stop vss"
        },
        new CommandSignature
        {
            ProcessSuffix = "net1.exe",
            RequiredArgs = ["stop", "wbengine"],
            Description = "net1 stop wbengine"
        },
        new CommandSignature
        {
            ProcessSuffix = "net1.exe",
            RequiredArgs = ["stop", "backup"],
            Description = "net1 stop backup*"
        },
        new CommandSignature
        {
            ProcessSuffix = "powershell.exe",
            RequiredArgs = ["stop-service", "vss"],
            Description = "PowerShell Stop-Service vss"
        },
        new CommandSignature
        {
            ProcessSuffix = "powershell.exe",
            RequiredArgs = ["stop-service", "wbengine"],
            Description = "PowerShell Stop-Service wbengine"
        },
        new CommandSignature
        {
            ProcessSuffix = "powershell.exe",
            RequiredArgs = ["set-service", "disabled"],
            Description = "PowerShell Set-Service -StartupType Disabled"
        }
    ];

    /// <summary>
    /// Dispatches on event kind. Process events are examined only when Operation is Start, compared
    /// case-insensitively, and registry events of any operation go on to the registry check. Every
    /// other event returns null at once.
    /// </summary>
    public BehaviorAlert? Analyze(SystemEvent evt)
    {
        if (evt.Type == EventType.Process && string.Equals(evt.Operation, "Start", StringComparison.OrdinalIgnoreCase))
        {
            return AnalyzeProcessStart(evt);
        }

        if (evt.Type == EventType.Registry)
        {
            return AnalyzeRegistryEvent(evt);
        }

        return null;
    }

    /// <summary>
    /// Returns an alert for the first CommandSignature whose suffix matches the process name and
    /// whose required words all occur in the command line, or null if none does.
    /// </summary>
    private BehaviorAlert? AnalyzeProcessStart(SystemEvent evt)
    {
        // TraceEvent's process names carry no extension; ".exe" is added to match the signatures.
        var procName = (evt.ProcessName ?? string.Empty).ToLowerInvariant();
        // An empty name stays empty and gets no suffix, so it ends with no signature's suffix and
        // the loop skips every entry.
        if (procName.Length > 0 && !procName.EndsWith(".exe")) procName += ".exe";
        // The capture engine's CommandLine metadata is preferred, then Details, then Path; all
        // missing gives an empty string, which matches no signature.
        var cmdLine = (evt.Metadata?.GetValueOrDefault("CommandLine") ?? evt.Details ?? evt.Path ?? string.Empty).ToLowerInvariant();

        foreach (var sig in CommandSignatures)
        {
            // This is a suffix test, and net1.exe does not end with net.exe, which is why net1.exe
            // has its own entries.
            if (!procName.EndsWith(sig.ProcessSuffix, StringComparison.OrdinalIgnoreCase)) continue;

            var allArgsPresent = true;
            // Plain substring checks, so the words need not be separate tokens or come in order.
            // For "sc config vss start= disabled", the first two sc.exe entries fail on stop and
            // delete. The third finds config, vss and disabled, so its description is used.
            foreach (var req in sig.RequiredArgs)
            {
                if (!cmdLine.Contains(req))
                {
                    allArgsPresent = false;
                    break;
                }
            }

            // Returns on the first full match, so at most one signature is reported per event.
            if (allArgsPresent)
            {
                return BuildAlert(evt, sig.Description, cmdLine);
            }
        }

        return null;
    }

    /// <summary>
    /// Reports a SetValue on a key whose path contains \services\ and names a listed service, when
    /// the value name is Start and the data is exactly 4, the disabled start type. Everything else
    /// returns null.
    /// </summary>
    private BehaviorAlert? AnalyzeRegistryEvent(SystemEvent evt)
    {
        var regPath = (evt.Path ?? string.Empty).ToLowerInvariant();
        // The path is lower-cased first, so this test and the service-name substring tests below
        // ignore the key's original casing.
        if (!regPath.Contains(@"\services\")) return null;

        if (!string.Equals(evt.Operation, "SetValue", StringComparison.OrdinalIgnoreCase)) return null;

        // If Metadata is null, both variables stay empty; if a key is missing, TryGetValue sets
        // its variable to null. Either way the Start check below rejects the event.
        string? valueName = string.Empty;
        string? valueData = string.Empty;

        if (evt.Metadata != null)
        {
            evt.Metadata.TryGetValue("ValueName", out valueName);
            evt.Metadata.TryGetValue("ValueData", out valueData);
        }

        // The name comparison ignores case, but the data comparison is exact ordinal text, so only
        // the string 4 passes and other start types such as 2 or 3 are ignored.
        if (!string.Equals(valueName, "Start", StringComparison.OrdinalIgnoreCase)) return null;
        if (valueData != "4") return null;

        // The first listed name found anywhere in the lower-cased key path wins; for a key ending
        // in \services\vss, that is the vss entry.
        foreach (var sig in ServiceSignatures)
        {
            if (regPath.Contains(sig.ServiceName))
            {
                return new BehaviorAlert
                {
                    AlertType = BehaviorAlertType.BackupSabotage,
                    Confidence = ThreatConfidence.Critical,
                    TriggeringProcess = evt.ProcessName ?? "unknown",
                    // A registry event's Path is the key, not the process's executable.
                    TriggeringProcessPath = string.Empty,
                    TriggeringProcessId = evt.ProcessId,
                    EvidenceSummary =
                    [
                        $"Backup/VSS service disabled via registry: {sig.Description}",
                        $"Registry key: `{evt.Path}`  Value: Start = 4 (Disabled)",
                        $"Set by process `{evt.ProcessName}` (PID {evt.ProcessId})",
                        "Disabling backup services via registry is a standard ransomware pre-encryption step."
                    ],
                    RawEvidence = new Dictionary<string, object>
                    {
                        ["detection_method"] = "registry_start_value",
                        ["service_name"] = sig.ServiceName,
                        ["registry_key"] = evt.Path ?? "unknown",
                        ["value_name"] = valueName ?? "Start",
                        ["value_data"] = valueData ?? "4",
                        ["process_name"] = evt.ProcessName ?? "unknown",
                        ["process_id"] = evt.ProcessId,
                        ["detection_time_utc"] = DateTime.UtcNow.ToString("o")
                    }
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the command-line alert with a fixed Critical confidence. The trimmed command line
    /// goes into both the summary and the raw evidence. ParentProcessId comes from Metadata when
    /// present, and the text unknown is used when Metadata or that key is missing.
    /// </summary>
    private static BehaviorAlert BuildAlert(SystemEvent evt, string description, string commandLine)
    {
        return new BehaviorAlert
        {
            AlertType = BehaviorAlertType.BackupSabotage,
            Confidence = ThreatConfidence.Critical,
            TriggeringProcess = evt.ProcessName ?? "unknown",
            TriggeringProcessPath = evt.Path ?? string.Empty,
            TriggeringProcessId = evt.ProcessId,
            EvidenceSummary =
            [
                $"Backup/VSS sabotage: {description}",
                $"Process `{evt.ProcessName}` (PID {evt.ProcessId})",
                $"Command line: `{commandLine.Trim()}`",
                "Backup service sabotage has no routine administrative purpose and is a standard ransomware pre-encryption step."
            ],
            RawEvidence = new Dictionary<string, object>
            {
                ["signature"] = description,
                ["process_name"] = evt.ProcessName ?? "unknown",
                ["process_id"] = evt.ProcessId,
                ["command_line"] = commandLine.Trim(),
                ["parent_process_id"] = evt.Metadata?.GetValueOrDefault("ParentProcessId") ?? "unknown",
                ["detection_time_utc"] = DateTime.UtcNow.ToString("o")
            }
        };
    }
}
