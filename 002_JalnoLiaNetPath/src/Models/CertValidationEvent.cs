/*
 * Immutable record of one certificate validation verdict; the three name fields may be null.
 */
using System;

namespace JalnoLia.NetPath.Models;

public sealed record CertValidationEvent(
    DateTime    TimestampUtc,
    int         ProcessId,
    string?     SubjectCommonName,
    string?     IssuerCommonName,
    string      Verdict,
    string?     FailingCertCn);
