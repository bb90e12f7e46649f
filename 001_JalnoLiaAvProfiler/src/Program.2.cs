internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Visual styles and the text rendering default must be set before any window or control is
        // created, or the call fails for that process.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor v2 scaling keeps forms sharp when moved between monitors with different DPI
        // settings.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
