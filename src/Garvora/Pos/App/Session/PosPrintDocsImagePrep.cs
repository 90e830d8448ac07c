/*
 * Shrinks an 8-bit grayscale picture into the catalog's width and height limits, dithers it to
 * black and white, drops blank rows at the top and bottom, and encodes the rest as a 1-bit PNG in
 * base64. Prepare runs the steps in order: Resample, then Dither, then trimming with RowWhite,
 * then Png1. Each step hands a fresh array to the next, and Dither overwrites the float buffer it
 * gets from Resample. Any result that cannot print, whether all white or too long once encoded,
 * gives null.
 */
using System.IO.Compression;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Turns whatever the operator picked for the "Picture" block into the base64 shape the printer
/// reads: 1-bit PNG, dithered, scaled down to the catalog's image limits.
/// </summary>
public static class PosPrintDocsImagePrep
{
    /// <summary>
    /// Built once, when the class is first used, so that Crc looks up one entry per byte instead of
    /// looping over eight bits.
    /// </summary>
    private static readonly uint[] CrcTable = MakeTable();

    /// <summary>The image, dithered and trimmed, capped at <paramref name="maxW"/>; null when it does not fit.</summary>
    /// <param name="gray">0..255, row by row, WxH.</param>
    public static PrintDocImage? Prepare(int width, int height, byte[] gray, int maxW, string? name = null)
    {
        var lim = PosPrintDocCatalog.Current.Limits;
        // A buffer longer than width×height is accepted and its tail is ignored.
        if (width <= 0 || height <= 0 || gray.Length < width * height)
            return null;
        // A request wider than the catalog's ImageW gets ImageW.
        maxW = Math.Clamp(maxW, 8, lim.ImageW);

        // One factor for both axes keeps the aspect ratio, and the cap at 1.0 means pictures are
        // only ever shrunk. Example: 1000×500 with maxW 384 and a larger height limit gives scale
        // 0.384, so 384×192.
        var scale = Math.Min(1.0, Math.Min(maxW / (double)width, lim.ImageH / (double)height));
        var w = Math.Max(1, (int)Math.Round(width * scale));
        var h = Math.Max(1, (int)Math.Round(height * scale));

        var scaled = Resample(gray, width, height, w, h);
        var bits = Dither(scaled, w, h);

        // Trim the blank strip at the top and bottom: a logo sitting on a white canvas is mostly
        // margin, or it would burn lines for nothing.
        int y0 = 0, y1 = h - 1;
        while (y0 <= y1 && RowWhite(bits, w, y0)) y0++;
        while (y1 >= y0 && RowWhite(bits, w, y1)) y1--;
        // Every row came out white, so there is nothing to print.
        if (y0 > y1) return null;
        var outH = y1 - y0 + 1;

        var png = Png1(bits, w, y0, outH);
        var b64 = Convert.ToBase64String(png);
        // The limit is checked on the encoded text, not on the PNG bytes; base64 makes the data
        // about a third larger.
        if (b64.Length > lim.ImageB64) return null;

        // The name is kept without its extension, up to 40 characters.
        var label = name is { Length: > 0 } ? Path.GetFileNameWithoutExtension(name) : null;
        if (label is { Length: > 40 }) label = label[..40];
        return new PrintDocImage(b64, w, outH, string.IsNullOrWhiteSpace(label) ? null : label);
    }

    // ---------------------------------------------------------------------
    // Preparation
    // ---------------------------------------------------------------------

