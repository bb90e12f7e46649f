/*
 * Keeps launch baselines per entity in memory, keyed by lowercased name, and compares a new set of
 * events against them. RecordLaunchAsync creates and feeds a baseline, and CompareToBaselineAsync
 * returns null for an entity until that has happened. In both methods a launch time is the span
 * from the earliest to the latest Process event. Alongside sit data holders for correlation
 * results, a bounded pattern cache scored by a moving average, and a matcher that maps misspelled
 * application names and pulls entity names out of events.
 */
using Serilog;
using JalnoLia.Core.Analysis;
using JalnoLia.Core.Models;
using ILogger = Serilog.ILogger;

namespace JalnoLia.Agent.Analysis
{
    /// <summary>
    /// Tracks normal behavior baselines for entities to detect anomalies
    /// </summary>
    public class BaselineTracker
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Keys are lowercased entity names, so "Discord" and "discord" share one baseline. Entries
        /// are added only by RecordLaunchAsync.
        /// </summary>
        private readonly Dictionary<string, BaselineData> _baselines = new();

        public BaselineTracker(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns null when no baseline exists, when fewer than two process events are given, or
        /// when no launch metric has been stored. Otherwise deviation is measured against the mean
        /// stored duration: with a mean of 2000 ms and an actual 3500 ms it is +75%, which is
        /// anomalous, while an actual 1200 ms gives -40%, which is not.
        /// </summary>
        public async Task<BaselineComparison?> CompareToBaselineAsync(string entityName, List<SystemEvent> events)
        {
            if (!_baselines.TryGetValue(entityName.ToLower(), out var baseline))
            {
                _logger.Debug("No baseline data for {Entity}", entityName);
                return null;
            }

            // Calculate launch time
            var processEvents = events.Where(e => e.Type == EventType.Process).OrderBy(e => e.Timestamp).ToList();
            // One process event would give a zero-length launch, so at least two are required.
            if (processEvents.Count < 2)
                return null;

            var actualLaunchTime = processEvents.Last().Timestamp - processEvents.First().Timestamp;
            // The mean covers at most the 20 most recent metrics, because RecordLaunchAsync trims
            // the list.
            var normalLaunchTime = baseline.LaunchMetrics.Any()
                ? TimeSpan.FromMilliseconds(baseline.LaunchMetrics.Average(m => m.Duration.TotalMilliseconds))
                : TimeSpan.Zero;

            // Prevents division by zero in the deviation formula, including when the stored
            // durations themselves average to zero.
            if (normalLaunchTime == TimeSpan.Zero)
                return null;

            // A positive value means slower than normal and a negative value means faster.
            var deviationPercentage = ((actualLaunchTime - normalLaunchTime).TotalMilliseconds / normalLaunchTime.TotalMilliseconds) * 100;

            var comparison = new BaselineComparison
            {
                EntityName = entityName,
                NormalLaunchTime = normalLaunchTime,
                ActualLaunchTime = actualLaunchTime,
                DeviationPercentage = deviationPercentage,
                IsAnomalous = Math.Abs(deviationPercentage) > 50 // >50% deviation is anomalous
            };

            if (comparison.IsAnomalous)
            {
                // Only the slower message reports seconds; the faster one gives the percentage
                // alone.
                comparison.AnomalyDescription = deviationPercentage > 0
                    ? $"{entityName} took {deviationPercentage:F0}% longer than normal ({actualLaunchTime.TotalSeconds:F1}s vs typical {normalLaunchTime.TotalSeconds:F1}s)"
                    : $"{entityName} launched {Math.Abs(deviationPercentage):F0}% faster than normal";
            }

            // No asynchronous work happens here; awaiting a completed task only satisfies the
            // async signature.
            await Task.CompletedTask;
            return comparison;
        }

        /// <summary>
        /// Dependencies and LastUpdated are recorded on every call. A launch metric is added only
        /// when at least two process events are present.
        /// </summary>
        public async Task RecordLaunchAsync(string entityName, List<SystemEvent> events)
        {
            var key = entityName.ToLower();

            if (!_baselines.ContainsKey(key))
            {
                // EntityName keeps the casing from the first call for this key.
                _baselines[key] = new BaselineData
                {
                    EntityName = entityName,
                    LastUpdated = DateTime.UtcNow
                };
            }

            var baseline = _baselines[key];

            // Record launch metrics
            var processEvents = events.Where(e => e.Type == EventType.Process).OrderBy(e => e.Timestamp).ToList();
            if (processEvents.Count >= 2)
            {
                var launchTime = processEvents.Last().Timestamp - processEvents.First().Timestamp;
                // Metrics are appended at the end, so index 0 is always the oldest. When a 21st
                // metric arrives, the oldest is removed to keep the window at 20.
                baseline.LaunchMetrics.Add(new LaunchMetric
                {
                    Timestamp = DateTime.UtcNow,
                    Duration = launchTime,
                    Success = true
                });

                // Keep only recent metrics (last 20)
                if (baseline.LaunchMetrics.Count > 20)
                    baseline.LaunchMetrics.RemoveAt(0);

                // SampleCount keeps rising past 20, so it counts every recorded launch, not the
                // current length of LaunchMetrics.
                baseline.SampleCount++;
            }

            // Record dependencies (DLLs loaded)
            var dllEvents = events.Where(e => e.Path?.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ?? false)
                                  .Select(e => Path.GetFileName(e.Path))
                                  .Distinct()
                                  .ToList();

            // DLL names come from any event whose path ends in ".dll", whatever its type. Only
            // file names are kept, so the same DLL in two folders counts once. List.Contains is
            // case-sensitive, so "A.dll" and "a.dll" are stored separately.
            foreach (var dll in dllEvents)
            {
                if (!baseline.TypicalDependencies.Contains(dll))
                    baseline.TypicalDependencies.Add(dll);
            }

            baseline.LastUpdated = DateTime.UtcNow;

            _logger.Information("Updated baseline for {Entity}: {Samples} samples", entityName, baseline.SampleCount);
            await Task.CompletedTask;
        }
    }

