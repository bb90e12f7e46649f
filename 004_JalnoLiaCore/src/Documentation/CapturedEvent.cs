namespace JalnoLia.Core.Documentation;

/// <summary>
/// Shared record of one captured event: its type, the process that raised it, a detail
/// string and its timestamp.
/// </summary>
public sealed record CapturedEvent(string EventType, string ProcessName, string Detail, DateTime Timestamp);
