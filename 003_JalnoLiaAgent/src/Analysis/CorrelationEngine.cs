/*
 * Answers a free-text question about a system problem by sorting the question into a domain with
 * keyword checks, pulling entity names out of it, and running one or more correlation strategies
 * over the captured events. Each strategy run finds anchor events, expands them within the
 * context's time window, checks them against an expected chain and gets a confidence score, and
 * the highest-scoring successful run wins. The winner is then compared with a baseline, given a
 * dependency graph, stored as a pattern and recorded as a launch. The pattern cache and baseline
 * tracker last as long as the engine, so a pattern stored by one analysis can change the time
 * window of a later one. Parsing must come first because it sets the Domain, TimeWindow and
 * PrimaryEntity that strategy selection and scoring read.
 */
using CorrelationCtx = JalnoLia.Agent.Analysis.CorrelationContext;
using JalnoLia.Core.Analysis;
using JalnoLia.Core.Models;
using Serilog;
using ILogger = Serilog.ILogger;
using System.Text.RegularExpressions;

namespace JalnoLia.Agent.Analysis;

/// <summary>
/// Enhanced correlation engine with multiple strategies for different failure scenarios.
/// Uses anchor-based approach: finds anchor event first, then builds chain around it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class CorrelationEngine
{
    private readonly ILogger _logger;
    /// <summary>
    /// GetStrategies maps each QuestionDomain to one of these string keys with the indexer, so
    /// renaming a key here without changing that switch throws KeyNotFoundException during
    /// analysis.
    /// </summary>
    private readonly Dictionary<string, ICorrelationStrategy> _strategies;
    /// <summary>
    /// Shared by every call: AnalyzeAsync looks a pattern up here before choosing strategies and
    /// adds a new one after each successful analysis.
    /// </summary>
    private readonly PatternCache _patternCache;
    /// <summary>
    /// Used twice during entity extraction: to correct each question word toward a known app, and
    /// to pull app names out of the event data.
    /// </summary>
    private readonly FuzzyEntityMatcher _entityMatcher;
    /// <summary>
    /// Read and updated only when the question yields a primary entity.
    /// </summary>
    private readonly BaselineTracker _baselineTracker;

    /// <summary>
    /// All eleven strategies are created once here and reused by every AnalyzeAsync call on this
    /// engine.
    /// </summary>
    public CorrelationEngine(ILogger logger)
    {
        _logger = logger;
        _patternCache = new PatternCache();
        _entityMatcher = new FuzzyEntityMatcher();
        _baselineTracker = new BaselineTracker(logger);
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
    /// Analyzes a question against captured events using the appropriate correlation strategy.
    /// Enhanced with pattern matching, fuzzy entity detection, and multi-entity support.
    /// </summary>
    public async Task<CorrelationResult> AnalyzeAsync(string userQuestion, List<SystemEvent> events)
    {
        // events must not be null, because its Count is read here before any other work.
        _logger.Information("Enhanced analysis: {Question} with {EventCount} events", userQuestion, events.Count);

        // Parse the user question to extract entities and domain
        var context = await ParseQuestionEnhancedAsync(userQuestion, events);

        // The Confidence field is logged as the fixed text "High", not as a computed value.
        _logger.Debug("Parsed context: Domain={Domain}, Entities={Entities}, Confidence={Confidence}",
            context.Domain, string.Join(", ", context.Entities), "High");

        // Check pattern cache for similar issues
        var cachedPattern = _patternCache.FindSimilarPattern(NormalizeQuestion(userQuestion), context.Entities);
        // A cache hit only changes the time window; the strategy is still chosen from the parsed
        // domain.
        if (cachedPattern != null)
        {
            _logger.Information("Found cached pattern: {PatternId} (success rate: {Rate:P})", 
                cachedPattern.PatternId, cachedPattern.SuccessRate);
            
            // Use cached time window if available
            if (cachedPattern.TypicalCorrelationWindow > TimeSpan.Zero)
            {
                // Overrides the window that keyword parsing picked, so a cached pattern changes
                // how far every strategy in this call expands around its anchors.
                context.TimeWindow = cachedPattern.TypicalCorrelationWindow;
            }
        }

        // Select strategy based on domain with fallback to multiple strategies
        var strategies = GetStrategies(context);
        
        // Only successful runs are collected; a run with no anchors returns Success false and
        // confidence 0 and is dropped.
        var results = new List<CorrelationResult>();
        
        // Try each strategy and collect results
        foreach (var strategy in strategies)
        {
            // Strategies run one after another in list order, all against the same context and
            // event list.
            var result = await RunStrategyAsync(strategy, context, events);
            if (result.Success)
            {
                results.Add(result);
            }
        }

        // If no successful results, return failure
        if (!results.Any())
        {
            // On this path nothing is cached and no baseline is compared or recorded. If no entity
            // was found, PrimaryEntity is not set and the message shows empty quotes.
            _logger.Warning("All strategies failed for question: {Question}", userQuestion);
            return new CorrelationResult
            {
                Success = false,
                ErrorMessage = $"Could not find any events related to '{context.PrimaryEntity}'. Try capturing events while reproducing the issue, then ask again.",
                ConfidenceScore = 0,
                UncertaintyReasons = new List<string>
                {
                    "No anchor events found",
                    $"Searched for: {string.Join(", ", context.Entities)}"
                }
            };
        }

        // Return the result with highest confidence
        var bestResult = results.OrderByDescending(r => r.ConfidenceScore).First();
        
        // OrderByDescending is a stable sort, so when two runs tie on confidence the one earlier
        // in the strategy list wins, and that is the domain's primary strategy.
        _logger.Information("Selected result from {Strategy} with confidence {Confidence}", 
            bestResult.Strategy, bestResult.ConfidenceScore);
        
        // Compare to baseline
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // Runs before RecordLaunchAsync below, so the comparison is made before this run's
            // events are recorded.
            bestResult.BaselineComparison = await _baselineTracker.CompareToBaselineAsync(
                context.PrimaryEntity, bestResult.CorrelatedEvents);
            
            // The null-conditional also covers a tracker that returns no comparison.
            if (bestResult.BaselineComparison?.IsAnomalous == true)
            {
                _logger.Warning("Anomaly detected: {Anomaly}", bestResult.BaselineComparison.AnomalyDescription);
            }
        }

        // Build dependency graph
        bestResult.DependencyGraph = BuildDependencyGraph(bestResult.CorrelatedEvents, context);

        // Cache this pattern for future use
        var patternId = $"{context.Domain}_{context.PrimaryEntity}_{DateTime.UtcNow.Ticks}";
        // The id ends with the current UTC ticks, so even the same question adds a new id each
        // time. SuccessRate is seeded with this run's confidence. The window stored is the one
        // actually used, which may itself come from a cached pattern.
        var pattern = new CorrelationPattern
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
        
        // A pattern is added after every analysis that reaches this point, that is, every one with
        // at least one successful strategy.
        _patternCache.AddPattern(pattern);

        // Record launch for future baseline comparisons
        if (bestResult.Success && !string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // Every result kept in results is successful, so in practice the entity check decides
            // whether a launch is recorded.
            await _baselineTracker.RecordLaunchAsync(context.PrimaryEntity, bestResult.CorrelatedEvents);
        }

        return bestResult;
    }

    /// <summary>
    /// Enhanced question parsing with pattern detection, fuzzy matching, and multi-entity support.
    /// </summary>
    private async Task<CorrelationContext> ParseQuestionEnhancedAsync(string question, List<SystemEvent> events)
    {
        // A two-second window is the starting value, and each domain branch below replaces it.
        var context = new CorrelationContext
        {
            OriginalQuestion = question,
            Entities = new List<string>(),
            SecondaryEntities = new List<string>(),
            TimeWindow = TimeSpan.FromSeconds(2),
            FailurePoints = new List<string>()
        };

        // All keyword checks below use this lowercased copy; entity extraction lowercases the
        // original again for its own use.
        var lowerQuestion = question.ToLower();

        // Detect temporal patterns
        context.TemporalPattern = DetectTemporalPattern(lowerQuestion);

        // Determine domain with enhanced keyword matching
        if (lowerQuestion.Contains("shortcut") && (lowerQuestion.Contains("click") || lowerQuestion.Contains("open")))
        {
            context.Domain = QuestionDomain.ShortcutLaunch;
            context.TimeWindow = TimeSpan.FromSeconds(2);
        }
        else if (lowerQuestion.Contains("crash") || lowerQuestion.Contains("terminate") || lowerQuestion.Contains("closed unexpectedly"))
        {
            // Contains matches substrings, so "terminated" and "crashes" also select this branch,
            // with a five-second window.
            context.Domain = QuestionDomain.ApplicationCrash;
            context.TimeWindow = TimeSpan.FromSeconds(5); // Wider window for crashes
        }
        else if (lowerQuestion.Contains("slow") || lowerQuestion.Contains("hang") || lowerQuestion.Contains("freeze") || lowerQuestion.Contains("laggy"))
        {
            // Ten-second window; substrings such as "slowly" and "hanging" also match.
            context.Domain = QuestionDomain.Performance;
            context.TimeWindow = TimeSpan.FromSeconds(10);
        }
        else if (lowerQuestion.Contains("driver") || lowerQuestion.Contains("blue screen") || lowerQuestion.Contains("bsod"))
        {
            // Three-second window for driver and blue screen questions.
            context.Domain = QuestionDomain.DriverFailure;
            context.TimeWindow = TimeSpan.FromSeconds(3);
        }
        else if (lowerQuestion.Contains("update") || lowerQuestion.Contains("windows update") || lowerQuestion.Contains("upgrade"))
        {
            // Thirty seconds is the widest window. Because the crash and performance checks come
            // first, "app crashes after update" is ApplicationCrash, not UpdateFailure.
            context.Domain = QuestionDomain.UpdateFailure;
            context.TimeWindow = TimeSpan.FromSeconds(30);
        }
        else if (lowerQuestion.Contains("memory") || lowerQuestion.Contains("disk full") || lowerQuestion.Contains("out of space"))
        {
            // A bare "memory" is enough to choose resource exhaustion.
            context.Domain = QuestionDomain.ResourceExhaustion;
            context.TimeWindow = TimeSpan.FromSeconds(5);
        }
        else if (lowerQuestion.Contains("blocked") || lowerQuestion.Contains("antivirus") || lowerQuestion.Contains("firewall") || lowerQuestion.Contains("defender"))
        {
            // Security terms are tested before network terms, so "firewall blocked my connection"
            // becomes SecurityBlock.
            context.Domain = QuestionDomain.SecurityBlock;
            context.TimeWindow = TimeSpan.FromSeconds(2);
        }
        else if (lowerQuestion.Contains("network") || lowerQuestion.Contains("connect") || lowerQuestion.Contains("internet"))
        {
            // "connect" also matches "connection" and "disconnected".
            context.Domain = QuestionDomain.NetworkFailure;
            context.TimeWindow = TimeSpan.FromSeconds(5);
        }
        else if (lowerQuestion.Contains("access denied") || lowerQuestion.Contains("permission"))
        {
            // The narrowest window, one second, is shared with registry errors.
            context.Domain = QuestionDomain.FileAccessDenied;
            context.TimeWindow = TimeSpan.FromSeconds(1);
        }
        else if (lowerQuestion.Contains("registry") || Regex.IsMatch(lowerQuestion, @"\breg\b"))
        {
            // "reg" has to be a whole word, so "regular" does not match, while "registry" matches
            // anywhere as a substring.
            context.Domain = QuestionDomain.RegistryError;
            context.TimeWindow = TimeSpan.FromSeconds(1);
        }
        else if (lowerQuestion.Contains("open") || lowerQuestion.Contains("launch") || lowerQuestion.Contains("start"))
        {
            // The lowest-priority keywords: a question with "open", "launch" or "start" lands here
            // only if nothing above matched. "start" also matches "startup".
            context.Domain = QuestionDomain.ApplicationLaunch;
            context.TimeWindow = TimeSpan.FromSeconds(2);
        }
        else
        {
            // A question with no keyword gets a five-second window, and GetStrategies adds
            // fallback strategies for it.
            context.Domain = QuestionDomain.General;
            context.TimeWindow = TimeSpan.FromSeconds(5);
        }

        // Enhanced entity extraction with fuzzy matching
        await ExtractEntitiesEnhancedAsync(question, context, events);

        // Detect multi-entity scenarios
        if (context.Entities.Count > 1)
        {
            // Both conditions are needed: two or more entities and a joining word. For "chrome and
            // slack crash", Entities is [chrome, slack], PrimaryEntity is chrome and
            // SecondaryEntities is [slack]. " and " is padded with spaces so words like "command"
            // don't count.
            if (lowerQuestion.Contains(" and ") || lowerQuestion.Contains(" & ") || lowerQuestion.Contains("both"))
            {
                context.IsMultiEntity = true;
                // Skipping the first entity leaves out the one chosen as PrimaryEntity, since that
                // is Entities' first element.
                context.SecondaryEntities = context.Entities.Skip(1).ToList();
                _logger.Information("Multi-entity scenario detected: {Entities}", string.Join(", ", context.Entities));
            }
        }

        return context;
    }

    /// <summary>
    /// Detects temporal patterns in natural language.
    /// </summary>
    private TemporalPattern? DetectTemporalPattern(string lowerQuestion)
    {
        // Check for periodic patterns
        if (lowerQuestion.Contains("every"))
        {
            // "every" alone is not enough. Without "minute" or "hour" (or their plurals, since
            // this is a substring test) the question falls through to the startup check.
            if (lowerQuestion.Contains("minute") || lowerQuestion.Contains("hour"))
            {
                return new TemporalPattern
                {
                    Type = TemporalPatternType.Periodic,
                    Description = "Periodic failure detected in question"
                };
            }
        }

        // Check for startup patterns
        if (lowerQuestion.Contains("startup") || lowerQuestion.Contains("boot") || lowerQuestion.Contains("login"))
        {
            // Startup is tested before after-update, so "crashes at login since update" is
            // classified OnStartup.
            return new TemporalPattern
            {
                Type = TemporalPatternType.OnStartup,
                Description = "Occurs at system startup"
            };
        }

        // Check for after-update patterns
        if (lowerQuestion.Contains("after update") || lowerQuestion.Contains("since update"))
        {
            // Only the exact phrases match; "after the update" does not.
            return new TemporalPattern
            {
                Type = TemporalPatternType.AfterUpdate,
                Description = "Started after recent update"
            };
        }

        // Null means no temporal wording was recognised.
        return null;
    }

    /// <summary>
    /// Enhanced entity extraction using fuzzy matching and normalization.
    /// </summary>
    private async Task ExtractEntitiesEnhancedAsync(string question, CorrelationContext context, List<SystemEvent> events)
    {
        var extractedEntities = new List<ExtractedEntity>();
        
        // Common application names with fuzzy matching
        var commonApps = new[] {"discord", "chrome", "firefox", "edge", "outlook", "teams", "slack", 
            "notepad", "word", "excel", "powerpoint", "adobe", "steam", "spotify", 
            "vscode", "visual studio", "photoshop", "illustrator", "zoom"};

        var lowerQuestion = question.ToLower();
        // Matches whole words only, with the name escaped, so "word" does not match inside
        // "password" and "visual studio" still matches as a phrase.
        bool Mentions(string name) => Regex.IsMatch(lowerQuestion, $@"\b{Regex.Escape(name)}\b");
        // Each word of the question is corrected once; a word whose correction is an app names it.
        var correctedWords = Regex.Split(lowerQuestion, @"\W+").Where(w => w.Length > 0)
            .Select(w => (Word: w, App: _entityMatcher.CorrectTypo(w))).ToList();

        // For each known app, an exact whole-word mention scores 1.0; otherwise the first question
        // word whose correction equals the app scores 0.8. In the fuzzy case Name keeps the word
        // as the user typed it and NormalizedName holds the app.
        foreach (var app in commonApps)
        {
            // Check exact match first, as a whole word
            if (Mentions(app))
            {
                extractedEntities.Add(new ExtractedEntity
                {
                    Name = app,
                    Type = EntityType.ApplicationName,
                    Confidence = 1.0,
                    NormalizedName = app
                });
            }
            // Check fuzzy match
            else
            {
                // The typo correction is applied to each word of the question; a match is taken
                // when a word corrects to this app.
                var corrected = correctedWords.FirstOrDefault(c => c.App == app).Word;
                // correctedWords holds value tuples, so FirstOrDefault returns a default tuple
                // whose Word is null when no word corrects to this app; null therefore means "no
                // fuzzy match".
                if (corrected != null)
                {
                    extractedEntities.Add(new ExtractedEntity
                    {
                        Name = corrected,
                        Type = EntityType.ApplicationName,
                        Confidence = 0.8, // Slightly lower confidence for corrected matches
                        NormalizedName = app
                    });
                    
                    _logger.Information("Fuzzy match: '{Typo}' → '{Corrected}'", corrected, app);
                }
            }
        }

        // Extract from event data (dynamic learning)
        var appsFromEvents = _entityMatcher.ExtractFromEventData(events);
        // App names found in the events are kept only when the question mentions them as whole
        // words. They score 0.9 and can repeat a name already added above; the Distinct below
        // merges identical names.
        foreach (var app in appsFromEvents)
        {
            if (Mentions(app))
            {
                extractedEntities.Add(new ExtractedEntity
                {
                    Name = app,
                    Type = EntityType.ProcessName,
                    Confidence = 0.9,
                    NormalizedName = app
                });
            }
        }

        // File paths (high confidence)
        var filePathRegex = new Regex(@"[A-Z]:\\[^\s""]+");
        // Runs on the original question and needs an uppercase drive letter, so "c:\temp" is
        // missed. A path stops at the first whitespace or double quote, so a path containing
        // spaces is cut short.
        var pathMatches = filePathRegex.Matches(question);
        foreach (Match match in pathMatches)
        {
            extractedEntities.Add(new ExtractedEntity
            {
                Name = match.Value,
                Type = EntityType.FilePath,
                Confidence = 1.0,
                NormalizedName = match.Value.ToLower()
            });
        }

        // Quoted strings (medium confidence)
        var quotedRegex = new Regex(@"""([^""]+)""");
        // Quoted text scores 0.7, exactly the filter threshold, so it is kept but sorted last.
        var quotedMatches = quotedRegex.Matches(question);
        foreach (Match match in quotedMatches)
        {
            extractedEntities.Add(new ExtractedEntity
            {
                Name = match.Groups[1].Value,
                Type = EntityType.Unknown,
                Confidence = 0.7,
                NormalizedName = match.Groups[1].Value.ToLower()
            });
        }

        // Error codes
        var errorCodeRegex = new Regex(@"0x[0-9A-Fa-f]+");
        // Searches the original question for 0x followed by hex digits.
        var errorMatches = errorCodeRegex.Matches(question);
        foreach (Match match in errorMatches)
        {
            extractedEntities.Add(new ExtractedEntity
            {
                Name = match.Value,
                Type = EntityType.ErrorCode,
                Confidence = 1.0,
                NormalizedName = match.Value.ToUpper()
            });
        }

        // Filter by confidence and deduplicate
        var filteredEntities = extractedEntities
            .Where(e => e.Confidence >= 0.7)
            .OrderByDescending(e => e.Confidence)
            .ToList();

        // Entities uses Name, not NormalizedName, so a fuzzy match enters as the user's spelling.
        // The confidence sort is stable, so the order is: exact apps in list order, then paths,
        // then error codes (all 1.0), then event apps, then fuzzy apps, then quoted text. For
        // example, "C:\a\x.exe fails with 0x80070005 in chrome" gives chrome first. Distinct is
        // case-sensitive.
        context.Entities = filteredEntities
            .Select(e => e.Name)
            .Distinct()
            .ToList();

        // Set primary entity
        if (!context.Entities.Any() && filteredEntities.Any())
        {
            context.PrimaryEntity = filteredEntities.First().Name;
        }
        else if (context.Entities.Any())
        {
            // When nothing was extracted, PrimaryEntity is left unset, which is why later code
            // checks it with IsNullOrEmpty.
            context.PrimaryEntity = context.Entities.First();
        }

        // Lets the method stay awaitable although it does no asynchronous work.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Gets appropriate strategies for the context, with fallbacks for complex scenarios.
    /// </summary>
    private List<ICorrelationStrategy> GetStrategies(CorrelationCtx context)
    {
        var strategies = new List<ICorrelationStrategy>();
        
        // Primary strategy based on domain
        var primaryStrategy = context.Domain switch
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
            _ => _strategies["app_launch"]
        };
        
        // The primary strategy goes first so that it wins confidence ties in AnalyzeAsync. Any
        // domain without its own arm, General included, takes the app launch strategy through the
        // default arm.
        strategies.Add(primaryStrategy);
        
        // Add fallback strategies for general issues
        if (context.Domain == QuestionDomain.General)
        {
            // General questions also try the launch and crash strategies; AnalyzeAsync keeps
            // whichever successful run scores highest.
            strategies.Add(_strategies["app_launch"]);
            strategies.Add(_strategies["app_crash"]);
        }
        
        return strategies;
    }

    /// <summary>
    /// Runs a strategy and builds complete result.
    /// </summary>
    private async Task<CorrelationResult> RunStrategyAsync(
        ICorrelationStrategy strategy, 
        CorrelationContext context, 
        List<SystemEvent> events)
    {
        // Find anchor events
        var anchors = strategy.FindAnchorEvents(context, events);
        // Without anchors the run stops before the chain, expansion and scoring, and AnalyzeAsync
        // discards it.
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

        // Expand correlation around anchors within the context's time window
        var correlatedEvents = strategy.ExpandCorrelation(anchors, events, context.TimeWindow);

        // Detect anomalies in the chain
        var analysis = strategy.DetectAnomalies(expectedChain, correlatedEvents, context);

        // Calculate confidence score
        var (confidence, reasons) = CalculateConfidenceScore(anchors, correlatedEvents, analysis, context);

        // Strategy holds the class name, which AnalyzeAsync logs and stores as StrategyUsed in the
        // cached pattern.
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
            UncertaintyReasons = reasons
        };

        await Task.CompletedTask;
        return result;
    }

    /// <summary>
    /// Calculates confidence score based on multiple factors.
    /// </summary>
    private (double Score, List<string> Reasons) CalculateConfidenceScore(
        List<SystemEvent> anchors,
        List<SystemEvent> correlatedEvents,
        ChainAnalysis analysis,
        CorrelationCtx context)
    {
        var reasons = new List<string>();
        // Five factors move the score from 0.5, and the result is clamped to 0..1. For 3 anchors,
        // 85% completion, 25 events, a root cause and 6 entity matches: 0.5+0.2+0.2+0.1+0.15+0.1 =
        // 1.25, clamped to 1.0. For 1 anchor, 40% completion, 3 events, no root cause and 0
        // matches: 0.5-0.1-0.15-0.1-0.2 = -0.05, clamped to 0.
        double score = 0.5; // Start with medium confidence

        // 1. Anchor quality (0-0.2)
        if (anchors.Count >= 3)
        {
            // Two anchors leave the score unchanged. Zero anchors never reach this point, because
            // RunStrategyAsync returns before scoring.
            score += 0.2;
        }
        else if (anchors.Count == 1)
        {
            score -= 0.1;
            reasons.Add("Only one anchor event found");
        }

        // 2. Chain completion (0-0.2)
        if (analysis.CompletionPercentage >= 80)
        {
            // Completion from 50 up to but not including 80 percent is neutral.
            score += 0.2;
        }
        else if (analysis.CompletionPercentage < 50)
        {
            score -= 0.15;
            reasons.Add($"Only {analysis.CompletionPercentage:F0}% of expected events found");
        }

        // 3. Evidence strength (0-0.1)
        if (correlatedEvents.Count > 20)
        {
            // Between 5 and 20 correlated events, inclusive, the score is unchanged.
            score += 0.1;
        }
        else if (correlatedEvents.Count < 5)
        {
            score -= 0.1;
            reasons.Add("Very few correlated events");
        }

        // 4. Root cause clarity (0-0.15)
        if (!string.IsNullOrEmpty(analysis.RootCause))
        {
            // The only factor whose absence adds a reason without lowering the score.
            score += 0.15;
        }
        else
        {
            reasons.Add("No clear root cause identified");
        }

        // 5. Entity match confidence (0-0.1)
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // Each event counts once if its process name or path contains the entity, ignoring
            // case. This is a substring test, so "edge" also counts a path containing "knowledge".
            // One to four matches are neutral.
            var matchingEvents = correlatedEvents.Count(e =>
                e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) == true ||
                e.Path?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) == true);
            
            if (matchingEvents >= 5)
            {
                score += 0.1;
            }
            else if (matchingEvents == 0)
            {
                // The largest single penalty: a chain that never mentions the asked-about entity
                // is treated as weak evidence.
                score -= 0.2;
                reasons.Add($"No events match primary entity '{context.PrimaryEntity}'");
            }
        }

        // Ensure score is between 0 and 1
        score = Math.Max(0, Math.Min(1, score));

        // Reasons list only the penalised or missing factors, never the ones that raised the
        // score.
        return (score, reasons);
    }

    /// <summary>
    /// Builds a dependency graph from correlated events.
    /// </summary>
    private DependencyGraph BuildDependencyGraph(List<SystemEvent> events, CorrelationCtx context)
    {
        // Without a primary entity no root node is added, and the edges below use "root" as their
        // source id.
        var graph = new DependencyGraph
        {
            RootEntity = context.PrimaryEntity ?? "unknown",
            Nodes = new List<DependencyNode>(),
            Edges = new List<DependencyEdge>()
        };

        // Add root node
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // The node name adds ".exe" to the entity. It is present when any event's process name
            // contains the entity, ignoring case.
            graph.Nodes.Add(new DependencyNode
            {
                Id = context.PrimaryEntity,
                Name = $"{context.PrimaryEntity}.exe",
                Type = DependencyNodeType.Process,
                IsRequired = true,
                IsPresent = events.Any(e => e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) == true)
            });
        }

        // Extract DLLs
        var dllEvents = events.Where(e => e.Path?.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == true).ToList();
        // Take(10) is applied before the duplicate check, so repeated loads of the same DLL can
        // yield fewer than ten nodes.
        foreach (var dll in dllEvents.Take(10)) // Limit to 10
        {
            // The id uses only the file name, so DLLs with the same name in different folders
            // share one node, and the first event decides its state.
            var nodeId = $"dll_{Path.GetFileName(dll.Path)}";
            if (!graph.Nodes.Any(n => n.Id == nodeId))
            {
                // Present only when Result is exactly "SUCCESS", compared case-sensitively.
                graph.Nodes.Add(new DependencyNode
                {
                    Id = nodeId,
                    Name = Path.GetFileName(dll.Path) ?? "unknown.dll",
                    Type = DependencyNodeType.DLL,
                    IsRequired = false,
                    IsPresent = dll.Result == "SUCCESS"
                });

                graph.Edges.Add(new DependencyEdge
                {
                    FromId = context.PrimaryEntity ?? "root",
                    ToId = nodeId,
                    Relationship = "loads"
                });
            }
        }

        // Extract files
        var fileEvents = events.Where(e => !string.IsNullOrEmpty(e.Path) && 
            !e.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !e.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
        // Executables and DLLs are left out here. As with DLLs, at most five events are examined
        // before duplicates are skipped.
        foreach (var file in fileEvents.Take(5)) // Limit to 5
        {
            var nodeId = $"file_{Path.GetFileName(file.Path)}";
            if (!graph.Nodes.Any(n => n.Id == nodeId))
            {
                // ErrorReason carries the raw Result text for any result other than "SUCCESS".
                graph.Nodes.Add(new DependencyNode
                {
                    Id = nodeId,
                    Name = Path.GetFileName(file.Path) ?? "unknown",
                    Type = DependencyNodeType.File,
                    IsRequired = false,
                    IsPresent = file.Result == "SUCCESS",
                    ErrorReason = file.Result != "SUCCESS" ? file.Result : null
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
    /// Builds the question signature used both for the cache lookup and for the stored pattern, so
    /// the two agree. Punctuation becomes spaces and whitespace runs collapse: "Why won't Chrome
    /// open?!" becomes "why won t chrome open".
    /// </summary>
    private string NormalizeQuestion(string question)
    {
        // Normalize question for pattern matching
        var normalized = question.ToLower();
        
        // Remove punctuation
        normalized = Regex.Replace(normalized, @"[^\w\s]", " ");
        
        // Remove extra whitespace
        normalized = Regex.Replace(normalized, @"\s+", " ");
        
        // Trim removes the spaces left where punctuation stood at either end.
        return normalized.Trim();
    }
}
