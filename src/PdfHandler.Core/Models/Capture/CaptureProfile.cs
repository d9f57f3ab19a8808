namespace PdfHandler.Core.Models.Capture;

/// OCR language bits of a capture request's flags.
public static class CaptureProfile
{
    public const int OcrEnglish = 1;
    public const int OcrJapanese = 2;

    /// Tesseract's language string for the flags; no language bit gives English.
    public static string FromOcrLanguageFlags(int flags) =>
        (flags & OcrJapanese) == 0 ? "eng" : (flags & OcrEnglish) == 0 ? "jpn" : "jpn+eng";
}
