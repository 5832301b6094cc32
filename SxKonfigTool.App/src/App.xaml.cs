/*
 * Holds the application-wide debug log and a last-resort handler for exceptions that escape the UI
 * dispatcher. The handler logs the error and appends it to a crash file under the user's local
 * application data. It then shows the message and the file's path, and marks the exception handled
 * so the application keeps running.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using SxKonfigTool.Core;

namespace SxKonfigTool.App;

public partial class App : Application
{
    /// <summary>
    /// Created once per process and rooted in the executable's base directory.
    /// </summary>
    public static DebugLogService DebugLog { get; } =
        new(AppContext.BaseDirectory);

    private void OnDispatcherUnhandledException(
        object sender,
        DispatcherUnhandledExceptionEventArgs args)
    {
        try
        {
            DebugLog.Write(
                "Unbehandelte UI-Ausnahme",
                args.Exception.Message,
                args.Exception);
        }
        catch
        {
            // Logging must never mask the original application error.
        }

        // WriteCrashLog never throws. If writing fails, it returns a message instead of a path,
        // and the dialog shows that message where the path would be.
        var crashLog = WriteCrashLog(args.Exception);
        MessageBox.Show(
            "Ein unerwarteter Programmfehler ist aufgetreten.\n\n" +
            args.Exception.Message +
            "\n\nFehlerprotokoll:\n" +
            crashLog,
            "SX-Konfig-Tool – Programmfehler",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        args.Handled = true;
    }

    private static string WriteCrashLog(Exception exception)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "SX-Konfig-Tool");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "crash.log");
            File.AppendAllText(
                path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n{exception}\n\n");
            return path;
        }
        catch
        {
            return "Fehlerprotokoll konnte nicht geschrieben werden.";
        }
    }
}
