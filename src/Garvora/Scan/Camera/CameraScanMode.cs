namespace Garvora.Scan.Camera;

/// <summary>What the camera looks for: any code, product barcodes only, or QR codes only.</summary>
public enum CameraScanMode
{
    Any,
    Barcode,
    Qr,
}
