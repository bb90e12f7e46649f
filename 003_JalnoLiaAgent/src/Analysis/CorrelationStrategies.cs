/*
 * Six ICorrelationStrategy implementations each handle one kind of failure: application crash,
 * driver load, Windows Update, resource exhaustion, security block and network. Each one works in
 * the same four steps. FindAnchorEvents picks the events that mark the failure, and
 * GetExpectedChain describes the event sequence such a failure should show. ExpandCorrelation
 * turns anchors into the related event set, and DetectAnomalies builds a ChainAnalysis holding a
 * root-cause sentence and, in some cases, a break point and a list of unexpected entries. None of
 * the classes keeps fields, so each call depends only on its arguments, and the literal "SUCCESS"
 * in Result is the only value treated as success.
 */
using JalnoLia.Core.Analysis;
using JalnoLia.Core.Models;

namespace JalnoLia.Agent.Analysis;

/// <summary>
/// Strategy for correlating application crash events.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class ApplicationCrashStrategy : ICorrelationStrategy
{
    /// <summary>
    /// Anchors are Process events whose Operation contains Stop, Terminate or Exit, in any case.
    /// Events with a null Operation never match.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        // Find process termination events
        var terminations = events.Where(e => 
            e.Type == EventType.Process && 
            (e.Operation?.Contains("Stop", StringComparison.OrdinalIgnoreCase) == true ||
             e.Operation?.Contains("Terminate", StringComparison.OrdinalIgnoreCase) == true ||
             e.Operation?.Contains("Exit", StringComparison.OrdinalIgnoreCase) == true)
        ).ToList();

        // If we have a specific primary entity (process name), filter for it
        if (!string.IsNullOrEmpty(context.PrimaryEntity))
        {
            // PrimaryEntity is matched as a case-insensitive substring, so a context of "note"
            // would match a process named "notepad.exe".
            var matching = terminations.Where(e =>
                e.ProcessName?.Contains(context.PrimaryEntity, StringComparison.OrdinalIgnoreCase) == true
            ).ToList();

            // The process filter only narrows the list. If no termination belongs to the named
            // process, every termination is kept rather than returning an empty list.
            if (matching.Any())
                return matching;
        }

        return terminations;
    }

    /// <summary>
    /// Only the termination step is required. The preceding error step is optional, so a chain with
    /// just a process stop is still complete.
    /// </summary>
    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Application Crash Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent 
                { 
                    Description = "Errors or exceptions before termination",
                    AcceptedTypes = new[] { EventType.FileSystem, EventType.Registry, EventType.ApplicationError },
                    IsRequired = false,
                    Priority = 1
                },
                new ExpectedEvent
                {
                    Description = "Process termination",
                    AcceptedTypes = new[] { EventType.Process },
                    ExpectedOperations = new[] { "Stop", "Terminate" },
                    IsRequired = true,
                    Priority = 1
                }
            }
        };
    }

    /// <summary>
    /// Each anchor gets its own window, running from the window length before it to 500 ms after
    /// it. An anchor at 10:00:05.000 with a 5 s window collects events from 10:00:00.000 through
    /// 10:00:05.500.
    /// </summary>
    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        if (!anchors.Any())
            return new List<SystemEvent>();

        // For crashes, look backwards from termination to find errors
        var correlated = new List<SystemEvent>();

        foreach (var anchor in anchors)
        {
            // Look for ANY events in the window before termination
            var windowStart = anchor.Timestamp.Subtract(window);
            // The 500 ms tail also captures events logged just after the termination timestamp.
            var windowEnd = anchor.Timestamp.Add(TimeSpan.FromMilliseconds(500));

            // Find events from the SAME process (any operation, not just SUCCESS)
            var windowEvents = allEvents.Where(e =>
                e.Timestamp >= windowStart &&
                e.Timestamp <= windowEnd &&
                e.ProcessName == anchor.ProcessName
            ).ToList();

            // Windows of several anchors can overlap, so the same event can be added more than
            // once. DistinctBy below keeps only its first copy by Id.
            correlated.AddRange(windowEvents);
        }

        // Non-successful events first, then by time
        return correlated.DistinctBy(e => e.Id).OrderByDescending(e => e.Result != "SUCCESS")
            .ThenBy(e => e.Timestamp).ToList();
    }

    /// <summary>
    /// ExpectedEventCount is fixed at 1, and FoundEventCount becomes 1 when any Process event is
    /// present, whatever its operation.
    /// </summary>
    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        // Events with a null or empty Result are not counted as errors here, unlike the expansion
        // ordering above, where any non-"SUCCESS" value sorts first.
        var analysis = new ChainAnalysis
        {
            ExpectedEventCount = 1,
            FoundEventCount = actual.Any(e => e.Type == EventType.Process) ? 1 : 0
        };

        // Find all non-successful operations (errors, denials, etc.)
        var errors = actual
            .Where(e => e.Result != "SUCCESS" && !string.IsNullOrEmpty(e.Result))
            .OrderByDescending(e => e.Timestamp)
            .Take(10)
            .ToList();

        // At most the ten newest errors are reported, newest first, so with 14 errors only the
        // latest 10 appear in Unexpected.
        if (errors.Any())
        {
            // Found error events before crash - this is actionable evidence
            foreach (var error in errors)
            {
                // Each entry is prefixed with the time to the millisecond, for example
                // "[10:00:04.812]".
                analysis.Unexpected.Add($"[{error.Timestamp:HH:mm:ss.fff}] {error.Type} error: {error.Operation} on {error.Path} - {error.Result}");
            }
            
            // Because the list is sorted newest first, this is the error closest to the crash, and
            // the message calls it the last error before termination.
            var firstError = errors.First();
            // The count in the message is the number of listed errors, which caps at 10 even when
            // more were seen.
            analysis.RootCause = $"The application crashed after encountering {errors.Count} error(s). " +
                $"The last error before termination was a {firstError.Type} error: {firstError.Result}. " +
                $"This occurred when trying to {firstError.Operation} {firstError.Path}";
            analysis.BreakPoint = "Error cascade leading to crash";
        }
        else
        {
            // No BreakPoint is set on this path, so it keeps the ChainAnalysis default.
            analysis.RootCause = "The application terminated but no obvious errors were captured in the event log. " +
                "The crash may have been caused by an internal exception, access violation, or unhandled error.";
        }

        return analysis;
    }
}

