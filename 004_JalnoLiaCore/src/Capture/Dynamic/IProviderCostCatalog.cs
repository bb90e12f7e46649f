/*
 * Per-provider cost estimates keyed by provider GUID: an expected event rate as a double and a
 * buffer size in bytes as a long.
 */
using System;

namespace JalnoLia.Core.Capture.Dynamic;

public interface IProviderCostCatalog
{
    double GetEstimatedEventsPerSecond(Guid providerGuid);
    long GetEstimatedBufferBytes(Guid providerGuid);
}
