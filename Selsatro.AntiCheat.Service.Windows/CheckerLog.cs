/*
 * The checker's own log: timestamped lines in one file per local calendar day, in the launcher's
 * log folder (%LocalAppData%\DalraZo\logs) beside the launcher's files. A scanner that keeps
 * failing the same way is logged once per streak, not every round. Logging failures are
 * swallowed so that they never break the checker.
 */
using System.Text;

namespace Selsatro.AntiCheat.Service.Windows;

public static class CheckerLog
{
    private static readonly Lock Gate = new();

    /// <summary>The last failure text logged per area; the same text again continues its streak.</summary>
    private static readonly Dictionary<string, string> Streaks = new(StringComparer.Ordinal);

    /// <summary>The launcher's per-user folder, the same one its AppPaths.Root names.</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraZo");

    public static string Folder => Path.Combine(Root, "logs");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                var now = DateTime.Now;
                File.AppendAllText(Path.Combine(Folder, $"checker-{now:yyyy-MM-dd}.log"),
                    $"{now:HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>A scanner's failure; logged when it differs from the last one logged for that area.</summary>
    public static void Failure(string area, Exception? e)
    {
        var text = e is null ? "failed" : $"{e.GetType().Name}: {e.Message}";
        lock (Gate)
        {
            if (Streaks.TryGetValue(area, out var last) && last == text) return;
            Streaks[area] = text;
        }
        Write($"{area} failed: {text}");
    }
}
