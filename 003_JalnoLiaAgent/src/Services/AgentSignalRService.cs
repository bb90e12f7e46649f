namespace JalnoLia.Agent.Services;

/// <summary>
/// The notification of a new live session that AgentService.HandleLiveSessionNotificationAsync takes.
/// </summary>
public class AgentSignalRService
{
    public class LiveSessionNotification
    {
        public string SessionId { get; set; } = string.Empty;
    }
}