/// <summary>
/// Strategy for correlating driver loading failures.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class DriverFailureStrategy : ICorrelationStrategy
{
    /// <summary>
    /// An event becomes an anchor if any one of three tests passes: a path ending in .sys, a
    /// process name containing "driver", or a result containing "DRIVER", all case-insensitive.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        return events.Where(e => 
            e.Path?.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) == true ||
            e.ProcessName?.Contains("driver", StringComparison.OrdinalIgnoreCase) == true ||
            e.Result?.Contains("DRIVER", StringComparison.OrdinalIgnoreCase) == true
        ).ToList();
    }

    /// <summary>
    /// Both steps are required: the .sys file access and a Process or Registry event for loading.
    /// </summary>
    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Driver Load Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent 
                { 
                    Description = "Driver file (.sys) access",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    IsRequired = true,
                    Priority = 1
                },
                new ExpectedEvent
                {
                    Description = "Driver loading/initialization",
                    AcceptedTypes = new[] { EventType.Process, EventType.Registry },
                    IsRequired = true,
                    Priority = 1
                }
            }
        };
    }

    /// <summary>
    /// No time window is applied, and window is ignored. The anchors themselves are the correlated
    /// set.
    /// </summary>
    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        // An empty input gives a new empty list rather than the caller's list.
        if (!anchors.Any())
            return new List<SystemEvent>();

        // For driver issues, show all related driver events
        return anchors;
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Only the first event with a .sys path is examined. A later failing .sys event is not
        // reported if an earlier one succeeded.
        var driverError = actual.FirstOrDefault(e => 
            e.Path?.EndsWith(".sys") == true);

        // A null Result is not "SUCCESS", so it takes the failure path.
        if (driverError != null && driverError.Result != "SUCCESS")
        {
            analysis.RootCause = $"Driver load failed: {driverError.Path}. " +
                $"Error: {driverError.Result}. " +
                $"This may indicate an incompatible or corrupted driver, or insufficient permissions.";
            analysis.BreakPoint = "Driver initialization";
        }
        else
        {
            analysis.RootCause = "Driver-related events detected. Check Windows Event Viewer for detailed driver errors.";
        }

        return analysis;
    }
}

