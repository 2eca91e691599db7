/*
 * Installs startup handlers for unhandled exceptions from the UI dispatcher, from unobserved tasks
 * and from the app domain, and each handler writes the exception to a log file in the launcher's
 * storage folder. Dispatcher exceptions are marked handled so the launcher keeps running, and a
 * warning box names the log path when the write succeeded. ErrorLog serializes writes behind one
 * lock and deletes the file once it passes 256 KiB before appending.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Blackout.Launcher.Services;

namespace Blackout.Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs args)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += (_, error) =>
        {
            ErrorLog.Write(error.Exception);
            error.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
        {
            // ExceptionObject is typed as object, so only values that are actually Exception
            // instances are logged.
            if (error.ExceptionObject is Exception exception) ErrorLog.Write(exception);
        };
        base.OnStartup(args);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        var detail = ErrorLog.Write(args.Exception);
        // Marking the exception handled stops the dispatcher from rethrowing it, which is what
        // lets the launcher keep running.
        args.Handled = true;
        var message = "Something went wrong in the launcher. You can keep using it; if this happens again, restart it." +
                      (detail == null ? "" : $"\n\nDetails were saved to:\n{detail}");
        // The box is owned by the main window only while that window is loaded and visible;
        // otherwise it is shown unowned.
        if (MainWindow is { IsLoaded: true, IsVisible: true })
            MessageBox.Show(MainWindow, message, "DayZ BLACKOUT Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            MessageBox.Show(message, "DayZ BLACKOUT Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}

internal static class ErrorLog
{
    private static readonly Lock Sync = new();
    private const long MaxBytes = 262144;

    public static string Write(Exception error)
    {
        // The handlers can fire on different threads, so the lock keeps the size check, delete and
        // append from interleaving.
        using var _ = Sync.EnterScope();
        try
        {
            Directory.CreateDirectory(LauncherStorage.DefaultPath);
            var path = Path.Combine(LauncherStorage.DefaultPath, "launcher-errors.log");
            // The size is checked before appending, so the file can exceed 262144 bytes by one
            // entry before it is reset.
            if (File.Exists(path) && new FileInfo(path).Length > MaxBytes) File.Delete(path);
            File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] {error}{Environment.NewLine}{Environment.NewLine}");
            return path;
        }
        catch (Exception fileError) when (fileError is IOException or UnauthorizedAccessException)
        {
            // A null path makes the dialog leave out the details line; exceptions of other types
            // propagate to the caller.
            return null;
        }
    }
}
