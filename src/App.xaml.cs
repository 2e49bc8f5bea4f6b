/*
 * Shows the main window normally, but with --self-test runs the self-test without a window and
 * exits with code 0 on success or 1 after logging and printing the error.
 */
using System.Windows;
using BrisaRa.Desktop.Services;

namespace BrisaRa.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!e.Args.Contains("--self-test"))
        {
            new MainWindow().Show();
            return;
        }

        try
        {
            DesktopSelfTest.Run();
            Shutdown(0);
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, "Self-test");
            Console.Error.WriteLine(exception.Message);
            Shutdown(1);
        }
    }
}
