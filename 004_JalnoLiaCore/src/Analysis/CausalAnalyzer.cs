/*
 * Defines the plain data types used in correlating events with a user's question, together with
 * two helpers that hold the actual logic. PatternCache stores up to 100 correlation patterns keyed
 * by id. When it is full it evicts the least recently used pattern, and it tracks each pattern's
 * success as an exponentially smoothed rate. FuzzyEntityMatcher maps misspelled names to known
 * names by exact lookup and then by edit distance, and gathers lowercase candidate entity names
 * from the process names and file paths of events.
 */
using System.Linq;
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

// ─────────────────────────────────────────────
// DATA MODELS
// ─────────────────────────────────────────────

public class CorrelationContext
{
    public string OriginalQuestion { get; set; } = "";
    public QuestionDomain Domain { get; set; }
    public string? FileType { get; set; }
    public TimeSpan TimeWindow { get; set; }
    public List<QuestionDomain> SecondaryDomains { get; set; } = new();
    public List<string> Entities { get; set; } = new();
    public string PrimaryEntity { get; set; } = "";
    public List<string> FailurePoints { get; set; } = new();
    public bool IsMultiEntity { get; set; }
    public List<string> SecondaryEntities { get; set; } = new();
    public TemporalPattern? TemporalPattern { get; set; }
}

public class CorrelationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public CorrelationContext? Context { get; set; }
    public List<SystemEvent> AnchorEvents { get; set; } = new();
    public List<SystemEvent> CorrelatedEvents { get; set; } = new();
    public EventChain? ExpectedChain { get; set; }
    public ChainAnalysis? Analysis { get; set; }
    public string Strategy { get; set; } = "";
    public BaselineComparison? BaselineComparison { get; set; }
    public DependencyGraph? DependencyGraph { get; set; }
    public double ConfidenceScore { get; set; } = 0.5;
    public List<string> UncertaintyReasons { get; set; } = new();
}

public class EventChain
{
    public string Name { get; set; } = "";
    public List<ExpectedEvent> Events { get; set; } = new();
}

public class ExpectedEvent
{
    public string Description { get; set; } = "";
    public EventType[] AcceptedTypes { get; set; } = Array.Empty<EventType>();
    public string[]? ExpectedProcesses { get; set; }
    public string[] ExpectedOperations { get; set; } = Array.Empty<string>();
    public TimeSpan? TypicalDelay { get; set; }
    public bool IsRequired { get; set; } = true;
    public int Priority { get; set; } = 1;
}

/// <summary>
/// BaselineTracker serializes this type and its LaunchMetric list with System.Text.Json, so these
/// property names define the layout of the saved baseline file. Renaming a property stops its value
/// from loading out of files that already exist.
/// </summary>
public class BaselineData
{
    public string EntityName { get; set; } = "";
    public List<LaunchMetric> LaunchMetrics { get; set; } = new();
    public List<string> TypicalDependencies { get; set; } = new();
    public Dictionary<string, int> CommonEventPatterns { get; set; } = new();
    public DateTime LastUpdated { get; set; }
    public int SampleCount { get; set; }
}

public class LaunchMetric
{
    public DateTime Timestamp { get; set; }
    public TimeSpan Duration { get; set; }
    public bool Success { get; set; }
    public List<string> DllsLoaded { get; set; } = new();
}

public class TemporalPattern
{
    public TemporalPatternType Type { get; set; }
    public TimeSpan? Interval { get; set; }
    public DateTime? FirstOccurrence { get; set; }
    public DateTime? LastOccurrence { get; set; }
    public int OccurrenceCount { get; set; }
    public string Description { get; set; } = "";
}

public class DependencyGraph
{
    public string RootEntity { get; set; } = "";
    public List<DependencyNode> Nodes { get; set; } = new();
    public List<DependencyEdge> Edges { get; set; } = new();
}

// ─────────────────────────────────────────────
// CORRELATION PATTERN CACHE
// ─────────────────────────────────────────────

public class CorrelationPattern
{
    public string PatternId { get; set; } = "";
    public string QuestionSignature { get; set; } = "";
    public QuestionDomain Domain { get; set; }
    public List<string> KeyEntities { get; set; } = new();
    public string StrategyUsed { get; set; } = "";
    public List<string> AnchorEventFingerprints { get; set; } = new();
    public double SuccessRate { get; set; }
    public int UseCount { get; set; }
    public DateTime LastUsed { get; set; }
    public TimeSpan TypicalCorrelationWindow { get; set; }
}

public class PatternCache
{
    /// <summary>
    /// Patterns are keyed by PatternId, so adding a pattern with an existing id replaces the stored
    /// one.
    /// </summary>
    private readonly Dictionary<string, CorrelationPattern> _patterns = new();
    private const int MaxCacheSize = 100;

