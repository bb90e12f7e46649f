using System;
using System.Collections.Generic;

namespace JalnoLia.Core.Models
{
    /// <summary>
    /// Represents a system-level event captured via ETW
    /// </summary>
    public class SystemEvent
    {
        private static long _lastId;

        /// <summary>
        /// Unique identifier for the event
        /// </summary>
        public long Id { get; set; } = Interlocked.Increment(ref _lastId);

        /// <summary>
        /// UTC timestamp when the event occurred
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Type of event (ProcessStart, ProcessExit, FileAccess, NetworkConnection, etc.)
        /// </summary>
        public EventType Type { get; set; }

        /// <summary>
        /// Category for grouping events
        /// </summary>
        public EventCategory Category { get; set; }

        /// <summary>
        /// Process ID that generated the event
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// Thread ID that generated the event
        /// </summary>
        public int ThreadId { get; set; }

        /// <summary>
        /// Name of the process if available
        /// </summary>
        public string? ProcessName { get; set; }

        /// <summary>
        /// Provider name that generated the event
        /// </summary>
        public string? ProviderName { get; set; }

        /// <summary>
        /// Event ID from the provider
        /// </summary>
        public int EventId { get; set; }

        /// <summary>
        /// Operation or action performed (Open, Read, Write, Connect, etc.)
        /// </summary>
        public string? Operation { get; set; }

        /// <summary>
        /// Target path or resource
        /// </summary>
        public string? Path { get; set; }

        /// <summary>
        /// Result status of the operation (Success, Failure, etc.)
        /// </summary>
        public string? Result { get; set; }

        /// <summary>
        /// Additional details about the event
        /// </summary>
        public string? Details { get; set; }

        /// <summary>
        /// Duration in microseconds if applicable
        /// </summary>
        public int? Duration { get; set; }

        /// <summary>
        /// Bytes transferred for I/O operations
        /// </summary>
        public long? BytesTransferred { get; set; }

        /// <summary>
        /// Source IP address for network events
        /// </summary>
        public string? SourceIP { get; set; }

        /// <summary>
        /// Destination IP address for network events
        /// </summary>
        public string? DestinationIP { get; set; }

        /// <summary>
        /// Source port for network events
        /// </summary>
        public int? SourcePort { get; set; }

        /// <summary>
        /// Destination port for network events
        /// </summary>
        public int? DestinationPort { get; set; }

        /// <summary>
        /// Additional metadata for the event
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new();
    }
}
