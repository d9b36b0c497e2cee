/*
 * Contract for clip playback: start with a volume and length cap, change volume, stop, and ask
 * whether playing.
 */
namespace Selsatro.Launcher;

/// <summary>Plays the celebration clips. <c>maxMs</c> caps how long a clip
/// runs.</summary>
public interface IMvpPlayer
{
    void Play(string file, int volumePercent, int maxMs);
    void SetVolume(int volumePercent);
    void Stop();
    bool Playing { get; }
}
