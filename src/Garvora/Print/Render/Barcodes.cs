using QRCoder;

namespace Garvora.Print.Render;

/// <summary>A square barcode matrix: <c>[x, y]</c> is true for a dark module; no quiet zone.</summary>
public sealed class BarcodeMatrix(bool[,] modules)
{
    public int Size => modules.GetLength(0);
    public bool this[int x, int y] => modules[x, y];
}

/// <summary>Barcode matrices for printing and display.</summary>
public static class Barcodes
{
    /// <summary>The QR code of <paramref name="value"/> (error correction M), or null when it is empty or too long to encode.</summary>
    public static BarcodeMatrix? Qr(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        QRCodeData data;
        try
        {
            using var generator = new QRCodeGenerator();
            data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.M);
        }
        catch (QRCoder.Exceptions.DataTooLongException) { return null; }
        using (data)
        {
            // QRCoder's matrix carries a 4-module quiet zone on every side; callers draw their own.
            const int quiet = 4;
            var rows = data.ModuleMatrix;
            var size = rows.Count - 2 * quiet;
            var modules = new bool[size, size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                    modules[x, y] = rows[y + quiet][x + quiet];
            return new BarcodeMatrix(modules);
        }
    }
}
