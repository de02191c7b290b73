/*
 * Sends unhandled exceptions from the UI dispatcher, unobserved tasks and the app domain to the
 * Serilog log, and shows an error dialog naming today's log file for UI errors and for app-domain
 * errors that end the process. Register attaches all three handlers.
 */
using System.Windows;
using Serilog;

namespace MELLATRA.UI.Services;

public static class GlobalErrorHandler
{
    public static void Register(Application app)
    {
        app.DispatcherUnhandledException += OnDispatcherException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    private static void OnDispatcherException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unhandled UI exception");
        ShowCrashDialog(e.Exception, fatal: false);
        // Marking the exception handled keeps the application running after the dialog closes.
        e.Handled = true;
    }

    private static void OnUnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unobserved task exception");
        // These are logged only, with no dialog; SetObserved marks the exception as observed.
        e.SetObserved();
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; then ex is null and the dialog's last line
        // shows only the colon.
        var ex = e.ExceptionObject as Exception;
        Log.Fatal(ex, "Fatal unhandled exception (IsTerminating={IsTerminating})", e.IsTerminating);
        // The log is flushed before the blocking dialog, since the process may end once this
        // handler returns.
        AppLogger.CloseAndFlush();

        if (e.IsTerminating)
            ShowCrashDialog(ex, fatal: true);
    }

    private static void ShowCrashDialog(Exception? ex, bool fatal)
    {
        var title   = fatal ? "MELLATRA — Fatal Error" : "MELLATRA — Unexpected Error";
        var message = fatal
            ? "MELLATRA encountered a fatal error and must close."
            : "MELLATRA encountered an unexpected error. The application will continue.";

        MessageBox.Show(
            $"{message}\n\n" +
            $"Log: {AppLogger.TodayLogPath}\n\n" +
            $"{ex?.GetType().Name}: {ex?.Message}",
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
