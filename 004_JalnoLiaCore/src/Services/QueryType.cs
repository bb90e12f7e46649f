/*
 * Query categories have explicit values 0–8, and General, at 0, is the default.
 */
namespace JalnoLia.Core.Services;

public enum QueryType
{
    General = 0,
    Process = 1,
    Network = 2,
    FileSystem = 3,
    Registry = 4,
    Error = 5,
    Performance = 6,
    Security = 7,
    Meta = 8
}
