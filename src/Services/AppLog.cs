/*
 * Appends timestamped INFO and HATA lines to desktop.log under the data root, one writer at a time
 * through a shared lock. Any failure while creating the folder or writing is swallowed, so a
 * broken log never stops the caller.
 */
using System.IO;

namespace BrisaRa.Desktop.Services;

public static class AppLog
{
    private static readonly object Sync = new();
    private static string LogFile => Path.Combine(DesktopOptions.DataRoot, "desktop.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Error(Exception exception, string message) => Write("HATA", $"{message}: {exception}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync)
            {
                // Created on every write so logging still works when the data folder does not
                // exist yet.
                Directory.CreateDirectory(DesktopOptions.DataRoot);
                File.AppendAllText(LogFile, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
