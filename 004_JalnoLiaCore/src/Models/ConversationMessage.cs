/*
 * One chat message: its text, its time, and whether the user sent it.
 */
namespace JalnoLia.Core.Models;

public class ConversationMessage
{
    public bool IsUser { get; set; }
    public string Text { get; set; } = "";
    public DateTime Timestamp { get; set; }
}
