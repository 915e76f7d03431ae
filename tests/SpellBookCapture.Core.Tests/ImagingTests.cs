/*
 * Checks the image helpers that run before OCR: finding card bounds on a dark backdrop, multi-feed
 * detection from those bounds, fractional grayscale crops and edge strips, and Otsu binarization.
 * Synthetic images come from Backdrop, so each expected rectangle follows from its fixed cards:
 * 180x250 pixels placed at y 100.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SpellBookCapture.Core.Ocr;
using SpellBookCapture.Core.Recognizer;

namespace SpellBookCapture.Core.Tests;

public class ImagingTests
{
    /// <summary>A dark backdrop with light card rectangles at the given x offsets, 180x250 each.</summary>
    internal static Image<Rgba32> Backdrop(int width, int height, params int[] cardLefts)
    {
        // Each card fills rows 100 to 349 and columns left to left+179 in a light color on the
        // dark backdrop.
        var image = new Image<Rgba32>(width, height, new Rgba32(30, 30, 30));
        foreach (var left in cardLefts)
        {
            for (var y = 100; y < 350; y++)
            for (var x = left; x < left + 180; x++)
            {
                image[x, y] = new Rgba32(230, 225, 210);
            }
        }

        return image;
    }

    [Fact]
    public void CardBoundsFollowTheCardNotTheFrame()
    {
        using var image = Backdrop(400, 500, 100);
        // The bounds may be padded by up to ten pixels but must hug the 180x250 card, not the
        // 400x500 image.
        var bounds = AttributionStripImaging.DetectCardBounds(image);
        Assert.InRange(bounds.X, 90, 100);
        Assert.InRange(bounds.Y, 90, 100);
        Assert.InRange(bounds.Width, 180, 200);
        Assert.InRange(bounds.Height, 250, 270);

        using var blank = new Image<Rgba32>(50, 50, new Rgba32(30, 30, 30));
        // When no card is found, the whole image is returned as the bounds.
        Assert.Equal(new Rectangle(0, 0, 50, 50), AttributionStripImaging.DetectCardBounds(blank));
    }

    [Fact]
    public void MultiFeedIsJudgedOnTheCardBounds()
    {
        // Judged on width and height: 630x880 is a single card's shape, double the width means two
        // cards side by side, and zero width also counts as a multi-feed.
        Assert.False(MultiFeedDetector.LooksLikeMultiFeed(630, 880));
        Assert.True(MultiFeedDetector.LooksLikeMultiFeed(1260, 880));
        Assert.True(MultiFeedDetector.LooksLikeMultiFeed(0, 880));

        var dir = Directory.CreateTempSubdirectory().FullName;
        using (var one = Backdrop(600, 450, 100)) one.SaveAsPng(Path.Combine(dir, "one.png"));
        // Cards at x 100 and 280 together span columns 100 to 459, which reads as two cards. A
        // missing file returns false rather than throwing.
        using (var two = Backdrop(600, 450, 100, 280)) two.SaveAsPng(Path.Combine(dir, "two.png"));
        Assert.False(MultiFeedDetector.LooksLikeMultiFeed(Path.Combine(dir, "one.png")));
        Assert.True(MultiFeedDetector.LooksLikeMultiFeed(Path.Combine(dir, "two.png")));
        Assert.False(MultiFeedDetector.LooksLikeMultiFeed(Path.Combine(dir, "missing.png")));
    }

    [Fact]
    public void CropsAreGrayAndScaled()
    {
        using var image = Backdrop(400, 500, 100);
        // Fractions are x, y, width and height of the 400x500 image: 0.5 by 0.1 is 200x50, which
        // scale 2 doubles to 400x100, one gray byte per pixel.
        var crop = AttributionStripImaging.CropFraction(image, (0.25, 0.2, 0.5, 0.1), scale: 2)!.Value;
        Assert.Equal((400, 100), (crop.Width, crop.Height));
        Assert.Equal(crop.Width * crop.Height, crop.Pixels.Length);
        // A crop starting at x 0.999 that is 0.5 wide runs off the image and yields null.
        Assert.Null(AttributionStripImaging.CropFraction(image, (0.999, 0.5, 0.5, 0.5)));
        // The default strip is 18% of the height at full width, rows 820 to 999 of 1000; asking
        // for a top strip with fraction 1.0 yields null.
        Assert.Equal(new Rectangle(0, 820, 10, 180), AttributionStripImaging.StripRect(10, 1000, AttributionStripImaging.Edge.Bottom));
        Assert.Null(AttributionStripImaging.StripRect(10, 1000, AttributionStripImaging.Edge.Top, 1.0));
    }

    [Fact]
    public void BinarizeSplitsAtTheOtsuThreshold()
    {
        byte[] pixels = [10, 12, 200, 210, 11, 205];
        // Otsu picks a split between the 10-12 cluster and the 200-210 cluster; empty input falls
        // back to 127.
        var threshold = AttributionStripImaging.OtsuThreshold(pixels);
        Assert.InRange(threshold, 12, 199);
        Assert.Equal(127, AttributionStripImaging.OtsuThreshold([]));

        var gray = new GrayImage(pixels, 3, 2);
        // Pixels above the threshold become 255 and the rest 0; invert swaps the two.
        Assert.Equal([0, 0, 255, 255, 0, 255], AttributionStripImaging.Binarize(gray, invert: false).Pixels);
        Assert.Equal([255, 255, 0, 0, 255, 0], AttributionStripImaging.Binarize(gray, invert: true).Pixels);
    }
}
