/*
 * Turns on WinForms visual styles and GDI text rendering; this must run before any window is
 * created.
 */
namespace JalnoLia.AvProfiler;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
