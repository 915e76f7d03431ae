namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// Detects when an image holds more than one card (a multi-feed / sheet
/// capture from the scanner). A card's aspect ratio is fixed at ~0.716
/// (63x88mm); a side-by-side pair is roughly twice that width, so anything
/// well outside [MinAspect, MaxAspect] is treated as multi-feed.
/// </summary>
public static class MultiFeedDetector
{
    public const double MinAspect = 0.68;
    public const double MaxAspect = 0.92;

    /// <summary>
    /// A zero or negative size is reported as a multi-feed.
    /// </summary>
    public static bool LooksLikeMultiFeed(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return true;
        }

        // 630x880 gives 0.716, which is inside the range. A side-by-side pair at 1260x880 gives
        // about 1.43, which is flagged.
        double aspect = (double)width / height;
        return aspect < MinAspect || aspect > MaxAspect;
    }

    /// <summary>
    /// Judges the detected card bounds, not the raw frame. Any load or detection failure returns
    /// false, so the capture is not flagged.
    /// </summary>
    public static bool LooksLikeMultiFeed(string path)
    {
        try
        {
            using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(path);
            SixLabors.ImageSharp.Rectangle bounds = AttributionStripImaging.DetectCardBounds(image);
            return LooksLikeMultiFeed(bounds.Width, bounds.Height);
        }
        catch
        {
            return false;
        }
    }
}
