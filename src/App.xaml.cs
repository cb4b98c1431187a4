/*
 * The start. Without arguments it shows the launcher window; with arguments the launcher was
 * started elevated by SystemTasks.RunElevatedAsync, so it does that one task and exits with its
 * code, showing no window.
 */
using System.Windows;
using AcbLauncher.Core;

namespace AcbLauncher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0)
        {
            Shutdown(SystemTasks.Run(e.Args));
            return;
        }
        new MainWindow().Show();
    }
}
