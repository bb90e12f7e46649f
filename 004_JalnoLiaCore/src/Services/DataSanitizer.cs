using System.Text.RegularExpressions;
using JalnoLia.Core.Models;
using Microsoft.Extensions.Logging;

namespace JalnoLia.Core.Services;

/// <summary>
/// Rewrites sensitive values into bracketed placeholders. Patterns are static and compiled once, so
/// instances are cheap; options are fixed per instance at construction.
/// </summary>
public class DataSanitizer
{
    private readonly ILogger<DataSanitizer>? _logger;
    private readonly SanitizerOptions _options;

    // Compiled regex patterns for performance
    private static readonly Regex EmailPattern = new(@"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}", RegexOptions.Compiled);
    private static readonly Regex IPv4Pattern = new(@"\b(?:(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.){3}(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\b", RegexOptions.Compiled);
    private static readonly Regex IPv6Pattern = new(@"(?i)(?<![0-9a-f:])(?:(?:[0-9a-f]{1,4}:){7}[0-9a-f]{1,4}|(?:[0-9a-f]{1,4}(?::[0-9a-f]{1,4}){0,6})?::[0-9a-f]{1,4}(?::[0-9a-f]{1,4}){0,6})(?![0-9a-f:])", RegexOptions.Compiled);
    private static readonly Regex SidPattern = new(@"\bS-1-\d+-\d+(?:-\d+){1,15}\b", RegexOptions.Compiled);
    private static readonly Regex UncPathPattern = new(@"\\\\[^\s\\]+\\[^\s]+", RegexOptions.Compiled);
    private static readonly Regex SsnPattern = new(@"\b\d{3}-\d{2}-\d{4}\b", RegexOptions.Compiled);
    private static readonly Regex CreditCardPattern = new(@"\b(?:\d[ \-]*?){13,19}\b", RegexOptions.Compiled);
    private static readonly Regex PhonePattern = new(
        @"\b(?:\+?1[-.\s]?)?(?:\(?\d{3}\)?[-.\s]?)?\d{3}[-.\s]?\d{4}\b", RegexOptions.Compiled);
    private static readonly Regex DomainUserPattern = new(
        @"(?<![\w\\])[A-Za-z][A-Za-z0-9\-]{0,14}\\[A-Za-z][A-Za-z0-9._\-]{0,63}\b(?!\\)", RegexOptions.Compiled);
    private static readonly Regex UserProfilePathPattern = new(@"(?i)(?:[A-Z]:)?\\Users\\([^\\]+)", RegexOptions.Compiled);
    private static readonly Regex EnvUserPattern = new(@"(?i)%USERPROFILE%|%APPDATA%|%LOCALAPPDATA%|%HOMEPATH%", RegexOptions.Compiled);
    private static readonly Regex RegistrySidPathPattern = new(
        @"(?i)\\REGISTRY\\USER\\(S-1-\d+-\d+(?:-\d+){1,15})", RegexOptions.Compiled);

    // MAC address pattern: XX:XX:XX:XX:XX:XX or XX-XX-XX-XX-XX-XX
    private static readonly Regex MacAddressPattern = new(@"\b(?:[0-9A-Fa-f]{2}[:\-]){5}[0-9A-Fa-f]{2}\b", RegexOptions.Compiled);

    // Hostname-in-URL pattern: matches hostname from URL paths or UNC, but NOT IP addresses
    // Matches: http://HOSTNAME/, http://host.example.com/, \\HOSTNAME\share
    private static readonly Regex HostnameInUrlPattern = new(
        @"(?i)(?:https?://|\\\\)([a-zA-Z][a-zA-Z0-9\-]{0,62}(?:\.[a-zA-Z0-9\-]{1,63})*)(?:[:/\\]|$)", RegexOptions.Compiled);

