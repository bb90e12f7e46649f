/*
 * Settings for security monitoring. The two file-encryption values configure the rename tracker,
 * and AlertCooldownSeconds sets the per-type suppression interval in RansomwareBehaviorDetector.
 */
namespace JalnoLia.Core.Security;

public class SecurityMonitoringConfig
{
    public bool Enabled { get; set; } = true;
    public bool AutoIsolateOnHighConfidence { get; set; } = true;
    public ThreatConfidence AutoIsolateMinConfidence { get; set; } = ThreatConfidence.High;
    public bool AutoTicketOnThreat { get; set; } = true;
    public int FileEncryptionRenameThreshold { get; set; } = 20;
    public int FileEncryptionWindowSeconds { get; set; } = 30;
    public int AlertCooldownSeconds { get; set; } = 60;
    public List<string> IsolationAllowedHosts { get; set; } = [];
}
