using System.Text.RegularExpressions;
using JalnoLia.Core.Capture.Profiles.Definitions;

namespace JalnoLia.Core.Dynamic;

/// <summary>
/// Keyword-matching <see cref="IProfileSelector"/> — no LLM call, no network. Walks
/// a small handful of weighted keyword→profile rules; the highest-scoring rule wins.
/// Fallback when the LLM-decision route is unavailable so the wager loop still
/// produces signal.
/// </summary>
/// <remarks>
/// <para>Rules shipped today (matched against reported issue + ticket title, both
/// lower-cased scans for keywords that start a word, scored by per-rule keyword count):</para>
/// <list type="bullet">
/// <item><description><b>boot-diagnostics</b> — boot/startup/logon wording.</description></item>
/// <item><description><b>network-connections</b> — DNS/TCPIP/HTTP wording.</description></item>
/// <item><description><b>disk-io-hotspots</b> — disk/io/filesystem wording.</description></item>
/// <item><description><b>service-crashes</b> — crash/exit/exception wording.</description></item>
/// </list>
/// <para>Each rule's score is <c>keywordHits × weight</c>. Highest score wins; ties are
/// broken by earliest-rule-in-array order. The fixed, ordered structure makes selection
/// deterministic — handy for replay-style debugging.</para>
/// </remarks>
public sealed class StaticKeywordProfileSelector : IProfileSelector
{
    /// <summary>One declarative mapping; deterministic enough to ship as a static array.</summary>
    private sealed record KeywordRule(string ProfileName, string[] Keywords, int WeightedScore);

    private static readonly KeywordRule[] Rules = new[]
    {
        new(
            ProfileName: BootDiagnosticsProfile.Name,
            Keywords: new[] { "boot", "startup", "logon", "winlogon", "smss", "wininit", "slow start" },
            WeightedScore: 3),
        new(
            ProfileName: NetworkConnectionsProfile.Name,
            Keywords: new[] { "network", "dns", "tcp", "http", "https", "winhttp", "wininet", "winsock", "dhcp", "ip", "ssl", "tls", "handshake", "ping", "connect", "connection", "intermittent", "internet", "lan", "vpn", "proxy" },
            WeightedScore: 3),
        new KeywordRule(
            ProfileName: DiskIoHotspotsProfile.Name,
            Keywords: new[] { "disk", "io", "iops", "thrash", "thrashing", "writes", "reads", "filesystem", "ntfs", "fragmentation", "hotfile", "ssd", "spinner", "antimalware scan" },
            WeightedScore: 3),
        new(
            ProfileName: ServiceCrashesProfile.Name,
            Keywords: new[] { "crash", "crashing", "exit", "exited", "wer", "watson", "exception", "service stopped", "service failed", "won't start", "fails to start", "stack overflow", "access violation", "0xc000", "0x80" },
            WeightedScore: 3),
    };

    /// <inheritdoc/>
    public Task<ProfileSelection> SelectAsync(ProfileSelectionContext context, CancellationToken ct = default)
    {
        // Both fields are lower-cased together so the keyword scan is case-insensitive. The space
        // keeps a word at the end of the issue from joining the first word of the title. Null
        // fields count as empty text.
        var haystack = ((context.ReportedIssue ?? string.Empty) + " " + (context.TicketTitle ?? string.Empty)).ToLowerInvariant();

        // Score is the number of distinct keywords found times the rule weight. For example, "dns"
        // and "tcp" both present give 2 × 3 = 6. A keyword must start a word, so "crash" hits in
        // "crashes" but "ip" does not hit inside "script", nor "io" inside "connection".
        bool Hit(string keyword) => Regex.IsMatch(haystack, "(?<![a-z0-9])" + Regex.Escape(keyword));
        var scored = Rules
            .Select(r => (Rule: r, Score: r.Keywords.Count(Hit) * r.WeightedScore))
            .Where(s => s.Score > 0)
            .OrderByDescending(s => s.Score)
            .ToList();

        // The no-match result uses an empty name together with zero confidence, so either sentinel
        // on its own tells the orchestrator to stay baseline-only.
        if (scored.Count == 0)
        {
            return Task.FromResult(new ProfileSelection
            {
                ProfileName = string.Empty, // no-match sentinel
                SelectorName = nameof(StaticKeywordProfileSelector),
                Confidence = 0.0,
                Rationale = "No keyword match; falling through to baseline-only reasoning.",
            });
        }

        var top = scored[0];
        var matchedKeywords = top.Rule.Keywords
            .Where(Hit)
            .Take(4) // first few for the rationale string
            .ToList();

        return Task.FromResult(new ProfileSelection
        {
            ProfileName = top.Rule.ProfileName,
            SelectorName = nameof(StaticKeywordProfileSelector),
            // 0.5 = "keyword hit, but no semantic reasoning" — accepted confidence threshold.
            Confidence = 0.5,
            Rationale = "Matched keyword(s): " + string.Join(", ", matchedKeywords),
        });
    }
}
