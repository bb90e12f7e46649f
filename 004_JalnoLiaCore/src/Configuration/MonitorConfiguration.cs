/*
 * Root settings object that groups six sections. Each is initialized with new(), so none is null
 * unless a caller assigns null.
 */
namespace JalnoLia.Core.Configuration;

public class MonitorConfiguration
{
    public EtwSettings Etw { get; set; } = new();
    public CopilotSettings Copilot { get; set; } = new();
    public DatabaseSettings Database { get; set; } = new();
    public FilterSettings Filters { get; set; } = new();
    public AlertSettings Alerts { get; set; } = new();
    public ProviderSettings Providers { get; set; } = new();
}