/// <summary>
/// Strategy for correlating Windows Update failures.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class UpdateFailureStrategy : ICorrelationStrategy
{
    /// <summary>
    /// Anchors are events from a process whose name contains "update", or with a path under a
    /// WindowsUpdate or SoftwareDistribution folder, all case-insensitive.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        return events.Where(e => 
            e.ProcessName?.Contains("update", StringComparison.OrdinalIgnoreCase) == true ||
            e.Path?.Contains("WindowsUpdate", StringComparison.OrdinalIgnoreCase) == true ||
            e.Path?.Contains("SoftwareDistribution", StringComparison.OrdinalIgnoreCase) == true
        ).ToList();
    }

    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Update Process Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent 
                { 
                    Description = "Update service accessing update files",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    IsRequired = true,
                    Priority = 1
                },
                new ExpectedEvent
                {
                    Description = "Registry updates for installation",
                    AcceptedTypes = new[] { EventType.Registry },
                    IsRequired = false,
                    Priority = 2
                }
            }
        };
    }

    /// <summary>
    /// The anchor list instance itself is returned, with no filtering and no window.
    /// </summary>
    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        return anchors;
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Every event whose Result is not exactly "SUCCESS" counts, including events with a null
        // Result.
        var updateErrors = actual.Where(e => e.Result != "SUCCESS").ToList();

        if (updateErrors.Any())
        {
            // The message reports the full error count, while at most five are listed below.
            // Twelve errors give a count of 12 and five entries.
            analysis.RootCause = $"Update process encountered {updateErrors.Count} error(s). " +
                $"Check Windows Update logs and ensure sufficient disk space.";

            foreach (var error in updateErrors.Take(5))
            {
                analysis.Unexpected.Add($"{error.Operation} failed: {error.Result}");
            }
        }
        else
        {
            analysis.RootCause = "Update activity detected. Monitor Windows Update service for completion.";
        }

        return analysis;
    }
}

/// <summary>
/// Strategy for correlating resource exhaustion failures.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class ResourceExhaustionStrategy : ICorrelationStrategy
{
    /// <summary>
    /// Anchors are events whose Result contains MEMORY, DISK, SPACE or QUOTA in any case. Events
    /// with a null Result are skipped.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        return events.Where(e => 
            e.Result?.Contains("MEMORY", StringComparison.OrdinalIgnoreCase) == true ||
            e.Result?.Contains("DISK", StringComparison.OrdinalIgnoreCase) == true ||
            e.Result?.Contains("SPACE", StringComparison.OrdinalIgnoreCase) == true ||
            e.Result?.Contains("QUOTA", StringComparison.OrdinalIgnoreCase) == true
        ).ToList();
    }

    /// <summary>
    /// The chain has no steps, so it gives DetectAnomalies nothing to compare against.
    /// </summary>
    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Resource Allocation Chain",
            Events = new List<ExpectedEvent>()
        };
    }

    /// <summary>
    /// The anchors are returned as is, and window is ignored.
    /// </summary>
    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        return anchors;
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Only the first event decides the diagnosis. Any events after it do not affect the
        // message.
        var resourceError = actual.FirstOrDefault();

        // With an empty list, the analysis is returned with no RootCause or BreakPoint set.
        if (resourceError != null)
        {
            // These checks are case-sensitive. A Result of "DISK_FULL" picks the disk message,
            // while "QUOTA_EXCEEDED" falls through to the generic message, which quotes it.
            if (resourceError.Result?.Contains("MEMORY") == true)
            {
                analysis.RootCause = "System is running low on memory. " +
                    "Close unnecessary applications or add more RAM.";
            }
            else if (resourceError.Result?.Contains("DISK") == true || resourceError.Result?.Contains("SPACE") == true)
            {
                analysis.RootCause = "Disk space is critically low. " +
                    "Free up space by removing unnecessary files.";
            }
            else
            {
                analysis.RootCause = $"Resource exhaustion detected: {resourceError.Result}";
            }

            analysis.BreakPoint = "Resource limit reached";
        }

        return analysis;
    }
}

