/*
 * Builds and runs the agent's host. Serilog logs go to the console and to daily files beside the
 * configuration file, the JSON file at configPath supplies AgentConfig, and the services are
 * registered as singletons. QueryProcessingService and AgentService run as hosted services through
 * their singleton registrations, so the instance the host starts is the same one other services
 * receive.
 */
using JalnoLia.Agent.Models;
using JalnoLia.Agent.Services;
using JalnoLia.Core.Models;
using Serilog;

namespace JalnoLia.Agent;

public static class Program
{
    /// <summary>The file AgentConfig writes: ProgramData on Windows, the common application-data folder elsewhere.</summary>
    public static readonly string ConfigPath = Path.Combine(OperatingSystem.IsWindows()
        ? @"C:\ProgramData\JalnoLia\Agent"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalnoLia", "Agent"), "AgentConfig.json");

    public static Task Main(string[] args) => BuildHost(args, ConfigPath).RunAsync();

    public static IHost BuildHost(string[] args, string configPath)
    {
        // The log and data folders are derived from configPath, so calling BuildHost with another
        // path moves all of the agent's files with it.
        var folder = Path.GetDirectoryName(configPath)!;
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(folder, "logs", "agent-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        var builder = Host.CreateApplicationBuilder(args);
        // The file is required, so a missing file stops the start with an exception.
        // reloadOnChange lets edits to the file reach options read through the monitor or snapshot
        // interfaces while the agent runs.
        builder.Configuration.AddJsonFile(configPath, optional: false, reloadOnChange: true);
        builder.Services.AddSerilog();
        // The binder adds a file's list items to the lists a new instance holds: Core's filtering lists start
        // empty, so that they hold what the file holds.
        builder.Services.Configure<AgentConfig>(config => config.EventFiltering = new EventFilteringConfig { ExcludedProcesses = new(), ExcludedPathPatterns = new() });
        builder.Services.Configure<AgentConfig>(builder.Configuration);
        // PostConfigure runs after every Configure, so ConfigPath is always the path given here,
        // whatever the file holds.
        builder.Services.PostConfigure<AgentConfig>(config => config.ConfigPath = configPath);
        builder.Services.AddSingleton(sp => new BufferService(sp.GetRequiredService<ILogger<BufferService>>(), Path.Combine(folder, "data")));
        builder.Services.AddHttpClient<ApiClientService>();
        builder.Services.AddSingleton<CoreCaptureWrapper>();
        builder.Services.AddSingleton<HealthMetricsCollector>();
        builder.Services.AddSingleton<SessionManager>();
        builder.Services.AddSingleton<InteractiveSessionManager>();
        builder.Services.AddSingleton<QueryProcessingService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<QueryProcessingService>());
        builder.Services.AddSingleton<AgentService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AgentService>());
        builder.Services.AddHostedService<ConfigurationPollingService>();
        return builder.Build();
    }
}
