/*
 * Builds, saves, loads, backs up and prints the agent's JSON configuration file, along with the
 * machine details that go into it. All file methods use the same directory and file name. Each
 * file method catches its own exceptions, reports them to the console and returns false or null
 * instead of throwing. CreateConfiguration fills a complete default configuration from three
 * inputs; the caller may change it before WriteConfigurationFile serializes it with
 * Newtonsoft.Json as indented JSON.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using JalnoLia.AgentConfig.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalnoLia.AgentConfig.Services;

/// <summary>
/// The file lives in the machine's common application-data folder (ProgramData on Windows), so writing it needs the rights checked in Main.
/// </summary>
public class ConfigurationService
{
    /// <summary>
    /// Computed once, when the class is first used. Windows gets a fixed path; other systems
    /// combine the common application-data folder with the same two folder names.
    /// </summary>
    private static readonly string CONFIG_DIRECTORY = OperatingSystem.IsWindows()
        ? @"C:\ProgramData\JalnoLia\Agent"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalnoLia", "Agent");
    private const string CONFIG_FILE = "AgentConfig.json";

    /// <summary>
    /// Generate a unique agent ID
    /// </summary>
    public string GenerateAgentId()
    {
        // Returns a new random GUID in the hyphenated 8-4-4-4-12 hexadecimal form. No ID is ever
        // read back from an existing file.
        return Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Get the server name
    /// </summary>
    public string GetServerName()
    {
        return Environment.MachineName;
    }

    /// <summary>
    /// Get OS version
    /// </summary>
    public string GetOSVersion()
    {
        // Joins the runtime's OS description with the version number from Environment.OSVersion.
        // The fallback string is returned only if one of these throws.
        try
        {
            string osDescription = RuntimeInformation.OSDescription;
            var version = Environment.OSVersion.Version;
            return $"{osDescription} (Version {version})";
        }
        catch
        {
            return "Windows (Unknown Version)";
        }
    }

    /// <summary>
    /// Create configuration object
    /// </summary>
    public AgentConfiguration CreateConfiguration(
        string agentId,
        string organizationKey,
        string apiEndpoint)
    {
        // Every call builds new lists and a new dictionary, so changes to one configuration never
        // affect another. Mode 0 is what DisplayConfiguration labels HealthOnly. The organization
        // ID passed in is stored as OrganizationKey, ServerName comes from the machine name, and
        // BearerToken is left for the caller to assign.
        return new AgentConfiguration
        {
            Mode = 0,
            HealthMetricIntervalSeconds = 60,
            AgentId = agentId,
            OrganizationKey = organizationKey,
            ServerName = GetServerName(),
            ApiEndpoint = apiEndpoint,
            CollectionIntervalSeconds = 60,
            BatchIntervalSeconds = 60,
            MaxBufferSize = 10000,
            LocalRetentionHours = 24,
            EnabledProviders = new List<string>
            {
                "Microsoft-Windows-Kernel-Process",
                "Microsoft-Windows-Kernel-File",
                "Microsoft-Windows-Kernel-Network",
                "Microsoft-Windows-Security-Auditing",
                "Microsoft-Windows-Application-Error"
            },
            MinimumEventLevel = 2,
            KernelProviders = new KernelProviderConfig(),
            UserModeProviders = new UserModeProviderConfig(),
            EventFiltering = new EventFilterConfig(),
            EnableCorrelation = false,
            MinimumEventsForCorrelation = 50,
            CorrelationIntervalSeconds = 60,
            CorrelationWindowSeconds = 30,
            SendRawEventsFallback = false,
            MaxKeyEventsPerSummary = 50,
            CollectDiskSpaceMetrics = true,
            CollectProcessMetrics = false,
            CollectServiceMetrics = false,
            CollectEventLogMetrics = false,
            TopProcessCountByCpu = 5,
            TopProcessCountByMemory = 5,
            CriticalServices = new List<string> { "W3SVC", "WAS", "MSSQLSERVER", "SQLSERVERAGENT", "JalnoLiaAgent" },
            EventLogLookbackMinutes = 60,
            MaxRecentErrors = 5,
            Environment = "production",
            Tags = new Dictionary<string, string>(),
            DiagnosticMode = false
        };
    }

    /// <summary>
    /// Write configuration to file
    /// </summary>
    public bool WriteConfigurationFile(AgentConfiguration config)
    {
        // The directory is created on demand, and WriteAllText creates the file or replaces it
        // completely. Failures such as missing permissions return false after printing the error;
        // they are not thrown.
        try
        {
            Console.WriteLine($"\n📝 Writing configuration file...");

            // Create directory if it doesn't exist
            if (!Directory.Exists(CONFIG_DIRECTORY))
            {
                Console.WriteLine($"   Creating directory: {CONFIG_DIRECTORY}");
                Directory.CreateDirectory(CONFIG_DIRECTORY);
            }

            string configPath = Path.Combine(CONFIG_DIRECTORY, CONFIG_FILE);

            // Serialize to JSON
            string json = JsonConvert.SerializeObject(config, Formatting.Indented);

            // Write to file
            File.WriteAllText(configPath, json);

            Console.WriteLine($"✅ Configuration saved to: {configPath}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Failed to write configuration: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Read existing configuration file
    /// </summary>
    public AgentConfiguration? ReadConfigurationFile()
    {
        // Returns null both when the file does not exist and when reading or parsing fails; only a
        // failure prints a warning. Members missing from the JSON keep their default values from
        // AgentConfiguration.
        try
        {
            string configPath = Path.Combine(CONFIG_DIRECTORY, CONFIG_FILE);

            if (!File.Exists(configPath))
            {
                return null;
            }

            string json = File.ReadAllText(configPath);
            return JsonConvert.DeserializeObject<AgentConfiguration>(json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️  Failed to read existing configuration: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Backup existing configuration
    /// </summary>
    public bool BackupConfiguration()
    {
        // Returns false when there is no file to back up or the copy fails. The file is copied
        // rather than moved, so the original stays in place until the next write replaces it.
        try
        {
            string configPath = Path.Combine(CONFIG_DIRECTORY, CONFIG_FILE);
            if (!File.Exists(configPath))
            {
                return false;
            }

            // The backup name uses local time to the second, giving
            // config.<yyyyMMdd_HHmmss>.backup. File.Copy does not overwrite, so a second backup
            // within the same second throws and this method returns false.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backupPath = Path.Combine(CONFIG_DIRECTORY, $"config.{timestamp}.backup");

            File.Copy(configPath, backupPath);
            Console.WriteLine($"✅ Backed up existing config to: {backupPath}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️  Failed to backup configuration: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Display configuration summary
    /// </summary>
    public void DisplayConfiguration(AgentConfiguration config)
    {
        Console.WriteLine($"\n" + new string('=', 60));
        Console.WriteLine($"AGENT CONFIGURATION");
        Console.WriteLine(new string('=', 60));

        string modeStr;
        // Only modes 0, 1 and 2 have labels. Any other value is shown as Unknown together with its
        // number, for example "Unknown (5)".
        switch (config.Mode)
        {
            case 0: modeStr = "HealthOnly (Basic metrics only)"; break;
            case 1: modeStr = "OnDemand (ETW based on providers)"; break;
            case 2: modeStr = "PerformanceOnly (Extended metrics)"; break;
            default: modeStr = $"Unknown ({config.Mode})"; break;
        }
        Console.WriteLine($"Operating Mode:        {modeStr}");
        Console.WriteLine($"Health Interval:       {config.HealthMetricIntervalSeconds}s");
        Console.WriteLine();
        Console.WriteLine($"Agent ID:              {config.AgentId}");
        Console.WriteLine($"Server Name:           {config.ServerName}");
        Console.WriteLine($"Organization:          {config.OrganizationKey}");
        Console.WriteLine($"API Endpoint:          {config.ApiEndpoint}");
        Console.WriteLine();
        Console.WriteLine($"Collection Interval:   {config.CollectionIntervalSeconds}s");
        Console.WriteLine($"Batch Interval:        {config.BatchIntervalSeconds}s");
        Console.WriteLine($"Max Buffer Size:       {config.MaxBufferSize}");
        Console.WriteLine($"Retention:             {config.LocalRetentionHours}h");
        Console.WriteLine($"Minimum Event Level:   {config.MinimumEventLevel}");
        Console.WriteLine();
        Console.WriteLine($"Correlation:           {(config.EnableCorrelation ? "ENABLED" : "DISABLED")}");
        // The interval and the minimum event count are printed only when correlation is enabled.
        if (config.EnableCorrelation)
        {
            Console.WriteLine($"Correlation Interval:  {config.CorrelationIntervalSeconds}s");
            Console.WriteLine($"Min Events:            {config.MinimumEventsForCorrelation}");
        }
        Console.WriteLine();

        int enabledKernelProviders = 0;
        int enabledUserModeProviders = 0;

        // Counts enabled providers by reading every public property of the provider object through
        // reflection and counting the bool properties that are true. For example, an object with
        // three bool properties, two of them true, shows 2. Properties that are not bool are
        // ignored, and a null provider object shows 0.
        if (config.KernelProviders != null)
            foreach (var prop in config.KernelProviders.GetType().GetProperties())
                if (prop.PropertyType == typeof(bool) && (bool)prop.GetValue(config.KernelProviders)!)
                    enabledKernelProviders++;

        if (config.UserModeProviders != null)
            foreach (var prop in config.UserModeProviders.GetType().GetProperties())
                if (prop.PropertyType == typeof(bool) && (bool)prop.GetValue(config.UserModeProviders)!)
                    enabledUserModeProviders++;

        Console.WriteLine($"Kernel Providers:      {enabledKernelProviders} enabled");
        Console.WriteLine($"User-Mode Providers:   {enabledUserModeProviders} enabled");
        Console.WriteLine();
        Console.WriteLine($"Environment:           {config.Environment}");
        Console.WriteLine($"Diagnostic Mode:       {config.DiagnosticMode}");
        Console.WriteLine(new string('=', 60) + "\n");
    }
}
