/*
 * Contract for a correlation strategy that finds anchor events, builds an expected chain from a
 * context, widens the anchors over a time window, and compares the expected chain with the actual
 * events.
 */
using System;
using System.Collections.Generic;
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

public interface ICorrelationStrategy
{
    List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events);
    EventChain GetExpectedChain(CorrelationContext context);
    /// <summary>
    /// The window is passed in by the caller rather than read from the context.
    /// </summary>
    List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window);
    ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context);
}
