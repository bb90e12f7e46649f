/*
 * Immutable record of one HTTP request outcome for a process, tagged by stack.
 */
using System;
using System.Collections.Generic;

namespace JalnoLia.NetPath.Models;

/// <summary>
/// Generated record equality compares DiagnosticHeaders by reference, not by contents.
/// </summary>
public sealed record HttpEvent(
    DateTime                            TimestampUtc,
    int                                  ProcessId,
    EventSource                          Stack,
    string?                              Method,
    string?                              Url,
    int                                  StatusCode,
    string                               Outcome,
    IReadOnlyDictionary<string, string>  DiagnosticHeaders);
