using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalnoLia.Core.Documentation
{
    /// <summary>
    /// Policy for exporting recordings with many events. A timeline is split into
    /// its header lines and its event lines; more than 1000 event lines are batched.
    /// </summary>
    public static class KbBatchingPolicy
    {
        public const int BatchSize = 1000;

        public static (string[] HeaderLines, string[] EventLines) Partition(string? timeline)
        {
            if (string.IsNullOrEmpty(timeline))
                return (Array.Empty<string>(), Array.Empty<string>());
            var lines = timeline.Split('\n');
            // The first two lines are always header, even when blank; a one-line timeline yields
            // one header line and no events.
            var header = lines.Take(2).ToArray();
            // Blank lines are dropped, so a trailing newline adds no event.
            var events = lines.Skip(2).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            return (header, events);
        }

        /// <summary>
        /// Exactly 1000 events stay unbatched; 1001 batch.
        /// </summary>
        public static bool ShouldBatch(int eventLineCount) => eventLineCount > BatchSize;

        public static double ParseTimelineDuration(string[] headerLines)
        {
            if (headerLines is null || headerLines.Length == 0) return 60.0;
            // Only the first header line is searched; "Duration: 12.5s" yields 12.5, otherwise 60
            // seconds is assumed.
            var match = Regex.Match(headerLines[0], @"Duration:\s*([\d.]+)s");
            return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var secs)
                ? secs : 60.0;
        }
    }
}
