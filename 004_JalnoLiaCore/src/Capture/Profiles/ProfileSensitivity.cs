/*
 * Four profile sensitivity levels numbered from 0, so default(ProfileSensitivity) is Low.
 */
namespace JalnoLia.Core.Capture.Profiles;

public enum ProfileSensitivity
{
    Low,
    Medium,
    High,
    RequiresApproval
}
