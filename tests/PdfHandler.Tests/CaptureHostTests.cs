using System.Text;
using System.Text.Json;
using PdfHandler.Infrastructure.Capture;

namespace PdfHandler.Tests;

public class CaptureHostTests : IDisposable
{
    private const string NoHits = "{\"hits\":[]}";
    private readonly HostProcess host = new(HostProcess.Executable("PdfHandler.CaptureHost"));

    public void Dispose() => host.Dispose();

    /// Sends a PNG fixture ("" for an empty payload) and returns the status and the UTF-8 body.
    private static (int Status, string Body) Request(HostProcess host, CaptureOp op, string png, int flags = 0)
    {
        CaptureProtocol.WriteRequest(host.Requests, op, png == "" ? [] : File.ReadAllBytes(png), flags);
        var (status, body) = host.ReadResponse();
        return (status, Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// Each hit is flattened to "format: text" so assertions compare plain strings.
    /// </summary>
    private static string[] Hits(string json) => JsonDocument.Parse(json).RootElement.GetProperty("hits")
        .EnumerateArray().Select(hit => $"{hit.GetProperty("format")}: {hit.GetProperty("text")}").ToArray();

    [Fact]
    public void BarcodesGiveEveryHitWithItsFormat()
    {
        var (status, body) = Request(host, CaptureOp.Barcode, "barcodes.png");
        Assert.Equal(0, status);
        Assert.Equal(["QR_CODE: QR-HELLO-42", "CODE_128: CODE128-0042"], Hits(body));
    }

    /// <summary>
    /// Flags pick the OCR language: 1 reads the English fixture and 2 the Japanese one.
    /// </summary>
    [Theory]
    [InlineData("english.png", 1, "Barcodes and text from PNG images")]
    [InlineData("japanese.png", 2, "日本語の文字を読み取る")]
    public void OcrReadsTheLanguageOfTheFlags(string png, int flags, string text)
    {
        var (status, body) = Request(host, CaptureOp.Ocr, png, flags);
        Assert.Equal(0, status);
        Assert.Equal([$"OCR: {text}"], Hits(body));
    }

    [Fact]
    public void EmptyImagesGiveNoHitsAndUnknownOpsFail()
    {
        Assert.Equal((0, NoHits), Request(host, CaptureOp.Barcode, ""));
        Assert.Equal((0, NoHits), Request(host, CaptureOp.Ocr, "", 1));
        // An unknown op fails with status 1, and the next request still succeeds, so a failure
        // doesn't end the host.
        Assert.Equal((1, "NotSupportedException: unknown op 7"), Request(host, (CaptureOp)7, ""));
        Assert.Equal((0, NoHits), Request(host, CaptureOp.Barcode, ""));
    }

    [Fact]
    public void OcrWithoutTessdataFails()
    {
        // The host's folder without tessdata: files copied, folders linked.
        var folder = new DirectoryInfo(Path.GetDirectoryName(host.Process.MainModule!.FileName)!);
        var copy = Directory.CreateTempSubdirectory().FullName;
        // Only tessdata is left out; folders are linked rather than copied to keep the copy small.
        foreach (var entry in folder.EnumerateFileSystemInfos().Where(entry => entry.Name != "tessdata"))
        {
            if (entry is FileInfo file)
                file.CopyTo(Path.Combine(copy, file.Name));
            else
                Directory.CreateSymbolicLink(Path.Combine(copy, entry.Name), entry.FullName);
        }

        // Started from the copy, the host finds no tessdata and must fail, naming both eng and
        // jpn.
        using (var copied = new HostProcess(Path.Combine(copy, "PdfHandler.CaptureHost")))
            Assert.Equal((1, "InvalidOperationException: tesseract tessdata not found (eng/jpn)"), Request(copied, CaptureOp.Ocr, "english.png", 1));
        Directory.Delete(copy, true);
    }
}
