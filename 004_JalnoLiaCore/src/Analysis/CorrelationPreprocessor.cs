/*
 * Prepares locally captured events for server-side analysis by passing them through four stages in
 * a fixed order: noise filtering, clustering, enrichment and compression. Each stage consumes the
 * previous stage's output, except that the enricher also receives the unfiltered raw events. The
 * filter mode comes from the local result's question domain. The constructor builds all four stage
 * objects with the shared logger, so one instance reuses the same stages on every call.
 */
using JalnoLia.Core.Models;
using Serilog;

namespace JalnoLia.Core.Analysis;

public class CorrelationPreprocessor
{
    private readonly ILogger _logger;
    private readonly EventNoiseFilter _noiseFilter;
    private readonly EventClusterer _clusterer;
    private readonly EventEnricher _enricher;
    private readonly EventCompressor _compressor;
    
    public CorrelationPreprocessor(ILogger logger)
    {
        _logger = logger;
        _noiseFilter = new EventNoiseFilter(logger);
        _clusterer = new EventClusterer(logger);
        _enricher = new EventEnricher(logger);
        _compressor = new EventCompressor(logger);
    }
    
    public PreprocessedCorrelation PrepareForServerAnalysis(
        CorrelationResult localResult,
        List<SystemEvent> rawEvents)
    {
        _logger.Information("Preprocessing {EventCount} events for server analysis", rawEvents.Count);
        
        // Step 1: Filter noise — use domain-aware mode so we keep what matters
        var filterMode = localResult.Context?.Domain switch
        {
            QuestionDomain.Performance => FilterMode.PerformanceScan,
            QuestionDomain.ResourceExhaustion => FilterMode.PerformanceScan,
            QuestionDomain.ApplicationCrash => FilterMode.ErrorFocus,
            QuestionDomain.FileAccessDenied => FilterMode.ErrorFocus,
            _ => FilterMode.Standard
        };
        // A null Context makes the domain null, which falls to the default arm, so such results
        // are filtered in Standard mode.
        var filtered = _noiseFilter.FilterNoise(rawEvents, localResult.Context, filterMode);
        // The reduction is the fraction of events removed. For example, 200 raw and 50 kept gives
        // 1 - 0.25 = 75%. An empty rawEvents list makes this 0/0.0, which logs NaN rather than
        // throwing.
        _logger.Debug("Filtered events: {Before} -> {After} ({Reduction:P0}) [mode={Mode}]",
            rawEvents.Count, filtered.Count, 1 - (filtered.Count / (double)rawEvents.Count),
            filterMode);
        
        // Step 2: Cluster related events
        var clusters = _clusterer.ClusterEvents(filtered, localResult);
        _logger.Debug("Clustered into {ClusterCount} event groups", clusters.Count);
        
        // Step 3: Enrich with context
        var enriched = _enricher.EnrichEvents(clusters, localResult, rawEvents);
        _logger.Debug("Added enrichment metadata");
        
        // Step 4: Compress for transmission
        var compressed = _compressor.CompressForTransmission(enriched, localResult);
        // The compressor's output is returned as is; its estimated size is only logged here.
        _logger.Debug("Compressed payload size: {Size} KB", compressed.EstimatedSizeKB);
        
        return compressed;
    }
}
