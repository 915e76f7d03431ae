/*
 * Wraps one native Tesseract handle through P/Invoke. The constructor creates and initialises it
 * for a language and throws InvalidOperationException with a readable message if the library or
 * language data is missing. Recognize sets the segmentation mode, whitelist and image, runs
 * recognition, then walks the results line by line and returns each non-empty line with its
 * vertical center and height as fractions of the image height. Dispose ends and frees the handle;
 * after that Recognize throws.
 */
using System.Runtime.InteropServices;

namespace SpellBookCapture.Core.Ocr;

/// <summary>
/// <see cref="IOcrEngine"/> over the Tesseract engine's C API (Debian: libtesseract5 with
/// tesseract-ocr-eng). One instance is used by one thread at a time.
/// </summary>
public sealed class TesseractOcrEngine : IOcrEngine
{
    private const string Library = "libtesseract.so.5";
    /// <summary>
    /// The iterator level used both to read text and to get bounding boxes, so each returned entry
    /// is one text line.
    /// </summary>
    private const int TextLineLevel = 2;

    /// <summary>
    /// Zero means disposed or never initialised; Recognize and Dispose both check it.
    /// </summary>
    private IntPtr _api;

    /// <summary>
    /// Initialises the engine for English. Throws when the library or its language data is missing;
    /// the message says which.
    /// </summary>
    public TesseractOcrEngine(string? dataPath = null, string language = "eng")
    {
        try
        {
            _api = TessBaseAPICreate();
        }
        catch (DllNotFoundException ex)
        {
            throw new InvalidOperationException($"Tesseract OCR is not installed ({Library} was not found).", ex);
        }

        // A non-zero result means initialisation failed; the handle is freed and zeroed before
        // throwing, so a failed construction leaves nothing to dispose.
        if (TessBaseAPIInit3(_api, dataPath, language) != 0)
        {
            TessBaseAPIDelete(_api);
            _api = IntPtr.Zero;
            throw new InvalidOperationException($"Tesseract OCR language data '{language}' was not found{(dataPath is null ? "" : " in " + dataPath)}.");
        }
    }

    /// <summary>
    /// Stays -1 before the first read and after a failed recognition.
    /// </summary>
    public int LastMeanConfidence { get; private set; } = -1;

    public IReadOnlyList<OcrLine> Recognize(GrayImage image, OcrPageSegMode mode, string? whitelist = null)
    {
        ObjectDisposedException.ThrowIf(_api == IntPtr.Zero, this);
        TessBaseAPISetPageSegMode(_api, (int)mode);
        // An empty whitelist clears the previous call's, so it never sticks to the next read.
        TessBaseAPISetVariable(_api, "tessedit_char_whitelist", whitelist ?? "");
        // One byte per pixel with the row stride equal to the width, so Pixels must hold Width
        // times Height bytes in row order.
        TessBaseAPISetImage(_api, image.Pixels, image.Width, image.Height, 1, image.Width);
        var lines = new List<OcrLine>();
        // Non-zero means recognition failed; an empty list is returned.
        if (TessBaseAPIRecognize(_api, IntPtr.Zero) != 0)
        {
            LastMeanConfidence = -1;
            return lines;
        }

        LastMeanConfidence = TessBaseAPIMeanTextConf(_api);
        var iterator = TessBaseAPIGetIterator(_api);
        if (iterator == IntPtr.Zero)
        {
            return lines;
        }

        try
        {
            var page = TessResultIteratorGetPageIterator(iterator);
            // The iterator begins on the first line; because this is a do-while, continue jumps to
            // the Next call, so skipped lines still advance.
            do
            {
                var textPtr = TessResultIteratorGetUTF8Text(iterator, TextLineLevel);
                if (textPtr == IntPtr.Zero)
                {
                    continue;
                }

                var text = Marshal.PtrToStringUTF8(textPtr)?.Trim() ?? "";
                // The native string is freed right after it is copied, including for lines later
                // skipped.
                TessDeleteText(textPtr);
                if (text.Length == 0 || !TessPageIteratorBoundingBox(page, TextLineLevel, out _, out var top, out _, out var bottom))
                {
                    continue;
                }

                double height = image.Height;
                // Values are fractions of the image height: a box from 100 to 140 on a 1000-pixel
                // image gives center 0.12 and height 0.04.
                lines.Add(new OcrLine(text, (top + bottom) / 2.0 / height, (bottom - top) / height));
            }
            while (TessResultIteratorNext(iterator, TextLineLevel));
        }
        finally
        {
            // Deleted even if reading a line throws.
            TessResultIteratorDelete(iterator);
        }

        return lines;
    }

    public void Dispose()
    {
        if (_api == IntPtr.Zero)
        {
            return;
        }

        // End comes before Delete, and zeroing the handle makes a second Dispose return early.
        TessBaseAPIEnd(_api);
        TessBaseAPIDelete(_api);
        _api = IntPtr.Zero;
    }

    [DllImport(Library)] private static extern IntPtr TessBaseAPICreate();
    [DllImport(Library)] private static extern void TessBaseAPIDelete(IntPtr api);
    [DllImport(Library)] private static extern void TessBaseAPIEnd(IntPtr api);
    [DllImport(Library, CharSet = CharSet.Ansi)] private static extern int TessBaseAPIInit3(IntPtr api, string? dataPath, string language);
    [DllImport(Library)] private static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
    [DllImport(Library, CharSet = CharSet.Ansi)] private static extern bool TessBaseAPISetVariable(IntPtr api, string name, string value);
    [DllImport(Library)] private static extern void TessBaseAPISetImage(IntPtr api, byte[] data, int width, int height, int bytesPerPixel, int bytesPerLine);
    [DllImport(Library)] private static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
    [DllImport(Library)] private static extern int TessBaseAPIMeanTextConf(IntPtr api);
    [DllImport(Library)] private static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
    [DllImport(Library)] private static extern IntPtr TessResultIteratorGetPageIterator(IntPtr iterator);
    [DllImport(Library)] private static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr iterator, int level);
    [DllImport(Library)] private static extern bool TessResultIteratorNext(IntPtr iterator, int level);
    [DllImport(Library)] private static extern void TessResultIteratorDelete(IntPtr iterator);
    [DllImport(Library)] private static extern bool TessPageIteratorBoundingBox(IntPtr iterator, int level, out int left, out int top, out int right, out int bottom);
    [DllImport(Library)] private static extern void TessDeleteText(IntPtr text);
}
