namespace JalnoLia.Core.Configuration;

// Sections of MonitorConfiguration and ProviderSettings that no code reads yet; they hold no settings.
public class CopilotSettings { }

public class DatabaseSettings { }

public class FilterSettings { }

public class AlertSettings { }

public class CustomProviderConfig { }
