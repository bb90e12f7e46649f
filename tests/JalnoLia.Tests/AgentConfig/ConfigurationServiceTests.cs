using JalnoLia.AgentConfig.Services;

namespace JalnoLia.Tests.AgentConfig;

[Collection("AgentConfigFile")]
public class ConfigurationServiceTests
{
    [Fact]
    public void WrittenConfigurationIsReadBack()
    {
        var service = new ConfigurationService();
        using var _ = new ConfigFileGuard();
        var config = service.CreateConfiguration("agent-1", "org-1", "http://127.0.0.1:5999");
        config.BearerToken = "bearer";

        Assert.True(service.WriteConfigurationFile(config));
        var read = service.ReadConfigurationFile();

        Assert.NotNull(read);
        Assert.Equal("org-1", read!.OrganizationKey);
        Assert.Equal("bearer", read.BearerToken);
        Assert.Contains("JalnoLiaAgent", read.CriticalServices);
    }
}
