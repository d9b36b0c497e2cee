/*
 * Plays the MVP tracks through WPF's MediaPlayer. The player belongs to the thread that built it
 * (the UI thread), so every call is passed to that thread. A clip stops at its end or after maxMs,
 * whichever comes first.
 */
using System.Windows.Media;
using System.Windows.Threading;

namespace Selsatro.Launcher.Ui;

public sealed class MvpPlayer : IMvpPlayer
{
    private readonly MediaPlayer _player = new();
    private readonly DispatcherTimer _cap;
    private volatile bool _playing;

    public MvpPlayer()
    {
        _cap = new DispatcherTimer(DispatcherPriority.Normal, _player.Dispatcher);
        _cap.Tick += (_, _) => Stop();
        _player.MediaEnded += (_, _) => Stop();
        _player.MediaFailed += (_, e) => { Log.Warn("mvp track did not play", e.ErrorException); Stop(); };
    }

    public bool Playing => _playing;

    public void Play(string file, int volumePercent, int maxMs) => _player.Dispatcher.Invoke(() =>
    {
        _cap.Stop();
        _player.Open(new Uri(file, UriKind.Absolute));
        _player.Volume = volumePercent / 100.0;
        _player.Play();
        _playing = true;
        _cap.Interval = TimeSpan.FromMilliseconds(maxMs);
        _cap.Start();
    });

    public void SetVolume(int volumePercent) => _player.Dispatcher.Invoke(() => _player.Volume = volumePercent / 100.0);

    public void Stop() => _player.Dispatcher.Invoke(() =>
    {
        _cap.Stop();
        _player.Stop();
        _player.Close();
        _playing = false;
    });
}
