/*
 * Answers a free-text troubleshooting question against a list of captured system events.
 * AnalyzeAsync first scores the question against keyword lists to choose a domain and a
 * correlation time window, and pulls entity names from the question text and from the events. It
 * then runs one or more correlation strategies chosen by domain and keeps the successful result
 * with the highest confidence. That result is enriched with a baseline comparison and a dependency
 * graph. The question is also stored in a pattern cache, whose remembered window can replace the
 * domain window when a later, similar question arrives.
 */
using System.Text.RegularExpressions;
using Serilog;

namespace JalnoLia.Core.Analysis;

public class CorrelationEngine
{
    private readonly ILogger _logger;
    /// <summary>
    /// GetStrategyForDomain looks these keys up directly by string, so renaming a key here without
    /// changing that switch makes the lookup throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, ICorrelationStrategy> _strategies;
    /// <summary>
    /// Read in step 2 and written in step 8 of AnalyzeAsync; a matched pattern only contributes its
    /// TypicalCorrelationWindow to the current run.
    /// </summary>
    private readonly PatternCache _patternCache;
    /// <summary>
    /// Serves two roles: typo correction of single question words, and listing process names found
    /// in the event data.
    /// </summary>
    private readonly FuzzyEntityMatcher _entityMatcher;
    /// <summary>
    /// The comparison in step 6 runs before step 9 records the current events, so a run is never
    /// compared against itself.
    /// </summary>
    private readonly BaselineTracker _baselineTracker;

    public CorrelationEngine(ILogger logger)
    {
        _logger = logger;
        _patternCache = new PatternCache();
        _entityMatcher = new FuzzyEntityMatcher();
        _baselineTracker = new BaselineTracker(logger);
        
        // Each QuestionDomain except General maps to one entry through GetStrategyForDomain; for
        // General, GetStrategies adds every value here in the dictionary's enumeration order.
        _strategies = new Dictionary<string, ICorrelationStrategy>
        {
            ["shortcut_launch"] = new ShortcutLaunchStrategy(),
            ["app_launch"] = new ApplicationLaunchStrategy(),
            ["app_crash"] = new ApplicationCrashStrategy(),
            ["network_failure"] = new NetworkFailureStrategy(),
            ["file_access_denied"] = new FileAccessDeniedStrategy(),
            ["performance_slow"] = new PerformanceIssueStrategy(),
            ["registry_error"] = new RegistryErrorStrategy(),
            ["driver_failure"] = new DriverFailureStrategy(),
            ["update_failure"] = new UpdateFailureStrategy(),
            ["resource_exhaustion"] = new ResourceExhaustionStrategy(),
            ["security_block"] = new SecurityBlockStrategy()
        };
    }

