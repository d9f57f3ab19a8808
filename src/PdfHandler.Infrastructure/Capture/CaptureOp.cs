namespace PdfHandler.Infrastructure.Capture;

/// <summary>
/// Sent as its Int32 value, so both processes must agree on these numbers.
/// </summary>
public enum CaptureOp
{
    Barcode = 1,
    Ocr = 2,
}
