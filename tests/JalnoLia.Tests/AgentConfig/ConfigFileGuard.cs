namespace JalnoLia.Tests.AgentConfigTool;

/// <summary>Keeps the machine's agent config file as it was before a test that writes it.</summary>
public sealed class ConfigFileGuard : IDisposable
{
    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalnoLia", "Agent", "AgentConfig.json");

    private readonly string? _saved = File.Exists(Path) ? File.ReadAllText(Path) : null;

    public void Dispose()
    {
        if (_saved != null) File.WriteAllText(Path, _saved);
        else File.Delete(Path);
    }
}
