/*
 * Ten entity kinds, with ApplicationName as the default value 0 and Unknown last at value 9.
 */
namespace JalnoLia.Core.Analysis;

public enum EntityType
{
    ApplicationName,
    ProcessName,
    FilePath,
    FileName,
    ErrorCode,
    ServiceName,
    DriverName,
    NetworkAddress,
    RegistryPath,
    Unknown
}
