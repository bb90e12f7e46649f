using System.Text;

namespace JalnoLia.Core.Documentation;

/// <summary>
/// Follows which process started which during a recording, so the article can tell the chain of
/// launches apart from background activity. Fed from the ETW thread, read from the caller's.
/// </summary>
public sealed class ProcessAncestryTracker
{
    private readonly object _lock = new();
    private readonly List<(int Pid, int ParentPid, string Image)> _started = new();

    public void OnProcessStart(int pid, int ppid, string image)
    {
        var slash = (image ?? "").LastIndexOfAny(new[] { '\\', '/' });
        lock (_lock) _started.Add((pid, ppid, slash >= 0 ? image!.Substring(slash + 1) : image ?? ""));
    }

    public void Clear()
    {
        lock (_lock) _started.Clear();
    }

    /// <summary>
    /// One line per process started during the recording, indented under the process that started it;
    /// processes whose parent was already running stand at the left. Empty when none started.
    /// </summary>
    public string BuildSummary()
    {
        List<(int Pid, int ParentPid, string Image)> started;
        lock (_lock) started = _started.ToList();
        var known = new HashSet<int>(started.Select(p => p.Pid));
        var sb = new StringBuilder();

        void Append((int Pid, int ParentPid, string Image) process, int depth, HashSet<int> seen)
        {
            if (!seen.Add(process.Pid)) return;
            sb.Append(' ', depth * 2).AppendLine($"{process.Image} (pid {process.Pid})");
            foreach (var child in started.Where(c => c.ParentPid == process.Pid && c.Pid != process.Pid))
                Append(child, depth + 1, seen);
        }

        var shown = new HashSet<int>();
        foreach (var root in started.Where(p => !known.Contains(p.ParentPid) || p.ParentPid == p.Pid))
            Append(root, 0, shown);
        return sb.ToString();
    }
}
