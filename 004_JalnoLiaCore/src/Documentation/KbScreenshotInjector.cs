/*
 * Replaces [figure_N] markers in generated Markdown with image links. It then removes any markers
 * that remain and appends the images no marker referenced under a trailing "## Figures" heading,
 * sorted by index and shown with their recorded offset.
 */
using System.Text.RegularExpressions;

namespace JalnoLia.Core.Documentation;

public static class KbScreenshotInjector
{
    /// <summary>
    /// Indexes are 1-based as in KbPromptBuilder's figure numbering; originals is used only to look
    /// up each figure's offset at index minus one.
    /// </summary>
    public static string InjectScreenshots(string content, IReadOnlyCollection<int> screenshotIndexes, Func<int, string> urlForIndex, IReadOnlyList<KbScreenshotEntry>? originals)
    {
        if (screenshotIndexes is null || screenshotIndexes.Count == 0)
            return content;

        var leftovers = new List<(int Idx, string Url, double Offset)>();
        foreach (var idx in screenshotIndexes)
        {
            var url = urlForIndex(idx);
            var marker = $"[figure_{idx}]";
            var figureBlock = $"\n![Figure {idx}]({url})\n";
            // Matching ignores case and replaces every occurrence; a match evaluator is used so a
            // "$" in the URL is not read as a substitution pattern, and the surrounding newlines
            // put the image on its own line.
            var replaced = Regex.Replace(content, Regex.Escape(marker), _ => figureBlock, RegexOptions.IgnoreCase);
            if (replaced == content)
            {
                // The offset becomes 0 when originals is null or the index runs past it, e.g.
                // index 3 with two originals.
                var offset = originals is not null && idx - 1 < originals.Count ? originals[idx - 1].OffsetSeconds : 0;
                leftovers.Add((idx, url, offset));
            }
            else
            {
                content = replaced;
            }
        }

        // Removes markers for indexes not in the set, such as a [figure_7] when only figures 1 to
        // 5 were supplied.
        content = Regex.Replace(content, @"\[figure_\d+\]", "", RegexOptions.IgnoreCase);

        if (leftovers.Count > 0)
        {
            var leftoverBlock = new System.Text.StringBuilder(content);
            leftoverBlock.AppendLine();
            leftoverBlock.AppendLine("## Figures");
            foreach (var (idx, url, offset) in leftovers.OrderBy(x => x.Idx))
            {
                leftoverBlock.AppendLine();
                // F0 rounds the offset, so 12.6 reads "+13s".
                leftoverBlock.AppendLine($"**Figure {idx}** *(recorded at +{offset:F0}s)*");
                leftoverBlock.AppendLine();
                leftoverBlock.AppendLine($"![Figure {idx}]({url})");
            }
            content = leftoverBlock.ToString();
        }

        return content;
    }
}
