using System;
using System.IO;
using System.Threading;

namespace ScnShot.App.Services;

/// <summary>
/// Very small append-only diagnostics logger for the desktop shell.
///
/// Logs are written to %LOCALAPPDATA%/ScnShot/Logs/scnshot.log
/// using simple synchronous appends. The volume is low (capture workflows, clipboard fallback,
/// render failures), so no background queue or rotation is needed.
/// </summary>
public static class AppLogger
{
    private static readonly Lock SyncRoot = new();

    private static string LogFilePath
    {
        get
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ScnShot",
                "Logs");
            // CreateDirectory is a no-op when the folder exists, and running it on every write
            // recreates the folder if it was deleted while the app runs.
            Directory.CreateDirectory(logDirectory);

            return Path.Combine(logDirectory, "scnshot.log");
        }
    }

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception exception = null)
        => Write("WARN", message, exception);

    public static void Error(string message, Exception exception = null)
        => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception exception)
    {
        // Logging must never throw — diagnostics are strictly best-effort and the caller is
        // typically already handling a more important failure path.
        try
        {
            // The zzz offset keeps entries comparable when the machine's time zone or daylight
            // saving changes between runs.
            var timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
            var line = exception is null
                ? $"[{timestamp}] [{level}] {message}{Environment.NewLine}"
                : $"[{timestamp}] [{level}] {message}{Environment.NewLine}{exception}{Environment.NewLine}";

            // Serializes appends within this process so concurrent callers never interleave
            // partial lines.
            using (SyncRoot.EnterScope())
            {
                File.AppendAllText(LogFilePath, line);
            }
        }
        catch
        {
            // Intentionally swallowed: a logging failure (full disk, locked file, ...) must
            // never crash the app or mask the actual error being logged.
        }
    }
}
