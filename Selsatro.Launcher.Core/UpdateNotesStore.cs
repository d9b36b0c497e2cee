/*
 * Carries release notes from the updating launcher to the new one through one JSON file per
 * version in the updates folder. Save writes the file under the manifest's version. Take, run by
 * the new launcher, reads the file named by its own version and deletes it, so the notes are
 * handed over once.
 */
using System.Text.Json;
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>
/// Hands what is new in the latest build from the launcher that installed it to the one that
/// replaced it. The page is about the game the next launcher is about to play, so it has to
/// wait for the update to have actually finished rather than for the new launcher to start,
/// by which time the diff is thrown away.
/// </summary>
public static class UpdateNotesStore
{
    private static string NotesFile(string version) => Path.Combine(AppPaths.Updates, "notes-" + version + ".json");

    /// <summary>Written while the update is being applied, for the version that is about to
    /// start, so the new launcher never mistakes its own release for someone else's.</summary>
    public static void Save(UpdateManifest m)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Updates);
            // Missing notes are saved as an empty pair, so Take still finds a file for that
            // version.
            var text = JsonSerializer.Serialize(m.Notes ?? new(null, null), ApiClient.Json);
            // The manifest's version is cut to three parts before it becomes part of the name.
            File.WriteAllText(NotesFile(AppVersion.Parse(m.Version).ToString(3)), text);
        }
        catch (IOException) { }
    }

    /// <summary>Reads the note for this build once and removes it, or gives nothing. A release
    /// that shipped without one comes back as nulls rather than as an error, because the page
    /// falls back to the game's own data instead of refusing to start.</summary>
    public static UpdateNotes? Take()
    {
        var path = NotesFile(AppVersion.Text);
        try
        {
            if (!File.Exists(path)) return null;
            var notes = JsonSerializer.Deserialize<UpdateNotes>(File.ReadAllText(path), ApiClient.Json);
            // Deleted straight after a successful read, so a second Take for the same build
            // returns null.
            File.Delete(path);
            return notes;
        }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }
}
