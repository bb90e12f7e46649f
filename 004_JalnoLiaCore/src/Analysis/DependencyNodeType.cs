/*
 * Seven kinds of dependency node, numbered from 0 in declared order, so
 * default(DependencyNodeType) is Process.
 */
namespace JalnoLia.Core.Analysis;

public enum DependencyNodeType
{
    Process,
    DLL,
    File,
    RegistryKey,
    NetworkEndpoint,
    Service,
    Driver
}
