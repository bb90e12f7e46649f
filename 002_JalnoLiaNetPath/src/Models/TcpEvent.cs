/*
 * Immutable record of one TCP outcome per destination, with duration in microseconds and
 * retransmit count.
 */
using System;

namespace JalnoLia.NetPath.Models;

public sealed record TcpEvent(
    DateTime    TimestampUtc,
    int         ProcessId,
    string      DestAddress,
    int         DestPort,
    string      Outcome,
    long        DurationMicroseconds,
    int         RetransmitCount);
