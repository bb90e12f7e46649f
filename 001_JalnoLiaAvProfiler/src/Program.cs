namespace JalnoLia.AvProfiler;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Visual styles and text rendering, before any window is created.
        ApplicationConfiguration.Initialize();
        // Runs the message loop on this STA thread until the main form closes.
        Application.Run(new MainForm());
    }
}
