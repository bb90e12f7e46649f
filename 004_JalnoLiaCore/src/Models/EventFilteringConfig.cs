using System.Collections.Generic;

namespace JalnoLia.Core.Models
{
    /// <summary>
    /// Configuration for filtering ETW events to reduce noise
    /// </summary>
    public class EventFilteringConfig
    {
        /// <summary>
        /// Enable or disable event filtering
        /// </summary>
        public bool EnableFiltering { get; set; } = true;

        /// <summary>
        /// List of process names to exclude from event collection
        /// </summary>
        public List<string> ExcludedProcesses { get; set; } = new()
        {
            "JalnoLia.Agent.exe",
            "JalnoLia.Agent",
            "JalnoLia.Desktop.exe",
            "JalnoLia.Desktop"
        };

        /// <summary>
        /// List of file path patterns to exclude
        /// </summary>
        public List<string> ExcludedPathPatterns { get; set; } = new()
        {
            "\\JalnoLia\\",
            "\\VS_Projects\\ET_Ducky",
            "\\Windows\\Prefetch\\",
            "\\Windows\\Temp\\"
        };

        /// <summary>
        /// List of process names to include in event collection
        /// </summary>
        public List<string> IncludedProcesses { get; set; } = new();

        /// <summary>
        /// Log level: 0=Critical, 1=Error, 2=Warning, 3=Informational, 4=Verbose
        /// </summary>
        public int MinimumEventLevel { get; set; } = 2; // Warning and above

        /// <summary>
        /// Exclude system events (PID 0 or 4)
        /// </summary>
        public bool ExcludeSystemProcesses { get; set; } = true;

        /// <summary>
        /// Exclude repetitive noise events
        /// </summary>
        public bool ExcludeNoiseEvents { get; set; } = true;
    }
}
