/*
 * Appends timestamped lines to one log file next to the portable app. Writes from any thread are
 * serialized by a lock, and a failed write is dropped so logging never breaks the caller.
 */
using System.IO;

namespace WinFixCleanPortable.Helpers;

public static class AppLogger
{
    private static readonly object Sync = new();

    public static string LogFilePath { get; } = Path.Combine(FormatHelper.GetPortableBaseDirectory(), "app.log");

    public static void LogInfo(string message) => Write("INFO", message);

    public static void LogWarn(string message) => Write("WARN", message);

    public static void LogError(string message, Exception? exception) =>
        Write("ERROR", exception == null ? message : message + Environment.NewLine + exception);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync)
            {
                File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
