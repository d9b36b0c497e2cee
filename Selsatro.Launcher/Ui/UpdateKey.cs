/*
 * Reads the update key once from an embedded PEM resource and exposes it as Pem, which is null
 * whenever updates must stay off.
 */
using System.IO;
using System.Reflection;

namespace Selsatro.Launcher.Ui;

// The update key is embedded in the binary; a build that carries the development key,
// or a key whose id can't be read, turns updates off.
public static class UpdateKey
{
    public const string DevKeyId = "48e8dc55c8dbdf6bc08252f6207360f0c6b834221c96cc377c3ba7ef4c53a11e";

    private static string? Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Selsatro.Launcher.update-key.pem");
        // A build without the resource also gets null, and no warning is logged.
        if (stream == null) return null;
        var pem = new StreamReader(stream).ReadToEnd();
        // Unknown or development key: no updates at all
        var id = UpdateCheck.KeyId(pem);
        if (id == null || id == DevKeyId)
        {
            Log.Warn("release build with the development update key: updates are off");
            return null;
        }
        return pem;
    }

    /// <summary>
    /// Load runs once, when the class is first used, and every later read returns that same result.
    /// </summary>
    public static string? Pem { get; } = Load();
}