    /// <summary>
    /// A domain's score is the number of its phrases found as substrings of the lowercased
    /// question, so overlapping phrases add up: "high cpu" also contains "cpu" and scores 2 for
    /// Performance. Short entries match inside longer words as well, such as "start" in "restart"
    /// or "open" in "opened".
    /// </summary>
    private static readonly Dictionary<QuestionDomain, string[]> DomainKeywords = new()
    {
        [QuestionDomain.Performance] = new[] { 
            "slow", "hang", "freeze", "laggy", "resource", "draining", "consuming", "cpu", "high cpu", "usage", 
            "hogging", "using up", "eating", "bottleneck", "spike", "pegged", "maxed", "unresponsive", "stuttering",
            "performance", "improve", "optimize", "optimise", "speed", "faster", "sluggish", "responsiveness", "snappier", "tune up", "speed up"
        },
        [QuestionDomain.ResourceExhaustion] = new[] { 
            "disk full", "out of space", "out of memory", "low memory", "oom", "ram full", "paging", "swap", 
            "no space left", "storage full", "memory leak", "not enough memory" 
        },
        [QuestionDomain.ApplicationCrash] = new[] { 
            "crash", "crashed", "terminate", "terminated", "closed unexpectedly", "stopped working", "not responding", 
            "died", "exception", "fault", "abort", "killed" 
        },
        [QuestionDomain.NetworkFailure] = new[] { 
            "network", "connect", "internet", "offline", "dns", "timeout", "can't reach", "no internet", "disconnected",
            "unreachable", "refused", "connection failed", "ssl", "certificate" 
        },
        [QuestionDomain.SecurityBlock] = new[] { 
            "blocked", "antivirus", "firewall", "defender", "denied by", "quarantined", "malware", "threat",
            "security software", "av block" 
        },
        [QuestionDomain.FileAccessDenied] = new[] { 
            "access denied", "permission", "unauthorized", "can't open", "cannot access", "privilege", "forbidden",
            "restricted" 
        },
        [QuestionDomain.DriverFailure] = new[] { 
            "driver", "blue screen", "bsod", "kernel panic", "device driver", "hardware error", "bugcheck", 
            "irql", "stop error" 
        },
        [QuestionDomain.UpdateFailure] = new[] { 
            "update", "windows update", "upgrade", "patch", "install failed", "update error", "kb article", 
            "cumulative update", "feature update" 
        },
        [QuestionDomain.ShortcutLaunch] = new[] { "shortcut", "desktop icon", "taskbar", "lnk", "pinned" },
        [QuestionDomain.ApplicationLaunch] = new[] { 
            "open", "launch", "start", "won't open", "won't start", "not starting", "not launching", 
            "fails to open", "doesn't open" 
        },
        [QuestionDomain.RegistryError] = new[] { "registry", "regedit", "reg key", "hkey", "hklm", "hkcu", "registry value", "registry entry" }
    };

    /// <summary>
    /// The events list must not be null, since its Count is read at once. When no strategy
    /// succeeds, the method returns early, so nothing is cached and no baseline is touched.
    /// </summary>
    public async Task<CorrelationResult> AnalyzeAsync(string userQuestion, List<Models.SystemEvent> events)
    {
        _logger.Information("Enhanced analysis: {Question} with {EventCount} events", userQuestion, events.Count);

        // Step 1: Parse question with enhanced entity extraction
        var context = await ParseQuestionEnhancedAsync(userQuestion, events);
        _logger.Debug("Parsed context: Domain={Domain}, Entities={Entities}, Confidence={Confidence}", 
            context.Domain, string.Join(", ", context.Entities), "High");

        // Step 2: Check pattern cache for similar questions
        var cachedPattern = _patternCache.FindSimilarPattern(
            NormalizeQuestion(userQuestion), 
            context.Entities);
        
        if (cachedPattern != null)
        {
            _logger.Information("Found cached pattern: {PatternId} (success rate: {Rate:P})", 
                cachedPattern.PatternId, cachedPattern.SuccessRate);
            
            // Apply cached insights
            if (cachedPattern.TypicalCorrelationWindow > TimeSpan.Zero)
            {
                // Only a positive remembered window replaces the domain window. Because this
                // happens before any strategy runs, it changes the span that ExpandCorrelation
                // uses; for example, a FileAccessDenied question normally gets 1 s, but a cached 5
                // s pattern widens it to 5 s.
                context.TimeWindow = cachedPattern.TypicalCorrelationWindow;
            }
        }

        // Step 3: Get applicable strategies (could be multiple for complex questions)
        var strategies = GetStrategies(context);
        
        // Step 4: Run strategies and collect results
        var results = new List<CorrelationResult>();
        
        // Strategies run one after another on the same context and the full event list; a strategy
        // that finds no anchors returns Success false and is dropped here.
        foreach (var strategy in strategies)
        {
            var result = await RunStrategyAsync(strategy, context, events);
            if (result.Success)
            {
                results.Add(result);
            }
        }

        // Step 5: Pick best result
        if (!results.Any())
        {
            _logger.Warning("All strategies failed for question: {Question}", userQuestion);
            // When no entity was extracted, PrimaryEntity interpolates as an empty string, giving
            // a message that names ''.
            return new CorrelationResult
            {
                Success = false,
                ErrorMessage = $"Could not find any events related to '{context.PrimaryEntity}'. " +
                    "Try capturing events while reproducing the issue, then ask again.",
                ConfidenceScore = 0,
                UncertaintyReasons = new List<string> 
                { 
                    "No anchor events found",
                    $"Searched for: {string.Join(", ", context.Entities)}"
                }
            };
        }

        // Select the result with highest confidence
        var bestResult = results.OrderByDescending(r => r.ConfidenceScore).First();
        
        // OrderByDescending is a stable sort, so confidence ties go to the strategy that ran
        // first, which is the primary-domain strategy whenever one exists.
        _logger.Information("Selected result from {Strategy} with confidence {Confidence}", 
            bestResult.Strategy, bestResult.ConfidenceScore);

        // Step 6: Enrich with baseline comparison
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // Runs only when an entity was extracted; the result may be null, which the
            // null-conditional check below allows for.
            bestResult.BaselineComparison = await _baselineTracker.CompareToBaselineAsync(
                context.PrimaryEntity, 
                bestResult.CorrelatedEvents);
            
            if (bestResult.BaselineComparison?.IsAnomalous == true)
            {
                _logger.Warning("Anomaly detected: {Anomaly}", 
                    bestResult.BaselineComparison.AnomalyDescription);
            }
        }

