/*
 * Pairs raw image bytes with a string naming their variant.
 */
namespace SpellBookCapture.Core.Import;

public sealed record ScanEvidenceImageRender(
    byte[] ImageData,
    string Variant);
