using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using JalnoLia.AvProfiler.Models;

namespace JalnoLia.AvProfiler.Services;

/// <summary>
/// Runs <c>fltmc.exe filters</c> and parses its tabular output
/// (name, instance count and altitude columns).
///
/// Example output:
/// <code>
/// Filter Name              Num Instances    Altitude    Frame
/// ------------------------------------------------------------------------------
/// bfs                            2         328010        0
/// DiskQuotaFltr                  1         386700        0
/// FileCrypt                      1         321450        0
/// </code>
/// </summary>
public static class MinifilterEnumerator
{
    /// <summary>
    /// Any failure, including fltmc being unavailable, yields an empty list instead of an
    /// exception.
    /// </summary>
    public static IReadOnlyList<MinifilterInfo> Enumerate()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "fltmc.exe",
                Arguments = "filters",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return Array.Empty<MinifilterInfo>();
            // Stdout is read to the end before waiting, so a full output pipe cannot stall the
            // child; the 5 s wait result is not checked.
            string stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return Parse(stdout);
        }
        catch (Exception)
        {
            return Array.Empty<MinifilterInfo>();
        }
    }

    internal static IReadOnlyList<MinifilterInfo> Parse(string output)
    {
        var list = new List<MinifilterInfo>();
        // Empty or null output gives an empty list.
        if (string.IsNullOrEmpty(output)) return list;

        using var reader = new StringReader(output);
        string? line;
        bool pastHeader = false;
        while ((line = reader.ReadLine()) is not null)
        {
            string t = line.TrimEnd();
            if (string.IsNullOrWhiteSpace(t)) continue;
            // Every line up to and including the dashed underline is skipped; output without one
            // yields no rows.
            if (!pastHeader)
            {
                // Header underline is a run of dashes; skip until that.
                if (t.TrimStart().StartsWith("---")) pastHeader = true;
                continue;
            }
            // Columns are aligned by whitespace; use a regex to crunch runs.
            var cols = Regex.Split(t, @"\s{2,}");
            if (cols.Length < 3) continue;
            string name  = cols[0].Trim();
            string insts = cols[1].Trim();
            string alt   = cols[2].Trim();

            // Rows whose count or altitude does not parse are skipped rather than failing the
            // whole list.
            if (!int.TryParse(insts, out int inst)) continue;
            // Invariant culture so altitudes parse the same regardless of the user's locale.
            if (!double.TryParse(alt, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double altitude)) continue;

            list.Add(new MinifilterInfo(name, inst, altitude, VendorMapper.LookupProduct(name)));
        }

        // Sort by altitude desc so the table reads top-down the way they
        // sit in the kernel filter stack.
        return list.OrderByDescending(m => m.Altitude).ToList();
    }
}
