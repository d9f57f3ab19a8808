namespace PdfHandler.Infrastructure.RenderHost;

/// <summary>
/// Sent as its Int32 value; the host must answer an unknown number such as 9 with a failure.
/// </summary>
public enum RenderOp
{
    PageCount = 1,
    Thumbnail = 2,
    FullPage = 3,
}