        // Step 7: Build dependency graph
        bestResult.DependencyGraph = BuildDependencyGraph(bestResult.CorrelatedEvents, context);

        // Step 8: Cache this pattern for future use
        var patternId = $"{context.Domain}_{context.PrimaryEntity}_{DateTime.UtcNow.Ticks}";
        // The id ends in the current UTC tick count, so every call adds a new pattern, even for
        // the same question. SuccessRate stores only this run's confidence, and the stored window
        // is context.TimeWindow, which may already be a window copied from a cached pattern.
        var newPattern = new CorrelationPattern
        {
            PatternId = patternId,
            QuestionSignature = NormalizeQuestion(userQuestion),
            Domain = context.Domain,
            KeyEntities = context.Entities,
            StrategyUsed = bestResult.Strategy,
            SuccessRate = bestResult.ConfidenceScore,
            UseCount = 1,
            LastUsed = DateTime.UtcNow,
            TypicalCorrelationWindow = context.TimeWindow
        };
        _patternCache.AddPattern(newPattern);

        // Step 9: Record successful launch to baseline
        if (bestResult.Success && !string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // Success is always true at this point, because results only holds successful ones;
            // the entity check is what actually gates recording.
            await _baselineTracker.RecordLaunchAsync(context.PrimaryEntity, bestResult.CorrelatedEvents);
        }

