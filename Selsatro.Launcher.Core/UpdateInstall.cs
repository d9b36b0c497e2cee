/*
 * Copies an update's files over an install folder, keeping each replaced file beside it as a
 * backup until Commit removes the backups. The file list is read once in the constructor, and
 * Apply, Rollback and Commit all work from it. Rollback belongs between Apply and Commit: once the
 * backups are gone, every file looks new and would be deleted.
 */
using System.IO;

namespace Selsatro.Launcher;

/// <summary>
/// Puts the files an update downloaded over the ones already in the install
/// folder, and can take them back off (CS2 running, a drive filling up, a file
/// locked by something else) without leaving the client half old and half new.
/// The old copy of every file it is about to replace stays beside it under a
/// ".bak" name until the update is committed, so there is always something to
/// roll back to.
/// </summary>
public sealed class UpdateInstall
{
    private string _updateDir;
    private string _installDir;

    public const string BackupSuffix = ".bak";

    public UpdateInstall(string updateDir, string installDir)
    {
        _updateDir = updateDir;
        _installDir = installDir;

        // Paths are relative to the update folder, so "bin/app.dll" lands at the same place under
        // the install folder. Only a manifest at the top level is left out. A missing update
        // folder gives an empty list, for which Apply does nothing and returns true.
        Files = Directory.Exists(_updateDir)
            ? Directory.GetFiles(_updateDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(_updateDir, f))
                .Where(f => !f.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) && UpdateCheck.SafePath(f))
                .ToList()
            : new List<string>();
    }

    /// <summary>Every file the update brings, by its path under the install
    /// folder.</summary>
    public IReadOnlyList<string> Files { get; }

    /// <summary>
    /// Copies each file in. A file that is already there is first moved out of
    /// the way under <c>BackupSuffix</c>, so a rollback can put it back. If a
    /// copy fails, what was already copied is taken back out.
    /// </summary>
    public bool Apply()
    {
        var copied = new List<string>();
        try
        {
            foreach (var rel in Files)
            {
                var dest = Path.Combine(_installDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

                // An existing backup is overwritten, so for "app.dll" the file from before this
                // Apply ends up as "app.dll.bak".
                if (File.Exists(dest))
                    File.Move(dest, dest + BackupSuffix, overwrite: true);

                // Recorded before the copy, so a copy that fails halfway still gets its backup
                // moved back; if the move above fails, the file is not recorded and stays where it
                // was.
                copied.Add(rel);
                File.Copy(Path.Combine(_updateDir, rel), dest, overwrite: true);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here; any other exception propagates with no
            // restore.
            Log.Warn("update didn't apply, putting the old files back", ex);
            Restore(copied);
            return false;
        }
    }

    /// <summary>What has already been copied in comes back out, and the old
    /// copies take the place of the file again.</summary>
    public void Rollback()
    {
        Restore(Files);
    }

    private void Restore(IEnumerable<string> files)
    {
        foreach (var rel in files)
        {
            var dest = Path.Combine(_installDir, rel);
            // Failures are logged per file, so one locked file doesn't stop the rest from being
            // restored.
            try
            {
                // A file with no backup was new in this update, so it goes.
                if (File.Exists(dest + BackupSuffix))
                    File.Move(dest + BackupSuffix, dest, overwrite: true);
                else if (File.Exists(dest))
                    File.Delete(dest);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn("couldn't restore " + rel, ex);
            }
        }
    }

    /// <summary>Called once the files are in and the client is about to start,
    /// after which there is nothing left to take back. Without this the
    /// ".bak" files would sit in the install folder for ever.</summary>
    public void Commit()
    {
        foreach (var rel in Files)
        {
            // File.Delete does nothing for a missing backup, and a backup that can't be removed is
            // left in place without a log.
            try { File.Delete(Path.Combine(_installDir, rel) + BackupSuffix); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
