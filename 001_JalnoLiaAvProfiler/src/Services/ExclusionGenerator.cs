using JalnoLia.AvProfiler.Models;

namespace JalnoLia.AvProfiler.Services;

/// <summary>
/// Synthesizes AV exclusion recommendations from observed hot paths,
/// categorized by process and directory. Provides the active vendor's
/// exact cmdlet alongside a generic description for users on other vendors.
///
/// The recommendations are advisory — none of them are applied automatically
/// by this tool. The user reads the justification, decides whether the scan
/// overhead is the cause, and decides whether an exclusion is the right fix.
/// </summary>
public static class ExclusionGenerator
{
    /// <summary>
    /// Lookup ignores case, so "code.exe" and "Code.exe" collapse to one entry; matching is on the
    /// bare image name as the process key, not a full path.
    /// </summary>
    private static readonly HashSet<string> DevToolProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        // Build tools
        "msbuild.exe", "devenv.exe", "dotnet.exe", "csc.exe", "vbc.exe",
        "cl.exe", "link.exe", "mt.exe", "rc.exe",
        // JS
        "node.exe", "npm.exe", "yarn.exe", "pnpm.exe", "tsc.cmd", "tsc.exe",
        "webpack.cmd", "tsc-bundled.cmd",
        // Java / JVM
        "java.exe", "javac.exe", "mvn.cmd", "mvn.exe", "gradle.exe", "gradlew.cmd",
        // C/C++
        "gcc.exe", "g++.exe", "clang.exe", "clang-cl.exe", "ninja.exe", "cmake.exe",
        "bazel.exe", "make.exe",
        // Other
        "python.exe", "pip.exe", "ruby.exe", "go.exe", "rustc.exe", "cargo.exe",
        // VCS that gets hammered on large repos
        "git.exe", "git-merge-octopus.exe",
        // Editors that load language servers
        "code.exe", "Code.exe", "rider64.exe", "idea64.exe", "pycharm64.exe",
    };

    /// <summary>
    /// Prefix match, case-insensitive, against literal C: drive paths only; a system folder on
    /// another drive letter or reached by a different spelling is not flagged.
    /// </summary>
    private static readonly string[] SystemPathPrefixes = new[]
    {
        @"C:\Windows",
        @"C:\Program Files\Windows",
        @"C:\ProgramData\Microsoft",
    };

    /// <summary>
    /// Matched anywhere in the path by substring, so any path containing "\Documents" or
    /// "\Downloads" is flagged, including names like "\DocumentsArchive".
    /// </summary>
    private static readonly string[] DangerousUserSubdirs = new[]
    {
        @"\Downloads",
        @"\Desktop",
        @"\Documents",
    };

    /// <summary>
    /// Process recommendations always come first and can fill all topN slots, leaving no room for
    /// paths. Only entries at 3x baseline or more qualify; the list is never re-sorted, so order
    /// follows the input lists.
    /// </summary>
    public static IReadOnlyList<ExclusionRecommendation> Generate(
        IReadOnlyList<HotEntry> hotPaths,
        IReadOnlyList<HotEntry> hotProcesses,
        ISet<VendorKey> activeVendors,
        int topN = 10)
    {
        var results = new List<ExclusionRecommendation>();

        // 1) Process-level recommendations for known dev tools, so we don't
        //    end up recommending exclusions for every subdirectory they touch.
        foreach (var proc in hotProcesses.Where(p => DevToolProcesses.Contains(p.Key)))
        {
            // A multiplier of 0 means no usable baseline, so those entries are skipped here as
            // well.
            if (proc.BaselineMultiplier < 3.0)
                continue;

            // Process recommendations carry no safety warning, since only the fixed dev-tool list
            // reaches this point.
            results.Add(new ExclusionRecommendation(
                Target: proc.Key,
                PreferProcess: true,
                TotalLatencyMicroseconds: proc.TotalLatencyMicroseconds,
                BaselineMultiplier: proc.BaselineMultiplier,
                Rationale:
                    $"{proc.Key} is a known development tool whose I/O is " +
                    $"running at {proc.BaselineMultiplier:F1}x baseline " +
                    $"latency. A process-level exclusion is safer than " +
                    $"excluding all the directories it touches.",
                SafetyNote: null,
                Commands: BuildCommandsForProcess(proc.Key, activeVendors)));

            // Checked after adding, so the result never exceeds topN; with topN of 0 or less one
            // entry is still returned.
            if (results.Count >= topN)
                return results;
        }

        // 2) Path-level recommendations, with safety checks to flag
        //    things that probably shouldn't be excluded.
        foreach (var path in hotPaths)
        {
            // Same 3x threshold as processes, so both lists use one bar.
            if (path.BaselineMultiplier < 3.0)
                continue;
            // An empty key would produce an exclusion covering nothing specific, so it is dropped
            // rather than recommended.
            if (string.IsNullOrWhiteSpace(path.Key))
                continue;

            // Flagged paths are still recommended; the warning travels with the entry and the user
            // decides.
            results.Add(new ExclusionRecommendation(
                Target: path.Key,
                PreferProcess: false,
                TotalLatencyMicroseconds: path.TotalLatencyMicroseconds,
                BaselineMultiplier: path.BaselineMultiplier,
                Rationale:
                    $"I/O against this directory ran at {path.BaselineMultiplier:F1}x baseline latency " +
                    $"across {path.EventCount} operations during the " +
                    $"capture window.",
                SafetyNote: SafetyCheck(path.Key),
                Commands: BuildCommandsForPath(path.Key, activeVendors)));

            // Counts process entries already added, so topN caps the combined list.
            if (results.Count >= topN)
                return results;
        }

        return results;
    }

    /// <summary>
    /// Returns a non-null warning string for paths that should NOT be
    /// excluded without serious review — system paths, user-controlled
    /// download locations, etc.
    /// </summary>
    private static string? SafetyCheck(string path)
    {
        // System prefixes are checked before user folders, so a path matching both gets the
        // stronger "DO NOT EXCLUDE" text.
        foreach (var prefix in SystemPathPrefixes)
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return
                    "DO NOT EXCLUDE. System paths under " + prefix +
                    " must be scanned. If this is genuinely your bottleneck, " +
                    "investigate WHY a system path is being hammered — that's " +
                    "usually a sign of a misbehaving app or driver.";
            }
        }

        foreach (var dangerous in DangerousUserSubdirs)
        {
            // First matching folder wins; the warning names that folder only.
            if (path.IndexOf(dangerous, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return
                    "REVIEW BEFORE APPLYING. " + dangerous + " is where users " +
                    "download and store untrusted files. Excluding it removes " +
                    "a critical layer of defence. Prefer a more specific " +
                    "subdirectory if you can.";
            }
        }

        return null;
    }

    /// <summary>
    /// Build short-form commands and console steps that administrators
    /// can copy-paste, one per active vendor.
    /// </summary>
    private static IReadOnlyDictionary<VendorKey, string> BuildCommandsForPath(
        string path,
        ISet<VendorKey> vendors)
    {
        var result = new Dictionary<VendorKey, string>();

        // The path is placed inside single quotes with each quote doubled, as PowerShell reads it.
        if (vendors.Contains(VendorKey.Defender))
            result[VendorKey.Defender] =
                $"# Run in elevated PowerShell:\nAdd-MpPreference -ExclusionPath '{path.Replace("'", "''")}'";

        // The trailing "\**" glob extends the pattern to everything beneath the directory.
        if (vendors.Contains(VendorKey.CrowdStrike))
            result[VendorKey.CrowdStrike] =
                $"# Falcon Console → Endpoint Security → Policies → (your policy) →\n" +
                $"# Exclusions → Sensor Visibility Exclusions → Add\n" +
                $"# Pattern: {path}\\**\n" +
                $"# Type: Sensor Visibility\n" +
                $"# Pattern type: Glob";

        if (vendors.Contains(VendorKey.SentinelOne))
            result[VendorKey.SentinelOne] =
                $"# Management Console → Sentinels → Exclusions → New Exclusion\n" +
                $"# Type: Path\n" +
                $"# Path: {path}\n" +
                $"# Subfolders: Yes\n" +
                $"# Mode: Performance Focus (Suppress alerts)";

        if (vendors.Contains(VendorKey.Sophos))
            result[VendorKey.Sophos] =
                $"# Sophos Central → Endpoint → Policies → Threat Protection →\n" +
                $"# Settings → Scanning Exclusions → Add Exclusion\n" +
                $"# Exclusion Type: File or folder (Windows)\n" +
                $"# Value: {path}";

        // Only vendors present in the set get an entry; an empty set yields an empty dictionary.
        if (vendors.Contains(VendorKey.Generic))
            result[VendorKey.Generic] =
                "# Path to add to your AV's path-exclusion list:\n" + path;

        return result;
    }

    private static IReadOnlyDictionary<VendorKey, string> BuildCommandsForProcess(
        string processName,
        ISet<VendorKey> vendors)
    {
        var result = new Dictionary<VendorKey, string>();

        if (vendors.Contains(VendorKey.Defender))
            result[VendorKey.Defender] =
                "# Run in elevated PowerShell:\n" +
                "Add-MpPreference -ExclusionProcess '" + processName.Replace("'", "''") + "'";

        // The "**\" prefix matches the image name under any directory.
        if (vendors.Contains(VendorKey.CrowdStrike))
            result[VendorKey.CrowdStrike] =
                $"# CrowdStrike Falcon: process exclusions are configured per-policy.\n" +
                $"# Falcon Console → Endpoint Security → Policies → (your policy) →\n" +
                $"# Exclusions → ML Exclusions → Add\n" +
                $"# Value: **\\{processName}";

        if (vendors.Contains(VendorKey.SentinelOne))
            result[VendorKey.SentinelOne] =
                $"# Management Console → Sentinels → Exclusions → New Exclusion\n" +
                $"# Type: Path\n" +
                $"# Path: **\\{processName}\n" +
                $"# Mode: Performance Focus";

        // This vendor wants a full path, so the user must fill in the placeholder.
        if (vendors.Contains(VendorKey.Sophos))
            result[VendorKey.Sophos] =
                "# Sophos Central → Endpoint → Policies → Threat Protection →\n" +
                "# Exclusions → Add → Exclusion Type: Process\n" +
                "# Value: <full-path-to>\\" + processName;

        if (vendors.Contains(VendorKey.Generic))
            result[VendorKey.Generic] =
                "# Process to add to your AV's process-exclusion list:\n" + processName;

        return result;
    }
}
