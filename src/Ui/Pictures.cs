using Garvora.UI.Controls;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrareTec.Ui;

/// A dish picture: the image when the address resolves to one, the placeholder otherwise, which covers
/// both a dish without a picture and one whose picture could not be loaded.
public static class Pictures
{
    /// <summary>
    /// The picture or the placeholder glyph in a fixed square. A URL that does not name an image renders
    /// as the placeholder rather than failing the screen.
    /// </summary>
    public static FrameworkElement Box(string url, double size, string placeholder = "🖼", double corner = 8)
    {
        var box = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(corner), ClipToBounds = true,
        };
        box.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        var ph = new TextBlock { Text = placeholder, FontSize = size * 0.4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        box.Child = ph;

        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return box;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit(); bmp.UriSource = uri; bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Decode near the needed size, so a large photo does not hold a full-resolution copy that
            // is then scaled down for a 48dp slot.
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bmp.DecodePixelWidth = (int)Math.Max(64, size * 2);
            bmp.EndInit();
            var img = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
            // The source is read asynchronously, so a dead URL fails after this returns; falling back
            // means putting the glyph back.
            bmp.DownloadFailed += (_, _) => box.Child = ph;
            bmp.DecodeFailed += (_, _) => box.Child = ph;
            box.Child = img;
        }
        // A broken URL must not fail the whole screen.
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
        { box.Child = ph; }
        return box;
    }
}
