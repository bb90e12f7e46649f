/*
 * Starts the Windows Forms application by running MainForm on an STA thread.
 */
namespace JalnoLia.NetPath;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
