/*
 * Details of one reported ticket: id, title, description, reporter, report time and symptom list,
 * with strings and the list defaulting to empty.
 */
namespace JalnoLia.Core.Models;

public class TicketInfo
{
    public string TicketId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ReportedBy { get; set; } = string.Empty;
    public DateTime ReportedAt { get; set; }
    public List<string> Symptoms { get; set; } = new();
}
