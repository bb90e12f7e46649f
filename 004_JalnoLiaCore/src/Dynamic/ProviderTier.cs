/*
 * Tier values run opposite to their names: Tier3Discoverable is 0 and Tier1Common is 2, so
 * comparing by value ranks Tier1Common highest.
 */
namespace JalnoLia.Core.Dynamic;

public enum ProviderTier
{
    Tier3Discoverable,
    Tier2Featured,
    Tier1Common
}
