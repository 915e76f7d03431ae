namespace SpellBookCapture.Core.Ocr;

/// <summary>An 8-bit grayscale image, row-major, one byte a pixel.</summary>
public readonly record struct GrayImage(byte[] Pixels, int Width, int Height);

/// <summary>
/// One line the engine read. MidY and Height are fractions of the read image's height.
/// </summary>
public sealed record OcrLine(string Text, double MidY, double Height);
