/*
 * Entry point that checks for elevated rights, parses the arguments into a CommandLineOptions, and
 * then runs either a silent flow or an interactive flow. Each flow registers this machine with the
 * cloud API and writes the agent configuration. Both flows go through the same steps in the same
 * order: create a new agent ID, post a registration request with the token, build a configuration
 * from the returned organization ID and the endpoint, copy in the bearer token, write the file,
 * and start the installed service unless --no-start was given. The interactive flow adds a health
 * check, a prompt and backup when a configuration already exists, a token prompt with validation,
 * and a confirmation before saving. Each path returns 0 on success or when the user keeps the
 * existing configuration, and 1 on failure or cancellation.
 */
using JalnoLia.AgentConfig.Models;
using JalnoLia.AgentConfig.Services;
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace JalnoLia.AgentConfig;

class Program
{
    /// <summary>
    /// Returns the process exit code. This is whatever the chosen mode returns, or 1 when the
    /// rights check fails or an exception escapes a mode.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // ENABLE UTF-8 OUTPUT FOR EMOJIS
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // The banner clears the screen and is printed before the rights check and before argument
        // parsing, so it appears on every run, including --help.
        DisplayBanner();

        // Check if running as admin
        if (!IsAdministrator())
        {
            // The arguments have not been parsed yet at this point, so this path waits for a key
            // press whatever flags were given. IsAdministrator also returns false when the check
            // itself throws.
            Console.WriteLine("\nERROR: This program must be run as Administrator");
            Console.WriteLine("Please right-click and select 'Run as Administrator'\n");
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
            return 1;
        }

        // Parse command-line arguments
        var options = ParseArguments(args);

