/*
 * A player's picture for the views: it shows the Initial until Loader has brought the picture at
 * Url, and keeps showing it when there is no Url or no picture. Loader is set once at start-up
 * (the avatar cache) and is left null in demo mode, where every avatar is the initial.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selsatro.Launcher.Ui;

public sealed class AvatarView : ContentControl
{
    /// <summary>Fetches a picture by its site address; null when it cannot be had.</summary>
    public static Func<string?, CancellationToken, Task<byte[]?>>? Loader { get; set; }

    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(nameof(Url), typeof(string),
        typeof(AvatarView), new PropertyMetadata(null, (d, e) => _ = ((AvatarView)d).LoadAsync()));

    public static readonly DependencyProperty InitialProperty = DependencyProperty.Register(nameof(Initial), typeof(string),
        typeof(AvatarView), new PropertyMetadata("", (d, _) => ((AvatarView)d).ShowInitial()));

    private CancellationTokenSource? _load;
    private bool _hasPicture;

    public AvatarView()
    {
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        ShowInitial();
    }

    public string? Url
    {
        get => (string?)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public string Initial
    {
        get => (string)GetValue(InitialProperty);
        set => SetValue(InitialProperty, value);
    }

    private void ShowInitial()
    {
        if (!_hasPicture) Content = new TextBlock { Text = Initial, FontWeight = FontWeights.SemiBold };
    }

    /// <summary>A newer Url cancels the load before it; a failed load leaves the initial.</summary>
    private async Task LoadAsync()
    {
        _load?.Cancel();
        _hasPicture = false;
        ShowInitial();
        if (Loader is not { } loader || string.IsNullOrEmpty(Url)) return;
        var load = _load = new CancellationTokenSource();
        byte[]? bytes;
        try { bytes = await loader(Url, load.Token); }
        catch (OperationCanceledException) { return; }
        if (bytes is null || load.IsCancellationRequested) return;
        try
        {
            var picture = new BitmapImage();
            picture.BeginInit();
            picture.CacheOption = BitmapCacheOption.OnLoad;
            picture.StreamSource = new MemoryStream(bytes);
            picture.EndInit();
            picture.Freeze();
            _hasPicture = true;
            Content = new Image { Source = picture, Stretch = Stretch.UniformToFill };
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException) { Log.Warn("avatar unreadable", e); }
    }
}