    /// <summary>Area average — thermal printing is a shrink, so anything simpler aliases badly.</summary>
    private static float[] Resample(byte[] src, int sw, int sh, int dw, int dh)
    {
        var dst = new float[dw * dh];
        double fx = sw / (double)dw, fy = sh / (double)dh;
        for (var y = 0; y < dh; y++)
        {
            // Each output pixel averages the source block it covers. With sh 500 and dh 192, fy is
            // about 2.604, so output row 0 covers source rows 0..2 and row 1 covers rows 2..5.
            var y0 = (int)(y * fy);
            // Max(y0 + 1, …) guarantees at least one source row, so the divisor below is never
            // zero; Min(sh, …) keeps the last block inside the image.
            var y1 = Math.Max(y0 + 1, Math.Min(sh, (int)Math.Ceiling((y + 1) * fy)));
            for (var x = 0; x < dw; x++)
            {
                var x0 = (int)(x * fx);
                var x1 = Math.Max(x0 + 1, Math.Min(sw, (int)Math.Ceiling((x + 1) * fx)));
                double sum = 0;
                for (var yy = y0; yy < y1; yy++)
                    for (var xx = x0; xx < x1; xx++)
                        sum += src[yy * sw + xx];
                dst[y * dw + x] = (float)(sum / ((y1 - y0) * (x1 - x0)));
            }
        }
        return dst;
    }

    /// <summary>Floyd–Steinberg down to 1 bit; <c>true</c> = black.</summary>
    private static bool[] Dither(float[] px, int w, int h)
    {
        var bits = new bool[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var o = y * w + x;
                var v = px[o];
                // Anything under mid-gray becomes black, and this pixel's error is pushed only to
                // neighbours not yet visited.
                var black = v < 128f;
                bits[o] = black;
                var err = v - (black ? 0f : 255f);
                // Example: v = 100 turns black with err 100, so the right pixel gains 43.75; the
                // bounds checks drop any share that would fall off an edge.
                if (x + 1 < w) px[o + 1] += err * 7 / 16;
                if (y + 1 < h)
                {
                    if (x > 0) px[o + w - 1] += err * 3 / 16;
                    px[o + w] += err * 5 / 16;
                    if (x + 1 < w) px[o + w + 1] += err * 1 / 16;
                }
            }

        return bits;
    }

    private static bool RowWhite(bool[] bits, int w, int y)
    {
        for (var x = 0; x < w; x++)
            if (bits[y * w + x]) return false;
        return true;
    }

    // ---------------------------------------------------------------------
    // PNG (1-bit grayscale, filter 0) — pure BCL
    // ---------------------------------------------------------------------

    internal static byte[] Png1(bool[] bits, int w, int y0, int h)
    {
        // Example: w 384 gives stride 48, so each raw row is 49 bytes including the filter byte.
        var stride = (w + 7) / 8;
        var raw = new byte[(stride + 1) * h];
        for (var r = 0; r < h; r++)
        {
            var o = r * (stride + 1);
            raw[o] = 0;                           // filter: none
            for (var x = 0; x < w; x++)
                if (!bits[(y0 + r) * w + x]) raw[o + 1 + (x >> 3)] |= (byte)(0x80 >> (x & 7));
        }

        using var ms = new MemoryStream();
        ms.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        W(ihdr, 0, (uint)w); W(ihdr, 4, (uint)h);
        ihdr[8] = 1;                              // bit depth
        ihdr[9] = 0;                              // color type: grayscale
        Chunk(ms, "IHDR", ihdr);

        using (var z = new MemoryStream())
        {
            // SmallestSize: the base64 length of the picture is capped.
            using (var d = new ZLibStream(z, CompressionLevel.SmallestSize, leaveOpen: true))
                d.Write(raw);
            // Read only after the ZLibStream is disposed, which flushes its final block; leaveOpen
            // keeps z usable for this read.
            Chunk(ms, "IDAT", z.ToArray());
        }

        Chunk(ms, "IEND", []);
        return ms.ToArray();
    }

    private static void W(byte[] b, int at, uint v)
    {
        // Big-endian, the byte order PNG uses for lengths, sizes and CRCs.
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        W(len, 0, (uint)data.Length);
        s.Write(len);
        var t = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(t);
        s.Write(data);
        // The CRC covers the type bytes followed by the data, as one continuous run.
        var crc = Crc(t, data);
        var c = new byte[4];
        W(c, 0, crc);
        s.Write(c);
    }

    private static uint[] MakeTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            // The reflected CRC-32 polynomial that PNG specifies.
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }

        return t;
    }

    private static uint Crc(byte[] a, byte[] b)
    {
        uint c = 0xFFFFFFFF;
        foreach (var x in a) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
        foreach (var x in b) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }
}
