namespace JalnoLia.Core.Capture.Profiles;

/// <summary>
/// Identifies an ETW manifest provider together with the keyword/level filter that scopes
/// which of its events are delivered to the session.
/// </summary>
public sealed record ProviderSpec(
    Guid Guid,
    string Name,
    ulong KeywordsAny = ulong.MaxValue,
    ulong KeywordsAll = 0,
    int Level = 4);