    public void AddPattern(CorrelationPattern pattern)
    {
        // When full, the entry with the oldest LastUsed is evicted before inserting a new
        // PatternId; replacing an existing one needs no free slot.
        if (_patterns.Count >= MaxCacheSize && !_patterns.ContainsKey(pattern.PatternId))
        {
            // A pattern whose LastUsed was never set holds DateTime.MinValue and sorts first, so
            // it is evicted before any pattern that has been used.
            var oldest = _patterns.Values.OrderBy(p => p.LastUsed).First();
            _patterns.Remove(oldest.PatternId);
        }

        _patterns[pattern.PatternId] = pattern;
    }

    public CorrelationPattern? FindSimilarPattern(string questionSignature, List<string> entities)
    {
        // A pattern matches when its signature is equal or when it shares at least one entity,
        // compared case-sensitively. The best match is the one with the highest success rate, with
        // ties broken by the higher use count; null means nothing matched.
        return _patterns.Values
            .Where(p => p.QuestionSignature == questionSignature ||
                        p.KeyEntities.Intersect(entities).Any())
            .OrderByDescending(p => p.SuccessRate)
            .ThenByDescending(p => p.UseCount)
            .FirstOrDefault();
    }

    public void UpdatePatternSuccess(string patternId, bool success)
    {
        if (_patterns.TryGetValue(patternId, out var pattern))
        {
            pattern.UseCount++;
            pattern.LastUsed = DateTime.UtcNow;
            // Each outcome moves the rate 20% of the way toward 1 or 0. Example: starting from
            // 0.5, a success gives 0.2 × 1 + 0.8 × 0.5 = 0.6 and a failure gives 0.4; a pattern
            // starting at 0 reaches 0.2 after one success.
            const double alpha = 0.2;
            pattern.SuccessRate = alpha * (success ? 1 : 0) + (1 - alpha) * pattern.SuccessRate;
        }
    }
}

// ─────────────────────────────────────────────
// FUZZY ENTITY MATCHER
// ─────────────────────────────────────────────

public class FuzzyEntityMatcher
{
    /// <summary>
    /// The keys are lowercase because CorrectTypo lowercases its input before the lookup.
    /// </summary>
    private readonly Dictionary<string, string> _commonTypos = new()
    {
        ["discrod"]  = "discord",
        ["discor"]   = "discord",
        ["crhome"]   = "chrome",
        ["chrme"]    = "chrome",
        ["fierfox"]  = "firefox",
        ["firefix"]  = "firefox",
        ["outlok"]   = "outlook",
        ["oultook"]  = "outlook",
        ["excell"]   = "excel",
        ["exel"]     = "excel",
        ["pwershell"]= "powershell",
        ["powershel"]= "powershell"
    };

    public string? CorrectTypo(string input)
    {
        string normalized = input.ToLower();
        if (_commonTypos.TryGetValue(normalized, out string? corrected))
            return corrected;

        // The first entry in dictionary order that is within two edits wins. Because of this, an
        // input that is already a correct name also maps: "discord" is one edit from "discor" and
        // returns "discord".
        foreach (var typo in _commonTypos)
        {
            if (LevenshteinDistance(normalized, typo.Key) <= 2)
                return typo.Value;
        }
        return null;
    }

    private int LevenshteinDistance(string s1, string s2)
    {
        // matrix[i, j] holds the edit distance between the first i characters of s1 and the first
        // j characters of s2. The first row and column cost pure insertions or deletions. Example:
        // "exel" against "excel" ends at 1, for a single inserted "c".
        int[,] matrix = new int[s1.Length + 1, s2.Length + 1];

        for (int i = 0; i <= s1.Length; i++) matrix[i, 0] = i;
        for (int j = 0; j <= s2.Length; j++) matrix[0, j] = j;

        for (int j = 1; j <= s2.Length; j++)
        {
            for (int i = 1; i <= s1.Length; i++)
            {
                int cost = s1[i - 1] == s2[j - 1] ? 0 : 1;
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }
        return matrix[s1.Length, s2.Length];
    }

    public List<string> ExtractFromEventData(List<SystemEvent> events)
    {
        // The set ignores case, so a process name and a file name that differ only in letter case
        // are kept once.
        var entities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var evt in events)
        {
            // Every occurrence of ".exe" is removed, in any letter case, not just a trailing one,
            // and the result is lowercased.
            if (!string.IsNullOrEmpty(evt.ProcessName))
                entities.Add(evt.ProcessName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).ToLower());

            if (!string.IsNullOrEmpty(evt.Path))
            {
                string fileName = Path.GetFileNameWithoutExtension(evt.Path);
                // File names of three characters or fewer are skipped; for example, the path
                // "a.dll" yields "a", which is not added.
                if (!string.IsNullOrEmpty(fileName) && fileName.Length > 3)
                    entities.Add(fileName.ToLower());
            }
        }
        return entities.ToList();
    }
}
