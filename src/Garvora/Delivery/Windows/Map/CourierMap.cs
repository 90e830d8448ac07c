/*
 * Draws a fitted map view of delivery stops. A disk-backed tile cache fetches tiles by zoom,
 * column and row. The control projects stops to Web Mercator pixels and picks the highest zoom,
 * from 16 down to 2, at which the stops fit with a 20 px margin on each side. It then centres on
 * the stops and lays tiles and markers on one canvas. Each Draw clears the canvas and bumps a
 * generation counter, so tiles still loading from an older draw are dropped when they arrive.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Windows.Map;

/// <summary>Map tiles from a tile server (<c>{z}/{x}/{y}</c> template), kept on disk under
/// <c>dir</c> once fetched.</summary>
public sealed class OsmTileCache(string dir, string userAgent, string urlTemplate)
{
    private static readonly HttpClient Http = new();

    public async Task<byte[]?> GetAsync(int z, int x, int y, CancellationToken ct = default)
    {
        // Cached tiles live at dir/z/x/y.png, so a tile already on disk is returned without a
        // request.
        var path = System.IO.Path.Combine(dir, z.ToString(), x.ToString(), y + ".png");
        if (File.Exists(path)) return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                urlTemplate.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString()));
            req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            using var r = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // A refused tile returns null and is not written, so it is requested again next time.
            if (!r.IsSuccessStatusCode) return null;
            var bytes = await r.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
            return bytes;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException) { return null; }
    }
}

/// <summary>A map of delivery stops: tiles around the stops (zoomed to fit them) with a marker per
/// stop; clicking a marker raises <see cref="StopClicked"/> with its id.</summary>
public sealed class CourierMap : UserControl
{
    private const int Tile = 256;
    private readonly OsmTileCache _tiles;
    private readonly Canvas _canvas = new() { ClipToBounds = true, Background = Brushes.Gainsboro };
    private IReadOnlyList<MapStop> _stops = [];
    private int _drawn;

    public CourierMap(OsmTileCache tiles)
    {
        _tiles = tiles;
        Content = _canvas;
        SizeChanged += (_, _) => Draw();
    }

    /// <summary>Prefix of each marker's automation id (before the stop id).</summary>
    public string StopTestIdPrefix { get; set; } = "map-stop-";

    public event Action<string>? StopClicked;

    public void SetStops(IReadOnlyList<MapStop> stops)
    {
        _stops = stops;
        Draw();
    }

    private static (double X, double Y) World(LatLng p, int z)
    {
        // Latitude is clamped to ±85° to keep the Mercator y finite. At z=0 the world is 256 px
        // wide: lng 0, lat 0 gives tan 0 + 1/cos 0 = 1 and log 1 = 0, so the point lands at (128,
        // 128), the centre.
        double size = Tile * Math.Pow(2, z), lat = Math.Clamp(p.Lat, -85, 85) * Math.PI / 180;
        return ((p.Lng + 180) / 360 * size, (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2 * size);
    }

    private void Draw()
    {
        _canvas.Children.Clear();
        double w = ActualWidth, h = ActualHeight;
        if (_stops.Count == 0 || w < 1 || h < 1) return;
        int z = 16;
        // Zoom drops until both spans are under the size minus 40 px. The loop stops at z=2 even
        // if the stops still do not fit.
        while (z > 2)
        {
            var pts = _stops.Select(s => World(s.At, z)).ToList();
            if (pts.Max(p => p.X) - pts.Min(p => p.X) < w - 40 && pts.Max(p => p.Y) - pts.Min(p => p.Y) < h - 40) break;
            z--;
        }
        var all = _stops.Select(s => World(s.At, z)).ToList();
        // left and top are the world pixel of the canvas's top-left corner, chosen so the centre
        // of the stops' bounding box lands in the middle.
        double left = (all.Min(p => p.X) + all.Max(p => p.X)) / 2 - w / 2, top = (all.Min(p => p.Y) + all.Max(p => p.Y)) / 2 - h / 2;
        int draw = ++_drawn, max = 1 << z;
        // Columns are not clamped because PlaceTileAsync wraps them, but rows stay within
        // 0..2^z−1, the only rows that exist.
        for (int tx = (int)Math.Floor(left / Tile); tx * Tile < left + w; tx++)
            for (int ty = Math.Max(0, (int)Math.Floor(top / Tile)); ty * Tile < top + h && ty < max; ty++)
                _ = PlaceTileAsync(draw, z, tx, ty, tx * Tile - left, ty * Tile - top);
        foreach (var (s, p) in _stops.Zip(all)) Marker(s, p.X - left, p.Y - top);
    }

    private async Task PlaceTileAsync(int draw, int z, int x, int y, double px, double py)
    {
        // The column wraps into 0..2^z−1; for example, at z=2, x=−1 gives ((−1 % 4)+4)%4 = 3.
        var bytes = await _tiles.GetAsync(z, ((x % (1 << z)) + (1 << z)) % (1 << z), y);
        // The await above has no ConfigureAwait(false), so this resumes on the caller's context. A
        // tile from a superseded draw is discarded.
        if (bytes is null || draw != _drawn) return;
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(bytes);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        var img = new Image { Source = image, Width = Tile, Height = Tile };
        Canvas.SetLeft(img, px);
        Canvas.SetTop(img, py);
        // Inserting at index 0 keeps tiles beneath the markers and labels, which also carry
        // Z-index 2.
        _canvas.Children.Insert(0, img);
    }

    private void Marker(MapStop s, double x, double y)
    {
        var color = s.Kind switch
        {
            MapStopKind.Courier => Color.FromRgb(0x25, 0x63, 0xEB),
            MapStopKind.Destination => Color.FromRgb(0xD9, 0x77, 0x06),
            _ => Color.FromRgb(0x16, 0xA3, 0x4A),
        };
        var dot = new Ellipse
        {
            Width = s.Highlighted ? 18 : 14, Height = s.Highlighted ? 18 : 14, Fill = new SolidColorBrush(color),
            Stroke = Brushes.White, StrokeThickness = 2, ToolTip = s.Tip, Cursor = System.Windows.Input.Cursors.Hand,
        };
        AutomationProperties.SetAutomationId(dot, StopTestIdPrefix + s.Id);
        AutomationProperties.SetName(dot, s.Tip ?? s.Label ?? s.Id);
        dot.MouseLeftButtonUp += (_, _) => StopClicked?.Invoke(s.Id);
        // Subtracting half the size centres the dot on the stop; highlighted dots are 18 px,
        // others 14.
        Canvas.SetLeft(dot, x - dot.Width / 2);
        Canvas.SetTop(dot, y - dot.Height / 2);
        Panel.SetZIndex(dot, 2);
        _canvas.Children.Add(dot);
        if (string.IsNullOrWhiteSpace(s.Label)) return;
        var label = new TextBlock { Text = s.Label, FontWeight = FontWeights.SemiBold, Background = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)) };
        Canvas.SetLeft(label, x + 10);
        Canvas.SetTop(label, y - 8);
        Panel.SetZIndex(label, 2);
        _canvas.Children.Add(label);
    }
}
