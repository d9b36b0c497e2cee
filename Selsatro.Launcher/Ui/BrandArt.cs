/*
 * Draws the LogoMark template from Shared.xaml into square PNG files icon-16.png through
 * icon-256.png in the given folder. It creates the folder if needed and overwrites older files.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selsatro.Launcher.Ui;

public static class BrandArt
{
    public static void Render(string folder)
    {
        Directory.CreateDirectory(folder);

        var dict = new ResourceDictionary { Source = new Uri("/Selsatro.Launcher;component/Views/Shared.xaml", UriKind.Relative) };
        var template = (DataTemplate)dict["LogoMark"];

        int[] sizes = { 16, 20, 24, 32, 40, 48, 64, 128, 256 };
        foreach (var s in sizes)
        {
            var content = new ContentControl { ContentTemplate = template };
            var viewbox = new Viewbox { Child = content, Width = s, Height = s };

            // The viewbox is never placed in a window, so measure and arrange are run by hand to
            // give it a size before rendering.
            viewbox.Measure(new Size(s, s));
            viewbox.Arrange(new Rect(0, 0, s, s));
            viewbox.UpdateLayout();

            // At 96 DPI one unit is one pixel, so size 48 yields a 48×48 image; Pbgra32 keeps the
            // transparent areas.
            var bmp = new RenderTargetBitmap(s, s, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(viewbox);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(Path.Combine(folder, $"icon-{s}.png"));
            encoder.Save(fs);
        }
    }
}
