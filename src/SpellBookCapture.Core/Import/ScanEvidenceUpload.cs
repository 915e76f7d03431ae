/*
 * Immutable records describing scan images for upload and the result of building a batch of them.
 */
namespace SpellBookCapture.Core.Import;

/// <summary>
/// Record equality compares ImageData by array reference, not by byte content.
/// </summary>
public sealed record ScanEvidenceUpload(
    string ItemId,
    byte[] ImageData,
    string ContentType,
    IReadOnlyDictionary<string, string> Metadata);

/// <summary>
/// Holds the built uploads alongside the paths recorded as failed.
/// </summary>
public sealed record ScanEvidenceUploadBuildResult(
    IReadOnlyList<ScanEvidenceUpload> Uploads,
    IReadOnlyList<string> FailedPaths);
