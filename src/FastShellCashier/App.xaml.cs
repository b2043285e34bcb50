/*
 * Registers handlers at startup for UI-thread, AppDomain and unobserved task exceptions, each
 * writing a line through Log; UI-thread errors are also shown to the cashier.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace FastShellCashier;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, ex) =>
        {
            Log("DispatcherUnhandledException: " + ex.Exception);
            MessageBox.Show("Ошибка кассы: " + ex.Exception.Message, "FastShell Касса", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marked handled so the dispatcher keeps running and the app stays open after the
            // message box.
            ex.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            // The thrown object is logged whatever its type; the process still ends.
            Log("UnhandledException: " + ex.ExceptionObject);
        };
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Log("UnobservedTaskException: " + ex.Exception);
            // Marked observed so the runtime does not escalate the task's exception.
            ex.SetObserved();
        };
        base.OnStartup(e);
    }

    internal static void Log(string line)
    {
        // Failures are swallowed because Log runs inside crash handlers and must not throw again.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastShellCashier");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "cashier.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
