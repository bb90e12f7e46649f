using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using JalnoLia.AvProfiler.Models;
using Process = System.Diagnostics.Process;
namespace JalnoLia.AvProfiler.Services;

/// <summary>
/// Maintains a process-id -> process-name table that is updated from ETW
/// process start/stop events. Only processes whose basename matches the
/// configured pattern (or whose parent is already tracked, to follow trees)
/// are recorded.
/// </summary>
public sealed class ProcessTracker
{
    private readonly Regex? _imageRegex;
    private readonly bool _trackEverything;
    private readonly ConcurrentDictionary<int, string> _tracked = new();

    public ProcessTracker(string imageBasenamePattern)
    {
        // Blank or "*" tracks every process, and the table stays empty.
        if (string.IsNullOrWhiteSpace(imageBasenamePattern) || imageBasenamePattern.Trim() == "*")
        {
            _trackEverything = true;
            _imageRegex = null;
        }
        else
        {
            // The pattern is a regular expression matched case-insensitively against the basename
            // including ".exe"; an invalid pattern throws here.
            _imageRegex = new Regex(
                imageBasenamePattern,
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        // Seed the table with already-running matching processes so we don't
        // miss a service that started before we attached.
        if (!_trackEverything)
            SeedFromRunning();
    }

    public bool IsTracked(int pid)
        => _trackEverything || _tracked.ContainsKey(pid);

    /// <summary>
    /// Returns null in track-everything mode, since no names are stored then.
    /// </summary>
    public string? GetProcessName(int pid)
        => _tracked.TryGetValue(pid, out var n) ? n : null;

    public void OnProcessStart(int pid, int parentPid, string imageFileName)
    {
        // Nothing is stored in track-everything mode; IsTracked already returns true for all.
        if (_trackEverything) return;
        string basename = ExtractBasename(imageFileName);
        // Track if the image matches the pattern OR if our parent is tracked
        // (so e.g. an unrelated service spawned by TmCCSF also shows up).
        if (_tracked.ContainsKey(parentPid) || (_imageRegex?.IsMatch(basename) ?? false))
            _tracked[pid] = basename;
    }

    /// <summary>
    /// Removing on exit keeps a reused PID from being treated as tracked.
    /// </summary>
    public void OnProcessExit(int pid) => _tracked.TryRemove(pid, out _);

    private void SeedFromRunning()
    {
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // ProcessName lacks the extension, so ".exe" is added to match the form ETW
                    // basenames take.
                    string basename = p.ProcessName + ".exe";
                    if (_imageRegex?.IsMatch(basename) == true)
                        _tracked[p.Id] = basename;
                }
                catch (Exception)
                {
                    // Process died between enumeration and name read; ignore.
                }
                finally { p.Dispose(); }
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Returns the text after the last backslash or slash, or the whole string if there is none;
    /// empty input gives an empty string.
    /// </summary>
    private static string ExtractBasename(string imageFileName)
    {
        if (string.IsNullOrEmpty(imageFileName)) return string.Empty;
        // ETW gives us the full NT path, e.g. \Device\HarddiskVolume3\Windows\System32\svchost.exe
        int slash = imageFileName.LastIndexOfAny(['\\', '/']);
        return slash >= 0 ? imageFileName[(slash + 1)..] : imageFileName;
    }

    /// <summary>
    /// -1 signals track-everything mode rather than a count.
    /// </summary>
    public int TrackedCount => _trackEverything ? -1 : _tracked.Count;
}
