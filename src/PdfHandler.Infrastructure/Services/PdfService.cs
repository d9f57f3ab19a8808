using PDFtoImage;
using PdfHandler.Infrastructure.Helpers;

namespace PdfHandler.Infrastructure.Services;

/// Page count and PNG renders of a PDF file through PDFium (PDFtoImage). Page numbers are 1-based.
public class PdfService
{
    public async Task<int> GetPageCountAsync(string filePath)
    {
        DebugLogger.Log($"page count: {filePath}");
        return Conversion.GetPageCount(await File.ReadAllBytesAsync(filePath).ConfigureAwait(false));
    }

    /// PNG of the page scaled to fit inside maxWidth x maxHeight, aspect ratio kept.
    public Task<byte[]> GenerateThumbnailAsync(string filePath, int pageNumber, int maxWidth, int maxHeight)
    {
        DebugLogger.Log($"thumbnail: {filePath} page {pageNumber} within {maxWidth}x{maxHeight}");
        // The side that reaches its bound first is set; PDFium scales the other one.
        return RenderPngAsync(filePath, pageNumber, (pdf, page) =>
        {
            var size = Conversion.GetPageSize(pdf, page);
            return size.Width * maxHeight > size.Height * maxWidth
                ? new RenderOptions(Width: maxWidth, WithAspectRatio: true)
                : new RenderOptions(Height: maxHeight, WithAspectRatio: true);
        });
    }

    public Task<byte[]> RenderPageAsync(string filePath, int pageNumber, int dpi)
    {
        DebugLogger.Log($"render: {filePath} page {pageNumber} at {dpi} dpi");
        return RenderPngAsync(filePath, pageNumber, (_, _) => new RenderOptions(Dpi: dpi));
    }

    private static async Task<byte[]> RenderPngAsync(string filePath, int pageNumber, Func<byte[], Index, RenderOptions> options)
    {
        var pdf = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
        using var png = new MemoryStream();
        Index page = pageNumber - 1;
        Conversion.SavePng(png, pdf, page, options: options(pdf, page));
        return png.ToArray();
    }
}