    // ==================== SUPPORTING CLASSES ====================

    public class CorrelationContext
    {
        public QuestionDomain Domain { get; set; }
        public string OriginalQuestion { get; set; } = "";
        public List<string> Entities { get; set; } = new();
        public string PrimaryEntity { get; set; } = "";
        public List<string> FailurePoints { get; set; } = new();
        public List<string> SecondaryEntities { get; set; } = new();
        public string? FileType { get; set; }
        public TimeSpan TimeWindow { get; set; }
        public bool IsMultiEntity { get; set; }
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
        public BaselineComparison? BaselineComparison { get; set; }
        public DependencyGraph? DependencyGraph { get; set; }
        public string Strategy { get; set; } = "";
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
        public string[]? ExpectedProcesses { get; set; }
        public EventType[] AcceptedTypes { get; set; } = Array.Empty<EventType>();
        public string[] ExpectedOperations { get; set; } = Array.Empty<string>();
        public bool IsRequired { get; set; } = true;
        public TimeSpan? TypicalDelay { get; set; }
        public int Priority { get; set; } = 1;
    }

    public class BaselineData
    {
        public string EntityName { get; set; } = "";
        public List<LaunchMetric> LaunchMetrics { get; set; } = new();
        public List<string> TypicalDependencies { get; set; } = new();
        public Dictionary<string, int> CommonEventPatterns { get; set; } = new();
        public DateTime LastUpdated { get; set; }
        public int SampleCount { get; set; }
    }

    /// <summary>
    /// RecordLaunchAsync sets only Timestamp, Duration and Success. Loaded DLL names are gathered
    /// per entity in BaselineData.TypicalDependencies.
    /// </summary>
    public class LaunchMetric
    {
        public DateTime Timestamp { get; set; }
        public TimeSpan Duration { get; set; }
        public List<string> DllsLoaded { get; set; } = new();
        public bool Success { get; set; }
    }

    public class TemporalPattern
    {
        public TemporalPatternType Type { get; set; }
        public string Description { get; set; } = "";
        public TimeSpan? Interval { get; set; }
        public DateTime? FirstOccurrence { get; set; }
        public DateTime? LastOccurrence { get; set; }
        public int OccurrenceCount { get; set; }
    }

    public class DependencyGraph
    {
        public string RootEntity { get; set; } = "";
        public List<DependencyNode> Nodes { get; set; } = new();
        public List<DependencyEdge> Edges { get; set; } = new();
    }

    public class CorrelationPattern
    {
        public string PatternId { get; set; } = "";

        public QuestionDomain Domain { get; set; }

        public string QuestionSignature { get; set; } = "";

        public List<string> KeyEntities { get; set; } = new();

        public string StrategyUsed { get; set; } = "";

        public List<string> AnchorEventFingerprints { get; set; } = new();

        public double SuccessRate { get; set; }

        public int UseCount { get; set; }

        public DateTime LastUsed { get; set; }

        public TimeSpan TypicalCorrelationWindow { get; set; }
    }

    /// <summary>
    /// Holds at most 100 patterns, keyed by PatternId.
    /// </summary>
    public class PatternCache
    {
        private const int MaxCacheSize = 100;

        private readonly Dictionary<string, CorrelationPattern> _patterns = new();

        public void AddPattern(CorrelationPattern pattern)
        {
            // The pattern with the earliest LastUsed is evicted whenever the cache is full, even
            // when the incoming ID already exists and would simply replace its entry. A pattern
            // whose LastUsed was never set holds DateTime.MinValue and goes first.
            if (_patterns.Count >= MaxCacheSize)
            {
                // Remove least recently used pattern
                var oldest = _patterns.Values.OrderBy(p => p.LastUsed).First();
                _patterns.Remove(oldest.PatternId);
            }

            _patterns[pattern.PatternId] = pattern;
        }

