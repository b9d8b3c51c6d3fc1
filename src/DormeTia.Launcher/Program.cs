/*
 * Starts the Windows Forms app, running LauncherForm with the command-line arguments until that
 * form closes.
 */
namespace DormeTia.Launcher;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm(args));
    }
}
