/*
 * Eight cluster categories, numbered 0 through 7 in declared order, so default(ClusterType) is
 * Anchor.
 */
namespace JalnoLia.Core.Analysis;

public enum ClusterType
{
    Anchor,
    ProcessChain,
    DependencyLoading,
    Configuration,
    Network,
    Failure,
    Slowness,
    Unexpected
}