        /// <summary>
        /// A pattern qualifies on an exact signature match or on any exactly equal entity string.
        /// Candidates are ranked by success rate, then by use count. Returns null when nothing
        /// qualifies.
        /// </summary>
        public CorrelationPattern? FindSimilarPattern(string questionSignature, List<string> entities)
        {
            return _patterns.Values
                .Where(p => p.QuestionSignature == questionSignature || p.KeyEntities.Intersect(entities).Any())
                .OrderByDescending(p => p.SuccessRate)
                .ThenByDescending(p => p.UseCount)
                .FirstOrDefault();
        }

        /// <summary>
        /// Unknown IDs are ignored without error.
        /// </summary>
        public void UpdatePatternSuccess(string patternId, bool success)
        {
            if (_patterns.TryGetValue(patternId, out var pattern))
            {
                pattern.UseCount++;
                pattern.LastUsed = DateTime.UtcNow;

                // Exponential moving average for success rate
                var alpha = 0.2; // Smoothing factor
                // Each outcome carries 20% weight. For example, a rate of 0.5 becomes 0.6 after a
                // success and 0.4 after a failure.
                pattern.SuccessRate = (alpha * (success ? 1.0 : 0.0)) + ((1 - alpha) * pattern.SuccessRate);
            }
        }
    }

    /// <summary>
    /// Maps known misspellings of application names to their correct form and extracts candidate
    /// entity names from events.
    /// </summary>
    public class FuzzyEntityMatcher
    {
        private readonly Dictionary<string, string> _commonTypos = new()
        {
            // Common misspellings
            { "discrod", "discord" },
            { "discor", "discord" },
            { "crhome", "chrome" },
            { "chrme", "chrome" },
            { "fierfox", "firefox" },
            { "firefix", "firefox" },
            { "outlok", "outlook" },
            { "oultook", "outlook" },
            { "excell", "excel" },
            { "exel", "excel" },
            { "pwershell", "powershell" },
            { "powershel", "powershell" }
        };

        /// <summary>
        /// Tries an exact lookup first, then returns the correction for the first misspelling key
        /// within edit distance 2, in dictionary enumeration order. Distances are measured to the
        /// misspelled keys: "exl" is 1 away from "exel" and gives "excel", and a correct "discord"
        /// is 2 away from "discrod", so it maps to itself.
        /// </summary>
        public string? CorrectTypo(string input)
        {
            var lower = input.ToLower();
            if (_commonTypos.TryGetValue(lower, out var correction))
                return correction;

            // Levenshtein distance check
            foreach (var known in _commonTypos)
            {
                if (LevenshteinDistance(lower, known.Key) <= 2)
                    return known.Value;
            }

            return null;
        }

        /// <summary>
        /// Classic dynamic-programming edit distance, where d[i, j] is the number of edits that
        /// turn the first i characters of s1 into the first j of s2. For example, "exel" to "excel"
        /// costs 1 insertion.
        /// </summary>
        private int LevenshteinDistance(string s1, string s2)
        {
            int[,] d = new int[s1.Length + 1, s2.Length + 1];

            // Turning a prefix into an empty string, or the reverse, costs one edit per character.
            for (int i = 0; i <= s1.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= s2.Length; j++) d[0, j] = j;

            for (int j = 1; j <= s2.Length; j++)
            {
                for (int i = 1; i <= s1.Length; i++)
                {
                    int cost = (s1[i - 1] == s2[j - 1]) ? 0 : 1;
                    // Takes the cheapest of deletion, insertion, or substitution (which is free
                    // when the characters match).
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }

            return d[s1.Length, s2.Length];
        }

        /// <summary>
        /// Names are lowercased and deduplicated by the HashSet, so the result order is not
        /// defined. ".exe" is removed wherever it appears in ProcessName. Path names must be longer
        /// than three characters: "C:\x\Discord.exe" yields "discord", while "a.dll" yields
        /// nothing.
        /// </summary>
        public List<string> ExtractFromEventData(List<SystemEvent> events)
        {
            var entities = new HashSet<string>();

            foreach (var evt in events)
            {
                if (!string.IsNullOrEmpty(evt.ProcessName))
                    entities.Add(evt.ProcessName.ToLower().Replace(".exe", ""));

                if (!string.IsNullOrEmpty(evt.Path))
                {
                    var processName = Path.GetFileNameWithoutExtension(evt.Path);
                    if (!string.IsNullOrEmpty(processName) && processName.Length > 3)
                        entities.Add(processName.ToLower());
                }
            }

            return entities.ToList();
        }
    }
}
