using System;
using System.Collections.Generic;

namespace JalnoLia.NetPath.Models;

/// <summary>Frozen copy of all collector queues at the end of a diagnostic session.</summary>
public sealed record DrainedSnapshot(
	List<DnsEvent>            Dns,
	List<TcpEvent>            Tcp,
	List<TlsEvent>            Tls,
	List<CertValidationEvent> Cert,
	List<HttpEvent>           Http,
	List<AadEvent>            Aad,
	List<AuthEvent>           Auth,
	List<FirewallEvent>       Wfp);

/// <summary>
/// Immutable summary of a completed diagnostic session.
/// </summary>
public sealed record CaptureSummary(
	DateTime                       CapturedUtc,
	double                         DurationSeconds,
	string                         ProcessFilter,
	string                         Description,
	int                            EventsCaptured,
	IReadOnlyList<ConnectionStory> Stories,
	IReadOnlyList<AuthEvent>       AuthFailures,
	IReadOnlyList<FirewallEvent>   FirewallDrops,
	IReadOnlyList<EscalationHint>  EscalationHints,
	DrainedSnapshot                RawEvents);
