/*
 * Immutable record of one TLS outcome; server name, protocol, cipher suite and alert may be null.
 */
using System;

namespace JalnoLia.NetPath.Models;

public sealed record TlsEvent(
    DateTime    TimestampUtc,
    int         ProcessId,
    string?     ServerName,
    string?     ProtocolVersion,
    string?     CipherSuite,
    string      Outcome,
    string?     AlertDescription);
