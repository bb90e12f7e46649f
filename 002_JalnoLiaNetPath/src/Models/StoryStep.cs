/*
 * Immutable record of one timed step from an event source, as listed in ConnectionStory.Steps.
 */
namespace JalnoLia.NetPath.Models;

public sealed record StoryStep(
    DateTime TimestampUtc,
    EventSource Source,
    string StepKind,
    string Detail,
    string Outcome,
    long DurationMicroseconds
);
