using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace JalnoLia.NetPath.Services;

/// <summary>
/// Maintains the set of PIDs we consider "the target" — any process whose image name matches
/// the supplied pattern. Children of tracked processes are auto-followed on
/// ProcessStart ETW events (subject to parent being tracked at the time of creation).
/// </summary>
public sealed class ProcessTracker
{
    /// <summary>
    /// PROCESS_BASIC_INFORMATION layout returned by NtQueryInformationProcess (class 0).
    /// The 6 IntPtr slots are the canonical Win32 layout: ExitStatus, PebBaseAddress,
    /// AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NtProcessBasicInfo
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
    private static extern int NtQueryInformationProcess(
        IntPtr processHandle,
        int processInformationClass, // 0 = ProcessBasicInformation
        ref NtProcessBasicInfo processInformation,
        int processInformationLength,
        ref int returnLength);

    private readonly Regex? _imageRegex;
    private readonly bool _trackEverything;
    private readonly ConcurrentDictionary<int, string> _tracked = new();

    public ProcessTracker(string imageBasenamePattern)
    {
        // An empty pattern or "*" tracks every PID, so no regex is built and no seeding is done.
        if (string.IsNullOrWhiteSpace(imageBasenamePattern) || imageBasenamePattern.Trim() == "*")
        {
            _trackEverything = true;
            _imageRegex = null;
        }
        else
        {
            // The pattern is matched unanchored against the basename, so "code" also matches
            // "vscode.exe".
            _imageRegex = new Regex(imageBasenamePattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        // Seed the tracker from any currently-running processes that already match so we don't
        // miss processes that started before the ProcessStart ETW events begin arriving.
        if (!_trackEverything) SeedFromRunning();
    }

    /// <summary>Returns true when the supplied PID is currently being observed.</summary>
    public bool IsTracked(int pid) => _trackEverything || _tracked.ContainsKey(pid);

    /// <summary>Returns the basename image name for a tracked PID (e.g. "dotnet.exe"), or null.</summary>
    public string? GetProcessName(int pid) => _tracked.TryGetValue(pid, out var n) ? n : null;

    /// <summary>Register a new process start; tracks it if the image matches or its parent is tracked.</summary>
    public void OnProcessStart(int pid, int parentPid, string imageFileName)
    {
        if (_trackEverything) { _tracked[pid] = ExtractBasename(imageFileName); return; }
        string basename = ExtractBasename(imageFileName);
        bool matches = _imageRegex?.IsMatch(basename) == true;
        // A child is tracked only if its parent is tracked when the start event arrives. If the
        // parent exits first, the child is not followed.
        bool inherited = _tracked.ContainsKey(parentPid);
        if (matches || inherited)
            _tracked[pid] = basename;
    }

    public void OnProcessExit(int pid) => _tracked.TryRemove(pid, out _);

    private void SeedFromRunning()
    {
        try
        {
            // Snapshot the processes once, resolving each process' parent (needed for the
            // descendant pass below).
            var procInfo = new Dictionary<int, (string Name, int ParentPid)>();

            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // ProcessName has no extension, so ".exe" is appended to match the ETW
                    // basename form the regex also sees.
                    string name = p.ProcessName + ".exe";
                    int parentId = 0;
                    // The parent lookup fails for processes that cannot be opened. Those processes
                    // are kept with parent 0, so they can match by name but cannot be pulled in as
                    // descendants.
                    try { parentId = GetParentPid(p); } catch { }
                    procInfo[p.Id] = (name, parentId);
                }
                catch { /* process may have vanished mid-enumeration — skip */ }
                finally
                {
                    // Each Process object is disposed here because GetProcesses returns one
                    // handle-owning object per process.
                    p.Dispose();
                }
            }

            // First pass: directly match by image name.
            foreach (var (pid, (name, _)) in procInfo)
            {
                if (_imageRegex!.IsMatch(name))
                    _tracked[pid] = name;
            }

            // Second pass: fixed-point iteration to pull in descendants of anything already tracked,
            // in case a child appears in the snapshot before its parent does.
            bool grew;
            // The loop repeats until a pass adds nothing, so chains of any depth are followed
            // whatever the dictionary order. It ends because each pass either grows the finite set
            // or stops.
            do
            {
                grew = false;
                foreach (var (pid, (name, parentPid)) in procInfo)
                {
                    if (!_tracked.ContainsKey(pid) && _tracked.ContainsKey(parentPid))
                    {
                        _tracked[pid] = name;
                        grew = true;
                    }
                }
            } while (grew);
        }
        catch { /* enumeration failure is non-fatal; ETW will fill in later */ }
    }

    private static int GetParentPid(Process p)
    {
        // PROCESS_BASIC_INFORMATION.InheritedFromUniqueProcessId.
        // PROCESS_BASIC_INFORMATION layout (6 pointer-sized fields) — mirrors the Win32 struct:
        //   PVOID ExitStatus; PVOID PebBaseAddress; PVOID AffinityMask; PVOID BasePriority;
        //   ULONG_PTR UniqueProcessId; ULONG_PTR InheritedFromUniqueProcessId;
        NtProcessBasicInfo pbi = default;
        int returnLen = 0;
        // The NTSTATUS return value is not checked, so a failed query leaves the zeroed struct in
        // place and the parent is reported as 0.
        NtQueryInformationProcess(
            p.Handle,
            0, // ProcessBasicInformation
            ref pbi,
            Marshal.SizeOf<NtProcessBasicInfo>(),
            ref returnLen);

        // The pointer-sized field is narrowed to Int32, which holds any Windows PID.
        return pbi.InheritedFromUniqueProcessId.ToInt32();
    }

    /// <summary>Extracts the basename (e.g. "dotnet.exe") from an NT image path.</summary>
    private static string ExtractBasename(string imageFileName)
    {
        if (string.IsNullOrEmpty(imageFileName)) return string.Empty;
        // Both separators are handled, so NT, device and forward-slash paths all reduce to the
        // part after the last separator.
        int sep = imageFileName.LastIndexOfAny(new[] { '\\', '/' });
        return sep >= 0 ? imageFileName[(sep + 1)..] : imageFileName;
    }
}
