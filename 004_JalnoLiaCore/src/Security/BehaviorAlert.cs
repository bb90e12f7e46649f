/*
 * Holds one behavior-detection finding and renders it as a ticket title and a Markdown ticket
 * body. Detectors fill the properties through object initializers. AlertId and DetectedAt get
 * defaults at construction, so an alert has an identifier and a UTC timestamp even when a detector
 * sets neither. FormatTicketDescription reads every property, and the confidence level decides
 * whether the isolation notice is appended.
 */
namespace JalnoLia.Core.Security;

public class BehaviorAlert
{
    /// <summary>
    /// Takes the first 12 hex digits of a fresh GUID in upper case; the "N" format has no hyphens,
    /// so the slice is all hex.
    /// </summary>
    public string AlertId { get; set; } = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
    public BehaviorAlertType AlertType { get; set; }
    public ThreatConfidence Confidence { get; set; }
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;
    public string TriggeringProcess { get; set; } = string.Empty;
    public string TriggeringProcessPath { get; set; } = string.Empty;
    public int TriggeringProcessId { get; set; }
    public string AgentId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public List<string> EvidenceSummary { get; set; } = [];
    public Dictionary<string, object> RawEvidence { get; set; } = [];

    /// <summary>
    /// Confidence is upper-cased inside brackets and the time is cut to minutes. The UTC suffix is
    /// literal text, so DetectedAt must already hold UTC.
    /// </summary>
    public string FormatTicketTitle() =>
        $"[{Confidence.ToString().ToUpperInvariant()}] {AlertType} on {ServerName} at {DetectedAt:yyyy-MM-dd HH:mm} UTC";

    public string FormatTicketDescription()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## Security Alert Summary");
        sb.AppendLine();
        sb.AppendLine($"**Alert ID:** `{AlertId}`  ");
        sb.AppendLine($"**Type:** {AlertType}  ");
        sb.AppendLine($"**Confidence:** {Confidence}  ");
        sb.AppendLine($"**Detected:** {DetectedAt:yyyy-MM-dd HH:mm:ss} UTC  ");
        sb.AppendLine($"**Device:** {ServerName}  ");
        sb.AppendLine($"**Agent:** `{AgentId}`  ");
        sb.AppendLine();
        sb.AppendLine($"### What Was Observed");
        sb.AppendLine();
        foreach (var line in EvidenceSummary)
        {
            sb.AppendLine($"- {line}");
        }
        sb.AppendLine();
        sb.AppendLine($"### Triggering Process");
        sb.AppendLine();
        sb.AppendLine($"| Field | Value |");
        sb.AppendLine($"|-------|-------|");
        sb.AppendLine($"| Name | `{TriggeringProcess}` |");
        sb.AppendLine($"| Path | `{EscapeMarkdown(TriggeringProcessPath)}` |");
        sb.AppendLine($"| PID  | `{TriggeringProcessId}` |");
        sb.AppendLine();
        sb.AppendLine($"### Raw Evidence");
        sb.AppendLine();
        sb.AppendLine("```");
        foreach (var kvp in RawEvidence)
        {
            sb.AppendLine($"{kvp.Key}: {kvp.Value}");
        }
        sb.AppendLine("```");
        sb.AppendLine();

        // Compares by the enum's numeric order, so High and every level above it add the isolation
        // notice.
        if (Confidence >= ThreatConfidence.High)
        {
            sb.AppendLine("> **Action taken:** Network isolation was applied automatically.");
            sb.AppendLine("> If this is a false positive, lift isolation from the Dashboard > Devices > Isolation.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Pipes become \| so they can't end a table cell, and backticks become apostrophes so they
    /// can't close the inline code span around the value.
    /// </summary>
    private static string EscapeMarkdown(string s) =>
        s.Replace("|", "\\|").Replace("`", "'");
}
