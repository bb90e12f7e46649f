/*
 * Keeps a per-entity history of launch durations, loads it once from a JSON file under the user's
 * application-data folder and rewrites that file after every recording. The constructor starts the
 * load, and both public methods await that same task before touching the dictionary, so all reads
 * and writes happen after it. RecordLaunchAsync measures the span between the earliest and latest
 * process events, keeps the newest 20 spans and merges the DLL file names it sees.
 * CompareToBaselineAsync measures the same span, compares it with the average of the stored spans
 * as a percentage, and flags anything beyond 50% as anomalous.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using JalnoLia.Core.Models;
using Serilog;

namespace JalnoLia.Core.Analysis;

/// <summary>
/// Tracks normal vs abnormal behavior
/// Helps identify anomalies and answer "did it fail this time?"
/// </summary>
public class BaselineTracker
{
    private readonly ILogger _logger;
    /// <summary>
    /// Entries added by RecordLaunchAsync use the lowercased entity name as the key; entries read
    /// from the file keep whatever keys the file holds.
    /// </summary>
    private readonly Dictionary<string, BaselineData> _baselines = new();
    private static readonly HttpClient _httpClient = new();
    private readonly string _localFallbackPath;
    private readonly Task _loading;

    public BaselineTracker(ILogger logger, string? apiBaseUrl = null)
    {
        _logger = logger;
        _localFallbackPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalnoLia", "baselines.json");
        // The load starts here and comparing or recording waits for it, so neither runs alongside
        // it; load failures are logged inside and never surface here.
        _loading = LoadBaselinesAsync();
    }

    public async Task<BaselineComparison?> CompareToBaselineAsync(string entityName, List<SystemEvent> events)
    {
        await _loading;
        // The lookup lowercases the name, so "App" and "app" resolve to the same entry.
        if (!_baselines.TryGetValue(entityName.ToLower(), out var baseline))
        {
            _logger.Debug("No baseline data for {Entity}", entityName);
            return null;
        }

        var relevantEvents = events
            .Where(e => e.Type == EventType.Process)
            .OrderBy(e => e.Timestamp)
            .ToList();

        // With fewer than two process events there is no span to measure, so no comparison is
        // produced.
        if (relevantEvents.Count < 2)
            return null;

        // The events are sorted by timestamp, so this is the latest process event minus the
        // earliest one, the same span RecordLaunchAsync stores.
        var actualLaunch = relevantEvents.Last().Timestamp - relevantEvents.First().Timestamp;
        var normalLaunch = baseline.LaunchMetrics.Any()
            ? TimeSpan.FromMilliseconds(baseline.LaunchMetrics.Average(m => m.Duration.TotalMilliseconds))
            : TimeSpan.Zero;

        // The average is zero when no metrics are stored, or when every stored span is zero;
        // returning here also keeps the division below from dividing by zero.
        if (normalLaunch == TimeSpan.Zero)
            return null;

        // Example: an actual time of 3 s against a normal time of 2 s gives (3000 − 2000) / 2000 ×
        // 100 = 50, which is not anomalous because the test needs more than 50. An actual time of
        // 3.2 s gives 60 and is anomalous.
        var deviation = (actualLaunch - normalLaunch).TotalMilliseconds / normalLaunch.TotalMilliseconds * 100;

        var comparison = new BaselineComparison
        {
            EntityName = entityName,
            NormalLaunchTime = normalLaunch,
            ActualLaunchTime = actualLaunch,
            DeviationPercentage = deviation,
            IsAnomalous = Math.Abs(deviation) > 50
        };

        if (comparison.IsAnomalous)
        {
            // A positive deviation means a slower launch and reports both times, for example "took
            // 60% longer than normal (3.2s vs typical 2.0s)". A negative deviation reports only
            // the percentage faster.
            comparison.AnomalyDescription = deviation > 0
                ? $"{entityName} took {deviation:F0}% longer than normal " +
                  $"({actualLaunch.TotalSeconds:F1}s vs typical {normalLaunch.TotalSeconds:F1}s)"
                : $"{entityName} launched {Math.Abs(deviation):F0}% faster than normal";
        }

        await Task.CompletedTask;
        return comparison;
    }

    /// <summary>
    /// Records a launch event for future baseline learning.
    /// </summary>
    public async Task RecordLaunchAsync(string entityName, List<SystemEvent> events)
    {
        await _loading;
        var key = entityName.ToLower();
        // An entry is created even when this call adds no launch metric, so an entity can exist
        // with zero samples.
        if (!_baselines.ContainsKey(key))
        {
            _baselines[key] = new BaselineData
            {
                EntityName = entityName,
                LastUpdated = DateTime.UtcNow
            };
        }

        var baseline = _baselines[key];

        var launchEvents = events
            .Where(e => e.Type == EventType.Process)
            .OrderBy(e => e.Timestamp)
            .ToList();

        // A metric is only recorded when there are at least two process events, and every recorded
        // metric is marked as a success.
        if (launchEvents.Count >= 2)
        {
            var duration = launchEvents.Last().Timestamp - launchEvents.First().Timestamp;

            baseline.LaunchMetrics.Add(new LaunchMetric
            {
                Timestamp = DateTime.UtcNow,
                Duration = duration,
                Success = true
            });

            // New metrics are appended at the end, so removing index 0 drops the oldest one; the
            // average used by CompareToBaselineAsync covers at most the last 20 launches.
            if (baseline.LaunchMetrics.Count > 20)
                baseline.LaunchMetrics.RemoveAt(0);

            // SampleCount keeps counting after the list is capped, so it can be larger than
            // LaunchMetrics.Count.
            baseline.SampleCount++;
        }

        // Extract dependencies
        var dllEvents = events
            .Where(e => e.Path?.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ?? false)
            .Select(e => Path.GetFileName(e.Path))
            .Distinct()
            .ToList();

        foreach (var dll in dllEvents)
        {
            if (!baseline.TypicalDependencies.Contains(dll))
                baseline.TypicalDependencies.Add(dll);
        }

        baseline.LastUpdated = DateTime.UtcNow;

        _logger.Information("Updated baseline for {Entity}: {Samples} samples",
            entityName, baseline.SampleCount);

        // The whole dictionary is written out after each recording.
        await SaveBaselinesAsync();
    }

    /// <summary>
    /// Loads baselines from the local file.
    /// </summary>
    private async Task LoadBaselinesAsync()
    {
        try
        {
            if (File.Exists(_localFallbackPath))
            {
                var json = await File.ReadAllTextAsync(_localFallbackPath);
                // Malformed JSON throws here; the catch below logs it and the dictionary stays as
                // it was.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, BaselineData>>(json);
                if (loaded != null)
                {
                    // Loading ends before any launch is recorded, so no recorded entry is replaced.
                    foreach (var (key, value) in loaded)
                        _baselines[key] = value;
                    _logger.Information("Loaded {Count} baselines from {Path}",
                        _baselines.Count, _localFallbackPath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Could not load baselines from {Path}; starting fresh",
                _localFallbackPath);
        }
    }

    /// <summary>
    /// Saves baselines locally.
    /// </summary>
    private async Task SaveBaselinesAsync()
    {
        try
        {
            // Serialization works on a copy of the dictionary rather than on the live one.
            var localBaselines = _baselines.ToDictionary(x => x.Key, x => x.Value);
            var dir = Path.GetDirectoryName(_localFallbackPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(localBaselines, new JsonSerializerOptions
            {
                WriteIndented = false
            });
            // The file is overwritten in full. A failure here is logged and never reaches the
            // caller.
            await File.WriteAllTextAsync(_localFallbackPath, json);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Could not persist baselines to {Path}", _localFallbackPath);
        }
    }
}