        // Both modes already turn registration exceptions into exit code 1. This catch therefore
        // covers what escapes them, such as a UriFormatException from the CloudApiClient
        // constructor when --api-endpoint is not an absolute URI.
        try
        {
            // Parsing --silent also set NoConfirm and NoWait. The silent flow itself never reads
            // from the console.
            if (options.Silent == true)
            {
                // Silent mode - automated
                return await RunSilentModeAsync(options);
            }
            else
            {
                // Interactive mode - wizard with prompts
                return await RunInteractiveModeAsync(options);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"\n❌ FATAL ERROR: {ex.Message}");
            // Verbose adds only the stack trace. The message line is printed either way.
            if (options.Verbose)
            {
                Console.WriteLine($"\nStack Trace:\n{ex.StackTrace}");
            }
            // Only wait if interactive
            if (options.NoWait != true)
            {
                // No flag of its own sets NoWait; only --silent does. Interactive runs therefore
                // always wait for a key here.
                Console.WriteLine("\nPress any key to exit...");
                Console.ReadKey();
            }
            return 1;
        }
    }

    /// <summary>
    /// Unlike the silent flow, this one checks the health endpoint first. An unreachable endpoint
    /// therefore stops the run before any token is asked for or any file is touched.
    /// </summary>
    static async Task<int> RunInteractiveModeAsync(CommandLineOptions options)
    {
        var configService = new ConfigurationService();
        var serviceManager = new ServiceManager();

        Console.WriteLine("Starting interactive agent configuration...\n");

        // Create API client
        var apiClient = new CloudApiClient(options.ApiEndpoint);

        // Validate connection to CloudAPI
        if (!await apiClient.ValidateConnectionAsync())
        {
            Console.WriteLine("\n❌ Cannot reach CloudAPI. Please check your internet connection.");
            Console.WriteLine("\nPress any key to exit...");
            Console.ReadKey();
            return 1;
        }

        // Check if there's an existing configuration
        var existingConfig = configService.ReadConfigurationFile();
        // ReadConfigurationFile returns null both when no file exists and when it cannot be read
        // or parsed, so either case skips this prompt. --force also skips the prompt and the
        // backup that follows it, and the existing file is then replaced directly.
        if (existingConfig != null && !options.Force)
        {
            Console.WriteLine("\n⚠️  EXISTING CONFIGURATION FOUND");
            configService.DisplayConfiguration(existingConfig);

            Console.Write("Do you want to reconfigure? This will replace the current configuration (y/N): ");
            // End of input makes response null, which matches neither "y" nor "yes". The default
            // is therefore to keep the existing configuration and exit with 0.
            var response = Console.ReadLine()?.Trim().ToLower();

            // Only "y" or "yes", trimmed and in any case, continues. The existing file is then
            // copied to a backup before anything is registered or written.
            if (response != "y" && response != "yes")
            {
                Console.WriteLine("\n✓ Keeping existing configuration");
                return 0;
            }

            // Backup existing config
            configService.BackupConfiguration();
        }

        // Get credentials — structured prompts with validation
        Console.WriteLine("\n" + new string('=', 60));
        Console.WriteLine("AGENT SETUP");
        Console.WriteLine(new string('=', 60));
        Console.WriteLine("\nTo configure your agent, you need a Registration Token.");
        Console.WriteLine("\n1. Visit https://jalnolia.example/agent-setup");
        Console.WriteLine("2. Sign in as an organization admin");
        Console.WriteLine("3. Click '+ New Token' and copy the token");
        Console.WriteLine("4. Paste it below");
        Console.WriteLine(new string('=', 60));

        string registrationToken;
        // The loop repeats until a non-blank token is accepted. Only blank input, or a value
        // without the prefix that the user then declines, goes back to the prompt.
        while (true)
        {
            Console.Write("\nEnter Registration Token: ");
            var line = Console.ReadLine();
            // End of input ends the prompt instead of asking again.
            if (line == null)
            {
                Console.WriteLine("\n❌ No registration token entered");
                return 1;
            }
            // The trimmed value is what gets sent to the server, so surrounding spaces in a pasted
            // token do not matter.
            registrationToken = line.Trim();
            if (string.IsNullOrWhiteSpace(registrationToken))
            {
                Console.WriteLine("❌ Registration token cannot be empty. Please try again.");
                continue;
            }
            // StartsWith(string) is case-sensitive, so a value such as "ETD_abc" still triggers
            // the warning.
            if (!registrationToken.StartsWith("etd_"))
            {
                Console.WriteLine("⚠️  Warning: Registration tokens start with 'etd_'");
                Console.Write("Continue with this value anyway? (y/N): ");
                var confirm = Console.ReadLine()?.Trim().ToLower();
                // Any answer other than y or yes, including end of input, returns to the token
                // prompt rather than ending the run.
                if (confirm != "y" && confirm != "yes") continue;
            }
            break;
        }

        // Generate agent ID
        var agentId = configService.GenerateAgentId();

        // Register agent using token
        Console.WriteLine("\n🔄 Registering agent with ET Ducky Cloud...");

        // GenerateAgentId produces a fresh GUID on every run, and the ID in an existing
        // configuration is not reused. Each reconfiguration therefore registers under a new agent
        // ID.
        var tokenRequest = new AgentTokenRegistrationRequest
        {
            AgentId = agentId,
            ServerName = Environment.MachineName,
            RegistrationToken = registrationToken,
            OSVersion = configService.GetOSVersion(),
            AgentVersion = GetAgentVersion()
        };

        AgentTokenRegistrationResponse tokenResponse;
        // RegisterAgentWithTokenAsync returns null for refusals it recognizes and rethrows network
        // errors and timeouts. Both outcomes end the run here with exit code 1 after a key press.
        try
        {
            tokenResponse = await apiClient.RegisterAgentWithTokenAsync(tokenRequest);
            if (tokenResponse == null)
            {
                Console.WriteLine("\n❌ Registration failed. The token may be invalid, expired, or revoked.");
                Console.WriteLine("Please get a new token from https://jalnolia.example/agent-setup");
                Console.WriteLine("\nPress any key to exit...");
                Console.ReadKey();
                return 1;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"\n❌ Registration failed: {ex.Message}");
            Console.WriteLine("\nPress any key to exit...");
            Console.ReadKey();
            return 1;
        }

        // OrganizationName may be missing from the response, in which case the organization ID is
        // shown in its place.
        Console.WriteLine($"✅ Registered to organization: {tokenResponse.OrganizationName ?? tokenResponse.OrganizationId}");

        // A missing bearer token only produces a warning. The configuration is still built and
        // saved with the value exactly as received.
        if (!string.IsNullOrEmpty(tokenResponse.BearerToken))
        {
            Console.WriteLine("✅ Bearer token received from server");
        }
        else
        {
            Console.WriteLine("⚠️  No bearer token in registration response — agent may not authenticate");
        }

        // Create configuration
        var newConfig = configService.CreateConfiguration(
            agentId,
            tokenResponse.OrganizationId,
            options.ApiEndpoint
        );
        // CreateConfiguration does not set BearerToken, so it is assigned here, before the summary
        // is shown and the file is written.
        newConfig.BearerToken = tokenResponse.BearerToken;

        // Display configuration summary
        configService.DisplayConfiguration(newConfig);

        // Confirm before saving
        if (!options.NoConfirm)
        {
            // With --no-confirm this prompt is skipped and the configuration is saved straight
            // away.
            Console.Write("Save this configuration? (Y/n): ");
            var response = Console.ReadLine()?.Trim().ToLower();
            // The default answer is Yes. Only an explicit "n" or "no" cancels, and end of input
            // saves.
            if (response == "n" || response == "no")
            {
                Console.WriteLine("\n❌ Configuration cancelled");
                return 1;
            }
        }

        // Save configuration file
        if (!configService.WriteConfigurationFile(newConfig))
        {
            Console.WriteLine("\n❌ Failed to save configuration");
            Console.WriteLine("\nPress any key to exit...");
            Console.ReadKey();
            return 1;
        }

        // Start service
        if (options.NoStart != true)
        {
            // The service is started only if it is installed. A failed start or a missing service
            // only produces a warning, and the run still ends with 0.
            if (serviceManager.IsServiceInstalled())
            {
                if (!serviceManager.StartService())
                {
                    Console.WriteLine("\n⚠️  Service failed to start. You may need to start it manually.");
                }
            }
            else
            {
                Console.WriteLine("\n⚠️  Service is not installed. Please run the installer first.");
            }
        }

        // Success!
        Console.WriteLine("\n" + new string('=', 60));
        Console.WriteLine("✅ AGENT CONFIGURATION COMPLETE!");
        Console.WriteLine(new string('=', 60));
        Console.WriteLine($"\nAgent ID: {agentId}");
        Console.WriteLine($"Organization: {tokenResponse.OrganizationName ?? tokenResponse.OrganizationId}");
        Console.WriteLine($"Server: {newConfig.ServerName}");
        Console.WriteLine("\nThe agent is now configured and running!");
        Console.WriteLine("Events will be uploaded to CloudAPI automatically.");
        Console.WriteLine(new string('=', 60));

        // Only wait if interactive
        if (options.NoWait != true)
        {
            // The wait is skipped only when NoWait is set, which happens only through --silent.
            Console.WriteLine("\nPress any key to exit...");
            Console.ReadKey();
        }

        return 0;
    }

    /// <summary>
    /// Non-interactive flow: there is no health check, no check for an existing configuration and
    /// no backup, so an existing file is replaced directly. Every failure returns 1 without waiting
    /// for a key.
    /// </summary>
    static async Task<int> RunSilentModeAsync(CommandLineOptions options)
    {
        // The token is checked before any client is created, and here it is not checked for the
        // etd_ prefix. A missing token is reported with the flag's name so the command line can be
        // corrected.
        if (string.IsNullOrEmpty(options.RegistrationToken))
        {
            Console.WriteLine("ERROR: --reg-token is required for silent mode");
            return 1;
        }

        var configService = new ConfigurationService();
        var serviceManager = new ServiceManager();
        var apiClient = new CloudApiClient(options.ApiEndpoint);

        // Generate agent ID
        var agentId = configService.GenerateAgentId();

        var tokenRequest = new AgentTokenRegistrationRequest
        {
            AgentId = agentId,
            ServerName = Environment.MachineName,
            RegistrationToken = options.RegistrationToken,
            OSVersion = configService.GetOSVersion(),
            AgentVersion = GetAgentVersion()
        };

        AgentTokenRegistrationResponse tokenResponse;
        try
        {
            // Network errors and timeouts that are rethrown by the client are caught just below,
            // so silent runs never reach the fatal handler in Main for registration problems.
            tokenResponse = await apiClient.RegisterAgentWithTokenAsync(tokenRequest);
            if (tokenResponse == null)
            {
                Console.WriteLine("ERROR: Registration failed — token invalid, expired, or revoked");
                return 1;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR: Registration failed — {ex.Message}");
            return 1;
        }

        var config = configService.CreateConfiguration(
            agentId,
            tokenResponse.OrganizationId,
            options.ApiEndpoint
        );
        config.BearerToken = tokenResponse.BearerToken;

        // WriteConfigurationFile prints its own error message, so no further message is printed
        // here.
        if (!configService.WriteConfigurationFile(config))
        {
            return 1;
        }

        // The result of StartService is not checked. A failed or skipped start still leaves the
        // exit code at 0.
        if (options.NoStart != true && serviceManager.IsServiceInstalled())
        {
            serviceManager.StartService();
        }

        return 0;
    }

    /// <summary>
    /// Flags are matched case-insensitively after ToLower, but values are taken as typed. For
    /// example, "--REG-TOKEN etd_X" sets the token to "etd_X". Unknown arguments are ignored, and a
    /// repeated flag overwrites the earlier value.
    /// </summary>
    static CommandLineOptions ParseArguments(string[] args)
    {
        var options = new CommandLineOptions();

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLower())
            {
                case "--silent":
                case "-s":
                    options.Silent = true;
                    options.NoConfirm = true;
                    options.NoWait = true;
                    break;

                case "--reg-token":
                    // Advancing i consumes the value, so it is not parsed again as a flag. A
                    // trailing --reg-token with no value is ignored, which leaves the token empty.
                    if (i + 1 < args.Length)
                        options.RegistrationToken = args[++i];
                    break;

                case "--api-endpoint":
                case "--api-url":
                    if (i + 1 < args.Length)
                        options.ApiEndpoint = args[++i];
                    break;

                case "--no-start":
                    options.NoStart = true;
                    break;

                case "--no-confirm":
                    options.NoConfirm = true;
                    break;

                case "--force":
                case "-f":
                    options.Force = true;
                    break;

                case "--verbose":
                case "-v":
                    options.Verbose = true;
                    break;

                case "--help":
                case "-h":
                case "/?":
                    // Environment.Exit ends the process immediately with code 0. Arguments after
                    // the help flag are never parsed, and no mode runs.
                    DisplayHelp();
                    Environment.Exit(0);
                    break;
            }
        }

        return options;
    }

    static string GetAgentVersion()
    {
        return typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    }

    static bool IsAdministrator()
    {
        // Any exception during the check counts as not elevated, so Main refuses to continue.
        try
        {
            // Off Windows the OS says whether the process is privileged (root).
            if (!OperatingSystem.IsWindows())
                return Environment.IsPrivilegedProcess;
            // On Windows, IsInRole for the built-in Administrators group reports true only when
            // the process token holds that membership, which under UAC means an elevated process.
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    static void DisplayBanner()
    {
        var version = GetAgentVersion();
        // Console.Clear throws when output is redirected or there is no console. The exception is
        // ignored so that the banner is still printed.
        try { Console.Clear(); } catch { }
        // The version is padded with spaces to 27 characters so the right border stays aligned.
        // PadRight never shortens a string, so a longer version pushes the border out.
        Console.WriteLine(@"
╔══════════════════════════════════════════════════════════╗
║                                                          ║
║              ET DUCKY AGENT CONFIGURATION                ║
║                      Version " + version.PadRight(27) + @"║
║                                                          ║
╚══════════════════════════════════════════════════════════╝
");
    }

    static void DisplayHelp()
    {
        // Describes the flags ParseArguments accepts. The --api-url alias is also accepted by the
        // parser but is not listed here.
        Console.WriteLine(@"
ET Ducky Agent Configuration Tool

USAGE:
    CyteLix.exe [OPTIONS]

INTERACTIVE MODE (Default):
    CyteLix.exe

    Runs the interactive configuration wizard.
    You'll need a Registration Token from https://jalnolia.example/agent-setup

SILENT MODE:
    CyteLix.exe --silent --reg-token <TOKEN>

    Configures the agent without user interaction (for automated deployments).

OPTIONS:
    --silent, -s              Run in silent mode (no UI)
    --reg-token <TOKEN>       Registration token (required for silent mode, starts with etd_)
    --api-endpoint <URL>      CloudAPI endpoint (default: https://jalnolia.example)
    --no-start                Don't start the service after configuration
    --no-confirm              Skip confirmation prompts
    --force, -f               Overwrite existing configuration without asking
    --verbose, -v             Show detailed error messages
    --help, -h, /?            Show this help message

EXAMPLES:
    # Interactive configuration
    CyteLix.exe

    # Silent installation for enterprise deployment
    CyteLix.exe --silent --reg-token etd_abc123...

    # Configure but don't start service
    CyteLix.exe --no-start

    # Force reconfiguration
    CyteLix.exe --force

For more information, visit: https://jalnolia.example/docs
");
    }
}