    // Well-known system accounts that should not be flagged
    private static readonly HashSet<string> SystemAccounts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SYSTEM", "LOCAL SERVICE", "NETWORK SERVICE", "NT AUTHORITY", "NT SERVICE",
        "BUILTIN", "Everyone", "Administrators", "Users", "IIS_IUSRS", "Authenticated Users",
        "INTERACTIVE", "SERVICE", "ANONYMOUS LOGON", "IUSR", "DefaultAccount", "WDAGUtilityAccount",
        "UMFD-0", "UMFD-1", "DWM-1", "DWM-2", "DWM-3"
    };

    // Common OS/system paths that should NOT be scrubbed
    private static readonly string[] SystemPaths = new[]
    {
        @"\Windows\", @"\Program Files\", @"\Program Files (x86)\", @"\ProgramData\",
        @"\System32\", @"\SysWOW64\", @"\WinSxS\", @"\Microsoft.NET\"
    };

    // Localhost and loopback addresses that should NOT be scrubbed (useful for AI troubleshooting)
    private static readonly HashSet<string> LocalhostIps = new()
    {
        "127.0.0.1", "::1", "0.0.0.0", "255.255.255.255"
    };

    // Private subnets that should NOT be scrubbed (RFC 1918 private ranges)
    private static readonly string[] PrivateSubnets = new[]
    {
        "10.", "172.16.", "172.17.", "172.18.", "172.19.", "172.20.",
        "172.21.", "172.22.", "172.23.", "172.24.", "172.25.",
        "172.26.", "172.27.", "172.28.", "172.29.", "172.30.", "172.31.",
        "192.168."
    };

    public DataSanitizer(ILogger<DataSanitizer>? logger = null, SanitizerOptions? options = null)
    {
        _logger = logger;
        _options = options ?? new SanitizerOptions();
    }

    /// <summary>
    /// Sanitizes a prompt string by replacing sensitive data with placeholders
    /// </summary>
    public string SanitizePrompt(string prompt)
    {
        // Null and empty prompts come back unchanged, so a null input returns null rather than an
        // empty string.
        if (string.IsNullOrEmpty(prompt)) return prompt;

        var sanitized = prompt;

        // Steps run in a fixed order because each one sees the output of the previous ones. SSNs
        // and card numbers go first so the phone pattern cannot claim their digits, and IP
        // scrubbing runs before hostname scrubbing.
        try
        {
            // SSNs must precede phone numbers: "123-45-6789" would otherwise lose its trailing
            // "6789" to the phone pattern and leave a partial SSN behind.
            if (_options.ScrubSocialSecurityNumbers)
                sanitized = SsnPattern.Replace(sanitized, "[SSN_REDACTED]");

            // Card numbers run before phone numbers so a 16-digit card is not split into
            // phone-sized fragments.
            if (_options.ScrubCreditCards)
                sanitized = ScrubCreditCards(sanitized);

            if (_options.ScrubEmails)
                sanitized = EmailPattern.Replace(sanitized, "[EMAIL_REDACTED]");

            // Domain users run before profile paths: "C:\Users\alice" has no letter-led token
            // before the backslash after the colon, but plain "DOMAIN\alice" text is handled here
            // first.
            if (_options.ScrubDomainUsers)
                sanitized = ScrubDomainUsers(sanitized);
            
            if (_options.ScrubUserProfilePaths)
                sanitized = ScrubUserProfilePaths(sanitized);
            
            // Registry SID paths run before the general SID pass so the registry placeholder is
            // applied with its path context; afterwards no raw SID remains for ScrubSids to see.
            if (_options.ScrubRegistrySidPaths)
                sanitized = RegistrySidPathPattern.Replace(sanitized, m =>
                    m.Value.Replace(m.Groups[1].Value, "[SID_REDACTED]"));
            
            // The general SID pass only redacts S-1-5-21 domain/local account SIDs; well-known
            // SIDs stay readable.
            if (_options.ScrubSids)
                sanitized = ScrubSids(sanitized);
            
            if (_options.ScrubIpAddresses)
                sanitized = ScrubIpAddresses(sanitized);
            
            if (_options.ScrubMacAddresses)
                sanitized = MacAddressPattern.Replace(sanitized, "[MAC_REDACTED]");
            
            if (_options.ScrubPhoneNumbers)
                sanitized = PhonePattern.Replace(sanitized, "[PHONE_REDACTED]");
            
            // UNC paths run before hostname scrubbing, so a full "\\server\share\file" is replaced
            // whole and the hostname pass only sees UNC roots without a further path.
            if (_options.ScrubUncPaths)
                sanitized = ScrubUncPaths(sanitized);

            if (_options.ScrubHostnames)
                sanitized = ScrubHostnamesInUrls(sanitized);

            // The machine-name pass runs last so the structured patterns above match their
            // complete forms first.
            if (_options.ScrubComputerName)
                sanitized = ScrubLocalComputerName(sanitized);
        }
        catch (Exception ex)
        {
            // On an exception the text is returned as far as it got: earlier steps are applied,
            // later ones are not. Callers receive no signal besides the log entry.
            _logger?.LogError(ex, "Error during prompt sanitization. Returning partially sanitized result.");
        }
        
        return sanitized;
    }
    
    /// <summary>
    /// Sanitizes system events before sending to AI
    /// </summary>
    public SanitizedEvent SanitizeEvent(SystemEvent evt)
    {
        // Timestamp, type, process, ports, result and provider are copied as-is; only Path, IPs,
        // Details and Metadata go through scrubbing.
        var sanitized = new SanitizedEvent
        {
            Timestamp = evt.Timestamp,
            Type = evt.Type,
            ProcessName = evt.ProcessName,
            ProcessId = evt.ProcessId,
            Operation = evt.Operation,
            Path = evt.Type == EventType.Registry ? SanitizeRegistryPath(evt.Path) : SanitizePath(evt.Path),
            SourceIP = SanitizeIpAddress(evt.SourceIP),
            SourcePort = evt.SourcePort,
            DestinationIP = SanitizeIpAddress(evt.DestinationIP),
            DestinationPort = evt.DestinationPort,
            Result = evt.Result,
            Details = SanitizePrompt(evt.Details ?? ""),
            ProviderName = evt.ProviderName
        };
        
        // Sanitize metadata
        if (evt.Metadata.Count > 0)
        {
            // Metadata keys are matched case-insensitively to pick a field-specific sanitizer, and
            // any other key falls back to the general prompt sanitizer. Null results are stored as
            // empty strings so the dictionary never holds null.
            foreach (var kvp in evt.Metadata)
            {
                var key = kvp.Key;
                var value = kvp.Value;
                
                // Context-aware metadata sanitization
                if (key.Equals("CommandLine", StringComparison.OrdinalIgnoreCase))
                {
                    sanitized.Metadata[key] = SanitizePrompt(SanitizeCommandLine(value) ?? string.Empty);
                }
                else if (key.Equals("UserName", StringComparison.OrdinalIgnoreCase))
                {
                    sanitized.Metadata[key] = SanitizeUserName(value) ?? string.Empty;
                }
                else if (key.Equals("UserSid", StringComparison.OrdinalIgnoreCase))
                {
                    sanitized.Metadata[key] = SanitizeSid(value) ?? string.Empty;
                }
                else
                {
                    sanitized.Metadata[key] = SanitizePrompt(value);
                }
            }
        }
        
        return sanitized;
    }
    
    /// <summary>
    /// Batch sanitizes multiple events
    /// </summary>
    public List<SanitizedEvent> SanitizeEvents(IEnumerable<SystemEvent> events)
    {
        return events.Select(SanitizeEvent).ToList();
    }
    
    /// <summary>
    /// Sanitizes a correlation summary for AI prompt submission.
    /// </summary>
    public string SanitizeCorrelationSummary(string summary)
    {
        return SanitizePrompt(summary);
    }
    
    #region Private Sanitization Methods

    /// <summary>
    /// Sanitizes a file system path by replacing user-specific components
    /// </summary>
    private string? SanitizePath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        
        // Don't sanitize system paths, unless they lie under a user profile
        if (SystemPaths.Any(sp => path.Contains(sp, StringComparison.OrdinalIgnoreCase)) && !UserProfilePathPattern.IsMatch(path)) return path;
        
        if (_options.ScrubUserProfilePaths)
        {
            // Public and Default profiles are kept because they belong to no individual user.
            path = UserProfilePathPattern.Replace(path, m =>
            {
                var username = m.Groups[1].Value;
                // Don't scrub system accounts in path context
                if (IsSystemAccount(username) || username.Equals("Public", StringComparison.OrdinalIgnoreCase) || username.Equals("Default", StringComparison.OrdinalIgnoreCase))
                {
                    return m.Value;
                }
                // Replaces every occurrence of the name within the match. Example: "C:\Users\bob"
                // becomes "C:\Users\[USER]".
                return m.Value.Replace(username, "[USER]");
            });
        }
        
        // UNC redaction here applies only when the whole path starts with two backslashes.
        if (_options.ScrubUncPaths && path.StartsWith(@"\\"))
        {
            path = UncPathPattern.Replace(path, "[UNC_PATH_REDACTED]");
        }
        
        return path;
    }
    
    /// <summary>
    /// Sanitizes a file name by redacting embedded emails
    /// </summary>
    private string? SanitizeFileName(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return fileName;
        
        // Keep file names simple but remove potential PII
        if (_options.ScrubEmails)
        {
            fileName = EmailPattern.Replace(fileName, "[EMAIL]");
        }
        
        return fileName;
    }

    /// <summary>
    /// Sanitizes an IP address based on the configured IP address scrubbing options
    /// </summary>
    private string? SanitizeIpAddress(string? ip)
    {
        // A null or empty address, or disabled IP scrubbing, returns the input unchanged.
        if (string.IsNullOrEmpty(ip) || !_options.ScrubIpAddresses) return ip;

        // Don't scrub localhost/loopback — critical for AI troubleshooting
        if (LocalhostIps.Contains(ip)) return ip;

        // For private subnets, mask the host portion
        var isPrivate = PrivateSubnets.Any(s => ip.StartsWith(s));
        if (isPrivate)
        {
            // Keep subnet but mask host: 192.168.x.x
            var parts = ip.Split('.');
            if (parts.Length == 4)
                return $"{parts[0]}.{parts[1]}.x.x";
        }

        return "[IP_REDACTED]";
    }
    
    /// <summary>
    /// Sanitizes registry paths by removing user-specific components
    /// </summary>
    private string? SanitizeRegistryPath(string? regPath)
    {
        if (string.IsNullOrEmpty(regPath)) return regPath;
        
        if (_options.ScrubRegistrySidPaths)
        {
            regPath = RegistrySidPathPattern.Replace(regPath, m => m.Value.Replace(m.Groups[1].Value, "[SID]"));
        }
        
        if (_options.ScrubUserProfilePaths)
        {
            // Normalize the user shell folders key to its canonical casing
            regPath = Regex.Replace(regPath, @"(?i)\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders", @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
        }
        
        return regPath;
    }

    /// <summary>
    /// Sanitizes a command line by replacing paths, passwords, and other sensitive data
    /// </summary>
    private string? SanitizeCommandLine(string? commandLine)
    {
        if (string.IsNullOrEmpty(commandLine)) return commandLine;
        
        var sanitized = commandLine;
        
        if (_options.ScrubUserProfilePaths)
        {
            sanitized = UserProfilePathPattern.Replace(sanitized, m =>
            {
                var username = m.Groups[1].Value;
                if (IsSystemAccount(username) || username.Equals("Public", StringComparison.OrdinalIgnoreCase))
                    return m.Value;
                return m.Value.Replace(username, "[USER]");
            });
        }

        // Enhanced credential scrubbing for command lines (covers flags and assignments)
        sanitized = Regex.Replace(sanitized, @"(?i)(?:(?:\/|--?)(?:password|passwd|pwd|pass|key|secret|token|apikey|api[_-]?key|credential))(?:\s*[:=]\s*|\s+)\S+", "[CREDENTIAL_REDACTED]");
        
        // Also scrub emails if configured
        if (_options.ScrubEmails)
            sanitized = EmailPattern.Replace(sanitized, "[EMAIL]");

        return sanitized;
    }
    
    /// <summary>
    /// Sanitizes a user name by replacing domain\user patterns
    /// </summary>
    private string? SanitizeUserName(string? userName)
    {
        if (string.IsNullOrEmpty(userName)) return userName;

        // Don't scrub system accounts
        if (IsSystemAccount(userName)) return userName;

        var parts = userName.Split('\\');
        // For "DOMAIN\name" the part after the first backslash decides; for a bare name the whole
        // value does.
        var isSystem = parts.Length > 1 ? IsSystemAccount(parts[1]) : IsSystemAccount(parts[0]);

        if (isSystem) return userName;

        // System accounts are returned before this check, so they pass through whether or not
        // domain-user scrubbing is on.
        if (!_options.ScrubDomainUsers) return userName;
        
        if (parts.Length > 1)
        {
            // The domain stays visible and only the user part is hidden. Example: "CORP\alice"
            // becomes "CORP\[USER]".
            return $"{parts[0]}\\[USER]";
        }
        
        return "[USER]";
    }
    
    /// <summary>
    /// Sanitizes a Windows Security Identifier (SID) by gating on system-level SIDs
    /// </summary>
    private string? SanitizeSid(string? sid)
    {
        if (string.IsNullOrEmpty(sid) || !_options.ScrubSids) return sid;
        
        // Don't scrub well-known system SIDs or pseudo SIDs like S-1-5-6 (service)
        if (sid.StartsWith("S-1-5-") && !sid.StartsWith("S-1-5-21-"))
        {
            return sid;
        }
        
        return "[SID_REDACTED]";
    }

    /// <summary>
    /// Scrubs credit card numbers from text using regex pattern matching
    /// </summary>
    private string ScrubCreditCards(string text)
    {
        return CreditCardPattern.Replace(text, m =>
        {
            // The regex allows spaces and dashes between digits, so they are stripped before the
            // length and checksum tests.
            var digits = new string(m.Value.Where(char.IsDigit).ToArray());
            if (digits.Length >= 13 && digits.Length <= 19 && PassesLuhnCheck(digits))
            {
                return "[CARD_REDACTED]";
            }
            // Digit runs of card length that fail Luhn, such as timestamps or counters, are left
            // intact.
            return m.Value; // Don't scrub if it fails Luhn or is wrong length
        });
    }

    /// <summary>
    /// Scrubs domain\username patterns from text, preserving system accounts
    /// </summary>
    private string ScrubDomainUsers(string text)
    {
        return DomainUserPattern.Replace(text, m =>
        {
            var parts = m.Value.Split('\\');
            // The pattern allows no second backslash, so a match always has two parts; this guard
            // only protects that assumption.
            if (parts.Length != 2) return m.Value;
            
            var domain = parts[0];
            var user = parts[1];
            
            // Don't scrub system accounts
            if (IsSystemAccount(domain) || IsSystemAccount(user))
            {
                return m.Value;
            }
            
            return $"{domain}\\[USER]";
        });
    }

    /// <summary>
    /// Scrubs user profile paths (C:\Users\username) from text
    /// </summary>
    private string ScrubUserProfilePaths(string text)
    {
        return UserProfilePathPattern.Replace(text, m =>
        {
            var username = m.Groups[1].Value;
            // Don't scrub system accounts in path context
            if (IsSystemAccount(username) || username.Equals("Public", StringComparison.OrdinalIgnoreCase) || username.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                return m.Value;
            }
            return m.Value.Replace(username, "[USER]");
        });
    }

    /// <summary>
    /// Scrubs SID patterns from text
    /// </summary>
    private string ScrubSids(string text)
    {
        return SidPattern.Replace(text, m =>
        {
            var sid = m.Value;
            // Don't scrub system SIDs
            if (sid.StartsWith("S-1-5-21-")) return "[SID_REDACTED]";
            
            return sid;
        });
    }

    /// <summary>
    /// Scrubs IP addresses from text, preserving localhost
    /// </summary>
    private string ScrubIpAddresses(string text)
    {
        text = IPv4Pattern.Replace(text, m =>
        {
            var ip = m.Value;
            if (LocalhostIps.Contains(ip)) return ip;
            
            var isPrivate = PrivateSubnets.Any(s => ip.StartsWith(s));
            if (isPrivate)
            {
                var parts = ip.Split('.');
                if (parts.Length == 4)
                    return $"{parts[0]}.{parts[1]}.x.x";
            }
            
            return "[IP_REDACTED]";
        });
        
        text = IPv6Pattern.Replace(text, m =>
        {
            var ip = m.Value;
            if (ip == "::1") return ip;
            return "[IPv6_REDACTED]";
        });
        
        return text;
    }

    /// <summary>
    /// Scrubs UNC paths from text
    /// </summary>
    private string ScrubUncPaths(string text)
    {
        return UncPathPattern.Replace(text, "[UNC_PATH_REDACTED]");
    }

    /// <summary>
    /// Hostname in URL/UNC pattern — preserves IP addresses (runs AFTER IP scrubbing)
    /// but redacts hostnames embedded in URLs or UNC paths
    /// </summary>
    private string ScrubHostnamesInUrls(string text)
    {
        return HostnameInUrlPattern.Replace(text, m =>
        {
            var hostname = m.Groups[1].Value;
            // Don't touch localhost (it's the machine itself — useful diagnostic info)
            if (hostname.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return m.Value;
            return m.Value.Replace(hostname, "[HOST]");
        });
    }

    /// <summary>
    /// Opt-in: scrubs the actual machine name from text (runs LAST so other patterns match first)
    /// </summary>
    private string ScrubLocalComputerName(string text)
    {
        try
        {
            var machineName = Environment.MachineName;
            // Names of two characters or fewer are skipped to avoid replacing short substrings
            // throughout the text. Matching ignores case and word boundaries, so the name is also
            // replaced inside longer words.
            if (!string.IsNullOrEmpty(machineName) && machineName.Length > 2)
            {
                text = Regex.Replace(text, Regex.Escape(machineName), "[THIS_MACHINE]", RegexOptions.IgnoreCase);
            }
        }
        catch (Exception ex)
        {
            // Failure to read the machine name is non-fatal; the text is returned unchanged.
            _logger?.LogDebug(ex, "Failed to read machine name for sanitization");
        }
        return text;
    }

    /// <summary>
    /// Checks if a name is a well-known system account
    /// </summary>
    private static bool IsSystemAccount(string name)
    {
        // Exact names are matched case-insensitively; any DWM- or UMFD- prefix counts, covering
        // session numbers beyond those listed.
        return SystemAccounts.Contains(name)
            || name.StartsWith("DWM-", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("UMFD-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Performs the Luhn algorithm checksum on a string of digits
    /// </summary>
    private static bool PassesLuhnCheck(string digits)
    {
        // Luhn checksum: from the rightmost digit, every second digit is doubled, with 9
        // subtracted when over 9. Example: "79927398713" sums to 70, which passes.
        var sum = 0;
        var alternate = false;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var n = digits[i] - '0';
            if (alternate)
            {
                n *= 2;
                if (n > 9) n -= 9;
            }
            sum += n;
            alternate = !alternate;
        }
        return (sum % 10) == 0;
    }

    #endregion
}

/// <summary>
/// Configuration options for data sanitization
/// </summary>
public class SanitizerOptions
{
    public bool ScrubEmails { get; set; } = true;
    public bool ScrubIpAddresses { get; set; } = true;
    public bool ScrubMacAddresses { get; set; } = true;
    public bool ScrubSids { get; set; } = true;
    public bool ScrubDomainUsers { get; set; } = true;
    public bool ScrubUserProfilePaths { get; set; } = true;
    public bool ScrubRegistrySidPaths { get; set; } = true;
    /// <summary>
    /// ScrubRegistryValues and CustomPatterns are not read by DataSanitizer.
    /// </summary>
    public bool ScrubRegistryValues { get; set; } = true;
    public bool ScrubUncPaths { get; set; } = true;
    public bool ScrubHostnames { get; set; } = true;
    public bool ScrubComputerName { get; set; } = true;
    public bool ScrubSocialSecurityNumbers { get; set; } = true;
    public bool ScrubCreditCards { get; set; } = true;
    public bool ScrubPhoneNumbers { get; set; } = true;
    public Dictionary<string, string> CustomPatterns { get; set; } = new();
}

/// <summary>
/// Represents a sanitized version of a system event safe for AI prompts
/// </summary>
public class SanitizedEvent
{
    public DateTime Timestamp { get; set; }
    public EventType Type { get; set; }
    /// <summary>High-level operation</summary>
    public string? Operation { get; set; }
    public string? ProcessName { get; set; }
    public int ProcessId { get; set; }
    /// <summary>Provider name for Meta events (JalnoLia.Meta)</summary>
    public string? ProviderName { get; set; }
    public string? Path { get; set; }
    public string? SourceIP { get; set; }
    public int? SourcePort { get; set; }
    public string? DestinationIP { get; set; }
    public int? DestinationPort { get; set; }
    public string? Result { get; set; }
    public string? Details { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
    
    /// <summary>
    /// Builds one " | "-separated line in a fixed field order. Result is omitted when it is
    /// "SUCCESS" (case-sensitive), and Details appears only for the "JalnoLia.Meta" provider.
    /// </summary>
    public string ToPromptLine()
    {
        var parts = new List<string>
        {
            Timestamp.ToString("HH:mm:ss.fff"),
            $"[{Type}]"
        };

        // Show provider for Meta events to identify the source
        if (!string.IsNullOrEmpty(ProviderName))
            parts.Add($"({ProviderName})");

        if (!string.IsNullOrEmpty(Operation))
            parts.Add(Operation);
        
        if (!string.IsNullOrEmpty(ProcessName))
            parts.Add($"Process={ProcessName}(PID:{ProcessId})");
        
        if (!string.IsNullOrEmpty(Path))
            parts.Add($"Path={Path}");
        
        if (!string.IsNullOrEmpty(SourceIP))
            parts.Add($"Src={SourceIP}:{SourcePort}");
        
        if (!string.IsNullOrEmpty(DestinationIP))
            parts.Add($"Dst={DestinationIP}:{DestinationPort}");
        
        if (!string.IsNullOrEmpty(Result) && Result != "SUCCESS")
            parts.Add($"Result={Result}");
        
        if (!string.IsNullOrEmpty(Details) && ProviderName == "JalnoLia.Meta")
            parts.Add(Details);

        // Show command line if available (from kernel process events)
        if (Metadata.TryGetValue("CommandLine", out var cmdLine) && !string.IsNullOrEmpty(cmdLine))
            parts.Add($"Cmd={cmdLine}");

        // Show transfer size for network events
        if (Metadata.TryGetValue("TransferSize", out var size) && !string.IsNullOrEmpty(size))
            parts.Add($"Size={size}");

        // Show kernel category
        if (Metadata.TryGetValue("KernelCategory", out var kernCat) && !string.IsNullOrEmpty(kernCat))
            parts.Add($"Category={kernCat}");
        
        return string.Join(" | ", parts);
    }
}
