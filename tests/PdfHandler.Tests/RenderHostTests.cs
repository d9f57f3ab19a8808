using System.Buffers.Binary;
using System.Text;
using PdfHandler.Infrastructure.RenderHost;

namespace PdfHandler.Tests;

public class RenderHostTests : IDisposable
{
    private const string Pdf = "two-pages.pdf"; // two 612x792 pt pages
    private readonly HostProcess host = new(HostProcess.Executable("PdfHandler.RenderHost"));

    public void Dispose() => host.Dispose();

    private (int Status, byte[] Payload) Request(RenderOp op, string filePath, int pageNumber = 1, int arg1 = 0, int arg2 = 0)
    {
        RenderProtocol.WriteRequest(host.Requests, op, filePath, pageNumber, arg1, arg2);
        return host.ReadResponse();
    }

    /// Width and height from a PNG's IHDR chunk.
    internal static (int, int) PngSize(byte[] png) =>
        (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

    [Fact]
    public void PageCountOfTwoPagePdfIsTwo()
    {
        var (status, payload) = Request(RenderOp.PageCount, Pdf);
        Assert.Equal(0, status);
        Assert.Equal(2, BinaryPrimitives.ReadInt32LittleEndian(payload));
    }

    [Fact]
    public void ThumbnailFitsTheBoxWithItsAspectRatio()
    {
        var (status, png) = Request(RenderOp.Thumbnail, Pdf, 2, 200, 200);
        Assert.Equal(0, status);
        var (width, height) = PngSize(png);
        Assert.Equal(200, height);
        Assert.InRange(width, 154, 156);
    }

    [Fact]
    public void FullPageRendersAtTheDpi()
    {
        var (status, png) = Request(RenderOp.FullPage, Pdf, 1, 144);
        Assert.Equal(0, status);
        Assert.Equal((1224, 1584), PngSize(png));
    }

    [Fact]
    public void FailuresAreAnsweredAndTheHostGoesOn()
    {
        var (status, payload) = Request(RenderOp.PageCount, "missing.pdf");
        Assert.Equal(1, status);
        Assert.StartsWith("FileNotFoundException: ", Encoding.UTF8.GetString(payload));

        (status, payload) = Request((RenderOp)9, Pdf);
        Assert.Equal(1, status);
        Assert.Equal("NotSupportedException: unknown op 9", Encoding.UTF8.GetString(payload));

        Assert.Equal(0, Request(RenderOp.PageCount, Pdf).Status);
    }
}
