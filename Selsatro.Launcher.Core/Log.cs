/*
 * Appends timestamped lines to one log file per local calendar day and deletes old files. Logging
 * failures are swallowed so that they never break the caller.
 */
using System.Text;
using System.Threading;

namespace Selsatro.Launcher;

/// <summary>Diagnostics that go where the player's problems go: a file they can hand us.</summary>
public static class Log
{
    /// <summary>
    /// Serializes writes from different threads so that lines from two threads are not interleaved
    /// within one file.
    /// </summary>
    private static readonly Lock Gate = new();

    public static void Info(string message) => Write("INFO", message);

    /// <summary>
    /// Warnings keep only the exception's type and message, while Error below writes the full
    /// exception text, including the stack trace.
    /// </summary>
    public static void Warn(string message, Exception? e = null)
        => Write("WARN", e is null ? message : $"{message}: {e.GetType().Name}: {e.Message}");

    public static void Error(string message, Exception? e = null)
        => Write("ERROR", e is null ? message : $"{message}: {e}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                // The folder is created again on every write, so logs still work after the folder
                // is deleted.
                Directory.CreateDirectory(AppPaths.Logs);
                var now = DateTime.Now;
                // The date in the file name comes from local time, so lines written after midnight
                // start a new file.
                var file = Path.Combine(AppPaths.Logs, $"launcher-{now:yyyy-MM-dd}.log");
                File.AppendAllText(file, $"{now:HH:mm:ss} {level} {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Keep a week. A crash storm must not fill the disk.</summary>
    public static void Prune()
    {
        try
        {
            if (!Directory.Exists(AppPaths.Logs)) return;
            foreach (var file in Directory.GetFiles(AppPaths.Logs, "launcher-*.log"))
            {
                // Age is judged by each file's last write time, not by the date in its name. A
                // file is deleted once it is more than seven days older than now.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-7)) File.Delete(file);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
