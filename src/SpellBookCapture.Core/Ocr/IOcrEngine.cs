/*
 * Declares a disposable OCR engine that turns a GrayImage into lines using a page segmentation
 * mode and an optional character whitelist.
 */
namespace SpellBookCapture.Core.Ocr;

public enum OcrPageSegMode
{
    SingleBlock = 6,
    SingleLine = 7,
    SparseText = 11,
    RawLine = 13
}

public interface IOcrEngine : IDisposable
{
    IReadOnlyList<OcrLine> Recognize(
        GrayImage image,
        OcrPageSegMode mode,
        string? whitelist = null);

    int LastMeanConfidence { get; }
}
