/*
 * Alert kinds are numbered implicitly 0–4 in declaration order, so FileEncryptionSweep is the
 * default.
 */
namespace JalnoLia.Core.Security;

public enum BehaviorAlertType
{
    FileEncryptionSweep,
    ShadowCopyDeletion,
    BackupSabotage,
    SuspiciousProcessSpawn,
    MassFileDeletion
}