        return bestResult;
    }

    /// <summary>
    /// The initial 2 s window is a placeholder that the domain switch below always overwrites: 1 s
    /// for file access and registry, 30 s for updates, and 5 s for General. SecondaryDomains is not
    /// set in this initializer, so the Add below depends on CorrelationContext supplying a list.
    /// </summary>
    private async Task<CorrelationContext> ParseQuestionEnhancedAsync(string question, List<Models.SystemEvent> events)
    {
        var context = new CorrelationContext
        {
            OriginalQuestion = question,
            Entities = new List<string>(),
            SecondaryEntities = new List<string>(),
            TimeWindow = TimeSpan.FromSeconds(2),
            FailurePoints = new List<string>()
        };

        var lowerQuestion = question.ToLower();

        // Extract temporal patterns
        context.TemporalPattern = DetectTemporalPattern(lowerQuestion);

        // Enhanced domain detection with keyword weighting
        var domainScores = ScoreDomains(lowerQuestion);
        
        if (domainScores.Any())
        {
            // domainScores is sorted by descending score, so the first entry is the winner; equal
            // scores keep the dictionary's enumeration order.
            var topDomain = domainScores.First();
            context.Domain = topDomain.domain;
            
            // Check for secondary domains (multi-entity questions)
            if (domainScores.Count > 1 && domainScores[1].score >= topDomain.score - 1)
            {
                // Only the runner-up is considered, and it must be within one point of the top
                // score: Performance 3 and NetworkFailure 2 adds NetworkFailure, while 3 against 1
                // does not.
                context.SecondaryDomains.Add(domainScores[1].domain);
            }
        }
        else
        {
            // With no keyword hit, General leads GetStrategies to run every strategy.
            context.Domain = QuestionDomain.General;
        }

        // Set time window based on domain
        context.TimeWindow = context.Domain switch
        {
            QuestionDomain.ShortcutLaunch => TimeSpan.FromSeconds(2),
            QuestionDomain.ApplicationLaunch => TimeSpan.FromSeconds(2),
            QuestionDomain.ApplicationCrash => TimeSpan.FromSeconds(5),
            QuestionDomain.Performance => TimeSpan.FromSeconds(10),
            QuestionDomain.ResourceExhaustion => TimeSpan.FromSeconds(5),
            QuestionDomain.NetworkFailure => TimeSpan.FromSeconds(5),
            QuestionDomain.FileAccessDenied => TimeSpan.FromSeconds(1),
            QuestionDomain.RegistryError => TimeSpan.FromSeconds(1),
            QuestionDomain.DriverFailure => TimeSpan.FromSeconds(3),
            QuestionDomain.UpdateFailure => TimeSpan.FromSeconds(30),
            QuestionDomain.SecurityBlock => TimeSpan.FromSeconds(2),
            _ => TimeSpan.FromSeconds(5)
        };

        // Enhanced entity extraction
        await ExtractEntitiesEnhancedAsync(question, context, events);

        // Multi-entity detection
        if (context.Entities.Count > 1)
        {
            // Check for "and" patterns that might indicate multiple apps
            if (lowerQuestion.Contains(" and ") || lowerQuestion.Contains(" & ") || 
                lowerQuestion.Contains("both"))
            {
                // This needs at least two distinct entities plus a joining word, where " and "
                // needs surrounding spaces and "both" is a plain substring. Entities come out in
                // knownApps order when confidences tie, so "chrome and discord won't open" gives
                // [discord, chrome]. Here discord is primary and chrome becomes the secondary
                // entity.
                context.IsMultiEntity = true;
                context.SecondaryEntities = context.Entities.Skip(1).ToList();
                _logger.Information("Multi-entity scenario detected: {Entities}", 
                    string.Join(", ", context.Entities));
            }
        }

        return context;
    }

    /// <summary>
    /// Domains with zero matches are dropped, so an empty list means no keyword matched at all.
    /// </summary>
    private List<(QuestionDomain domain, int score)> ScoreDomains(string lowerQuestion)
    {
        return DomainKeywords
            .Select(kvp => (
                domain: kvp.Key, 
                score: kvp.Value.Count(kw => lowerQuestion.Contains(kw))
            ))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .ToList();
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins, so "crashes every hour after
    /// login" is reported as Periodic rather than OnStartup. "boot" also matches inside "reboot".
    /// </summary>
    private TemporalPattern? DetectTemporalPattern(string lowerQuestion)
    {
        if (lowerQuestion.Contains("every") && (lowerQuestion.Contains("minute") || lowerQuestion.Contains("hour")))
        {
            return new TemporalPattern
            {
                Type = TemporalPatternType.Periodic,
                Description = "Periodic failure detected in question"
            };
        }

        if (lowerQuestion.Contains("startup") || lowerQuestion.Contains("boot") || lowerQuestion.Contains("login"))
        {
            return new TemporalPattern
            {
                Type = TemporalPatternType.OnStartup,
                Description = "Occurs at system startup"
            };
        }

        if (lowerQuestion.Contains("after update") || lowerQuestion.Contains("since update"))
        {
            return new TemporalPattern
            {
                Type = TemporalPatternType.AfterUpdate,
                Description = "Started after recent update"
            };
        }

        return null;
    }

    /// <summary>
    /// Collects candidates from six sources, each with a fixed confidence: known app substring 1.0,
    /// typo-corrected word 0.8, event process name 0.9, drive path 1.0, quoted text 0.7 and hex
    /// error code 1.0. Every candidate passes the 0.7 cut. The names are then ordered by
    /// confidence, deduplicated, and the first one becomes PrimaryEntity.
    /// </summary>
    private async Task ExtractEntitiesEnhancedAsync(string question, CorrelationContext context, List<Models.SystemEvent> events)
    {
        var entities = new List<ExtractedEntity>();

        // Known application names with fuzzy variations  
        var knownApps = new[] { 
            "discord", "chrome", "firefox", "edge", "outlook", "teams", "slack", 
            "notepad", "word", "excel", "powerpoint", "adobe", "steam", "spotify",
            "vscode", "visual studio", "photoshop", "illustrator", "zoom"
        };

        // Extract and correct typos
        var words = question.ToLower().Split(new[] { ' ', ',', '.', '?', '!', '\'', '"', '(', ')' }, 
            StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length > 2).ToList();

        // Words of two characters or fewer were dropped before this loop. An app counts as an
        // exact hit on any substring, such as "edge" inside "knowledge" or "word" inside
        // "password". An exact hit skips the typo check for that app.
        foreach (var app in knownApps)
        {
            if (question.ToLower().Contains(app))
            {
                entities.Add(new ExtractedEntity
                {
                    Name = app,
                    Type = EntityType.ApplicationName,
                    Confidence = 1.0,
                    NormalizedName = app
                });
            }
            else
            {
                // Check for typos
                foreach (var word in words)
                {
                    // CorrectTypo runs once per word for each app that had no exact hit, and only
                    // an exact string match with the app name counts. The break stops after the
                    // first matching word, so each app is added at most once here.
                    var corrected = _entityMatcher.CorrectTypo(word);
                    if (corrected == app)
                    {
                        entities.Add(new ExtractedEntity
                        {
                            Name = app,
                            Type = EntityType.ApplicationName,
                            Confidence = 0.8,
                            NormalizedName = app
                        });
                        _logger.Information("Fuzzy match: '{Token}' → '{App}'", word, app);
                        break;
                    }
                }
            }
        }

        // Extract from actual events (e.g., process names found in events)
        var eventProcesses = _entityMatcher.ExtractFromEventData(events);
        // Contains here is case-sensitive against the lowercased question, so only process names
        // that are already lowercase can match.
        foreach (var process in eventProcesses)
        {
            if (question.ToLower().Contains(process))
            {
                entities.Add(new ExtractedEntity
                {
                    Name = process,
                    Type = EntityType.ProcessName,
                    Confidence = 0.9,
                    NormalizedName = process
                });
            }
        }

        // Extract file paths
        var pathPattern = @"[A-Z]:\\[^\s""]+";
        // Matches need an uppercase drive letter and run until whitespace or a double quote. A
        // path with spaces is therefore cut at the first space, and trailing punctuation such as
        // "?" stays in the match.
        var pathMatches = Regex.Matches(question, pathPattern);
        foreach (Match match in pathMatches)
        {
            entities.Add(new ExtractedEntity
            {
                Name = match.Value,
                Type = EntityType.FilePath,
                Confidence = 1.0,
                NormalizedName = match.Value.ToLower()
            });
        }

        // Extract quoted strings (might be app names or paths)
        var quotedPattern = @"""([^""]+)""";
        // A quoted path yields both a FilePath entry and this Unknown entry with the same Name;
        // the Distinct on names later keeps one.
        var quotedMatches = Regex.Matches(question, quotedPattern);
        foreach (Match match in quotedMatches)
        {
            var value = match.Groups[1].Value;
            entities.Add(new ExtractedEntity
            {
                Name = value,
                Type = EntityType.Unknown,
                Confidence = 0.7,
                NormalizedName = value.ToLower()
            });
        }

        // Extract error codes
        var errorPattern = @"0x[0-9A-Fa-f]+";
        // Only a lowercase "0x" prefix matches. NormalizedName is uppercased, but context.Entities
        // takes Name, which keeps the user's casing.
        var errorMatches = Regex.Matches(question, errorPattern);
        foreach (Match match in errorMatches)
        {
            entities.Add(new ExtractedEntity
            {
                Name = match.Value,
                Type = EntityType.ErrorCode,
                Confidence = 1.0,
                NormalizedName = match.Value.ToUpper()
            });
        }

        // Remove duplicates and sort by confidence
        var uniqueEntities = entities
            .OrderByDescending(e => e.Confidence)
            .Where(e => e.Confidence >= 0.7)
            .ToList();

        // Distinct keeps the first occurrence, so the order is confidence descending and, within
        // equal confidence, source order. Known apps come first, then file paths, then error codes
        // at 1.0, followed by event processes at 0.9.
        context.Entities = uniqueEntities.Select(e => e.Name).Distinct().ToList();
        
        // Set primary entity (first one, typically the main subject)
        if (!context.Entities.Any() && uniqueEntities.Any())
        {
            context.PrimaryEntity = uniqueEntities.First().Name;
        }
        else if (context.Entities.Any())
        {
            // The highest-confidence name becomes primary; when nothing was extracted,
            // PrimaryEntity keeps whatever value the context already held.
            context.PrimaryEntity = context.Entities.First();
        }

        // No other await occurs in this method, so it completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// The order is the primary-domain strategy, then secondary-domain strategies, then, for
    /// General or an empty list, every registered strategy. This order matters because ties in
    /// AnalyzeAsync go to the earliest entry.
    /// </summary>
    private List<ICorrelationStrategy> GetStrategies(CorrelationContext context)
    {
        var selected = new List<ICorrelationStrategy>();

        // Add primary domain strategy
        var primaryStrategy = GetStrategyForDomain(context.Domain);
        if (primaryStrategy != null)
            selected.Add(primaryStrategy);

        // Add secondary domain strategies for multi-entity questions
        foreach (var domain in context.SecondaryDomains)
        {
            var strategy = GetStrategyForDomain(domain);
            // The Contains check keeps each strategy instance in the list only once when both
            // domains map to the same one.
            if (strategy != null && !selected.Contains(strategy))
                selected.Add(strategy);
        }

        // If no specific strategies found or the domain is general, try every strategy
        if (!selected.Any() || context.Domain == QuestionDomain.General)
        {
            // Add all strategies as fallback
            foreach (var strategy in _strategies.Values)
            {
                if (!selected.Contains(strategy))
                    selected.Add(strategy);
            }
        }

        return selected;
    }

    /// <summary>
    /// The steps must run in this order: anchors, then expected chain, expansion within
    /// context.TimeWindow, anomaly detection, and finally scoring. An empty anchor list returns a
    /// failed result with no Context or events set.
    /// </summary>
    private async Task<CorrelationResult> RunStrategyAsync(
        ICorrelationStrategy strategy, 
        CorrelationContext context, 
        List<Models.SystemEvent> events)
    {
        // Find anchors
        var anchors = strategy.FindAnchorEvents(context, events);
        if (!anchors.Any())
        {
            return new CorrelationResult
            {
                Success = false,
                ConfidenceScore = 0,
                UncertaintyReasons = new List<string> { "No anchor events found" }
            };
        }

        // Get expected chain
        var expectedChain = strategy.GetExpectedChain(context);

        // Expand to correlated events
        var correlatedEvents = strategy.ExpandCorrelation(anchors, events, context.TimeWindow);

        // Analyze for anomalies
        var analysis = strategy.DetectAnomalies(expectedChain, correlatedEvents, context);

        // Calculate confidence score
        var (confidence, uncertaintyReasons) = CalculateConfidenceScore(
            anchors, correlatedEvents, analysis, context);

        // Strategy holds the runtime class name, such as "NetworkFailureStrategy", and
        // AnalyzeAsync copies it into the cached pattern's StrategyUsed.
        var result = new CorrelationResult
        {
            Success = true,
            Context = context,
            AnchorEvents = anchors,
            CorrelatedEvents = correlatedEvents,
            ExpectedChain = expectedChain,
            Analysis = analysis,
            Strategy = strategy.GetType().Name,
            ConfidenceScore = confidence,
            UncertaintyReasons = uncertaintyReasons
        };

        await Task.CompletedTask;
        return result;
    }

    private (double confidence, List<string> reasons) CalculateConfidenceScore(
        List<Models.SystemEvent> anchors,
        List<Models.SystemEvent> correlatedEvents,
        ChainAnalysis analysis,
        CorrelationContext context)
    {
        var reasons = new List<string>();
        // Five factors adjust this base. For example, 3 anchors +0.2, 85% completion +0.2, 25
        // events +0.1, a root cause +0.15 and 6 entity matches +0.1 sum to 1.25, which is clamped
        // to 1.0.
        double confidence = 0.5; // Base confidence

        // Factor 1: Number of anchor events (more anchors = higher confidence)
        if (anchors.Count >= 3)
            confidence += 0.2;
        else if (anchors.Count == 1)
        {
            confidence -= 0.1;
            reasons.Add("Only one anchor event found");
        }

        // Factor 2: Chain completion percentage
        if (analysis.ExpectedEventCount > 0)
        {
            // CompletionPercentage is on a 0–100 scale, and values from 50 up to 80 leave
            // confidence unchanged; the factor is skipped entirely when no events were expected.
            if (analysis.CompletionPercentage >= 80)
                confidence += 0.2;
            else if (analysis.CompletionPercentage < 50)
            {
                confidence -= 0.15;
                reasons.Add($"Only {analysis.CompletionPercentage:F0}% of expected events found");
            }
        }

        // Factor 3: Number of correlated events
        if (correlatedEvents.Count > 20)
            confidence += 0.1;
        else if (correlatedEvents.Count < 5)
        {
            confidence -= 0.1;
            reasons.Add("Very few correlated events");
        }

        // Factor 4: Root cause identification
        if (!string.IsNullOrEmpty(analysis.RootCause))
            confidence += 0.15;
        else
            reasons.Add("No clear root cause identified");

        // Factor 5: Primary entity match
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // A match is any case-insensitive substring of the entity in ProcessName or Path;
            // between one and four matches leave confidence unchanged.
            var entityMatches = correlatedEvents.Count(e =>
                (e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.Path?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) ?? false));
            
            if (entityMatches >= 5)
                confidence += 0.1;
            else if (entityMatches == 0)
            {
                confidence -= 0.2;
                reasons.Add($"No events match primary entity '{context.PrimaryEntity}'");
            }
        }

        // Clamp confidence
        confidence = Math.Max(0.0, Math.Min(1.0, confidence));

        // On the low side, 1 anchor −0.1, 40% completion −0.15, 3 events −0.1, no root cause and 0
        // entity matches −0.2 give 0.5 − 0.55 = −0.05, which is clamped to 0.0.
        return (confidence, reasons);
    }

    /// <summary>
    /// Builds a star-shaped graph: an optional root process node, up to 10 DLL events and up to 5
    /// other file events, each becoming a node with one edge from the primary entity.
    /// </summary>
    private DependencyGraph BuildDependencyGraph(List<Models.SystemEvent> events, CorrelationContext context)
    {
        var graph = new DependencyGraph
        {
            RootEntity = context.PrimaryEntity ?? "unknown",
            Nodes = new List<DependencyNode>(),
            Edges = new List<DependencyEdge>()
        };

        // Add root node if we have a primary entity
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // Name appends ".exe" to the entity, and IsPresent is true when any correlated event's
            // ProcessName contains it, ignoring case.
            graph.Nodes.Add(new DependencyNode
            {
                Id = context.PrimaryEntity,
                Name = context.PrimaryEntity + ".exe",
                Type = DependencyNodeType.Process,
                IsRequired = true,
                IsPresent = events.Any(e => 
                    e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) == true)
            });
        }

        // Extract DLL dependencies from events
        var dllEvents = events
            .Where(e => e.Path?.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == true)
            .Take(10);
            
        // Take(10) counts events before deduplication, so ten loads of the same DLL yield only one
        // node. IsPresent requires Result to equal "SUCCESS" exactly, including case.
        foreach (var dllEvent in dllEvents)
        {
            var dllName = Path.GetFileName(dllEvent.Path);
            var nodeId = $"dll_{dllName}";
            
            // The "dll_" and "file_" prefixes keep DLL and file nodes from colliding with each
            // other or with the unprefixed root id.
            if (graph.Nodes.All(n => n.Id != nodeId))
            {
                graph.Nodes.Add(new DependencyNode
                {
                    Id = nodeId,
                    Name = dllName ?? "unknown.dll",
                    Type = DependencyNodeType.DLL,
                    IsRequired = false,
                    IsPresent = dllEvent.Result == "SUCCESS"
                });
                
                graph.Edges.Add(new DependencyEdge
                {
                    FromId = context.PrimaryEntity ?? "root",
                    ToId = nodeId,
                    Relationship = "loads"
                });
            }
        }

        // Extract file dependencies
        var fileEvents = events
            .Where(e => !string.IsNullOrEmpty(e.Path) && 
                       !e.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
                       !e.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .Take(5);

        // Any path not ending in .dll or .exe qualifies here; ErrorReason carries the raw Result
        // text for anything other than "SUCCESS".
        foreach (var fileEvent in fileEvents)
        {
            var fileName = Path.GetFileName(fileEvent.Path);
            var nodeId = $"file_{fileName}";
            
            if (graph.Nodes.All(n => n.Id != nodeId))
            {
                graph.Nodes.Add(new DependencyNode
                {
                    Id = nodeId,
                    Name = fileName ?? "unknown",
                    Type = DependencyNodeType.File,
                    IsRequired = false,
                    IsPresent = fileEvent.Result == "SUCCESS",
                    ErrorReason = fileEvent.Result != "SUCCESS" ? fileEvent.Result : null
                });
                
                graph.Edges.Add(new DependencyEdge
                {
                    FromId = context.PrimaryEntity ?? "root",
                    ToId = nodeId,
                    Relationship = "requires"
                });
            }
        }

        return graph;
    }

    /// <summary>
    /// Used both for the cache lookup and for the stored QuestionSignature, so the two agree. For
    /// example, "Why won't Chrome open?!" becomes "why won t chrome open".
    /// </summary>
    private string NormalizeQuestion(string question)
    {
        // Remove punctuation, extra spaces, convert to lowercase
        var normalized = Regex.Replace(
            question.ToLower(), 
            @"[^\w\s]", 
            " ");
        
        normalized = Regex.Replace(normalized, @"\s+", " ");
        
        return normalized.Trim();
    }

    /// <summary>
    /// General returns null, which GetStrategies treats as a reason to fall back to all strategies.
    /// </summary>
    private ICorrelationStrategy? GetStrategyForDomain(QuestionDomain domain)
    {
        return domain switch
        {
            QuestionDomain.ShortcutLaunch => _strategies["shortcut_launch"],
            QuestionDomain.ApplicationLaunch => _strategies["app_launch"],
            QuestionDomain.ApplicationCrash => _strategies["app_crash"],
            QuestionDomain.NetworkFailure => _strategies["network_failure"],
            QuestionDomain.FileAccessDenied => _strategies["file_access_denied"],
            QuestionDomain.Performance => _strategies["performance_slow"],
            QuestionDomain.RegistryError => _strategies["registry_error"],
            QuestionDomain.DriverFailure => _strategies["driver_failure"],
            QuestionDomain.UpdateFailure => _strategies["update_failure"],
            QuestionDomain.ResourceExhaustion => _strategies["resource_exhaustion"],
            QuestionDomain.SecurityBlock => _strategies["security_block"],
            _ => null
        };
    }
}
