using System.Runtime.InteropServices;
using System.Text;

namespace JalnoLia.AvProfiler.Models;

/// <summary>
/// Turns NT device paths (\Device\HarddiskVolume3\...) into friendly drive letters (C:\...).
/// Also provides directory / extension helpers.
/// </summary>
public static class PathNormalizer
{
    private static IReadOnlyDictionary<string, string>? _deviceMap;
    private static readonly object _mapLock = new();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDeviceW(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

    /// <summary>Convert \Device\HarddiskVolume3\Program Files -> C:\Program Files.</summary>
    public static string ToDisplayPath(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        // Paths that are not NT device paths, such as C:\x or UNC paths, are returned as given.
        if (!raw.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
            return raw;

        // Iteration order is whatever the dictionary yields. The separator check makes the order
        // irrelevant for distinct volume names.
        foreach (var (device, drive) in GetDeviceMap())
        {
            if (raw.Length <= device.Length)
                continue;
            // The separator check stops \Device\HarddiskVolume1 from matching a path on
            // \Device\HarddiskVolume10. The length check above keeps the index in range.
            if (raw.StartsWith(device, StringComparison.OrdinalIgnoreCase) && raw[device.Length] == '\\')
                return drive + raw.Substring(device.Length);
        }

        return raw;
    }

    /// <summary>Directory portion of a (display) path. Empty path -> empty string.</summary>
    public static string DirectoryOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;
        try
        {
            var dir = Path.GetDirectoryName(path);
            // Mono gives the folder of a Windows path with '/' separators; it keeps the path's own.
            if (dir != null && path.IndexOf('\\') >= 0) dir = dir.Replace(Path.DirectorySeparatorChar, '\\');
            // A root such as C:\ has no parent, so the path itself is returned instead of an empty
            // string.
            return string.IsNullOrEmpty(dir) ? path : dir;
        }
        catch
        {
            return path;
        }
    }

    /// <summary>Lower-cased file extension including the leading dot, or "(no extension)".</summary>
    public static string ExtensionOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return "(no extension)";
        try
        {
            var ext = Path.GetExtension(path);
            // For example, "A.TXT" gives ".txt".
            return string.IsNullOrEmpty(ext) ? "(no extension)" : ext.ToLowerInvariant();
        }
        catch
        {
            return "(no extension)";
        }
    }

    private static IReadOnlyDictionary<string, string> GetDeviceMap()
    {
        // Double-checked lazy init. The map is built once per process, so drives mounted later are
        // never mapped and their paths pass through unchanged.
        if (_deviceMap is not null)
            return _deviceMap;

        lock (_mapLock)
        {
            if (_deviceMap is not null)
                return _deviceMap;
            _deviceMap = BuildDeviceMap();
            return _deviceMap;
        }
    }

    private static IReadOnlyDictionary<string, string> BuildDeviceMap()
    {
        // If two letters share one device target, the later letter overwrites the earlier one. For
        // example, Z: wins over C:.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder(512);
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            var drive = $"{letter}:";
            sb.Clear();
            // A zero return means the letter is unassigned or the query failed, so that letter is
            // skipped.
            if (QueryDosDeviceW(drive, sb, sb.Capacity) != 0)
            {
                var device = sb.ToString();
                // Result can contain multiple NULs; trim at the first one.
                int nul = device.IndexOf('\0');
                if (nul >= 0)
                    device = device.Substring(0, nul);
                if (!string.IsNullOrEmpty(device))
                    map[device] = drive;
            }
        }
        return map;
    }
}
