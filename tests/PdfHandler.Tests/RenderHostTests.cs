using System.Buffers.Binary;
using System.Text;
using PdfHandler.Infrastructure.RenderHost;

namespace PdfHandler.Tests;

public class RenderHostTests : IDisposable
{
    private const string Pdf = "two-pages.pdf"; // two 612x792 pt pages
    private readonly HostProcess host = new(HostProcess.Executable("PdfHandler.RenderHost"));

    public void Dispose() => host.Dispose();

    private (int Status, byte[] Payload) Request(RenderOp op, string filePath, int pageNumber, int arg1 = 0, int arg2 = 0)
    {
        RenderProtocol.WriteRequest(host.Requests, op, filePath, pageNumber, arg1, arg2);
        return host.ReadResponse();
    }

    /// Status, then width and height from the PNG's IHDR chunk.
    private (int, int, int) RenderPng(RenderOp op, int arg1, int arg2 = 0)
    {
        // Renders page 2 of the fixture.
        var (status, png) = Request(op, Pdf, 2, arg1, arg2);
        // A PNG has an 8-byte signature, then the IHDR length and type, so width sits at bytes
        // 16–19 and height at 20–23, big-endian.
        return (status, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public void PageCountOfTwoPagePdfIsTwo()
    {
        var (status, payload) = Request(RenderOp.PageCount, Pdf, 0);
        Assert.Equal((0, 2), (status, BinaryPrimitives.ReadInt32LittleEndian(payload)));
    }

    [Fact]
    public void ThumbnailFitsTheBoxWithItsAspectRatio() => Assert.Equal((0, 154, 200), RenderPng(RenderOp.Thumbnail, 200, 200));

    [Fact]
    public void FullPageRendersAtTheDpi() => Assert.Equal((0, 1224, 1584), RenderPng(RenderOp.FullPage, 144));

    [Fact]
    public void FailuresAreAnsweredAndTheHostGoesOn()
    {
        var (status, payload) = Request(RenderOp.PageCount, "missing.pdf", 0);
        Assert.Equal(1, status);
        Assert.StartsWith("FileNotFoundException: ", Encoding.UTF8.GetString(payload));

        (status, payload) = Request((RenderOp)9, Pdf, 1);
        Assert.Equal((1, "NotSupportedException: unknown op 9"), (status, Encoding.UTF8.GetString(payload)));

        // After both failures the same host must still answer a valid request.
        Assert.Equal(0, Request(RenderOp.PageCount, Pdf, 0).Status);
    }
}
