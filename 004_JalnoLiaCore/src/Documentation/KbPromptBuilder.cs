/*
 * Builds prompts that turn a recorded event timeline into a Markdown knowledge-base article. This
 * works either in one pass through BuildDocumentationPrompt or in phases:
 * BuildStepExtractionPrompt for each batch of events, then BuildArticleAssemblyPrompt to merge the
 * per-batch step lists. When screenshots exist, a block from BuildScreenshotMarkers asks for
 * [figure_N] markers, which KbScreenshotInjector later swaps for images. Figure numbers are
 * 1-based positions in the full screenshot list, so batch prompts need that full list to keep
 * numbering the same across batches.
 */
using System.Text;

namespace JalnoLia.Core.Documentation;

public static class KbPromptBuilder
{
    /// <summary>
    /// Used by the single-pass and assembly prompts but not by step extraction; its [figure_N]
    /// wording must match the marker format KbScreenshotInjector replaces.
    /// </summary>
    public const string FormattingRules =
        "FORMATTING RULES — follow precisely:\r\n" +
        "- Number every procedure step sequentially (1, 2, 3...) through the entire article — never restart\r\n" +
        "- Each numbered step is ONE specific, actionable instruction written as a complete sentence\r\n" +
        "- Format all commands, paths, registry keys, and technical strings as inline code: `example`\r\n" +
        "- Sub-details, expected output, or clarifications within a step → use bullet points (- ) indented under the step\r\n" +
        "- Use bullet points for lists of items in Prerequisites or Expected Results\r\n" +
        "- Figure reference markers [figure_N] go on their own line immediately after the step they document\r\n" +
        "- Never use \"...\" as placeholder text — write every section completely\r\n" +
        "- No blank section headers — if a section has no content, omit it entirely\r\n" +
        "- Do not mention ETW, event tracing, log files, or that this article was auto-generated";

    /// <summary>
    /// screenshots is the set to list and allScreenshots the full session list used for numbering;
    /// either falls back to the other, and an empty string is returned when there is nothing to
    /// list, so the prompt simply has no figure block.
    /// </summary>
    public static string BuildScreenshotMarkers(
        IReadOnlyList<KbScreenshotEntry>? screenshots,
        IReadOnlyList<KbScreenshotEntry>? allScreenshots = null)
    {
        var batch = screenshots ?? allScreenshots;
        if (batch is null || batch.Count == 0) return "";

        var sb = new StringBuilder();
        sb.AppendLine("\nFIGURE REFERENCE MARKERS (captured during the recorded session):");

        // Maps each offset to its 1-based position in the full list; TryAdd keeps the first
        // position when two screenshots share an offset. Example: offsets [3.2, 10.0, 15.5] with
        // batch [10.0, 15.5] list Figure 2 and Figure 3.
        var all = allScreenshots ?? screenshots!;
        var indexByOffset = new Dictionary<double, int>(all.Count);
        for (int i = 0; i < all.Count; i++) indexByOffset.TryAdd(all[i].OffsetSeconds, i + 1);

        foreach (var ss in batch)
        {
            // A batch screenshot whose offset is not found in the full list is labelled Figure 0.
            int globalIdx = indexByOffset.TryGetValue(ss.OffsetSeconds, out var gi) ? gi : 0;
            // F1 prints one decimal, so an offset of 10.04 reads "+10.0s".
            sb.AppendLine($"  Figure {globalIdx}: recorded at +{ss.OffsetSeconds:F1}s into the session");
        }

        sb.AppendLine("\nFor each of the numbered figures above, insert the corresponding reference marker [figure_N] on its own line immediately after the procedure step whose time offset best matches the figure's capture time. These markers are replaced by the publishing system and must appear exactly as written — e.g. [figure_1], [figure_2]. Do not omit any markers and do not alter their format.");
        return sb.ToString();
    }

