/*
 * Holds the settings that ParseArguments fills from the command line; until a flag overrides them,
 * the registration token is empty and the API endpoint has a default.
 */
namespace JalnoLia.AgentConfig;

class CommandLineOptions
{
    public bool Silent { get; set; }
    public string RegistrationToken { get; set; } = string.Empty;
    public string ApiEndpoint { get; set; } = "https://jalnolia.example";
    public bool NoStart { get; set; }
    public bool NoConfirm { get; set; }
    public bool NoWait { get; set; }
    public bool Force { get; set; }
    public bool Verbose { get; set; }
}
