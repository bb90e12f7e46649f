/*
 * Temporal pattern kinds with None at value 0, so default(TemporalPatternType) is None.
 */
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Analysis;

public enum TemporalPatternType
{
    None,
    Periodic,
    OnStartup,
    AfterUpdate,
    TimeOfDay,
    OnIdle,
    UnderLoad
}
