/*
 * Twelve question categories numbered from 0 in declared order, so default(QuestionDomain) is
 * General.
 */
namespace JalnoLia.Core.Analysis;

public enum QuestionDomain
{
    General,
    ShortcutLaunch,
    ApplicationLaunch,
    ApplicationCrash,
    NetworkFailure,
    FileAccessDenied,
    Performance,
    RegistryError,
    DriverFailure,
    UpdateFailure,
    ResourceExhaustion,
    SecurityBlock
}
