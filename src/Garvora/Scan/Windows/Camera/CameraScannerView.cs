/*
 * Shows a live camera picture and reads codes out of it. Loading the view opens the first colour
 * camera, and unloading it closes the camera; either may happen more than once. Each arriving
 * frame is copied to BGRA bytes off the UI thread. The bytes are drawn through the dispatcher and,
 * at most once per DecodeEvery, decoded with the reader for the current Mode. A read that is new,
 * or one older than RepeatAfter, is raised on the UI thread. It goes to Scanned and then to Hub.
 * The _busy flag drops frames that arrive while one is still being handled.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvora.Scan.Camera;
using Garvora.Scan.Strings;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using ZXing;
using WinBuffer = Windows.Storage.Streams.Buffer;

namespace Garvora.Scan.Windows.Camera;

/// <summary>
/// A live camera picture that reads codes in it: frames come from the first colour camera through
/// Windows.Media.Capture, a few times a second one is decoded with ZXing. A read code is raised as
/// <see cref="Scanned"/> and, when a <see cref="Hub"/> is set, published there. The camera runs
/// only while the view is loaded; the same code is not raised again within a second and a half.
/// </summary>
public sealed class CameraScannerView : UserControl
{
    /// <summary>
    /// Decodes are throttled: with 200 ms, a stream of 30 frames per second gets about 5 decodes a
    /// second, while every frame is still shown.
    /// </summary>
    private static readonly TimeSpan DecodeEvery = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// The same text is raised again only after 1.5 s: a read at 0 s and again at 1.0 s raises
    /// once; a read at 1.6 s raises again.
    /// </summary>
    private static readonly TimeSpan RepeatAfter = TimeSpan.FromMilliseconds(1500);

    private readonly Image _picture = new() { Stretch = Stretch.UniformToFill };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ComboBox _modes = new() { Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private WriteableBitmap? _frame;
    /// <summary>
    /// Replaced whole on each Mode change, so a frame being decoded keeps using the reader it
    /// started with.
    /// </summary>
    private BarcodeReaderGeneric _decoder = Decoder(CameraScanMode.Any);
    private CameraScanMode _mode;
    private DateTime _nextDecode;
    /// <summary>
    /// 1 while a frame is being handled; set and cleared with Interlocked and Volatile because
    /// frames arrive on the camera's thread.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Holds the last raised text and the time it was raised; it is updated only when a scan is
    /// raised, not on each repeated read.
    /// </summary>
    private (string Text, DateTime At) _last;

    public event Action<ScanEvent>? Scanned;

    public ScanHub? Hub { get; set; }

    public bool ShowModePicker
    {
        get => _modes.Visibility == Visibility.Visible;
        set => _modes.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public CameraScanMode Mode
    {
        get => _mode;
        // The cast relies on the combo box labels being added in the enum's order. Setting
        // SelectedIndex fires SelectionChanged, which sets Mode once more with the same value.
        set { _mode = value; _decoder = Decoder(value); _modes.SelectedIndex = (int)value; }
    }

    public CameraScannerView()
    {
        foreach (var label in new[] { ScanStrings.ModeAny, ScanStrings.ModeBarcode, ScanStrings.ModeQr }) _modes.Items.Add(label);
        _modes.SelectedIndex = 0;
        // SelectedIndex is -1 when the selection is cleared; without the guard, -1 would be cast
        // to a mode that does not exist.
        _modes.SelectionChanged += (_, _) => { if (_modes.SelectedIndex >= 0) Mode = (CameraScanMode)_modes.SelectedIndex; };
        var grid = new Grid { Background = Brushes.Black, ClipToBounds = true };
        grid.Children.Add(_picture);
        grid.Children.Add(_status);
        grid.Children.Add(_modes);
        _status.Foreground = Brushes.White;
        Content = grid;
        // Loaded and Unloaded can fire more than once when the view moves in and out of the visual
        // tree, so start and stop must tolerate repeats.
        Loaded += async (_, _) => await StartAsync();
        Unloaded += async (_, _) => await StopAsync();
    }

    private static BarcodeReaderGeneric Decoder(CameraScanMode mode) => new()
    {
        AutoRotate = true,
        Options =
        {
            TryHarder = true,
            PossibleFormats = mode switch
            {
                CameraScanMode.Barcode => [BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E, BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.ITF],
                CameraScanMode.Qr => [BarcodeFormat.QR_CODE],
                _ => [BarcodeFormat.QR_CODE, BarcodeFormat.DATA_MATRIX, BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E, BarcodeFormat.CODE_128],
            },
        },
    };

    private async Task StartAsync()
    {
        // A set _capture means the camera is already started or still starting.
        if (_capture is not null) return;
        _status.Text = "";
        try
        {
            var capture = new MediaCapture();
            // Stored before the first await, so a second Loaded returns early and StopAsync can
            // still dispose a camera that is half set up.
            _capture = capture;
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
            });
            var source = capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                         ?? throw new InvalidOperationException("no colour camera");
            var reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            reader.FrameArrived += OnFrame;
            _reader = reader;
            if (await reader.StartAsync() != MediaFrameReaderStartStatus.Success) throw new InvalidOperationException("camera busy");
            // The view may have been unloaded while the awaits above ran; the camera is then shut
            // again straight away.
            if (!IsLoaded) await StopAsync();
        }
        catch (Exception)
        {
            // No camera, access refused, or the device is busy: say so instead of a picture.
            _status.Text = ScanStrings.CameraUnavailable;
            await StopAsync();
        }
    }

    private async Task StopAsync()
    {
        var reader = _reader;
        var capture = _capture;
        // The fields are cleared before any await, so a later StartAsync sees a stopped view and a
        // second StopAsync finds nothing to release.
        _reader = null;
        _capture = null;
        if (reader is not null)
        {
            reader.FrameArrived -= OnFrame;
            // A reader whose device is already gone can throw COMException on stop; it is still
            // disposed.
            try { await reader.StopAsync(); } catch (COMException) { }
            reader.Dispose();
        }
        capture?.Dispose();
    }

    /// <summary>On the camera's thread: the newest frame, shown and now and then decoded.</summary>
    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Exchange returns the previous value, so 1 means another frame is still being handled and
        // this one is dropped.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            if (frame?.VideoMediaFrame?.SoftwareBitmap is not { } shot) return;
            // The acquired frame is disposed when this method ends, so the pixels are copied out
            // of it. A non-BGRA frame is converted instead of copied.
            using var bgra = shot.BitmapPixelFormat == BitmapPixelFormat.Bgra8 ? SoftwareBitmap.Copy(shot)
                : SoftwareBitmap.Convert(shot, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            // Four bytes per pixel: a 640×480 frame needs 1,228,800 bytes.
            var buffer = new WinBuffer((uint)(w * h * 4));
            bgra.CopyToBuffer(buffer);
            var pixels = buffer.ToArray();
            // A WPF bitmap can only be touched on the UI thread, so drawing is posted there; the
            // byte array is not reused afterwards.
            Dispatcher.BeginInvoke(() => Show(pixels, w, h));
            if (DateTime.UtcNow < _nextDecode) return;
            _nextDecode = DateTime.UtcNow + DecodeEvery;
            // The same BGRA bytes that were drawn are decoded here, on the camera's thread.
            var result = _decoder.Decode(new RGBLuminanceSource(pixels, w, h, RGBLuminanceSource.BitmapFormat.BGRA32));
            if (result?.Text is { Length: > 0 } text && (text != _last.Text || DateTime.UtcNow - _last.At > RepeatAfter))
            {
                _last = (text, DateTime.UtcNow);
                // Raised through the dispatcher, so Scanned handlers and the hub run on the UI
                // thread.
                Dispatcher.BeginInvoke(() => Raise(new ScanEvent(text)));
            }
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private void Show(byte[] pixels, int w, int h)
    {
        // A new bitmap is made only for the first frame or when the frame size changes; otherwise
        // the pixels are written into the existing one.
        if (_frame is null || _frame.PixelWidth != w || _frame.PixelHeight != h)
            _picture.Source = _frame = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        // The stride is one row in bytes: width × 4.
        _frame.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
    }

    private void Raise(ScanEvent e)
    {
        Scanned?.Invoke(e);
        Hub?.Publish(e);
    }
}