    public static string BuildDocumentationPrompt(string title, string description, string timeline, IReadOnlyList<KbScreenshotEntry>? screenshots = null, string? userTemplate = null)
    {
        // Blank description or template becomes an empty string, so no empty heading reaches the
        // prompt.
        var descLine = string.IsNullOrWhiteSpace(description) ? "" : $"\nPROCEDURE DESCRIPTION: {description}\n";
        var tplBlock = string.IsNullOrWhiteSpace(userTemplate) ? "" : $"\nSTYLE TEMPLATE (mirror this document's structure, section names, tone, and formatting exactly):\n---\n{userTemplate}\n---\n";
        // No full list is passed, so figures are numbered by their order in this list.
        var screenshotMarkers = BuildScreenshotMarkers(screenshots);

        // In the raw string literal, the closing delimiter's indentation is stripped from every
        // line; interpolated multi-line values such as the timeline are inserted unindented after
        // their first line.
        return $"""
            You are a technical documentation writer for an IT administration team.

            Convert the following Windows system event timeline into a professional knowledge base article.
            {descLine}{tplBlock}{screenshotMarkers}
            TITLE: {title}

            EVENT TIMELINE:
            {timeline}

            {FormattingRules}

            Write a Markdown article with these sections:

            ## Overview
            One or two sentences describing what this procedure accomplishes.

            ## Prerequisites
            Requirements, permissions, or software needed. Omit this section entirely if none are evident.

            ## Procedure
            Numbered steps. Use the admin's description to identify intentional actions and discard background noise (antivirus, Windows Update, browser telemetry, svchost activity).

            ## Expected Results
            What the admin should observe on successful completion.
            """;
    }

    /// <summary>
    /// batchNumber and totalBatches appear as "part N of M"; the "(no significant steps in this
    /// phase)" sentence must match the phrase the assembly prompt tells the model to remove.
    /// </summary>
    public static string BuildStepExtractionPrompt(string title, string description, string batchTimeline, int batchNumber, int totalBatches, IReadOnlyList<KbScreenshotEntry>? batchScreenshots = null, IReadOnlyList<KbScreenshotEntry>? allScreenshots = null)
    {
        var screenshotMarkers = BuildScreenshotMarkers(batchScreenshots, allScreenshots);

        return $"""
            You are analyzing part {batchNumber} of {totalBatches} of a recorded Windows admin procedure.

            TITLE: {title}
            {(string.IsNullOrWhiteSpace(description) ? "" : $"ADMIN DESCRIPTION: {description}\n")}
            {screenshotMarkers}
            EVENT BATCH {batchNumber}/{totalBatches}:
            {batchTimeline}

            From these events, extract the specific admin actions as a numbered list of procedure steps.
            Use the admin's description to distinguish deliberate actions from background system activity.
            Focus on: process launches, installer actions, registry configuration, file installations, UI interactions inferred from process names.
            Ignore: antivirus scans, Windows Update, browser telemetry, background svchost activity.

            Output ONLY the numbered steps for what is visible in this batch (plus any [figure_N] reference markers where indicated).
            If this batch shows no meaningful admin actions, output exactly: (no significant steps in this phase)
            Do not write any headers, preamble, or closing remarks — just the numbered list.
            """;
    }

    /// <summary>
    /// Each phaseSteps entry is one batch's extraction output, in order, labelled "--- Phase 1 ---"
    /// and so on; screenshots should be the full list so figure numbers agree with the extraction
    /// prompts.
    /// </summary>
    public static string BuildArticleAssemblyPrompt(string title, string description, IReadOnlyList<string> phaseSteps, IReadOnlyList<KbScreenshotEntry>? screenshots = null, string? userTemplate = null)
    {
        var stepsBlock = new StringBuilder();
        for (int i = 0; i < phaseSteps.Count; i++)
        {
            stepsBlock.AppendLine($"--- Phase {i + 1} ---");
            stepsBlock.AppendLine(phaseSteps[i]);
            stepsBlock.AppendLine();
        }

        var screenshotMarkers = BuildScreenshotMarkers(screenshots);
        // Same template block as the single-pass prompt, but without the word "exactly".
        var tplBlock = string.IsNullOrWhiteSpace(userTemplate) ? "" : $"\nSTYLE TEMPLATE (mirror this document's structure, section names, tone, and formatting):\n---\n{userTemplate}\n---\n";

        return $"""
            You are a technical documentation writer for an IT administration team.

            The following procedure steps were extracted in phases from a recorded Windows event timeline.
            Consolidate them into a single, complete knowledge base article.

            TITLE: {title}
            {(string.IsNullOrWhiteSpace(description) ? "" : $"PROCEDURE DESCRIPTION: {description}\n")}
            {tplBlock}{screenshotMarkers}
            {FormattingRules}

            EXTRACTED STEPS BY PHASE:
            {stepsBlock}

            Write a Markdown article with these sections:

            ## Overview
            One or two sentences describing what this procedure accomplishes.

            ## Prerequisites
            Requirements or permissions needed. Omit entirely if none are evident.

            ## Procedure
            Renumber and consolidate all phase steps into a single sequential numbered list.
            Merge steps that are clearly the same action repeated across phases.
            Remove any phases marked as "(no significant steps in this phase)".
            Keep [figure_N] reference markers immediately after the step they illustrate.

            ## Expected Results
            What the admin should observe on successful completion.
            """;
    }
}
