/*
 * Runs each event through four detectors and throttles what they find. The detectors are tried in
 * a fixed order and the first non-null alert wins. That alert is dropped if one of the same
 * AlertType was returned within the cooldown.
 */
using System.Collections.Concurrent;
using JalnoLia.Core.Models;
using JalnoLia.Core.Security.Detectors;

namespace JalnoLia.Core.Security;

public class RansomwareBehaviorDetector
{
    private readonly FileEncryptionTracker _fileEncryption;
    private readonly ShadowCopyDeletionDetector _shadowCopy = new();
    private readonly BackupSabotageDetector _backupSabotage = new();
    private readonly ProcessAncestryDetector _processAncestry = new();
    private readonly ConcurrentDictionary<BehaviorAlertType, DateTime> _lastEmitted = new();
    private readonly TimeSpan _cooldown;

    public RansomwareBehaviorDetector(SecurityMonitoringConfig config)
    {
        _fileEncryption = new FileEncryptionTracker(
            config.FileEncryptionRenameThreshold,
            config.FileEncryptionWindowSeconds);
        _cooldown = TimeSpan.FromSeconds(config.AlertCooldownSeconds);
    }

    public BehaviorAlert? Analyze(SystemEvent evt)
    {
        BehaviorAlert? alert;

        // Only file-system events reach the rename tracker; the other detectors see every event.
        alert = evt.Type == EventType.FileSystem ? _fileEncryption.Analyze(evt) : null;
        alert ??= _shadowCopy.Analyze(evt);
        alert ??= _backupSabotage.Analyze(evt);
        alert ??= _processAncestry.Analyze(evt);

        if (alert == null) return null;

        var now = DateTime.UtcNow;
        // A new alert type starts at DateTime.MinValue, so its first alert always passes. With a
        // 60-second cooldown, an alert 30 seconds after the last one is dropped and one at 60
        // seconds is returned. A dropped alert does not move the timestamp.
        var lastTime = _lastEmitted.GetOrAdd(alert.AlertType, DateTime.MinValue);
        if (now - lastTime < _cooldown) return null;

        _lastEmitted.AddOrUpdate(alert.AlertType, now, (_, _) => now);
        return alert;
    }

    public void Reset()
    {
        _fileEncryption.Clear();
        _processAncestry.Clear();
        _lastEmitted.Clear();
    }
}
