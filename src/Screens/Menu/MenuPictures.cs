using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrareTec.Screens.Menu;

/// <summary>
/// A dish picture: the saved picture, falling back to a placeholder — never a
/// broken image. Decoded once per URL.
/// </summary>
internal static class MenuPictures
{
    private static readonly Dictionary<string, BitmapImage> Cache = new();

    public static FrameworkElement Box(string? url, double size, string placeholder = "🍽", double corner = 8)
        => Frame(url, size, size, placeholder, corner);

    public static FrameworkElement Frame(string? url, double? width, double height,
        string placeholder = "🍽", double corner = 12)
    {
        var border = Shell(width, height, corner, placeholder, out var ph);
        var bmp = Load(url);
        if (bmp is not null) Show(border, bmp, ph);
        return border;
    }

    /// <summary>A picture already decoded — one chosen from disk holds its bytes, not a URI.</summary>
    public static FrameworkElement Frame(ImageSource source, double? width, double height, double corner = 12)
    {
        var border = Shell(width, height, corner, "🍽", out _);
        border.Child = new Image { Source = source, Stretch = Stretch.UniformToFill };
        return border;
    }

    /// <summary>
    /// Decoded fully on load, so the stream can be closed afterwards. A stream
    /// that will not decode reads as no picture.
    /// </summary>
    public static BitmapSource? FromBytes(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            var source = new BitmapImage();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.StreamSource = stream;
            // A phone photo is several MB of pixels; decode it smaller.
            source.DecodePixelWidth = 800;
            source.EndInit();
            source.Freeze();
            return source;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The placeholder up front, and kept when the picture will not decode.</summary>
    private static Border Shell(double? width, double height, double corner, string placeholder, out TextBlock ph)
    {
        var border = new Border { Height = height, CornerRadius = new CornerRadius(corner), ClipToBounds = true };
        if (width is { } w) border.Width = w;
        border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        ph = new TextBlock
        {
            Text = placeholder,
            FontSize = Math.Min(height, width ?? height) * 0.4,
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        border.Child = ph;
        return border;
    }

    private static void Show(Border border, BitmapImage bmp, TextBlock ph)
    {
        border.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
        if (!bmp.IsDownloading) return;
        bmp.DownloadFailed += (_, _) => border.Child = ph;
        bmp.DecodeFailed += (_, _) => border.Child = ph;
    }

    private static BitmapImage? Load(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (Cache.TryGetValue(url, out var hit)) return hit;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            if (url.StartsWith("data:", StringComparison.Ordinal))
            {
                bmp.StreamSource = new MemoryStream(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]));
                bmp.CacheOption = BitmapCacheOption.OnLoad;
            }
            else if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                bmp.UriSource = uri;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // The picture behind a URL can change, so WPF's own image
                // cache is bypassed.
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            }
            else return null;
            // Menu pictures draw small; decoding a full-size photo per row is
            // what makes screens crawl.
            bmp.DecodePixelWidth = 480;
            bmp.EndInit();
            // A failed URL is not remembered, so a later render retries it.
            bmp.DownloadFailed += (_, _) => Cache.Remove(url);
            bmp.DecodeFailed += (_, _) => Cache.Remove(url);
            Cache[url] = bmp;
            return bmp;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