/// <summary>
/// Strategy for correlating security software interactions (Defender/antivirus).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class SecurityBlockStrategy : ICorrelationStrategy
{
    /// <summary>
    /// Anchors are events with a DENIED or BLOCKED result, or a process whose name contains
    /// "defender" or "antivirus", all case-insensitive.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        return events.Where(e => 
            e.Result?.Contains("DENIED", StringComparison.OrdinalIgnoreCase) == true ||
            e.Result?.Contains("BLOCKED", StringComparison.OrdinalIgnoreCase) == true ||
            e.ProcessName?.Contains("defender", StringComparison.OrdinalIgnoreCase) == true ||
            e.ProcessName?.Contains("antivirus", StringComparison.OrdinalIgnoreCase) == true
        ).ToList();
    }

    /// <summary>
    /// The scan step is optional and lower priority. Only the access decision is required.
    /// </summary>
    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Security Check Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent 
                { 
                    Description = "Security scan of file",
                    AcceptedTypes = new[] { EventType.FileSystem },
                    IsRequired = false,
                    Priority = 2
                },
                new ExpectedEvent
                {
                    Description = "Access decision",
                    AcceptedTypes = new[] { EventType.FileSystem, EventType.Process },
                    IsRequired = true,
                    Priority = 1
                }
            }
        };
    }

    /// <summary>
    /// The window parameter is ignored. Each anchor uses a fixed span from 5 s before it to 1 s
    /// after it.
    /// </summary>
    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        if (!anchors.Any())
            return new List<SystemEvent>();

        // For security blocks, look backwards to find what was accessed
        var correlated = new List<SystemEvent>();

        foreach (var anchor in anchors)
        {
            // An anchor at 12:00:10 collects events from 12:00:05 through 12:00:11.
            var windowStart = anchor.Timestamp.Subtract(TimeSpan.FromSeconds(5));
            var windowEnd = anchor.Timestamp.Add(TimeSpan.FromSeconds(1));

            // An event joins when it shares either the anchor's exact Path or its exact
            // ProcessName, so all activity by the same process in that span is included.
            var windowEvents = allEvents.Where(e =>
                e.Timestamp >= windowStart &&
                e.Timestamp <= windowEnd &&
                (e.Path == anchor.Path || e.ProcessName == anchor.ProcessName)
            ).ToList();

            correlated.AddRange(windowEvents);
        }

        // Duplicates from overlapping windows are dropped by Id, and the rest is sorted in time
        // order.
        return correlated.DistinctBy(e => e.Id).OrderBy(e => e.Timestamp).ToList();
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Only uppercase DENIED or BLOCKED match here. An event found as an anchor only because of
        // its process name, or with a lowercase result, leads to the generic message below.
        var blockedEvent = actual.FirstOrDefault(e => 
            e.Result?.Contains("DENIED") == true || 
            e.Result?.Contains("BLOCKED") == true);

        if (blockedEvent != null)
        {
            analysis.RootCause = $"Security software blocked access to {blockedEvent.Path}. " +
                $"Check Windows Defender or your antivirus settings to add an exception if this file is safe.";
            analysis.BreakPoint = "Security policy enforcement";
            // Only the first blocked event is added to Unexpected, even when several were found.
            analysis.Unexpected.Add($"Blocked by security: {blockedEvent.Operation} on {blockedEvent.Path}");
        }
        else
        {
            analysis.RootCause = "Potential security block detected. Check antivirus logs and firewall settings.";
        }

        return analysis;
    }
}

/// <summary>
/// Strategy for correlating network connection failures.
/// </summary>
public class NetworkFailureStrategy : ICorrelationStrategy
{
    /// <summary>
    /// Anchors are Network events, or any event whose Result contains uppercase NETWORK or
    /// CONNECTION.
    /// </summary>
    public List<SystemEvent> FindAnchorEvents(CorrelationContext context, List<SystemEvent> events)
    {
        return events.Where(e => 
            e.Type == EventType.Network ||
            e.Result?.Contains("NETWORK") == true ||
            e.Result?.Contains("CONNECTION") == true
        ).ToList();
    }

    /// <summary>
    /// The chain has a single required step: a Network event.
    /// </summary>
    public EventChain GetExpectedChain(CorrelationContext context)
    {
        return new EventChain
        {
            Name = "Network Connection Chain",
            Events = new List<ExpectedEvent>
            {
                new ExpectedEvent 
                { 
                    Description = "Network connection attempt",
                    AcceptedTypes = new[] { EventType.Network },
                    IsRequired = true,
                    Priority = 1
                }
            }
        };
    }

    /// <summary>
    /// Anchors and window are ignored. Every Network event in allEvents is returned, so an event
    /// found only by its Result text but of another type is not in the result.
    /// </summary>
    public List<SystemEvent> ExpandCorrelation(List<SystemEvent> anchors, List<SystemEvent> allEvents, TimeSpan window)
    {
        return allEvents.Where(e => e.Type == EventType.Network).ToList();
    }

    public ChainAnalysis DetectAnomalies(EventChain expected, List<SystemEvent> actual, CorrelationContext context)
    {
        var analysis = new ChainAnalysis();

        // Any Result other than "SUCCESS", including null, counts as a failure.
        var errors = actual.Where(e => e.Result != "SUCCESS").ToList();

        if (errors.Any())
        {
            // The first failure in list order names the cause, and up to three failures are listed
            // in Unexpected.
            analysis.RootCause = $"Network failures detected: {errors.First().Result}. " +
                $"Check your internet connection, firewall settings, and proxy configuration.";

            foreach (var error in errors.Take(3))
            {
                analysis.Unexpected.Add($"Network error: {error.Operation} - {error.Result}");
            }
        }
        else
        {
            analysis.RootCause = "Network activity detected but no obvious failures.";
        }

        return analysis;
    }
}
