/*
 * Immutable record of one timed file operation with UTC time, process, path, microsecond duration
 * and NT status.
 */
namespace JalnoLia.AvProfiler.Models;

public sealed record IrpLatencyEvent(
    DateTime TimestampUtc,
    int ProcessId,
    string ProcessName,
    FileOp Operation,
    string Path,
    long DurationMicroseconds,
    uint NtStatus);
