/*
 * Loads each distinct scan file once, re-encodes it as JPEG, and gives every review item of that
 * file its own upload record sharing the same bytes and metadata. Items without a source path are
 * dropped. A file that cannot be read or decoded is listed as failed and produces no uploads.
 */
using SixLabors.ImageSharp;

namespace SpellBookCapture.Core.Import;

/// <summary>
/// Turns the review items' scan files into JPEG evidence uploads. One scan file may hold several
/// items, so each file is decoded once and its bytes go to every item of that file.
/// </summary>
public static class ScanEvidenceUploadBuilder
{
    public const string ContentType = "image/jpeg";

    public static async Task<ScanEvidenceUploadBuildResult> BuildAsync(
        IReadOnlyList<ReviewSessionItem> items,
        CancellationToken cancellationToken = default)
    {
        var uploads = new List<ScanEvidenceUpload>();
        var failed = new List<string>();
        // Items with a blank SourcePath appear in neither the uploads nor the failed list.
        foreach (var group in items.Where(item => !string.IsNullOrWhiteSpace(item.SourcePath)).GroupBy(item => item.SourcePath))
        {
            var render = await RenderAsync(group.Key, cancellationToken);
            if (render is null)
            {
                failed.Add(group.Key);
                continue;
            }

            var metadata = new Dictionary<string, string>
            {
                ["variant"] = render.Variant,
                ["sourceFile"] = Path.GetFileName(group.Key),
            };
            // All items of one file share the same byte array and metadata dictionary instances.
            uploads.AddRange(group.Select(item => new ScanEvidenceUpload(item.ItemId, render.ImageData, ContentType, metadata)));
        }

        return new ScanEvidenceUploadBuildResult(uploads, failed);
    }

    private static async Task<ScanEvidenceImageRender?> RenderAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            using var image = await Image.LoadAsync(path, cancellationToken);
            using var jpeg = new MemoryStream();
            await image.SaveAsJpegAsync(jpeg, cancellationToken);
            return new ScanEvidenceImageRender(jpeg.ToArray(), "full-jpeg");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ImageFormatException)
        {
            return null;
        }
    }
}
