using JalnoLia.AvProfiler;

namespace JalnoLia.AvProfiler;

static class Program
{
    [STAThread]
    static void Main()
    {
        // High DPI support.
        ApplicationConfiguration.Initialize();
        // Runs the message loop on this STA thread until the main form closes.
        Application.Run(new MainForm());
    }
}
