/*
 * Covers the configuration tool against a local cloud API server. One test takes a registration
 * token issued by the server, registers, writes the agent config file and reads it back, all
 * inside a guard that restores the machine's file afterwards. The other test runs the tool as a
 * child process in silent mode with a bad endpoint.
 */
using System.Diagnostics;
using JalnoLia.AgentConfig.Models;
using JalnoLia.AgentConfig.Services;

namespace JalnoLia.Tests.AgentConfigTool;

/// <summary>
/// The shared collection keeps tests that write the machine-wide config file from running in
/// parallel.
/// </summary>
[Collection("AgentConfigFile")]
public class ConfigurationServiceTests(CloudApiServer cloud) : IClassFixture<CloudApiServer>
{
    [Fact]
    public async Task RegistersWithAnIssuedTokenAndWritesTheConfigTheAgentReads()
    {
        var (token, organizationId) = await cloud.IssueTokenAsync();
        var api = new CloudApiClient(cloud.Endpoint);
        var service = new ConfigurationService();
        // Disposing the guard puts back the file that existed before the test, or deletes it if
        // there was none.
        using var _ = new ConfigFileGuard();
        var request = new AgentTokenRegistrationRequest { AgentId = service.GenerateAgentId(), ServerName = "host", RegistrationToken = token };

        var registered = await api.RegisterAgentWithTokenAsync(request);
        var config = service.CreateConfiguration(request.AgentId, registered!.OrganizationId, cloud.Endpoint);
        config.BearerToken = registered.BearerToken;
        Assert.True(service.WriteConfigurationFile(config));

        var read = service.ReadConfigurationFile()!;
        Assert.Equal((organizationId, cloud.Endpoint), (read.OrganizationKey, read.ApiEndpoint));
        Assert.StartsWith("brr_", read.BearerToken);
        // A token the server never issued must make registration return null rather than throw.
        Assert.Null(await api.RegisterAgentWithTokenAsync(new AgentTokenRegistrationRequest { AgentId = "x", RegistrationToken = "etd_unknown" }));
    }

    [Fact]
    public void SilentRunThatFailsEndsWithoutWaitingForAKey()
    {
        var dll = System.IO.Path.Combine(AppContext.BaseDirectory, "JalnoLia.AgentConfig.dll");
        // The endpoint has no scheme. Standard input is redirected and never written, so a run
        // that waited for a key would not end on its own.
        using var tool = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --silent --reg-token etd_x --api-endpoint 127.0.0.1:5080") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // Output is read to the end before waiting for exit, so a full output pipe cannot block
        // the child.
        var output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();

        Assert.Equal(1, tool.ExitCode);
        Assert.Contains("FATAL ERROR: Invalid URI", output);
    }
}
