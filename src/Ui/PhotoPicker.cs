using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace BrareTec.Ui;

/// Dialog / drag-drop → `Bytes` field, shared by every editable card that
/// carries a photo. Files with an unknown extension or beyond the size cap
/// are rejected with a reason rather than silently ignored.
public static class PhotoPicker
{
    public const long MaxBytes = 15 * 1024 * 1024;
    static readonly string[] Exts = ["jpg", "jpeg", "png", "webp"];

    public sealed record Picked(byte[] Bytes, string Ext, string FileName);

    public static Picked? Pick(Action<string> onError)
    {
        var dlg = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.webp", Multiselect = false };
        return dlg.ShowDialog() == true ? Read(dlg.FileName, onError) : null;
    }

    public static Picked? Read(string path, Action<string> onError)
    {
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (!Exts.Contains(ext)) { onError(Path.GetFileName(path) + ": jpg / png / webp"); return null; }
        try
        {
            var fi = new FileInfo(path);
            if (fi.Length > MaxBytes) { onError(fi.Name + ": > 15 MB"); return null; }
            return new Picked(File.ReadAllBytes(path), ext == "jpeg" ? "jpg" : ext, fi.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { onError(ex.Message); return null; }
    }

    /// Makes any element a drop target: reads the first dropped file,
    /// ignores everything else.
    public static void AcceptDrop(FrameworkElement target, Action<Picked> onPicked, Action<string> onError)
    {
        target.AllowDrop = true;
        var original = target.Opacity;
        target.DragEnter += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; target.Opacity = 0.6; e.Handled = true; };
        target.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        target.DragLeave += (_, _) => target.Opacity = original;
        target.Drop += (_, e) =>
        {
            target.Opacity = original;
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0 && Read(paths[0], onError) is { } p)
                onPicked(p);
            e.Handled = true;
        };
    }
}
