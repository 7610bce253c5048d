/*
 * Starts headless when the first argument is --run, exiting with the CLI's result code. Otherwise
 * it opens the main window, passing the update folder when relaunched with exactly --finish-update
 * and a folder.
 */
using System.Windows;

namespace RecompCook;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The headless path registers no dialog handler, so errors become text on standard error
        // and exit code 1.
        if (e.Args.Length > 0 && e.Args[0] == "--run")
        {
            int rc;
            try { rc = await Cli.RunAsync(e.Args); }
            catch (Exception ex) { Console.Error.WriteLine($"Error: {ex}"); rc = 1; }
            Shutdown(rc);
            return;
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            MessageBox.Show("Something unexpected went wrong:\n\n" + ex.Exception.Message, "Recomp Cook",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the dialog.
            ex.Handled = true;
        };
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // A self-update relaunches us with --finish-update and the update folder.
        string? updateDir = e.Args.Length == 2 && e.Args[0] == Updater.FinishArg ? e.Args[1] : null;
        MainWindow = new MainWindow(updateDir);
        MainWindow.Show();
    }
}
