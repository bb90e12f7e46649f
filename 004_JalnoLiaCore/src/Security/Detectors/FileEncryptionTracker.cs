using System.Collections.Concurrent;
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Security.Detectors;

/// <summary>
/// Tracks sustained high-rate file rename/extension-change activity per process.
/// This is the single strongest behavioral signal for ransomware: legitimate bulk
/// renames (format conversion, batch rename via Explorer) produce orders of
/// magnitude fewer events than encryption, which renames every file it touches.
/// Detection fires when one process accumulates N renames that change the
/// extension within a sliding window.
/// </summary>
public class FileEncryptionTracker
{
    /// <summary>
    /// Minimum number of extension-changing renames one PID must reach inside the window before an
    /// alert is returned.
    /// </summary>
    private readonly int _threshold;
    private readonly TimeSpan _window;
    /// <summary>
    /// One queue per PID. Entries are pruned only when that PID renames again, and nothing removes
    /// a PID's queue except Clear. Queue&lt;T&gt; is not thread-safe, so every access below locks
    /// the queue itself.
    /// </summary>
    private readonly ConcurrentDictionary<int, Queue<RenameEntry>> _perProcess = new();

    // Extensions overwhelmingly associated with ransomware / encrypted payloads.
    // A hit on any entry is treated as a higher-confidence encryption signal.
    private static readonly HashSet<string> KnownRansomwareExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locked", ".encrypted", ".enc", ".crypt", ".crypted", ".crypz", ".locky",
        ".cerber", ".zepto", ".thor", ".odin", ".wncry", ".wcry", ".wnry", ".wncrypt",
        ".wannacry", ".globe", ".crysis", ".xtbl", ".exx", ".ezz", ".ecc", ".vvv",
        ".ccc", ".abc", ".xyz", ".aaa", ".micro", ".coverton", ".fun", ".hush",
        ".covid", ".ryuk", ".revil", ".sodinokibi", ".lockbit", ".blackmatter",
        ".conti", ".maze", ".netwalker", ".dharma", ".arena", ".onion", ".wallet"
    };

    public FileEncryptionTracker(int threshold = 20, int windowSeconds = 30)
    {
        _threshold = threshold;
        _window = TimeSpan.FromSeconds(windowSeconds);
    }

    public BehaviorAlert? Analyze(SystemEvent evt)
    {
        if (evt.Type != EventType.FileSystem) return null;
        if (!string.Equals(evt.Operation, "Rename", StringComparison.OrdinalIgnoreCase)) return null;

        // Only events whose Details yield both extensions are counted. A path-only event comes
        // back with a null old extension and is dropped on the next line.
        var (oldExt, newExt) = ExtractExtensions(evt.Path, evt.Details);
        if (oldExt is null || newExt is null) return null;
        // Path.GetExtension returns "" for a name with no extension. So "report" ->
        // "report.locked" counts as a change, but two extensionless names do not.
        if (string.Equals(oldExt, newExt, StringComparison.OrdinalIgnoreCase)) return null;

        var pid = evt.ProcessId;
        // Timestamps are taken on arrival here, so the window measures how closely the events
        // reached the detector.
        var now = DateTime.UtcNow;

        var queue = _perProcess.GetOrAdd(pid, _ => new Queue<RenameEntry>());

        lock (queue)
        {
            // Entries are enqueued in time order, so pruning can stop at the first entry that is
            // still inside the window.
            while (queue.Count > 0 && now - queue.Peek().Ts > _window)
                queue.Dequeue();

            queue.Enqueue(new RenameEntry(now, oldExt, newExt));

            // The queue is not reset after alerting. Every further rename while the count stays at
            // or above the threshold returns another alert.
            if (queue.Count < _threshold) return null;

            var entries = queue.ToList();
            var suspiciousHits = entries.Count(e => KnownRansomwareExtensions.Contains(e.NewExt));
            var uniqueNewExts = entries.Select(e => e.NewExt).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Integer division: threshold 20 needs 10 known-extension hits for High. Threshold 1
            // gives 0, so every alert is High. Medium means every rename produced the same new
            // extension.
            var confidence = suspiciousHits >= _threshold / 2
                ? ThreatConfidence.High
                : uniqueNewExts.Count == 1
                    ? ThreatConfidence.Medium
                    : ThreatConfidence.Low;

            // Take(5) on the queue order gives the five oldest renames still inside the window.
            var sample = entries.Take(5)
                .Select(e => $"{e.OldExt} -> {e.NewExt}")
                .ToList();

            return new BehaviorAlert
            {
                AlertType = BehaviorAlertType.FileEncryptionSweep,
                Confidence = confidence,
                TriggeringProcess = evt.ProcessName ?? "unknown",
                TriggeringProcessId = pid,
                EvidenceSummary = new List<string>
                {
                    $"{queue.Count} file renames with extension change from process " +
                    $"`{evt.ProcessName}` (PID {pid}) in {_window.TotalSeconds}s",
                    $"{suspiciousHits} of those targeted known ransomware extensions",
                    $"New extension(s) seen: {string.Join(", ", uniqueNewExts.Take(5))}"
                },
                RawEvidence = new Dictionary<string, object>
                {
                    ["process_name"] = evt.ProcessName ?? "unknown",
                    ["process_id"] = pid,
                    ["rename_count_in_window"] = queue.Count,
                    ["suspicious_extension_hits"] = suspiciousHits,
                    ["unique_new_extensions"] = string.Join(", ", uniqueNewExts),
                    ["sample_renames"] = string.Join("; ", sample),
                    ["window_seconds"] = _window.TotalSeconds,
                    ["threshold"] = _threshold,
                    ["detection_time_utc"] = now.ToString("o")
                }
            };
        }
    }

    public void Clear() => _perProcess.Clear();

    /// <summary>
    /// Best-effort split of a rename event into old/new extensions. Prefers the
    /// <c>Details</c> field formatted as "old -> new", falling back to a
    /// null-delimited pair and finally to the new path extension.
    /// </summary>
    private static (string? oldExt, string? newExt) ExtractExtensions(string? path, string? details)
    {
        if (details is not null)
        {
            // "olddir\oldname.ext -> newdir\newname.ext"
            var arrow = details.IndexOf(" -> ", StringComparison.Ordinal);
            if (arrow >= 0)
            {
                var oldPath = details[..arrow].Trim();
                // 4 is the length of " -> ".
                var newPath = details[(arrow + 4)..].Trim();
                return (Path.GetExtension(oldPath), Path.GetExtension(newPath));
            }
            // oldPath\0newPath
            var nullSep = details.IndexOf('\0');
            if (nullSep >= 0)
            {
                var oldPath = details[..nullSep];
                var newPath = details[(nullSep + 1)..];
                return (Path.GetExtension(oldPath), Path.GetExtension(newPath));
            }
        }

        // With no parseable Details the old extension is null, so Analyze ignores the event.
        return (null, path is null ? null : Path.GetExtension(path));
    }

    private readonly record struct RenameEntry(DateTime Ts, string OldExt, string NewExt);
}
