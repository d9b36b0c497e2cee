/*
 * Applies a launcher update from its own process: Run validates four arguments, waits up to 30
 * seconds for the old launcher to exit, has UpdateInstall apply the files, then starts the new
 * launcher and watches for a marker file. The marker links the two processes. Run writes a .wait
 * file beside it, and MarkStarted, called in the new launcher, writes the marker only while that
 * file exists. Seeing the marker commits the install, while a timeout or an exited child rolls it
 * back.
 */
using System.Diagnostics;
using System.IO;

namespace Selsatro.Launcher;

/// <summary>
/// The short-lived half of a launcher update. The running launcher cannot replace its own
/// files, so it installs a copy of itself in <see cref="AppPaths.Updates"/> and starts it with
/// "--update". This copy waits for the real launcher to close, puts the new files in place
/// and starts the new launcher.
///
/// Keeping this deliberately small matters: this is the one part of the launcher that is
/// guaranteed to be replaced, so a bug here cannot be fixed by shipping a better launcher.
/// </summary>
public static class UpdateRunner
{
    /// <summary>The copy that exists only while an update is being applied.</summary>
    public const string Exe = "Selsatro.Launcher.exe";

    /// <summary>Created by the new launcher once it is running, so we can tell the difference
    /// between a successful update and a new launcher that dies on start-up.</summary>
    public static string StartedMark => Path.Combine(AppPaths.Updates, "started");

    /// <returns>0 on success; otherwise the copy of the launcher exits non-zero and the real
    /// one reports that the update failed, which is what makes a broken release recoverable.</returns>
    public static int Run(string[] args)
    {
        // args[1] must be a process id, and args[2] and args[3] must be existing directories: the
        // new files and the install. args[0] is not read. Any mismatch returns 2 before a file is
        // touched.
        if (args.Length != 4 || !int.TryParse(args[1], out var pid)
            || !Directory.Exists(args[2]) || !Directory.Exists(args[3]))
        {
            Log.Warn("update: bad arguments");
            return 2;
        }

        // Directory.Exists has just confirmed that both paths exist, so resolving them now
        // just turns the ones that arrived as relative text into the absolute form that
        // Path.Combine and the rollback rely on. That comes out identical for either, so
        // the copy logged here and the one inside UpdateInstall never disagree.
        var updateFull = Path.GetFullPath(args[2]);
        var installFull = Path.GetFullPath(args[3]);
        Log.Info($"update: {updateFull} -> {installFull}");

        // Wait for the real launcher to let go of its files.
        try
        {
            // GetProcessById throws ArgumentException when no such process exists, and the catch
            // below treats that as already closed. A timeout returns 3 with nothing changed.
            using var parent = Process.GetProcessById(pid);
            if (!parent.WaitForExit(TimeSpan.FromSeconds(30)))
            {
                Log.Warn("update: the launcher did not close");
                return 3;
            }
        }
        catch (ArgumentException)
        {
            // Already gone, which is the normal case once it has asked us to run.
        }

        var install = new UpdateInstall(updateFull, installFull);
        if (install.Files.Count == 0 || !install.Apply())
        {
            // Nothing was changed, so relaunching replaces nothing but looks no different to the
            // player. Relaunching at all matters because this is how the old launcher gets
            // closed for an update, and without it the player is left with nothing running.
            Start(installFull, "");
            return 4;
        }

        Process? child;
        try
        {
            Directory.CreateDirectory(AppPaths.Updates);
            // A mark left by an earlier attempt is deleted so it cannot pass for this start, and
            // the .wait file exists before the child does.
            File.Delete(StartedMark);
            File.WriteAllText(StartedMark + ".wait", "");
            child = Start(installFull, "--updated");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("update: the start marker could not be written, starting the new launcher without waiting", e);
            Start(installFull, "--updated");
            return 6;
        }

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        // Polls every 250 ms, about 80 checks in 20 seconds, and ends early on the mark or on the
        // child exiting. A null child from a failed Start ends the loop at once.
        while (DateTime.UtcNow < deadline && !File.Exists(StartedMark) && child is { HasExited: false })
            Thread.Sleep(250);

        // Removed before the mark is checked, so a late MarkStarted writes nothing after the
        // outcome is decided.
        File.Delete(StartedMark + ".wait");
        if (File.Exists(StartedMark))
        {
            File.Delete(StartedMark);
            install.Commit();
            Log.Info("update: done");
            return 0;
        }

        // The new launcher did not come up. Put the old one back rather than leaving the player
        // without a launcher.
        Log.Warn("update: the new launcher did not start, rolling back");
        try
        {
            // InvalidOperationException covers a child that exits between the check and Kill.
            // Rollback runs only after the child has had up to 5 seconds to exit.
            if (child is { HasExited: false }) child.Kill();
            child?.WaitForExit(5000);
        }
        catch (InvalidOperationException) { }
        install.Rollback();
        Start(installFull, "");
        return 5;
    }

    /// <summary>Called by the new launcher once it is up, which is how the updater learns that
    /// the replacement actually started rather than crashing before it stays running.</summary>
    public static void MarkStarted()
    {
        try
        {
            // Only while the updater's .wait file exists, so an ordinary launch leaves no mark.
            if (File.Exists(StartedMark + ".wait")) File.WriteAllText(StartedMark, AppVersion.Text);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Returns null instead of throwing when the executable cannot start, and Run's watch loop
    /// treats null as no child.
    /// </summary>
    private static Process? Start(string installDir, string arguments)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(installDir, Exe), arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = installDir,
            });
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Warn("update: could not start the launcher", e);
            return null;
        }
    }
}
