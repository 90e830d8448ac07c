using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvora.Print.Render;

namespace BrareTec.Ui;

/// A QR code as a monochrome WPF bitmap — crisp at any DPI because each
/// module is an exact integer run of pixels (no smoothing), so scanners
/// never see anti-aliased edges.
public static class QrImage
{
    /// Module size at `pixels` target width; quiet zone is itself 4 modules.
    public static BitmapSource? Render(string value, int pixels = 360)
    {
        var qr = Barcodes.Qr(value);
        if (qr == null) return null;
        const int quiet = 4;
        var mod = Math.Max(1, pixels / (qr.Size + 2 * quiet));
        var total = (qr.Size + 2 * quiet) * mod;
        var px = new byte[total * total];
        Array.Fill(px, (byte)255);
        for (var y = 0; y < qr.Size; y++)
            for (var x = 0; x < qr.Size; x++)
                if (qr[x, y])
                    for (var dy = 0; dy < mod; dy++)
                    {
                        var start = ((y + quiet) * mod + dy) * total + (x + quiet) * mod;
                        Array.Fill(px, (byte)0, start, mod);
                    }
        var bmp = BitmapSource.Create(total, total, 96, 96, PixelFormats.Gray8, null, px, total);
        bmp.Freeze();
        return bmp;
    }

    public static byte[] Png(BitmapSource bmp)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    public static Image View(BitmapSource bmp, double size) => new()
    {
        Source = bmp, Width = size, Height = size,
        Stretch = Stretch.Uniform, SnapsToDevicePixels = true,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
    };
}
