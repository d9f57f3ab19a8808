/*
 * Runs as a child process that answers barcode and OCR requests from a parent over two anonymous
 * pipes, one request at a time, until TryReadRequest returns false or the parent goes away. Main
 * reads each request through CaptureProtocol and routes it by operation, either to ZXing decoding
 * or to a Tesseract engine cached per language, then writes back a status and a body. Both
 * handlers return JSON with a "hits" array of text and format pairs. A failure becomes status 1,
 * with the exception type and message as UTF-8 text. A watcher on the parent process ends this
 * process when the parent exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using PdfHandler.Infrastructure.Capture;
using PdfHandler.Infrastructure.Helpers;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;
using Tesseract;
using PdfHandler.Core.Models.Capture;

internal static class Program
{
    /// <summary>
    /// argv: [0]=stdinPipe(参照読取) [1]=stdoutPipe(応答) [2]=親プロセスID
    /// </summary>
    private static int Main(string[] args)
    {
        DebugLogger.Suppressed = true; // stdout にログを書込まない
        if (args.Length < 3)
        {
            // Exit code 2 means too few arguments; no pipe is opened in that case.
            return 2;
        }

        using AnonymousPipeClientStream requests =
            new(PipeDirection.In, args[0]);
        using AnonymousPipeClientStream responses =
            new(PipeDirection.Out, args[1]);

        // The watcher is installed before the loop, so the process still ends if the parent dies
        // while a read is blocked.
        WatchParentExit(args[2]);

        // One reader is reused for every barcode request and only looks for these four formats.
        BarcodeReader reader = new()
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                TryHarder = true,
                TryInverted = true,
                PossibleFormats = new List<BarcodeFormat>
                {
                    BarcodeFormat.QR_CODE,
                    BarcodeFormat.DATA_MATRIX,
                    BarcodeFormat.CODE_128,
                    BarcodeFormat.CODE_39
                }
            }
        };

        string tessDataPath = ResolveTessdataPath();
        // Keys are compared case-insensitively. A null value records a language whose engine could
        // not be started.
        Dictionary<string, TesseractEngine?> engines =
            new(StringComparer.OrdinalIgnoreCase);

        try
        {
            while (CaptureProtocol.TryReadRequest(
                requests, out CaptureOp op,
                out byte[] payload, out int flags))
            {
                byte[] body;
                int status;
                try
                {
                    switch (op)
                    {
                        case CaptureOp.Barcode:
                            body = DecodeBarcodes(reader, payload);
                            break;
                        case CaptureOp.Ocr:
                            // The engine may be null here; RunOcr then throws, which turns into a
                            // status 1 reply.
                            TesseractEngine? engine = GetOrCreateEngine(
                                tessDataPath, engines, flags);
                            body = RunOcr(engine, payload);
                            break;
                        default:
                            throw new NotSupportedException(
                                $"unknown op {(int)op}");
                    }

                    status = 0;
                }
                catch (Exception exception)
                {
                    // Every request still gets exactly one reply, even on failure, so requests and
                    // replies stay paired on the pipes.
                    status = 1;
                    body = CaptureProtocol.EncodeUtf8(
                        exception.GetType().Name + ": " + exception.Message);
                }

                try
                {
                    // If the write fails, returning still runs the finally block, so cached
                    // engines are disposed.
                    CaptureProtocol.WriteResponse(responses, status, body);
                }
                catch (IOException)
                {
                    // 親が消えて応答パイプを閉じた。以後処理できないので終了する。
                    return 0;
                }
            }
        }
        finally
        {
            foreach (TesseractEngine? engine in engines.Values)
            {
                engine?.Dispose();
            }
        }

        return 0;
    }

    /// <summary>
    /// flags から決まる OCR 言語ごとに Tesseract エンジンを用意してキャッシュする。
    /// 起動に失敗した結果は null としてキャッシュし、次の試行で再度読まない。
    /// </summary>
    internal static TesseractEngine? GetOrCreateEngine(
        string tessDataPath,
        Dictionary<string, TesseractEngine?> cache,
        int flags)
    {
        // Engines are cached by the language string derived from flags, not by the raw flags
        // value.
        string lang = CaptureProfile.FromOcrLanguageFlags(flags);
        if (cache.TryGetValue(lang, out TesseractEngine? cached))
        {
            return cached;
        }

        // A missing tessdata folder is cached as null, so later requests for this language fail
        // without checking the disk again.
        if (!Directory.Exists(tessDataPath))
        {
            cache[lang] = null;
            return null;
        }

        TesseractEngine? engine = null;
        try
        {
            engine = new TesseractEngine(
                tessDataPath, lang, EngineMode.Default);
        }
        catch
        {
            // 指定言語が無ければ英語にフォールバックする。
            if (!string.Equals(lang, "eng", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    engine = new TesseractEngine(
                        tessDataPath, "eng", EngineMode.Default);
                }
                catch
                {
                    engine = null;
                }
            }
        }

        // After a fallback, the English engine is stored under the requested key; for example, a
        // failed "jpn" entry holds the "eng" engine. A failed "eng" is stored as null.
        cache[lang] = engine;
        return engine;
    }

    internal static byte[] DecodeBarcodes(BarcodeReader reader, byte[] pngBytes)
    {
        // An empty payload returns an empty hit list without loading a bitmap.
        if (pngBytes.Length == 0)
        {
            return CaptureProtocol.EncodeUtf8("{\"hits\":[]}");
        }

        using MemoryStream stream = new(pngBytes);
        using System.Drawing.Bitmap bitmap = new(stream);
        // A null result from DecodeMultiple becomes an empty array, so the JSON always contains a
        // list. Null results and blank texts are then filtered out.
        Result[] results = reader.DecodeMultiple(bitmap) ?? Array.Empty<Result>();
        var payload = new
        {
            hits = results
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Text))
                .Select(r => new { text = r.Text, format = r.BarcodeFormat.ToString() })
                .ToList()
        };
        return JsonSerializer.SerializeToUtf8Bytes(payload);
    }

    internal static byte[] RunOcr(TesseractEngine? engine, byte[] pngBytes)
    {
        // The null check comes before the empty-input check, so even an empty image fails when no
        // engine is available.
        if (engine == null)
        {
            throw new InvalidOperationException(
                "tesseract tessdata not found (eng/jpn)");
        }

        if (pngBytes.Length == 0)
        {
            return CaptureProtocol.EncodeUtf8("{\"hits\":[]}");
        }

        using Pix pix = Pix.LoadFromMemory(pngBytes);
        using Page page = engine.Process(pix);
        // The whole page becomes at most one hit, tagged "OCR"; whitespace-only text gives an
        // empty list.
        string text = (page.GetText() ?? "").Trim();
        var payload = new
        {
            hits = string.IsNullOrWhiteSpace(text)
                ? Array.Empty<object>()
                : new object[] { new { text, format = "OCR" } }
        };
        return JsonSerializer.SerializeToUtf8Bytes(payload);
    }

    internal static string ResolveTessdataPath()
    {
        // A tessdata folder next to the executable takes priority over the environment variable.
        // If neither exists, this path is still returned, and engine creation then caches null.
        string baseDir = Path.Combine(AppContext.BaseDirectory, "tessdata");
        if (Directory.Exists(baseDir))
        {
            return baseDir;
        }

        string? envOverride =
            Environment.GetEnvironmentVariable("RENRIMEX_TESSDATA");
        if (!string.IsNullOrWhiteSpace(envOverride) && Directory.Exists(envOverride))
        {
            return envOverride;
        }

        return baseDir;
    }

    internal static void WatchParentExit(string parentProcessId)
    {
        // A non-numeric id leaves the parent unwatched.
        if (!int.TryParse(parentProcessId, out int pid))
        {
            return;
        }

        try
        {
            Process parent = Process.GetProcessById(pid);
            parent.EnableRaisingEvents = true;
            // The handler ends the process from the event callback, whatever the request loop is
            // doing at that moment.
            parent.Exited += (_, _) => Environment.Exit(0);
        }
        catch
        {
            // If the parent cannot be looked up, the process exits at once instead of running
            // without a parent.
            Environment.Exit(0);
        }
    }
}
