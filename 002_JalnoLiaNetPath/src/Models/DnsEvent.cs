/*
 * Immutable record of one DNS query by a process, with its answers and duration.
 */
namespace JalnoLia.NetPath.Models;

public sealed record DnsEvent(
    DateTime TimestampUtc,
    int ProcessId,
    string QueryName,
    int QueryType,
    int ResponseCode,
    string[] ResolvedAddresses,
    long DurationMicroseconds
);
