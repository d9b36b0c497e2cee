/*
 * Deletes every .bak file under the app folder and its subfolders, and stops quietly on an I/O or
 * access failure.
 */
using System.IO;

namespace Selsatro.Launcher.Ui;

public static class UpdateFiles
{
    // Whatever the update left behind: the backup of the install it replaced
    public static void CleanBackups()
    {
        try
        {
            // The first failing delete ends the loop, so the remaining files stay until the next
            // call.
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.bak", SearchOption.AllDirectories))
                File.Delete(f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing depends on this file
        }
    }
}
