#:project ../src/PdfHandler.Infrastructure/PdfHandler.Infrastructure.csproj
// The PDF viewer's part, for trying a host by hand: starts it on two anonymous pipes, sends one
// request, prints the reply and closes the pipe.
//   dotnet run examples/host-client.cs -- <host executable> pages <pdf>
//   ... thumbnail <pdf> <page> <maxWidth> <maxHeight> <out.png>
//   ... render <pdf> <page> <dpi> <out.png>
//   ... barcode <png> | ocr <png> <flags: 1 English, 2 Japanese>
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using PdfHandler.Infrastructure.Capture;
using PdfHandler.Infrastructure.Helpers;
using PdfHandler.Infrastructure.RenderHost;

using var requests = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
using var responses = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
using var host = Process.Start(args[0], [requests.GetClientHandleAsString(), responses.GetClientHandleAsString(), $"{Environment.ProcessId}"]);
requests.DisposeLocalCopyOfClientHandle();
responses.DisposeLocalCopyOfClientHandle();

string? pngPath = null;
switch (args[1])
{
    case "pages":
        RenderProtocol.WriteRequest(requests, RenderOp.PageCount, args[2], 0, 0, 0);
        break;
    case "thumbnail":
        RenderProtocol.WriteRequest(requests, RenderOp.Thumbnail, args[2], int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
        pngPath = args[6];
        break;
    case "render":
        RenderProtocol.WriteRequest(requests, RenderOp.FullPage, args[2], int.Parse(args[3]), int.Parse(args[4]), 0);
        pngPath = args[5];
        break;
    case "barcode":
        CaptureProtocol.WriteRequest(requests, CaptureOp.Barcode, File.ReadAllBytes(args[2]), 0);
        break;
    case "ocr":
        CaptureProtocol.WriteRequest(requests, CaptureOp.Ocr, File.ReadAllBytes(args[2]), int.Parse(args[3]));
        break;
    default:
        Console.Error.WriteLine($"unknown op {args[1]}");
        return 2;
}

var (status, payload) = PipeFraming.ReadResponse(responses);
Console.WriteLine($"status {status}");
if (status == 0 && pngPath != null)
{
    File.WriteAllBytes(pngPath, payload);
    Console.WriteLine($"{pngPath}: {payload.Length} bytes");
}
else
    Console.WriteLine(status == 0 && args[1] == "pages" ? $"{BinaryPrimitives.ReadInt32LittleEndian(payload)}" : Encoding.UTF8.GetString(payload));

requests.Dispose();
host.WaitForExit();
Console.WriteLine($"host exit code {host.ExitCode}");
return 0;
